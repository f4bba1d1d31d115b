using System;
using System.Reactive.Linq;
using static System.Reactive.Linq.Observable;

namespace DortaRa.RxEx
{
	public static class ObservableExtensions
	{
		/// <summary>
		/// A null selector result becomes a single null item rather than an error.
		/// </summary>
		public static IObservable< O > SelectManyNullSafe< I, O >( this IObservable< I > o, Func< I, IObservable< O > > selector ) where O : class
		{
			return o.SelectMany( s => selector( s ) ?? Return< O >( null ) );
		}
	}
}
