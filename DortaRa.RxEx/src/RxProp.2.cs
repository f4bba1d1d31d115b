/*
 * Provides an observable mutable value that replays its current value to each new subscriber and
 * pushes every accepted change. A set first asks an optional handler with WillChange, then stores
 * the value and moves a reference from the old RcObject to the new one. It then notifies
 * subscribers and reports DidChange to the handler. Completing or failing drops the subject,
 * clears the handler and releases the held RcObject. Afterwards reads and writes throw
 * ObjectDisposedException, and new subscriptions get an empty disposable.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;

namespace DortaRa.RxEx
{
    public enum PropChange
    {
        WillChange,
        BlockChange,
        DidChange
    }
    
    public sealed class RxProp<T> : IObserver<T>, IObservable<T>
    {
        private static readonly bool s_isRcObject = typeof(T) == typeof(RcObject) || 
                                                    typeof(T).IsSubclassOf(typeof(RcObject));
        private static readonly EqualityComparer<T> cmp = EqualityComparer<T>.Default;

        public T Value
        {
            get => _subject != null ? this._value : throw new ObjectDisposedException($"this instance of {GetType()} has been disposed.");
            set => OnNext(value);
        }

        /// <summary>
        /// Returns the current value and also hands it out through old; the property itself is not
        /// changed.
        /// </summary>
        public T Let(out T old)
        {
            var ret = old = Value;
            return ret;
        }

        /// <summary>
        /// Goes through the Value setter, so an equal value or a vetoing handler leaves the
        /// property unchanged while the prior value is still returned.
        /// </summary>
        public T Swap(T new_)
        {
            var ret = Value;
            Value = new_;
            return ret;
        }
        
        public delegate PropChange PropChangeHandler (object sender, T old, T new_, PropChange p);

        public PropChangeHandler? ChangeHandler;
        private T _value = default!;
        private Subject<T>? _subject = new Subject<T>();
        /// <summary>
        /// Takes its own reference on an RcObject initial value. That reference is balanced by the
        /// Release in stop or when the value is replaced. The other constructors leave the value at
        /// default.
        /// </summary>
        public RxProp(T val)
        {
            _value = val;
            if (val is RcObject r) r.Retain();
        }
        
        public RxProp(){}
        public RxProp(PropChangeHandler handler)=> ChangeHandler = handler;
        
        public void OnNext(T value)
        {
            if(_subject == null)
                throw new ObjectDisposedException($"this instance of {GetType()} has been disposed.");
            
            // Equal values return before the handler runs, so a repeated set fires no
            // notification.
            if (cmp.Equals(_value, value)) return;
            var old = Value;
            
            // Any answer from the handler other than WillChange stops here: the old value is kept,
            // and there are no count changes and no notification.
            if (ChangeHandler != null && ChangeHandler(this, old, value, PropChange.WillChange) != PropChange.WillChange)
                return;
            _value = value;

            if (!typeof(T).IsValueType)
            {
                if (value is RcObject r1) r1.Retain();
                if (old is RcObject r2) r2.Release();
            }
            
            _subject.OnNext(value);
            ChangeHandler?.Invoke(this, old, value, PropChange.DidChange); 
        }

        public void OnError(Exception error)
        {
            stop()?.OnError(error);
            // After failing the subscribers, the same exception is rethrown to the caller.
            throw error;
        }

        public void OnCompleted() => stop()?.OnCompleted();
        
        private Subject<T>? stop()
        {
            if (_subject == null) return null;
            var ret = _subject;
            _subject = null;
            ChangeHandler = null;
            
            // Releases the reference this property took, so a completed property no longer keeps
            // its RcObject alive.
            if(!typeof(T).IsValueType) if (_value is RcObject r) r.Release();

            return ret;
        }
        
        public IDisposable Subscribe(IObserver<T> o)
        {
            if (_subject != null)
            {
                var sub = _subject.Subscribe(o);
                // Subscribes first, then pushes the current value to this observer only. If that
                // push throws, the subscription is undone before rethrowing.
                try{ o.OnNext(_value); }catch{sub.Dispose(); throw; }
                return sub;
            }

            return Disposable.Empty;
        }
        
        public override string ToString()
        {
            // Reads Value, so calling ToString on a stopped property throws.
            return $"{Value}$";
        }

        public bool Eq(T that)=> cmp.Equals(Value, that);
        public bool Neq(T that)=> !Eq(that);
    }

    public static class RxPropExtensions
    {
        /// <summary>
        /// Example: false becomes true. Because this goes through Swap, a vetoing handler keeps the
        /// old value.
        /// </summary>
        public static void Invert(this RxProp<bool> self)=>self.Swap(!self.Value);
    }
}
