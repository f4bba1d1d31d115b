using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using DortaRa.StdEx;

namespace DortaRa.RxEx
{
    public enum ListAction
    {
        Add,
        Remove,
        Replace,
        Move,
        Reset
    }

    /// <summary>
    /// One change to a list. It owns both pooled lists, and Dispose returns them, so receivers must
    /// not keep them after notification.
    /// </summary>
    public readonly struct ListChange<T> : IDisposable
    {
        public IReadOnlyList<T> List { get; }
        public ListAction Action { get; }
        public PooledList<T> NewItems { get; }
        public PooledList<T> OldItems { get; }
        public int NewIndex { get; }
        public int OldIndex { get; }

        static ListPool<T> EmptyLists = new ListPool<T>();
        /// <summary>
        /// Each access rents a separate empty list, so every change has its own NewItems and
        /// OldItems to dispose.
        /// </summary>
        private static PooledList<T> Empty {get => EmptyLists.Rent();}
        
        public ListChange(IReadOnlyList<T> list, ListAction action, PooledList<T> newItems, PooledList<T> oldItems, int newIndex, int oldIndex)
        {
            List = list;
            Action = action;
            NewItems = newItems;
            OldItems = oldItems;
            NewIndex = newIndex;
            OldIndex = oldIndex;
        }

         public static ListChange<T> Add(IReadOnlyList<T> list, int newIndex, PooledList<T> newItems) => new ListChange<T>(list, ListAction.Add, newItems, Empty, newIndex, -1);

         public static ListChange<T> Remove(IReadOnlyList<T> list, int oldIndex, PooledList<T> oldItems) => new ListChange<T>(list, ListAction.Remove, Empty, oldItems, -1, oldIndex);

         public static ListChange<T> Reset(IReadOnlyList<T> list, PooledList<T> newItems, PooledList<T> oldItems) => new ListChange<T>(list, ListAction.Reset, newItems, oldItems, 0, 0);

         /// <summary>
         /// NewItems and OldItems are the same pooled list. OldIndex is where the block was and
         /// NewIndex is where it lands.
         /// </summary>
         public static ListChange<T> Move(IReadOnlyList<T> list, int oldIndex, int newIndex, PooledList<T> movingItems) => new ListChange<T>(list, ListAction.Move, movingItems, movingItems, newIndex, oldIndex);

         /// <summary>
         /// A replacement keeps positions, so one index serves as both NewIndex and OldIndex.
         /// </summary>
         public static ListChange<T> Replace(IReadOnlyList<T> list, int onAndOneIndex, PooledList<T> beforeReplaceItems, PooledList<T> afterReplaceItems) => new ListChange<T>(list, ListAction.Replace, afterReplaceItems, beforeReplaceItems, onAndOneIndex, onAndOneIndex);

        public void Deconstruct(out ListAction action, out PooledList<T> newItems, out PooledList<T> oldItems, out int newIndex, out int oldIndex)
             => (action, newItems, oldItems, newIndex, oldIndex) = (Action, NewItems, OldItems, NewIndex, OldIndex);

        public void Dispose()
        {
            NewItems.Dispose();
            OldItems.Dispose();
        }

        public NotifyCollectionChangedEventArgs ToNotifyCollectionChangedEventArgs()
        {
            switch (Action)
            {
                case ListAction.Add:
                    return new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                        NewItems.List.ToArray(),
                        NewIndex);
                case ListAction.Remove:
                    return new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                        OldItems.List.ToArray(),
                        OldIndex);
                case ListAction.Replace:
                    return new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace,
                        NewItems.List.ToArray(),
                        OldItems.List.ToArray(),
                        NewIndex);
                // A move of several items reaches bound views as a Reset. A single item keeps its
                // move indices.
                case ListAction.Move:
                    return NewItems.Count > 1
                        ? new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)
                        : new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move,
                            (object?) NewItems[0], NewIndex, OldIndex);
                case ListAction.Reset:
                    return new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
                default:
                    throw new ArgumentOutOfRangeException();
            }

        }

        public override string ToString()
        {
            return $"{Action}";
        }
    }

    /// <summary>
    /// List that reports every mutation both as a ListChange to subscribers and as
    /// CollectionChanged to bound views.
    /// </summary>
    public class RxList<T> : ObservableBase<ListChange<T>>, IList<T>, IReadOnlyList<T>, System.Collections.IList, INotifyCollectionChanged
    {
        private List<T> list;
        public IEnumerable<T> E => list;
        public IObservable<ListChange<T>> O => this;
        public event NotifyCollectionChangedEventHandler? CollectionChanged;
        
        public RxList(IEnumerable<T> val)
        {
            list = new List<T>(val);
        }

        public RxList() : this(Array.Empty<T>())
        {
            
        }
        
        /// <summary>
        /// Subscribers complete before Clear. The Clear's Reset therefore reaches only
        /// CollectionChanged handlers, but it still releases held RcObject items.
        /// </summary>
        public void OnCompleted()
        {
            _subject.OnCompleted();
            Clear();
            _subject.Dispose();
            CollectionChanged = null;
        }

        private Subject<ListChange<T>> _subject = new Subject<ListChange<T>>();
        
        protected override IDisposable SubscribeCore(IObserver<ListChange<T>> o)
        {
            // Each new subscriber first gets a Reset holding a copy of the current items, then
            // live changes. The snapshot bypasses OnNext, so no counts change.
            using var initData = new ListChange<T>(this, ListAction.Reset, ListPool<T>.Shared.RentCopy(list), ListPool<T>.Shared.Rent(), 0, 0);
            o.OnNext(initData);
            return _subject.Subscribe(o);
        }
        
        //shortcut for forwarding map
        public void Perform <O>(ListChange<O> change, Func<O, T>? indexMap, Func<O, T>? oldIndexMap)
        {
            // Move and Remove carry only positions and counts, so they need no item mapping.
            if (change.Action == ListAction.Move)
            {
                MoveRange(change.OldIndex, change.NewIndex, change.NewItems.Count);
                return;
            }
            else if (change.Action == ListAction.Remove)
            {
                RemoveRange(change.OldIndex, change.OldItems.Count);
                return;
            }
            
            using var newItems = ListPool<T>.Shared.Rent(change.NewItems.Count);
            using var oldItems = ListPool<T>.Shared.Rent(change.OldItems.Count);
            // A null map yields default for every item.
            foreach (var i in change.NewItems)
                newItems.Add(indexMap != null ? indexMap(i) : default!);  // don't wanna add `where class` constrain
            foreach (var i in change.OldItems)
                oldItems.Add(oldIndexMap != null ? oldIndexMap(i) : default!);

            using var forwardedData = new ListChange<T>(this, change.Action, newItems, oldItems, change.NewIndex, change.OldIndex);
            Perform(forwardedData);
        }

        /// <summary>
        /// Replays a change received from another list so this one mirrors it. Reset replaces the
        /// whole content.
        /// </summary>
        public void Perform(ListChange<T> change)
        {
            var (action, newItems, oldItems, newIndex, oldIndex) = change;

            switch (action)
            {
                case ListAction.Remove:
                    RemoveRange(oldIndex, oldItems.Count);
                    break;
                case ListAction.Move:
                    MoveRange(oldIndex, newIndex, newItems.Count);
                    break;
                case ListAction.Add:
                    InsertRange(newIndex, newItems.List);
                    break;
                case ListAction.Replace:
                    ReplaceRange(oldIndex, newItems.List);
                    break;
                case ListAction.Reset:
                    ReplaceAll(newItems.List);
                    break;
            }
        }
        
        /// <summary>
        /// Takes ownership of data and disposes its lists once every listener has run.
        /// </summary>
        protected void OnNext(ListChange<T> data)
        {
            using var dispose = data;

            // New items are retained before anyone is notified and old items are released after.
            // An item present on both sides therefore never passes through zero.
            if(!typeof(T).IsValueType)
                foreach (var i in data.NewItems)
                    if(i is RcObject item) item.Retain();
                
            _subject.OnNext(data);
            
            CollectionChanged?.Invoke(this, data.ToNotifyCollectionChangedEventArgs());

            if (!typeof(T).IsValueType)
                foreach (var i in data.OldItems)
                    if(i is RcObject item) item.Release();
        }
        
        public void AddRange(IEnumerable<T> first)
        {
            // The input is copied first, so a lazy sequence is read once and passing this list
            // itself does not enumerate it while it grows.
            using var immFirst = ListPool<T>.Shared.RentCopy(first);
            
            var start = list.Count;
            foreach (var i in immFirst)
                list.Add(i);
            OnNext(ListChange<T>.Add(this, start, immFirst));
        }
        
        public void ReplaceAll(IEnumerable<T> first)
        {
            // The old content is snapshotted before the list changes, so the Reset carries both
            // old and new items.
            using var old = ListPool<T>.Shared.RentCopy(list);
            list.Clear();
            list.AddRange(first);

            OnNext(ListChange<T>.Reset(this, ListPool<T>.Shared.RentCopy(list),  old));
        }
        
        public void Add(T item)
        {
            list.Add(item);
            OnNext(ListChange<T>.Add(this, list.Count-1, ListPool<T>.Shared.RentCopy(item, 1)));
        }

        public void Clear()
        {
            var old = ListPool<T>.Shared.RentCopy(list);
            list.Clear();
            OnNext(ListChange<T>.Reset(this, ListPool<T>.Shared.Rent(), old));
        }

        public bool Remove(T item)
        {
            // Only the first equal item is removed. If nothing matches, there is no notification.
            var index = list.IndexOf(item);
            if (index >= 0)
            {
                list.RemoveAt(index);
                OnNext(ListChange<T>.Remove(this,index, ListPool<T>.Shared.RentCopy(item, 1)));
                return true;
            }

            return false;
        }

        public void Insert(int index, T item)
        {
            list.Insert(index, item);
            OnNext(ListChange<T>.Add(this, index, ListPool<T>.Shared.RentCopy(item, 1)));
        }
        
        public void InsertRange(int index, IEnumerable<T> collection)
        {
            // Inserting at the end goes through AddRange.
            if (index == list.Count)
            {
                AddRange(collection);
                return;
            }
            using var col = ListPool<T>.Shared.RentCopy(collection);
            list.InsertRange(index, col.List);
            OnNext(ListChange<T>.Add(this, index, col));
        }

        /// <summary>
        /// The action may change the list freely. Subscribers see one Reset with the old and new
        /// contents, not the individual edits.
        /// </summary>
        public void Reset(Action<List<T>> action)
        {
            using var copy = ListPool<T>.Shared.RentCopy(list);
            
            action(list);

            OnNext(ListChange<T>.Reset(this, ListPool<T>.Shared.RentCopy(list), copy));
        }
        
        public void Reset<S>(S state, Action<S, List<T>> action)
        {
            using var copy = ListPool<T>.Shared.RentCopy(list);
            
            action(state, list);

            OnNext(ListChange<T>.Reset(this, ListPool<T>.Shared.RentCopy(list), copy));
        }
        
        public void RemoveRange(int index, int count)
        {
            // A zero or negative count does nothing and sends no notification.
            if (count <= 0)
                return;
            
            using var old = ListPool<T>.Shared.Rent(count);
            for (var i = index; i < index + count; i++) old.Add(list[i]);

            list.RemoveRange(index, count);
            
            OnNext(ListChange<T>.Remove(this, index, old));
        }

        public void RemoveAt(int index)
        {
            RemoveRange(index, 1);
        }

        public void Move(int oldIndex, int newIndex)
        {
            MoveRange(oldIndex, newIndex, 1);
        }
        
        /// <summary>
        /// newIndex is a position in the list after the block is taken out. With [a,b,c,d],
        /// MoveRange(0,2,1) gives [b,c,a,d].
        /// </summary>
        public void MoveRange(int oldIndex, int newIndex, int count)
        {
            // Equal indices do nothing and send no notification.
            if (oldIndex == newIndex) return;
            
            // The bounds are checked against the count before removal. In the example, 4 < 2+1 is
            // false, so the move proceeds.
            if (list.Count < newIndex + count) 
                throw new IndexOutOfRangeException();
            
            using var old = ListPool<T>.Shared.Rent(count);
            for (var i = oldIndex; i < oldIndex + count; i++) old.Add(list[i]);

            list.RemoveRange(oldIndex, count);
            
            if (newIndex == list.Count)
                list.AddRange(old.List);
            else
                list.InsertRange(newIndex, old.List);
            
            OnNext(ListChange<T>.Move(this, oldIndex, newIndex, old));
        }

        public void ReplaceRange(int index, IEnumerable<T> collection)
        {
            var inrange = ListPool<T>.Shared.Rent(collection is System.Collections.ICollection c ? c.Count : -1);
            try
            {
                var before = list.Count;
                list.ReplaceRange(index, collection, ref inrange);
                // The items now occupying the range, one for each entry in inrange, and those
                // appended past the end become the new items of the Replace.
                var outrange = ListPool<T>.Shared.Rent(inrange.Count);
                for (var i = index; i < inrange.Count + list.Count - before + index; i++)
                    outrange.Add(list[i]);
                OnNext(ListChange<T>.Replace(this, index, inrange, outrange));
            }
            finally
            {
                inrange?.Dispose();
            }
        }
        
        public T this[int index]
        {
            get => list[index];
            // A Replace is reported even when the new value equals the old one.
            set
            {
                var v = list[index];
                list[index] = value;
                OnNext(ListChange<T>.Replace(this, index, 
                    ListPool<T>.Shared.RentCopy(v, 1),
                    ListPool<T>.Shared.RentCopy(value, 1)));
            }
        }

        public bool Contains(T item) => list.Contains(item);
        
        public T? Find(Predicate<T> p)=> list.Find(p);

        public int FindIndex(Predicate<T> p) => list.FindIndex(p);

        public void CopyTo(T[] array, int arrayIndex) => list.CopyTo(array, arrayIndex);

        public int Count => list.Count;
        public bool IsReadOnly => false;
        public List<T>.Enumerator GetEnumerator() => list.GetEnumerator();
        System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator() => list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => list.GetEnumerator();
        public int IndexOf(T item) => list.IndexOf(item);
        
        /// <summary>
        /// Returns the index of the appended item. A value of the wrong type throws at the cast.
        /// </summary>
        public int Add(object? value)
        {
            Add((T)value!);
            return this.Count-1;
        }

        public bool Contains(object? value) => Contains((T)value!);

        /// <summary>
        /// Unlike Contains and Remove, a value of the wrong type gives -1 instead of throwing.
        /// </summary>
        public int IndexOf(object? value)
        {
            if (!(value is T t))
                return -1;
            return this.IndexOf(t);
        }

        public void Insert(int index, object? value) => Insert(index, (T)value!);

        public void Remove(object? value) => this.Remove((T)value!);

        public bool IsFixedSize => false;

        void System.Collections.ICollection.CopyTo(Array array, int index) => ((System.Collections.ICollection)list).CopyTo(array, index);

        public bool IsSynchronized => false;

        public object SyncRoot => this;

        object? System.Collections.IList.this[int index]
        {
            get => this[index];
            set => this[index] = (T)value!;
        }

        public override string ToString()
        {
            return $"[{typeof(T).GetFriendlyName()} *{Count}]$";
        }
    }
}
