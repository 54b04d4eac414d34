/*
 * A ListView whose Scrolled event fires only when a caller passes the scroll arguments to the
 * public OnScrolled. The caching strategy must be chosen when it is constructed.
 */
using System;
using System.Net.Http;
using Xamarin.Forms;
using FFImageLoading.Forms;
using System.Reactive.Disposables;
using ReactiveUI;

namespace CaptivatePrime
{
    public class CustomListView : ListView
    {        
        public event EventHandler<ScrolledEventArgs> Scrolled;

        public CustomListView(ListViewCachingStrategy strategy) : base(strategy)
        {            
        }

        public void OnScrolled(ScrolledEventArgs args)
        {
            // With no subscribers the call does nothing.
            Scrolled?.Invoke(this, args);
        }
    }
}
