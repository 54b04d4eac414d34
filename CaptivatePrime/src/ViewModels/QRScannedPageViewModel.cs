/*
 * Builds the confirmation shown after a QR code was scanned and offers a way on to the course. The
 * constructor picks an acknowledgement text from QRCodeType, then defines GetModules to load the
 * learning object for loid. Its result sets LOResource and LOName, and its running state feeds
 * IsLoading. GetModules is not invoked in this class, so the view or caller must execute it.
 * GoToCourseButton trims pages from the navigation stack before pushing the course page for the
 * same loid.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Reactive;
using Akavache;
using CaptivatePrime.Model;
using System.Net.Http;
using ReactiveUI;
using CaptivatePrime.Utils;
using CaptivatePrime.Resources;
using Xamarin.Forms;

namespace CaptivatePrime.ViewModels
{
	public class QRScannedPageViewModel : BaseViewModel
	{
        string _acknowlegdementMessage;
		string _loName;
        LearningObjectResource _loResource;
		ObservableAsPropertyHelper<bool> _isLoading;

		public QRScannedPageViewModel(string loid, string loresourceid, string QRCodeType = "attendance")
		{
			if (QRCodeType.Equals("attendance"))
			{
				AcknowlegdementMessage = Strings.Attendance;
			}
			else if (QRCodeType.Equals("enrollment"))
			{
				AcknowlegdementMessage = Strings.Enrolled + Strings.Successfully;
			}
			else if (QRCodeType.Equals("completed"))
			{
				AcknowlegdementMessage = Strings.Completed + Strings.Successfully;
			}
            else
            {
                // Any type other than the three named ones gets the same text as "completed".
                AcknowlegdementMessage = Strings.Completed + Strings.Successfully;
            }

			GetModules = ReactiveCommand.CreateFromTask(() =>
			{
				return DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(loid), FuncExtensions.Partial<string, Task<HttpResponseMessage>>(FetchFunctions.GetModules, loid), false, false);
			});


			GetModules.ThrownExceptions.Subscribe(ex => {
				ErrorHandling = true;
			});

			// IsLoading follows GetModules.IsExecuting and reads false until the first execution
			// starts.
			_isLoading = GetModules.IsExecuting.ToProperty(this, e => e.IsLoading, initialValue: false);



			GetModules.Subscribe(x =>
			{
				// Each level is null-checked, so a missing enrollment or instance leaves
				// LOResource unset and LOName falls back to an empty string below.
				if (x != null)
				{
					LearningObjectInstanceEnrollment loe = x.EnrolledLO;
					if (loe != null)
					{
						LearningObjectInstance enrolledinstance = loe.EnrolledLOInstance;
						if (enrolledinstance != null)
						{
							// The last matching resource wins, since the lambda assigns each match
							// and always returns true.
							enrolledinstance.LOResources.Where(y => y!=null && y.Id == loresourceid).All(y => { LOResource = y; return true; });
						}
					}
				}
				// A resource id equal to the literal string "null" shows the course terminology
				// label followed by the object's name instead of a resource name.
				if (loresourceid.Equals("null"))
				{
					LOName = Helper.Instance.GetTerminology(Strings.Course) + ":\n" + x.Name;
				}
                else {
					LOName = LOResource?.Name ?? "";
				}
			});

			GoToCourseButton = ReactiveCommand.Create(() =>
			{
                try
                {
                    var pageStack = Application.Current.MainPage.Navigation.NavigationStack.ToList();
					// When the bottom page of the stack is the hamburger page, only the page just
					// below the top is removed.
					if (pageStack.FirstOrDefault().GetType().Equals(typeof(HamburgerPage)))
                    {
                        _navService.RemovePage(pageStack[pageStack.Count -2]);
                    }
					else
                    {
						// Otherwise the three pages below the top are removed. For example, with 6
						// pages, GetRange(2, 3) takes indices 2 to 4, leaving the bottom two pages
						// and the current one.
						pageStack = pageStack.GetRange(pageStack.Count - 4, 3);
                        foreach (var item in pageStack)
                        {
                            _navService.RemovePage(item);
                        }
                    }
               
                }
                catch (Exception)
                {
					
                }
				// Any exception while trimming the stack is swallowed, so the course page is
				// pushed in every case.
				_navService.PushCachedPageAsync(typeof(CoursePageViewModel), loid, 0, false);
			});

			GoToCourseButton.ThrownExceptions.Subscribe(ex => {
				ErrorHandling = true;
			});
		}

		public string AcknowlegdementMessage
		{
			get
			{
				return _acknowlegdementMessage;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _acknowlegdementMessage, value);
			}
		}

		public string LOName
		{
			get
			{
				return _loName;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _loName, value);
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

		public bool IsLoading
		{
			get
			{
				return _isLoading.Value;
			}
		}


		public ReactiveCommand<Unit, LearningObject> GetModules
		{
			get;
			protected set;
		}

		public ReactiveCommand<Unit, Unit> GoToCourseButton
		{
			get;
			protected set;
		}


	}
}
