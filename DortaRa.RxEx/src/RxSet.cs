using System;
using System.Collections;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Subjects;
using DortaRa.StdEx;

namespace DortaRa.RxEx
{
	/// <summary>
	/// A list that notifies on add, remove, and replace
	/// </summary>
	public class RxSet< T > : IList< T >, IReadOnlyList< T >, IObservable< ListChange< T > >
	{
		RxList< T > list = new RxList< T >();

		public IEnumerable<T> E => list;
		public IObservable< ListChange< T > > O => list;
		
		public IDisposable Subscribe( IObserver< ListChange< T > > observer ) => list.Subscribe( observer );
		
		public List< T >.Enumerator GetEnumerator()       => list.GetEnumerator();
		IEnumerator< T > IEnumerable< T >.GetEnumerator() => list.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator()           => list.GetEnumerator();
		public void OnCompleted()                         => list.OnCompleted();



		public void Add( T item )
		{ 
			if( !list.Contains( item ) ) 
				list.Add( item ); 
		}

		/// <summary>
		/// Drops items already in the set or earlier in the input, keeping first-occurrence order.
		/// The caller disposes the result.
		/// </summary>
		PooledList<T> Dedup( IEnumerable<T> items )
		{
			using var pooled = ListPool<T>.Shared.RentCopy( items );
			var deduped = ListPool<T>.Shared.Rent( pooled.Count );

			foreach( var it in pooled )
				if( !deduped.Contains( it ) && !list.Contains( it ) )
					deduped.Add( it );

			return deduped;
		}

		/// <summary>
		/// Clears first, so Dedup checks against an empty set and removes only repeats within
		/// items.
		/// </summary>
		private static Action<(RxSet<T>, IEnumerable<T>), List<T>> replaceAll = (st, l)=>
		{
			l.Clear();
			using var deduped = st.Item1.Dedup( st.Item2 );
			l.AddRange( deduped.List );
		};
		
		public void ReplaceAll( IEnumerable< T > items ) => list.Reset( (this, items), replaceAll );
		public void Clear() { list.Clear(); }
		public bool Contains( T item ) { return list.Contains( item ); }
		public void CopyTo( T[] array, int arrayIndex ) { list.CopyTo( array, arrayIndex ); }
		public bool Remove( T item ) { return list.Remove( item ); }
		public int Count => list.Count;
		public bool IsReadOnly => false;
		public int IndexOf( T item ) { return list.IndexOf( item ); }
		public void Insert( int index, T item ) { if( !list.Contains( item ) ) list.Insert( index, item ); }
		public void RemoveAt( int index ) { list.RemoveAt( index ); }

		public T this[ int index ]
		{
			get => list[index];
			set
			{
				// Assigning a value already present, including the one at index, does nothing.
				if( !list.Contains( value ) ) list[index] = value;
			}
		}

	}
}
