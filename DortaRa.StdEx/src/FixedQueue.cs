using System.Collections;
using System.Collections.Generic;

namespace DortaRa.StdEx
{
	public class FixedQueue<T> : IEnumerable<T>
	{
		int _size;
		Queue<T> _q;
		T[] _tmp;
		static readonly EqualityComparer<T> cmp = EqualityComparer<T>.Default;

		public FixedQueue(int a)
		{
			this._q = new Queue<T>(_size = a);
		}

		public void Enqueue(T a)
		{
			// Zero capacity keeps nothing.
			if (_size == 0) return;
			if (_q.Count == _size) _q.Dequeue();
			_q.Enqueue(a);
		}

		public bool EndsWith(IList<T> a)
		{
			// An empty sequence always matches.
			if (a.Count > Count) return false;
			// Copies right-aligned into the buffer, so the newest item always lands at index _size
			// - 1 and the last a.Count slots hold the most recent items. Example: size 5, count 3
			// fills slots 2..4.
			_q.CopyTo(_tmp ?? (_tmp = new T[_size]), _size - Count);
			var i = a.Count;
			while (i-- > 0 && cmp.Equals(a[i], _tmp[_size - a.Count + i])) ;

			return i == -1;
		}

		public void Clear() => _q.Clear();

		public int Count => _q.Count;
		
		public Queue<T>.Enumerator GetEnumerator()
		{
			return _q.GetEnumerator();
		}

		IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
			return GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
