/*
 * Holds the learning object and the resource that a file-upload page works with, both given to the
 * constructor, with change notification if either is reassigned; CaptureMedia is a flag the view
 * can bind, and starts as false because nothing here sets it.
 */
using System.Reactive.Linq;
using ReactiveUI;
using CaptivatePrime.Model;
namespace CaptivatePrime.ViewModels
{
    public class FileUploadViewModel : BaseViewModel
    {
        bool _captureMedia;
        LearningObject _learningObjectInfo;
        LearningObjectResource _loResource;

        public bool CaptureMedia
        {
            get => _captureMedia;
            set => this.RaiseAndSetIfChanged(ref _captureMedia, value);
        }
        public LearningObject LOInfo
        {
            get => _learningObjectInfo;
            set => this.RaiseAndSetIfChanged(ref _learningObjectInfo, value);
        }
        public LearningObjectResource LOResource
        {
            get => _loResource;
            set => this.RaiseAndSetIfChanged(ref _loResource, value);
        }

        public FileUploadViewModel(LearningObject lo, LearningObjectResource loResource)
        {
            LOInfo = lo;
            LOResource = loResource;
        }
    }
}
