/*
 * The view model of the full-screen audio page (FullScreenAudio), a modal drawn by its
 * renderer: it holds the audio to play and closes the modal on back.
 */
using ReactiveUI;

namespace CaptivatePrime.ViewModels
{
    public class FullScreenAudioViewModel : BaseViewModel
    {
        string _src;

        public string Src
        {
            get { return _src; }
            set { this.RaiseAndSetIfChanged(ref _src, value); }
        }

        public FullScreenAudioViewModel(string src)
        {
            Src = src;
            BackButton = ReactiveCommand.Create(() => _navService.PopModalAsync());
        }
    }
}
