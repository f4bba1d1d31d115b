/*
 * Provides a single-thread reference-counted object whose count starts at one. Retain and Release
 * adjust the count, but only from the thread that built the object. The Release that reaches zero
 * calls RcWillClear, emits once on Rc and completes it, then calls RcDidClear. After that, both
 * calls throw ObjectDisposedException.
 */
using System;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading;

namespace DortaRa.RxEx
{
    public class RcObject : IRefCounted
    {
        /// <summary>
        /// The subject is created lazily. If nothing read Rc before the count hits zero, no subject
        /// exists and only the two hooks run.
        /// </summary>
        public IObservable<Unit> Rc { get { return _subject ??= new Subject<Unit>(); } }
        
        public int RcValue { get => _rc; }
        
        protected void EnsureThread()
        {
            // Compares against the thread id captured at construction, so a call from any other
            // thread throws.
            if (_tid != Thread.CurrentThread.ManagedThreadId)
                throw new Exception($"{nameof(RcObject)} is not thread safe.({this})");
        }

        protected void EnsureRcNotZero()
        {
            if (RcValue == 0)
                throw new ObjectDisposedException($"this RcObject ({this}) has been destroyed.");
        }
        
        private int _tid = Thread.CurrentThread.ManagedThreadId;
        private Subject<Unit>? _subject;
        public static bool Debug { get; } = false;
        
        public RcObject() {}
        public void Retain()
        {
            EnsureThread();
            EnsureRcNotZero();
            _rc++;
            if (Debug)
            {
                Console.ForegroundColor = ConsoleColor.DarkMagenta;
                Console.WriteLine($"[{nameof(RcObject)}] Retain (Rc->{_rc}) {this}");
                Console.ResetColor();
            }
        }

        public void Release()
        {
            EnsureThread();
            EnsureRcNotZero();
            _rc--;
            if (Debug)
            {
                Console.ForegroundColor = ConsoleColor.DarkMagenta;
                Console.WriteLine($"[{nameof(RcObject)}] Release (Rc->{_rc}) {this}");
                Console.ResetColor();
            }
            
            // Example: a new object (count 1) retained once goes 1→2, and two releases go 2→1→0.
            // Only the second release runs this teardown.
            if (_rc == 0)
            {
                RcWillClear();
                _subject?.OnNext(Unit.Default);
                _subject?.OnCompleted();
                RcDidClear();
            }
        }

        /// <summary>
        /// Starts at one, so the creator owns the first reference without calling Retain.
        /// </summary>
        private int _rc = 1;

        protected virtual void RcDidClear(){}

        protected virtual void RcWillClear()
        {
            
        }
    }
}
