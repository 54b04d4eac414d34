/*
 * The view model of the full-screen video page (FullScreenVideo), a modal drawn by its
 * renderer: it holds the video to play and closes the modal on back.
 */
using ReactiveUI;

namespace CaptivatePrime.ViewModels
{
    public class FullScreenVideoViewModel : BaseViewModel
    {
        string _src;

        public string Src
        {
            get { return _src; }
            set { this.RaiseAndSetIfChanged(ref _src, value); }
        }

        public FullScreenVideoViewModel(string src)
        {
            Src = src;
            BackButton = ReactiveCommand.Create(() => _navService.PopModalAsync());
        }
    }
}
