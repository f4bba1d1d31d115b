using System;
using System.Collections.Generic;

namespace DortaRa.StdEx
{
	/// <summary>
	/// Lends lists out and takes them back, so short-lived item lists are not allocated each time.
	/// </summary>
	public class ListPool<T>
	{
		public static ListPool<T> Shared { get; } = new ListPool<T>();

		readonly Stack<List<T>> _free = new Stack<List<T>>();

		/// <summary>
		/// sizeHint is the expected count; -1 gives no hint.
		/// </summary>
		public PooledList<T> Rent( int sizeHint = -1 )
		{
			List<T>? list = null;
			lock( _free ) if( _free.Count > 0 ) list = _free.Pop();
			list ??= new List<T>();
			if( sizeHint > list.Capacity ) list.Capacity = sizeHint;
			return new PooledList<T>( this, list );
		}

		public PooledList<T> RentCopy( IEnumerable<T> items )
		{
			var pooled = Rent( (items as ICollection<T>)?.Count ?? -1 );
			pooled.List.AddRange( items );
			return pooled;
		}

		public PooledList<T> RentCopy( T item, int count )
		{
			var pooled = Rent( count );
			for( var i = 0; i < count; i++ ) pooled.List.Add( item );
			return pooled;
		}

		internal void Return( List<T> list )
		{
			list.Clear();
			lock( _free ) _free.Push( list );
		}
	}

	/// <summary>
	/// A list rented from a ListPool. Dispose gives it back; a second Dispose does nothing.
	/// </summary>
	public sealed class PooledList<T> : IDisposable
	{
		readonly ListPool<T> _pool;
		List<T>? _list;

		internal PooledList( ListPool<T> pool, List<T> list ) => (_pool, _list) = (pool, list);

		public List<T> List => _list ?? throw new ObjectDisposedException( nameof(PooledList<T>) );
		public int Count => List.Count;
		public T this[ int index ] { get => List[index]; set => List[index] = value; }
		public void Add( T item ) => List.Add( item );
		public bool Contains( T item ) => List.Contains( item );
		public List<T>.Enumerator GetEnumerator() => List.GetEnumerator();

		public void Dispose()
		{
			var list = _list;
			_list = null;
			if( list != null ) _pool.Return( list );
		}
	}
}
