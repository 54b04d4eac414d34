/*
 * Holds one web address given at construction; setting WebUrl raises a change notification through
 * RaiseAndSetIfChanged.
 */
using System;

using Xamarin.Forms;

using ReactiveUI;
using Splat;

namespace CaptivatePrime
{
    public class WKWebPageViewModel : BaseViewModel
    {
        private string _webUrl;
        public String WebUrl
        {
            get { return _webUrl; }
            set { this.RaiseAndSetIfChanged(ref _webUrl, value); }
        }

        public WKWebPageViewModel(string url)
        {
            this.WebUrl = url;
        }
    }
}
