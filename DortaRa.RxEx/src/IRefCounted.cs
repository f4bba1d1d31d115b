namespace DortaRa.RxEx
{
	/// <summary>
	/// Retained, Released and ReleaseLater work on any implementer.
	/// </summary>
	public interface IRefCounted
	{
		void Retain();
		void Release();
	}
}
