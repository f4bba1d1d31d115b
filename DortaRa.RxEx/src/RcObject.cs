using System;
using System.Reactive;
using System.Reactive.Subjects;
using static System.Console;
using static System.Threading.Thread;

namespace DortaRa.RxEx
{
	public class RcObject : IRefCounted
	{
		public static bool    Debug    { get; } = false;
		public         IObservable< Unit > Rc { get { return  _subject; } }
		public int   RcValue { get { return _rc; } }
		
		/// <summary>
		/// Starts at one, so the creator holds the first reference and must release it.
		/// </summary>
		int _rc = 1;
		/// <summary>
		/// Retain and Release must run on the thread that constructed the object, or they throw.
		/// </summary>
		int _tid = CurrentThread.ManagedThreadId;

		Subject<Unit> _subject = new Subject<Unit>();

		
		public void Retain()
		{
			EnsureThread();
			EnsureRcNotZero();
			
			_rc++;

			if( Debug )
			{
				ForegroundColor = ConsoleColor.DarkMagenta;
				WriteLine( $"[{nameof(RcObject)}] Retain (Rc->{_rc}) {this}" );
				ResetColor();
			}
		}
		public void Release()
		{
			EnsureThread();
			EnsureRcNotZero();
			_rc--;

			if( Debug )
			{
				ForegroundColor = ConsoleColor.DarkMagenta;
				WriteLine( $"[{nameof(RcObject)}] Release (Rc->{_rc}) {this}" );
				ResetColor();
			}

			// The hooks and the Rc signal fire once, when the count reaches zero. Any later Retain
			// or Release throws ObjectDisposedException.
			if( _rc == 0 )
			{
				RcWillClear();

				_subject.OnNext( new Unit() );
				_subject.OnCompleted();
				
				RcDidClear();
			}
		}

		protected void EnsureThread()
		{
			if( _tid != CurrentThread.ManagedThreadId ) throw new Exception( $"{nameof(RcObject)} is not thread safe.({this})" );
		}
		protected void EnsureRcNotZero()
		{
			if( RcValue == 0 ) throw new ObjectDisposedException( $"this {nameof(RcObject)} ({this}) has been destroyed." );
		}
		
		protected virtual void RcDidClear(){}
		protected virtual void RcWillClear(){}
	}

	
}
