using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using static System.Reactive.Disposables.Disposable;

namespace DortaRa.RxEx
{
    /// <summary>
    /// Holds one value and sends it to each new subscriber and on every change. After OnCompleted
    /// or OnError, reading or setting Value throws.
    /// </summary>
    public sealed class RxProp<T> : System.Reactive.ObservableBase<T>, ISubject<T, T>, IComplete, IRxProp
    {
        private static readonly EqualityComparer<T> cmp = EqualityComparer<T>.Default;

        public delegate PropChange PropChangeHandler( object sender, T oldV, T newV, PropChange change );

        private T                 _value;
        private Subject<T>?       _subject = new Subject<T>();
        public  PropChangeHandler ChangeHandler;


        public T Value
        {
            get => _subject is null ? throw new ObjectDisposedException( $"this instance of {GetType()} has been disposed." ) : _value;
            set => OnNext( value );
        }

        public T Let( out T value )                          { return value = Value; }
        public T Swap( T newValue )                          { var old = Value; Value = newValue; return old; }

        public RxProp( T initial )                           { _value = initial; (initial as RcObject)?.Retain(); }
        public RxProp()                                      { }
        public RxProp( PropChangeHandler onChanging )        { ChangeHandler = onChanging;  }
        public RxProp(T val, PropChangeHandler handler) : this( val ) { ChangeHandler = handler; }


        public void OnNext( T value )
        {
            if( _subject is null ) throw new ObjectDisposedException( $"this instance of {GetType()} has been disposed." );

            // An equal value is ignored: no handler call and no event.
            if( cmp.Equals( _value, value ) ) return;
            
            var old = Value;

            // The handler sees the old and new values. Any answer but WillChange blocks the change:
            // the old value stays, with no retain, release or notification.
            if( ChangeHandler != null && ChangeHandler( this, old, value, PropChange.WillChange ) != PropChange.WillChange )
                return;

            _value = value;
                
            (value as RcObject)?.Retain();
            (old as RcObject)?.Release();

            // Observers run before the DidChange handler call.
            _subject.OnNext( value );

            ChangeHandler?.Invoke( this, old, value, PropChange.DidChange );
        }

        public void OnError( Exception error )
        {
            stop()?.OnError( error );
            // Rethrows after forwarding, so the caller also sees the error.
            throw error;
        }

        public void OnCompleted() => stop()?.OnCompleted();
        
        public Type ValueType => typeof(T);
        
        public object? ValueObject
        {
            get => Value;
            set => Value = (T) value!;
        }
        
        public bool IsValueEqualsDefault => EqualityComparer<T>.Default.Equals(default!, Value);

        /// <summary>
        /// Sends the current value to the subscribers again, with no handler call.
        /// </summary>
        public void ReEmit() => _subject?.OnNext( _value );

        /// <summary>
        /// Takes effect once, and later calls return null. Releases a held RcObject value and drops
        /// the handler.
        /// </summary>
        private Subject<T>? stop()
        {
            if( _subject is null ) return null;
            
            var result = _subject;

            _subject = null;
            ChangeHandler = null!;
            
            if(_value is RcObject rc) rc.Released();

            return result;
        }

        protected override IDisposable SubscribeCore( IObserver<T> observer )
        {
            // Subscribers get the current value first. After completion they get nothing.
            if( _subject != null ) observer.OnNext( _value );
            return _subject?.Subscribe( observer ) ?? Empty;
        }


        public override string ToString() => $"{Value}$";

        public bool Eq( T other )  => cmp.Equals( Value, other );
        public bool Neq( T other ) => !Eq( other );
    }
    
    
    public static class RxPropExtensions
    {
        public static void Invert( this RxProp< bool > prop ) => prop.Swap( !prop.Value );
    } 
}
