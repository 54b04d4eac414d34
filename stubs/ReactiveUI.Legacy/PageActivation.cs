/*
 * Stand-in for the Xamarin.Forms activation of older ReactiveUI: a page's WhenActivated blocks run
 * when it appears and are disposed when it disappears. Registered when this assembly loads.
 */
using System;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using Splat;
using Xamarin.Forms;

namespace ReactiveUI
{
    public sealed class PageActivationForViewFetcher : IActivationForViewFetcher
    {
        [ModuleInitializer]
        internal static void Register()
        {
            Locator.CurrentMutable.Register(() => new PageActivationForViewFetcher(), typeof(IActivationForViewFetcher));
        }

        public int GetAffinityForView(Type view)
        {
            return typeof(Page).IsAssignableFrom(view) ? 10 : 0;
        }

        public IObservable<bool> GetActivationForView(IActivatableView view)
        {
            var page = (Page)view;
            return Observable.Merge(
                Observable.FromEventPattern(h => page.Appearing += h, h => page.Appearing -= h).Select(_ => true),
                Observable.FromEventPattern(h => page.Disappearing += h, h => page.Disappearing -= h).Select(_ => false))
                .DistinctUntilChanged();
        }
    }
}
