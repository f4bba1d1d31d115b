/*
 * Provides chainable retain/release helpers plus a deferred release queue. ReleaseLater collects
 * objects in a static list and, on the first add, posts one callback to the current
 * SynchronizationContext. That callback releases every queued object, including ones queued while
 * it runs, then empties the list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DortaRa.StdEx;

namespace DortaRa.RxEx
{
    public static class RcObjectExtensions
    {
        public static T Retained<T>(this T self) where T: IRefCounted
        {
            self.Retain();
            return self;
        }
        
        public static T Released<T>(this T self) where T: IRefCounted
        {
            self.Release();
            return self;
        }

        private static bool releasing;
        private static List<IRefCounted> objs = new List<IRefCounted>();
        
        /// <summary>
        /// Walks the list back to front, then rescans any items appended during the pass (a Release
        /// can call ReleaseLater again, which posts nothing because Count is above one). It repeats
        /// until the count stops growing. Example: with 3 items where one release adds another,
        /// pass one covers indexes 2..0 and pass two covers 3..3.
        /// </summary>
        private static SendOrPostCallback releaseLater = o =>
        {
            if(RcObject.Debug) Console.WriteLine($"[{nameof(RcObject)}] ReleaseLater ({objs.Count} objects)");
            
            releasing = true;
            try
            {
                var start = 0;
                var n = 0;
                do
                {
                    n = objs.Count;
                    for (var i = n - 1; i >= start; i--)
                    {
                        objs[i].Released();
                    }
                    start = n;

                } while (n != objs.Count);
            }
            finally
            {
                // Clearing in finally means the next ReleaseLater sees Count == 1 and posts a
                // fresh callback, even if a release threw.
                objs.Clear();
                releasing = false;
            }
            
            if(RcObject.Debug) Console.WriteLine();
        };
        
        public static T ReleaseLater<T>(this T self) where T: IRefCounted
        {
            objs.Add(self);

            // SynchronizationContext.Current is assumed non-null here; without a context this line
            // throws NullReferenceException.
            if (objs.Count == 1) 
                SynchronizationContext.Current!.Post(releaseLater, null);
            
            return self;
        }
    }
}
