namespace DortaRa.RxEx
{
	/// <summary>
	/// Handlers return WillChange to allow a change, and any other value blocks it.
	/// </summary>
	public enum PropChange
	{
		WillChange,
		BlockChange,
		DidChange,
	}
}
