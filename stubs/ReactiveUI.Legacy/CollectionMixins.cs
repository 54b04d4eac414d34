/*
 * Stand-in for collection helpers of older ReactiveUI: ObserveCollectionChanges turns the
 * CollectionChanged event into an observable, and CreateDerivedCollection makes a list that
 * follows a ReactiveList through a filter, a selector and an optional order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI.Legacy;

namespace ReactiveUI
{
    public static class CollectionMixins
    {
        public static IObservable<EventPattern<NotifyCollectionChangedEventArgs>> ObserveCollectionChanges(this INotifyCollectionChanged source)
        {
            return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => source.CollectionChanged += h,
                h => source.CollectionChanged -= h);
        }

        public static ReactiveDerivedCollection<TNew> CreateDerivedCollection<T, TNew>(this ReactiveList<T> source,
            Func<T, TNew> selector, Func<T, bool> filter = null, Func<TNew, TNew, int> orderer = null)
        {
            return new ReactiveDerivedCollection<TNew>(source, () => Derive(source, selector, filter, orderer));
        }

        private static List<TNew> Derive<T, TNew>(IEnumerable<T> source, Func<T, TNew> selector,
            Func<T, bool> filter, Func<TNew, TNew, int> orderer)
        {
            var result = new List<TNew>();
            foreach (var item in source)
            {
                if (filter == null || filter(item))
                {
                    result.Add(selector(item));
                }
            }
            if (orderer != null)
            {
                // OrderBy is stable, so equal items keep the source order.
                result = result.OrderBy(x => x, Comparer<TNew>.Create(new Comparison<TNew>(orderer))).ToList();
            }
            return result;
        }
    }
}
