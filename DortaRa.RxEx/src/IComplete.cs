namespace DortaRa.RxEx
{
	/// <summary>
	/// Implemented by RxProp, so callers can end it without naming its type.
	/// </summary>
	public interface IComplete
	{
		void OnCompleted();
	}
}
