/*
 * Flattens each element into the selector's inner sequence. If the selector returns a null
 * observable, a one-element sequence holding null is used instead, so SelectMany never receives
 * null.
 */
using System;
using DortaRa.StdEx;
using static System.Reactive.Linq.Observable;

namespace DortaRa.RxEx
{
    public static class ObservableExtensions
    {
        public static IObservable<O> SelectManyNullSafe<I, O>(this IObservable<I> self, Func<I, IObservable<O?>> selector) where O : class
        {
            return self.SelectMany(i =>
            {
                var ret = selector(i);

                if (ret == null)
                    ret = Return<O?>(null);
                
                return ret;
            });
        }
    }
}
