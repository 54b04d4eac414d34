/*
 * Loads one learning object by id, picks out a single resource of it, and exposes that resource's
 * location, text colour and upload flags for a QR code page to bind to. The constructor wires
 * GetLearningObject to the data store and fires it at once with the given id. Its result handler
 * sets LearningObjectInfo and LOResource and derives the display state from them. UploadFile and
 * ScanQRCode push further pages only when online. UploadFile also sets IsRefreshNeeded, so a later
 * RefreshPage call re-runs GetLearningObject once.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using Xamarin.Forms;
using ReactiveUI;
using CaptivatePrime.Utils;
using DLToolkit.Forms.Controls;

namespace CaptivatePrime.ViewModels
{
	public class QRCodePageViewModel : BaseViewModel
	{
		string _learningObjectId;
		LearningObject _learningObjectInfo;
        LearningObjectResource _loResource;
		bool _uploadFileEnabled;
		bool _isRefreshNeeded;
		bool _openSettingsPopup;
        bool _uploadFileTextEnabled;
        string _locationValue;
        Color _locationTextColor;

		public ReactiveCommand<Unit, Unit> ScanQRCode
		{
			get;
			protected set;
		}

		public ReactiveCommand<Unit, Unit> UploadFile
		{
			get;
			protected set;
		}

		public ReactiveCommand<string, LearningObject> GetLearningObject
		{
			get;
			protected set;
		}

		public ReactiveCommand<Unit, Unit> OnHTMLLabelClicked
		{
			get;
			protected set;
		}

		/// <summary>
		/// Set only in the virtual classroom branch of the result handler; OnHTMLLabelClicked
		/// ignores it while it is null or empty.
		/// </summary>
		public string HtmlLabelLocation = "";

		public QRCodePageViewModel(string loid, string loresourceid)
		{
			LearningObjectId = loid;
			GetLearningObject = ReactiveCommand.CreateFromTask((string s) =>
			{
				return DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(s), FuncExtensions.Partial<string, Task<HttpResponseMessage>>(FetchFunctions.GetLearningObject, s), true, false);
			});

			// A failed fetch only raises ErrorHandling; the result handler below does not run, so
			// the previous display values stay.
			GetLearningObject.ThrownExceptions.Subscribe(ex =>
			{
				ErrorHandling = true;
			});

			GetLearningObject.Subscribe(x =>
{
                LearningObjectInfo = x;
                var loorderenforced = x.IsSubLoOrderEnforced;
                // Upload text starts enabled and is narrowed only when the enrolled resource list
                // enforces order.
                UploadFileTextEnabled = true;
                if (LearningObjectInfo.EnrolledLO != null)
                {
                    // All with a lambda that always returns true visits every match and assigns
                    // each in turn, so the last resource with this id wins; if none matches,
                    // LOResource keeps its previous value.
                    LearningObjectInfo.EnrolledLO.EnrolledLOInstance.LOResources.Where(y => y.Id == loresourceid).All(y => { LOResource = y; return true; });
                    if (loorderenforced)
                    {
                         // IndexOf gives -1 when LOResource is not in the list, and
                         // ArePrevModulesCompleted treats that as having no earlier resources,
                         // giving true.
                         var currentIndex = LearningObjectInfo.EnrolledLO.EnrolledLOInstance.LOResources.IndexOf(LOResource);
                        UploadFileTextEnabled = ArePrevModulesCompleted(currentIndex);
                    }   
                }
                else
                {
                    // Not enrolled: every instance's resources are searched; the inner All always
                    // returns true, so the outer All never stops early and a later instance's
                    // match overrides an earlier one.
                    LearningObjectInfo.LearningObjInstance.All(lo => lo.LOResources.Where(y => y.Id == loresourceid).All(y => { LOResource = y; return true; }));
                }
                // Only the first entry in Resources decides how the location is shown.
                if (LOResource.Resources[0].ContentType.Equals("Virtual Classroom"))
                {
                    HtmlLabelLocation = LOResource.Resources[0].Location;
                    LocationValue = Strings.VirtualClassroomUrl;
                    LocationTextColor = Color.FromHex("#4283D0");
                }
                else
                {
                	LocationValue = LOResource.Resources[0].Location;
                	LocationTextColor = Color.Black;
                }
				// Submitting needs both enrollment and a resource with submission enabled; the
				// order check above affects only the upload text.
				UploadFileEnabled = (LearningObjectInfo.IsEnrolled && LOResource.SubmissionEnabled);
			});

			// Starts the first fetch right away with the constructor's id, so the handler above
			// fills the page without any call from the view.
			Observable.Return(loid).InvokeCommand(GetLearningObject);

			OnHTMLLabelClicked = ReactiveCommand.Create(() =>
			{
				if (HtmlLabelLocation != null && !HtmlLabelLocation.Equals(""))
				{
					DependencyService.Get<IPlatformServices>().OpenUrl(HtmlLabelLocation);
				}
			});

			ScanQRCode = ReactiveCommand.Create(() =>
			{
				// Offline, scanning does nothing and raises no error, unlike UploadFile.
				if (IsOnline)
				{
					if (Helper.Instance.CheckCameraPermission())
					{
						_navService.PushAsync(new CustomScanPageViewModel());	
					}
                    else
                    {
                        OpenSettingsPopup = true;
                    }
				}
			});

			UploadFile = ReactiveCommand.Create(() =>
			{
				if (IsOnline)
				{
					// Set before pushing the upload page so that a following RefreshPage call
					// refetches the object.
					IsRefreshNeeded = true;
					_navService.PushAsync(new FileUploadViewModel(LearningObjectInfo, LOResource));
				}
				else
				{
					ErrorHandling = true;
				}
			});

		}

		public LearningObject LearningObjectInfo
		{
			get
			{
				return _learningObjectInfo;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _learningObjectInfo, value);
			}
		}

		public LearningObjectResource LOResource
		{
			get
			{
				return _loResource;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _loResource, value);
			}
		}

		public bool OpenSettingsPopup
		{
			get
			{
				return _openSettingsPopup;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _openSettingsPopup, value);
			}
		}

		public bool UploadFileEnabled
		{
			get
			{
				return _uploadFileEnabled;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _uploadFileEnabled, value);
			}
		}

        public bool UploadFileTextEnabled
        {
            get
            {
                return _uploadFileTextEnabled;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _uploadFileTextEnabled, value);
            }
        }

		public string LearningObjectId
		{
			get
			{
				return _learningObjectId;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _learningObjectId, value);
			}
		}

		public bool IsRefreshNeeded
		{
			get
			{
				return _isRefreshNeeded;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _isRefreshNeeded, value);
			}
		}

        public string LocationValue
		{
			get
			{
				return _locationValue;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _locationValue, value);
			}
		}

		public Color LocationTextColor
		{
			get
			{
				return _locationTextColor;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _locationTextColor, value);
			}
		}

		/// <summary>
		/// Refetches only after UploadFile set the flag, and clears it first, so repeated calls
		/// fetch at most once per upload.
		/// </summary>
		public void RefreshPage(){
			if (IsRefreshNeeded)
			{
				IsRefreshNeeded = false;
				Observable.Return(LearningObjectId).InvokeCommand(GetLearningObject);

			}
		}

		/// <summary>
		/// Returns true when every resource before the given index is completed, counting from the
		/// start of the enrolled list. For example, with index 2 and resources [completed, not
		/// completed, …], the first pass counts 1 and passes; the second counts 2 and fails, so the
		/// result is false. Index 0 or -1 breaks on the first check and gives true. A missing list
		/// gives false.
		/// </summary>
		private bool ArePrevModulesCompleted(int index){
            ReactiveList<LearningObjectResource> lor = LearningObjectInfo.EnrolledLO?.EnrolledLOInstance?.LOResources;
            if(lor == null) {
				return false;
			}
			bool loisCompleted = true;
			int temp = 0;
			foreach(var loresource in lor) {
				
				if(temp >= index){
					break;
				}
				temp += 1;
				if(!loresource.IsCompleted){
					loisCompleted = false;
					break;	
				}
			}
			return loisCompleted;
   
		}
	}
}
