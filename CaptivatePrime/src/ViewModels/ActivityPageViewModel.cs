/*
 * View model for a page that shows one resource of a learning object and lets the user upload a
 * file for it. The constructor wires GetLearningObject to load the object through DataStore, runs
 * it once, and on each result selects the resource whose id matches loresourceid and recomputes
 * the two upload flags. UploadFile opens the upload page only when online and sets
 * IsRefreshNeeded, so a later RefreshPage call reloads the object once. Load failures and offline
 * upload attempts both set ErrorHandling.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using ReactiveUI;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using System.Reactive.Linq;
namespace CaptivatePrime.ViewModels
{
    public class ActivityPageViewModel : BaseViewModel
    {
        string _learningObjectId;
        public string LearningObjectId { get { return _learningObjectId; } set { this.RaiseAndSetIfChanged(ref _learningObjectId, value); } }

        LearningObject _learningObjectInfo;
        public LearningObject LearningObjectInfo { get { return _learningObjectInfo; } set { this.RaiseAndSetIfChanged(ref _learningObjectInfo, value); } }

        LearningObjectResource _loResource;
        public LearningObjectResource LOResource { get { return _loResource; } set { this.RaiseAndSetIfChanged(ref _loResource, value); } }

        bool _uploadFileEnabled;
        public bool UploadFileEnabled { get { return _uploadFileEnabled; } set { this.RaiseAndSetIfChanged(ref _uploadFileEnabled, value); } }

        bool _uploadFileTextEnabled;
        public bool UploadFileTextEnabled { get { return _uploadFileTextEnabled; } set { this.RaiseAndSetIfChanged(ref _uploadFileTextEnabled, value); } }

        bool _isRefreshNeeded;
        public bool IsRefreshNeeded { get { return _isRefreshNeeded; } set { this.RaiseAndSetIfChanged(ref _isRefreshNeeded, value); } }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> UploadFile { get; protected set; }
        public ReactiveCommand<string, LearningObject> GetLearningObject { get; protected set; }

        public ActivityPageViewModel(string loid, string loresourceid)
        {
            LearningObjectId = loid;

            GetLearningObject = ReactiveCommand.CreateFromTask<string, LearningObject>(s =>
                DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(s), FuncExtensions.Partial<string, Task<HttpResponseMessage>>(FetchFunctions.GetLearningObject, s), true, false)
            );

            GetLearningObject.ThrownExceptions.Subscribe(ex =>
            {
                ErrorHandling = true;
                return;
            });

            GetLearningObject.Subscribe(x =>
            {
                LearningObjectInfo = x;
                if (LearningObjectInfo.EnrolledLO != null)
                {
                    // All is used only to walk the matches: the lambda always returns true, so
                    // every match is visited and LOResource ends as the last one, or keeps its
                    // earlier value if nothing matches.
                    LearningObjectInfo.EnrolledLO.EnrolledLOInstance.LOResources.Where(y => y.Id == loresourceid).All(y => { LOResource = y; return true; });
                }
                else
                {
                    // Without an enrollment, every instance is searched, because the inner All
                    // always returns true and so the outer All never stops early.
                    LearningObjectInfo.LearningObjInstance.All(lo => lo.LOResources.Where(y => y.Id == loresourceid).All(y => { LOResource = y; return true; }));
                }
                UploadFileTextEnabled = true;
                if (x.IsSubLoOrderEnforced)
                {
                    // The index is -1 when there is no enrolled instance or resource list.
                    var index = LearningObjectInfo.EnrolledLO?.EnrolledLOInstance?.LOResources?.IndexOf(LOResource) ?? -1;
                    // Only resources before this position must be completed. If there is no
                    // enrolled resource list, the result is false, so the text stays disabled.
                    UploadFileTextEnabled = ArePrevModulesCompleted(index);
                }
                UploadFileEnabled = LearningObjectInfo.IsEnrolled && LOResource.SubmissionEnabled;
            });

            // Triggers the first load at construction.
            Observable.Return(loid).InvokeCommand(GetLearningObject);

            UploadFile = ReactiveCommand.Create(() =>
            {
                if (IsOnline)
                {
                    // Set before navigating so the next RefreshPage reloads the object.
                    IsRefreshNeeded = true;
                    _navService.PushAsync(new FileUploadViewModel(LearningObjectInfo, LOResource));
                }
                else
                {
                    ErrorHandling = true;
                }
            });
        }

        public void RefreshPage()
        {
            if (IsRefreshNeeded)
            {
                // Cleared before reloading, so repeated calls reload only once per upload.
                IsRefreshNeeded = false;
                Observable.Return(LearningObjectId).InvokeCommand(GetLearningObject);
            }
        }

        /// <summary>
        /// Returns true if every resource before position index is completed. For index 2, only the
        /// first two are checked; for an index of 0 or -1, the loop stops at once and the result is
        /// true. A null list gives false.
        /// </summary>
        bool ArePrevModulesCompleted(int index)
        {
            var resources = LearningObjectInfo.EnrolledLO?.EnrolledLOInstance?.LOResources;
            if (resources == null) return false;
            var prevIsCompleted = true;
            var i = 0;
            foreach (var loResource in resources)
            {
                if (i >= index)
                     break;
                i++;
                if (!loResource.IsCompleted)
                {
                    prevIsCompleted = false;
                    break;
                }
            }

            return prevIsCompleted;
        }
    }
}
