/*
 * Holds the address of a social web page and whether it is a PDF, both set at construction; the
 * back command closes the page by popping it from the modal stack through the inherited navigation
 * service.
 */
using System;
using System.ComponentModel;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public class SocialWebpageViewModel : BaseViewModel
    {
        private bool _isPdf;
        private string _uri;

        public bool IsPdf { get { return _isPdf; } set { this.RaiseAndSetIfChanged(ref _isPdf, value); } }
        public string Uri { get { return _uri; } set { this.RaiseAndSetIfChanged(ref _uri, value); } }

        public event PropertyChangedEventHandler PropertyChanged;

        public SocialWebpageViewModel(string uri, bool isPdf)
        {
            Uri = uri;
            IsPdf = isPdf;

            this.BackButton = ReactiveCommand.Create(() => {
                _navService.PopModalAsync();
            });
        }
    }
}
