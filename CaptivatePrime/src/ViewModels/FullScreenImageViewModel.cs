/*
 * The view model of the full-screen image page (FullScreenImage), a modal drawn by its
 * renderer: it holds an image (a web address or a local file) and closes the modal on back.
 */
using ReactiveUI;

namespace CaptivatePrime.ViewModels
{
    public class FullScreenImageViewModel : BaseViewModel
    {
        string _imagePath;

        public string ImagePath
        {
            get { return _imagePath; }
            set { this.RaiseAndSetIfChanged(ref _imagePath, value); }
        }

        public FullScreenImageViewModel(string imagePath)
        {
            ImagePath = imagePath;
            BackButton = ReactiveCommand.Create(() => _navService.PopModalAsync());
        }
    }
}
