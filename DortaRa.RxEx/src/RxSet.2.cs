/*
 * Wraps an RxList so it holds no duplicates. Every add, insert, indexed set and bulk replace first
 * checks membership and silently skips values already present. Reads, removal, enumeration and
 * change subscriptions delegate to the inner list. ReplaceAll hands the replacement to
 * RxList.Reset together with a static callback that deduplicates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using DortaRa.StdEx;

namespace DortaRa.RxEx
{
    /// <summary>
    /// A <see cref="RxList{T}"/>-backed set.
    /// </summary>
    public class RxSet<T>: IList<T>, IReadOnlyList<T>, IObservable<ListChange<T>>
    {
        private RxList<T> list = new RxList<T>();
        public IEnumerable<T> E => list;
        public IObservable<ListChange<T>> O => list;
        public IDisposable Subscribe(IObserver<ListChange<T>> o) => list.Subscribe(o);
        public List<T>.Enumerator GetEnumerator() => list.GetEnumerator();
        System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator() => list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => list.GetEnumerator();
        public void OnCompleted()=> list.OnCompleted();
        
        public void Add(T item)
        {
            if(!list.Contains(item))
                list.Add(item);
        }

        /// <summary>
        /// Copies the input first, then keeps each element that is not yet in the output and not in
        /// the inner list. Example: if the inner list holds {1,2} when this runs, input [2,3,3,4]
        /// yields [3,4].
        /// </summary>
        private PooledList<T> Dedup(IEnumerable<T> replacement)
        {
            // The copy goes back to the pool when this method exits. The returned list is rented,
            // and the caller must dispose it.
            using var copy = ListPool<T>.Shared.RentCopy(replacement);
            var ret = ListPool<T>.Shared.Rent(copy.Count);
            foreach(var i in copy)
                if(!ret.Contains(i) && !list.Contains(i))
                    ret.Add(i);

            return ret;
        }
        
        public void ReplaceAll(IEnumerable<T> first)
        {
            list.Reset((this, first), replaceAll);
        }
                
        public void Clear()
        {
            list.Clear();
        }

        public bool Contains(T item) => list.Contains(item);

        public void CopyTo(T[] array, int arrayIndex) => list.CopyTo(array, arrayIndex);

        public bool Remove(T item)
        {
            return list.Remove(item);
        }

        public int Count => list.Count;

        public bool IsReadOnly => false;
        public int IndexOf(T item) => list.IndexOf(item);

        public void Insert(int index, T item)
        {
            if(!list.Contains(item))
                list.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            list.RemoveAt(index);
        }

        public T this[int index]
        {
            get => list[index];
            // If the value already appears anywhere, including at this index, the assignment is
            // ignored.
            set
            {
                if (!list.Contains(value))
                    list[index] = value;
            }
        }

        /// <summary>
        /// Static and fed through a state tuple, so no closure is created per call. It clears the
        /// list that Reset supplies, then fills it with the deduplicated items and disposes the
        /// rented result.
        /// </summary>
        private static Action<(RxSet<T> this_, IEnumerable<T> first), List<T>> replaceAll = (state, l) =>
        {
            l.Clear();
            using var dedupFirst = state.this_.Dedup(state.first);
            l.AddRange(dedupFirst.List);
        };
    }
}
