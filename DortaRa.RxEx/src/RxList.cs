using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reactive;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using DortaRa.StdEx;

namespace DortaRa.RxEx
{
	/// <summary>
	/// One change to a list, holding pooled item lists. Dispose returns both lists to the pool, and
	/// whoever creates a change owns it.
	/// </summary>
	public readonly struct ListChange< T > : IDisposable
	{
		
		static ListPool<T> EmptyLists = new();
		/// <summary>
		/// Each read rents a separate empty list, so two changes never share their unused side.
		/// </summary>
		static PooledList<T> Empty => EmptyLists.Rent();
		
		
#region init
		public ListChange( IReadOnlyList< T > list, ListAction act, PooledList<T> newItems, PooledList<T> oldItems, int newIndex, int oldIndex )
		{
			List      = list;
			Action    = act;
			NewItems  = newItems;
			OldItems  = oldItems;
			NewIndex  = newIndex;
			OldIndex  = oldIndex;
		}

		public static ListChange< T > Add( IReadOnlyList< T > list, int index, PooledList<T> items ) => new( list, ListAction.Add, items, Empty, index, -1 );
		public static ListChange< T > Remove( IReadOnlyList< T > list, int index, PooledList<T> items ) => new( list, ListAction.Remove, Empty, items, -1, index );
		public static ListChange< T > Reset( IReadOnlyList< T > list, PooledList<T> newItems, PooledList<T> oldItems ) => new( list, ListAction.Reset, newItems, oldItems, 0, 0 );
		/// <summary>
		/// Move stores one list as both the new and the old items.
		/// </summary>
		public static ListChange< T > Move( IReadOnlyList< T > list, int oldIndex, int newIndex, PooledList<T> items ) => new( list, ListAction.Move, items, items, newIndex, oldIndex );
		public static ListChange< T > Replace( IReadOnlyList< T > list, int index, PooledList<T> oldItems, PooledList<T> newItems ) => new( list, ListAction.Replace, newItems, oldItems, index, index );
#endregion

		
		public IReadOnlyList< T > List     { get; }
		public ListAction         Action   { get; }
		public PooledList<T>      NewItems { get; }
		public PooledList<T>      OldItems { get; }
		public int                NewIndex { get; }
		public int                OldIndex { get; }
		

		public void Deconstruct( out ListAction act, out PooledList<T> newItems, out PooledList<T> oldItems, out int toIndex, out int fromIndex )
			=> (act, newItems, oldItems, toIndex, fromIndex) = (Action, NewItems, OldItems, NewIndex, OldIndex);


		public void Dispose()
		{
			NewItems.Dispose();
			OldItems.Dispose();
		}

		/// <summary>
		/// A move of more than one item is reported as Reset, because the standard move event here
		/// carries a single item.
		/// </summary>
		public NotifyCollectionChangedEventArgs ToNotifyCollectionChangedEventArgs()
			=> Action switch
			{
				ListAction.Add     => new( NotifyCollectionChangedAction.Add,     NewItems.List.ToArray(), NewIndex ),
				ListAction.Remove  => new( NotifyCollectionChangedAction.Remove,  OldItems.List.ToArray(), OldIndex ),
				ListAction.Replace => new( NotifyCollectionChangedAction.Replace, NewItems.List.ToArray(), OldItems.List.ToArray(), NewIndex ),
				ListAction.Move => NewItems.Count > 1
										? new( NotifyCollectionChangedAction.Reset )
										: new( NotifyCollectionChangedAction.Move, NewItems[0], NewIndex, OldIndex ),
				ListAction.Reset   => new( NotifyCollectionChangedAction.Reset ),
				_                  => throw new ArgumentOutOfRangeException(),
			};

		public override string ToString() => $"{Action}";
	}


	/// <summary>
	/// A list that notifies on add, remove, and replace
	/// </summary>
	public class RxList< T > : ObservableBase< ListChange<T> >, IList< T >, IReadOnlyList< T >, IList, INotifyCollectionChanged
	{
		public IEnumerable<T> E => list;
		public IObservable< ListChange< T > > O => this;

		Subject< ListChange< T > > _subject = new Subject< ListChange< T > >();
		List< T > list;

		public RxList( IEnumerable< T > initial ) => list = new List< T >( initial );
		public RxList() : this( Array.Empty< T >() ) { }

		public event NotifyCollectionChangedEventHandler? CollectionChanged;
		
		/// <summary>
		/// Subscribers complete before the Clear. That Clear still releases retained RcObject items
		/// and raises CollectionChanged before the handlers are dropped.
		/// </summary>
		public void OnCompleted()
		{
			_subject.OnCompleted();
			Clear();
			_subject.Dispose();
			CollectionChanged = null;
		}

        public T Pop()=> list.Pop();

		/// <summary>
		/// A new subscriber first gets a Reset with a snapshot of the current items, then live
		/// changes. The snapshot is disposed once OnNext returns, so observers must not keep its
		/// lists.
		/// </summary>
		protected override IDisposable SubscribeCore( IObserver< ListChange< T > > sub )
		{
			using var change = new ListChange< T >( this, ListAction.Reset, ListPool<T>.Shared.RentCopy( list ), ListPool<T>.Shared.Rent(), 0, 0 );
			sub.OnNext( change );
			return _subject.Subscribe( sub );
		}



		/// <summary>
		/// Applies a change from a list of another element type. Move and Remove use only indexes
		/// and counts. Other actions map items through the selectors, and a null selector yields
		/// default values.
		/// </summary>
		public void Perform< O >( ListChange< O > change, Func<O, T>? selectNew, Func<O, T>? selectOld )
		{
			if( change.Action == ListAction.Move )
			{
				MoveRange( change.OldIndex, change.NewIndex, change.NewItems.Count );
				return;
			}
			else if( change.Action == ListAction.Remove )
			{
				RemoveRange( change.OldIndex, change.OldItems.Count );
				return;
			}

			using var newItems = ListPool< T >.Shared.Rent( change.NewItems.Count );
			using var oldItems = ListPool< T >.Shared.Rent( change.OldItems.Count );

			foreach( var it in change.NewItems ) newItems.Add( selectNew != null ? selectNew( it ) : default! );
			foreach( var it in change.OldItems ) oldItems.Add( selectOld != null ? selectOld( it ) : default! );

			using var dispatching = new ListChange< T >( this, change.Action, newItems, oldItems, change.NewIndex, change.OldIndex );
			Perform( dispatching );
		}
		
		/// <summary>
		/// Replays a change on this list. The caller still owns and disposes it.
		/// </summary>
		public void Perform( ListChange<T> change )
		{
			var (act, newItems, oldItems, toIndex, fromIndex) = change;
			switch( act )
			{
				case ListAction.Remove:  RemoveRange( fromIndex, oldItems.Count ); return;
				case ListAction.Move:    MoveRange( fromIndex, toIndex, newItems.Count ); return;
				case ListAction.Add:     InsertRange( toIndex, newItems.List ); return;
				case ListAction.Replace: ReplaceRange( fromIndex, newItems.List ); return;
				case ListAction.Reset:   ReplaceAll( newItems.List ); return;
			}
		}
		
		
		
		/// <summary>
		/// Takes ownership of c and disposes it. New RcObject items are retained before anyone is
		/// notified, and old ones are released only after every listener has run, so removed items
		/// stay alive during handlers.
		/// </summary>
		protected void OnNext( ListChange< T > c )
		{
			using( c )
			{
				foreach( var it in c.NewItems! ) (it as RcObject)?.Retain();

				_subject.OnNext( c );

				CollectionChanged?.Invoke( this, c!.ToNotifyCollectionChangedEventArgs() );

				foreach( var it in c.OldItems! ) (it as RcObject)?.Release();
			}
		}


		public void AddRange( IEnumerable< T > items )
		{
			// Copies first, so a lazy sequence is enumerated once, and the same copy is both
			// stored and broadcast.
			using var pooled = ListPool<T>.Shared.RentCopy( items );
			
			var at = list.Count;
			
			foreach( var it in pooled )
				list.Add( it );

			OnNext( ListChange<T>.Add( this, at, pooled ) );
		}
		
		public void ReplaceAll( IEnumerable< T > items )
		{
			using var old = ListPool<T>.Shared.RentCopy( list );

			list.Clear();
			list.AddRange( items );
			OnNext( ListChange< T >.Reset( this, ListPool<T>.Shared.RentCopy( list ), old ) );
		}

		public void Add( T item ) 
		{ 
			list.Add( item );
			OnNext( ListChange< T >.Add( this, list.Count - 1, ListPool<T>.Shared.RentCopy( item, 1 ) ) );
		}

		public void Clear()
		{
			// Always broadcasts a Reset, even when the list is already empty.
			var oldItems = ListPool< T >.Shared.RentCopy(list);
			list.Clear();
			OnNext( ListChange<T>.Reset( this, ListPool<T>.Shared.Rent(), oldItems ) );
		}

		public bool Remove( T item )
		{
			var index = list.IndexOf( item );
			if( index >= 0 )
			{
				list.RemoveAt( index );
				OnNext( ListChange< T >.Remove( this, index, ListPool<T>.Shared.RentCopy( item, 1 ) ) );
				return true;
			}
			return false;
		}

		public void Insert( int index, T item )
		{
			list.Insert( index, item );
			OnNext( ListChange<T>.Add( this, index, ListPool<T>.Shared.RentCopy( item, 1 ) ) );
		}

		public void InsertRange( int index, IEnumerable< T > items )
		{
			// Inserting at the end goes through AddRange.
			if( index == list.Count ) AddRange( items );
			else {
				using var pooled = ListPool<T>.Shared.RentCopy( items );
				list.InsertRange( index, pooled.List );
				OnNext( ListChange< T >.Add( this, index, pooled ) );
			}
		}

		/// <summary>
		/// modify may change the list freely. Observers get one Reset with the contents before and
		/// after.
		/// </summary>
		public void Reset( Action< List< T > > modify )
		{
			using var old = ListPool<T>.Shared.RentCopy( list );

			modify( list );
			
			OnNext( ListChange< T >.Reset( this, ListPool<T>.Shared.RentCopy( list ), old ) );
		}
		
		public void Reset< S >( S state, Action< S, List<T> > modify )
		{
			using var old = ListPool<T>.Shared.RentCopy( list );

			modify( state, list );
			
			OnNext( ListChange< T >.Reset( this, ListPool<T>.Shared.RentCopy( list ), old ) );
		}

		public void RemoveRange( int index, int count )
		{
			// A zero or negative count does nothing and sends no event.
			if( count <= 0 ) return;

			using var all = ListPool<T>.Shared.Rent( count );
			for( var i = index; i < index + count; i++ ) all.Add( list[i] );
			
			list.RemoveRange( index, count );

			OnNext( ListChange<T>.Remove( this, index, all ) );
		}

		public void RemoveAt( int index ) { RemoveRange( index, 1 ); }

		public void Move( int oldIndex, int newIndex ) { MoveRange( oldIndex, newIndex, 1 ); }

		/// <summary>
		/// newIndex is a position in the list after the block is taken out. Example: with five
		/// items, moving two from 0 to 3 leaves three items, then appends the block at index 3.
		/// </summary>
		public void MoveRange( int oldIndex, int newIndex, int count )
		{
			if( oldIndex == newIndex ) return;
			
			// newIndex + count may not exceed Count, which is also the final length.
			if( list.Count < newIndex + count ) throw new IndexOutOfRangeException();

			using var all = ListPool<T>.Shared.Rent( count );

			for( var i = oldIndex; i < oldIndex + count; i++ ) all.Add( list[i] );
			
			list.RemoveRange( oldIndex, count );
			if( newIndex == list.Count ) list.AddRange( all.List );
			else list.InsertRange( newIndex, all.List );
			
			OnNext( ListChange<T>.Move( this, oldIndex, newIndex, all ) );
		}

		public void ReplaceRange( int index, IEnumerable< T > newItems )
		{
			// The size hint is the count of newItems when it is an ICollection, otherwise -1.
			var old = ListPool<T>.Shared.Rent( (newItems as ICollection)?.Count ?? -1 );
			try
			{
				var before = list.Count;
				list.ReplaceRange( index, newItems, ref old );
				var newValues = ListPool<T>.Shared.Rent( old.Count );
				// Reads back as many items as old holds, starting at index, and those appended past
				// the end, to form the new values.
				for( int end = old.Count + list.Count - before + index, i = index; i < end; i++ ) newValues.Add( list[i] );

				OnNext( ListChange<T>.Replace( this, index, old, newValues ) );
			}
			finally
			{
				old?.Dispose();
			}
		}

		public T this[ int index ]
		{
			get => list[index];
			set
			{
				var old = list[index];
				list[index] = value;
				
				// Always broadcasts a Replace, even when value equals the old item.
				OnNext( ListChange<T>.Replace( this, index, ListPool<T>.Shared.RentCopy( old, 1 ), ListPool<T>.Shared.RentCopy( value, 1 ) ) );
			}
		}

		public bool Contains( T item ) { return list.Contains( item ); }
		public T? Find( Predicate<T> match ) { return list.Find( match ); }
		public int FindIndex( Predicate<T> match ) { return list.FindIndex( match ); }
		
		public void CopyTo( T[] array, int arrayIndex ) { list.CopyTo( array, arrayIndex ); }
		public int Count => list.Count;
		public bool IsReadOnly => false;

		public List< T >.Enumerator GetEnumerator()          => list.GetEnumerator();
		IEnumerator< T > IEnumerable< T >.GetEnumerator()    => list.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator()              => list.GetEnumerator();
		public int IndexOf( T item )                         => list.IndexOf( item );

		/// <summary>
		/// Returns Count - 1 because the item is appended.
		/// </summary>
		public int Add( object? value )                      { Add( (T)value! ); return Count - 1; }
		public bool Contains( object? value )                => Contains( (T)value! );
		/// <summary>
		/// A value that is not a T gives -1 instead of a failed cast.
		/// </summary>
		public int IndexOf( object? value )                  => value is T it ? IndexOf( it ) : -1;
		public void Insert( int index, object? value )       => Insert( index, (T)value! );
		public void Remove( object? value )                  => Remove( (T)value! );
		public bool IsFixedSize                              => false;
		void ICollection.CopyTo( Array array, int index )    => ((ICollection)list).CopyTo( array, index );
		public bool IsSynchronized                           => false;
		object? IList.this[ int index ] { get => this[index]; set => this[index] = (T)value!; }
		public object SyncRoot => this;

		public override string ToString() => $"[{typeof(T).GetFriendlyName()} *{Count}]$";
	}
}
