using System.Collections.Generic;
using System.Threading;
using DortaRa.StdEx;
using static System.Console;

namespace DortaRa.RxEx
{
	public static class RcObjectExtensions
	{
		static List< IRefCounted > objs = new List< IRefCounted >();
		static SendOrPostCallback  releaseLater = OnReleaseLater;
		static bool                releasing;
		
		
		public static T Retained< T >( this T o ) where T : IRefCounted
		{
			o.Retain();
			return o;
		}

		public static T Released< T >( this T o ) where T : IRefCounted
		{
			o.Release();
			return o;
		}

		public static T ReleaseLater< T >( this T o ) where T : IRefCounted
		{
			objs.Add( o );
			// Only the first queued object posts the callback, and later ones join the same batch.
			// The calling thread needs a current SynchronizationContext.
			if( objs.Count == 1 ) SynchronizationContext.Current.Post( releaseLater, null );
			return o;
		}

		static void OnReleaseLater( object _ )
		{
			if( RcObject.Debug ) WriteLine( $"[{nameof(RcObject)}] ReleaseLater ({objs.Count} objects)" );
			
			releasing = true;
			try
			{
				int start = 0;
				int count;
				// Releases newest first. Objects queued while a pass runs are released in further
				// passes until the list stops growing.
				do
				{
					count = objs.Count;
					for( int i = count - 1; i >= start; i-- ) objs[i].Released();
					start = count;
				}
				while( count != objs.Count );
				
			}
			finally
			{
				objs.Clear();
				releasing = false;
			}
			
			if( RcObject.Debug ) WriteLine();
		}
	}
}
