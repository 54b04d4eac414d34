/*
 * Holds the PDF address given at construction and raises a change notification whenever it is
 * replaced.
 */
using ReactiveUI;

namespace CaptivatePrime
{
    public class PdfViewerViewModel : BaseViewModel
    {
        private string _pdfUrl;
        public string PdfUrl { get { return _pdfUrl; } set { this.RaiseAndSetIfChanged(ref _pdfUrl, value); } }
        public PdfViewerViewModel(string pdfUrl)
        {
            PdfUrl = pdfUrl;
        }
    }
}
