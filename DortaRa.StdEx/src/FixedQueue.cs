using System.Collections;
using System.Collections.Generic;

namespace DortaRa.StdEx
{
	public class FixedQueue<T> : IEnumerable<T>
	{
		int _size;
		Queue<T> _q;
		T[] _buffer;
		static readonly EqualityComparer<T> cmp = EqualityComparer<T>.Default;

		public FixedQueue(int size)
		{
			this._q = new Queue<T>(_size = size);
		}

		public void Enqueue(T item)
		{
			// Zero capacity keeps nothing.
			if (_size == 0) return;
			if (_q.Count == _size) _q.Dequeue();
			_q.Enqueue(item);
		}

		public bool EndsWith(IList<T> suffix)
		{
			// An empty sequence always matches.
			if (suffix.Count > Count) return false;
			// Copies right-aligned into the buffer, so the newest item always lands at index _size
			// - 1 and the last suffix.Count slots hold the most recent items. Example: size 5, count 3
			// fills slots 2..4.
			_q.CopyTo(_buffer ?? (_buffer = new T[_size]), _size - Count);
			var i = suffix.Count;
			while (i-- > 0 && cmp.Equals(suffix[i], _buffer[_size - suffix.Count + i])) ;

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
