using System.Reactive;
using DortaRa.StdEx;

namespace DortaRa.RxEx
{
	/// <summary>
	/// A Move carries its items in both NewItems and OldItems.
	/// </summary>
	public enum ListAction
	{
		Add,
		Remove,
		Replace,
		Move,
		Reset,
	}
}
