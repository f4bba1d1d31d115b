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

		/// <summary>
		/// A property that takes each value the sequence sends.
		/// </summary>
		public static RxProp< T > ToProperty< T >( this IObservable< T > o )
		{
			var prop = new RxProp< T >();
			o.Subscribe( prop.OnNext );
			return prop;
		}

		/// <summary>
		/// Runs action for each value of the property, then maps it into the returned property.
		/// </summary>
		public static RxProp< R > Select< T, R >( this RxProp< T > prop, Action< T > action, Func< T, R > selector )
		{
			return prop.Do( action ).Select( selector ).ToProperty();
		}
	}
}
