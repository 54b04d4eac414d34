/*
 * Shows the user's paginated push notifications for a fixed set of channels, rewrites each message
 * and date for display, marks unread non-announcement items as read on the server, and routes taps
 * by channel group. GetNotifications clears the list and loads the first page.
 * GetMoreNotifications loads the next page only when it is called with the current last row. Both
 * paths format items, append them and mark them read in the same order. IsLoading, IsListVisible,
 * BlankStateMessage and DisableView drive the view, and IsEmptyState is always the inverse of
 * IsListVisible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using FFImageLoading;
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using Xamarin.Forms;
using ReactiveUI;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using Splat;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Resources;
using CaptivatePrime.Utils;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CaptivatePrime.ViewModels
{
    public class NotificationsPageViewModel : BaseViewModel
    {

        /// <summary>
        /// Channel groups; each group gets its own tap handler below, and a notification's Channel
        /// decides which handler reacts.
        /// </summary>
        List<string> feedbackChannels;
        List<string> socialChannels;
        List<string> otherChannels;
        List<string> allChannels;
        List<string> adminEnrolmentChannels;

        public long offset = 0;
        public Color BGColor;
        /// <summary>
        /// Comma-joined text of every channel, sent with each first-page request to choose which
        /// notifications come back.
        /// </summary>
        public string channels;

        ReactiveList<PushNotificationData> _notificationsList;
        PushNotificationData _notificationSelected;
        PaginatedObject<PushNotificationData> _paginatedNotifications;
        bool _isLoading;
        string _lastNotifId;
        /// <summary>
        /// Id of the row that last started a next-page fetch; it blocks a second fetch from the
        /// same row until it is cleared on failure or an empty page.
        /// </summary>
        bool _isListVisible;
        string _blankStateMessage;
        bool _disableView;
        IPlatformServices _platfromServices;
        readonly ObservableAsPropertyHelper<bool> isEmptyState;

        public bool _isRefreshed;
        public ReactiveList<PushNotificationData> NotificationsList
        {
            get { return _notificationsList; }

            set
            {
                this.RaiseAndSetIfChanged(ref _notificationsList, value);
            }
        }

        public PushNotificationData NotificationSelected
        {
            get { return _notificationSelected; }

            set
            {
                this.RaiseAndSetIfChanged(ref _notificationSelected, value);
            }
        }

        public bool DisableView
        {
            get { return _disableView; }

            set
            {
                this.RaiseAndSetIfChanged(ref _disableView, value);
            }
        }

        public bool IsEmptyState
        {
            get
            {
                return isEmptyState.Value;
            }
        }

        public string BlankStateMessage
        {

            get { return _blankStateMessage; }
            set
            {
                this.RaiseAndSetIfChanged(ref _blankStateMessage, value);
            }
        }

        public bool IsListVisible
        {
            get { return _isListVisible; }
            set
            {
                this.RaiseAndSetIfChanged(ref _isListVisible, value);
            }
        }

        public bool IsLoading
        {
            get { return _isLoading; }

            set
            {
                this.RaiseAndSetIfChanged(ref _isLoading, value);
            }
        }

        public PaginatedObject<PushNotificationData> PaginatedNotifications
        {
            get { return _paginatedNotifications; }

            set
            {
                this.RaiseAndSetIfChanged(ref _paginatedNotifications, value);
            }
        }

        ObservableAsPropertyHelper<bool> _isRefreshing;
        public bool IsRefreshing => _isRefreshing.Value;

        public ReactiveCommand<Unit, PaginatedObject<PushNotificationData>> GetNotifications { get; protected set; }
        public ReactiveCommand<PushNotificationData, ReactiveList<PushNotificationData>> GetMoreNotifications { get; protected set; }
        public ReactiveCommand<Unit,Unit> RefreshCommand { get; protected set; }

        public NotificationsPageViewModel()
        {


            // Derived from IsListVisible, so hiding the list is enough to show the empty state.
            isEmptyState = this.WhenAnyValue(x => x.IsListVisible, x => !x)
                .ToProperty(this, x => x.IsEmptyState);

            _platfromServices = DependencyService.Get<IPlatformServices>();

            feedbackChannels = new List<string>() {
                "course::l1FeedbackPrompt",
                "learningProgram::l1Feedback"
            };

            socialChannels = new List<string>()
            {
                "social::commentedOnPost",
                "social::commentedOnComment",
                "social::postLive",
                "social::postRejected",
                "social::addedAsModerator"
            };

            otherChannels = new List<string>()
            {
                "course::completionReminder",
                "certification::completionReminder",
                "learningProgram::completionReminder",
                "announcement::received"
            };

            adminEnrolmentChannels = new List<string>()
            {
                "certification::adminEnrollment",
                "course::adminEnrollment",
                "learningProgram::adminEnrollment"
            };

            // Order is feedback, social, other, then admin enrolment, so channels begins
            // "course::l1FeedbackPrompt,learningProgram::l1Feedback,social::commentedOnPost".
            allChannels = new List<string>();
            allChannels.AddRange(feedbackChannels);
            allChannels.AddRange(socialChannels);
            allChannels.AddRange(otherChannels);
            allChannels.AddRange(adminEnrolmentChannels);
            channels = string.Join(",", allChannels);

            // One shared selection stream; no channel appears in two groups, so at most one of the
            // four handlers below acts on a tap.
            var itemForTapEvent = this.WhenAnyValue(x => x.NotificationSelected)
                                    .Where(x => NotificationSelected != null);

            // Feedback opens only while ModelIds[0] is set and ActionTaken is false; DisableView
            // stays true here after the push.
            itemForTapEvent.Where(x => feedbackChannels.Contains(x.Channel) && x.ModelIds[0] != null && !x.ActionTaken)
                           .Subscribe(x =>
                           {
                               DisableView = true;
                               _navService.PushAsync(new CourseFeedbackViewModel(x));
                           });

            // Social channels read ModelIds[1], so these notifications need at least two model
            // ids.
            itemForTapEvent.Where(x => socialChannels.Contains(x.Channel) && x.ModelIds[1] != null)
                           .Subscribe(x =>
                           {
                               // With social turned off the user only sees a toast, and
                               // DisableView is left unchanged.
                               if (!Helper.Instance.isSocialEnabled()) {
                                   _platfromServices.ShowToast(Strings.SocialDisabled);
                                   return;
                               }
                               // socialChannels[3] is "social::postRejected"; it leaves the view
                               // enabled, and none of the branches below navigates for it.
                               if (!x.Channel.Equals(socialChannels[3]))
                               {
                                   DisableView = true;
                               }
                                
                               if(x.Channel.Equals(socialChannels[0]))
                               {
                                   Helper.Instance.NavigateToViewPostPage(x.ModelIds[1]);
                               }
                               else if (x.Channel.Equals(socialChannels[1]))
                               {
                                   Helper.Instance.NavigateToRepliesPage(x.ModelIds[1]);
                               }
                               else if (x.Channel.Equals(socialChannels[2]) || x.Channel.Equals(socialChannels[4]))
                               {
                                   Helper.Instance.NavigateToBoardPage(x.ModelIds[1]);
                               }
                           });

            itemForTapEvent.Where(x => otherChannels.Contains(x.Channel) && x.ModelIds[0] != null)
         .Subscribe(x =>
         {
             DisableView = true;
             // Announcements open modally and are told they came from the notifications tab;
             // completion reminders go through NavigateToPage with ModelIds[0].
             if (x.Channel.Equals("announcement::received"))
             {
                 _navService.PushModalAsync(new AnnouncementPageViewModel(x, "Notifications Tab"));
             }
             else
             {
                 Helper.Instance.NavigateToPage(x.ModelIds[0]);
             }
             DisableView = false;
         });

            // Admin enrolment notifications are skipped once ActionTaken is set, like the feedback
            // ones.
            itemForTapEvent.Where(x => adminEnrolmentChannels.Contains(x.Channel) && x.ModelIds[0] != null && !x.ActionTaken)
         .Subscribe(x =>
         {
             DisableView = true;
             Helper.Instance.NavigateToPage(x.ModelIds[0]);
             DisableView = false;
         });

            // Offline, the list is hidden, the offline message is set, and an empty observable
            // completes the command without a result. Online, the list is replaced and
            // _lastNotifId cleared before the fetch. The key is always "mynotifications_0" here.
            // The fetch stops when the navigation service's CancelSubscrption emits.
            GetNotifications = ReactiveCommand.CreateFromObservable(
                () =>
                {
                    IsListVisible = true;
                    if (!IsOnline)
                    {
                        IsListVisible = false;
                        BlankStateMessage = Strings.NotificationsOffline;
                    }
                    else
                    {
                        IsLoading = true;
                        NotificationsList = new ReactiveList<PushNotificationData>();
                        _lastNotifId = "";
                        return Observable.StartAsync<PaginatedObject<PushNotificationData>>(() =>
                        DataStore.Instance.GetPaginatedObjectAndUpdate<PushNotificationData>(getKey("mynotifications", false), string.Empty, 
                             FuncExtensions.Partial<string, Task<HttpResponseMessage>>(FetchFunctions.GetNotifications, channels), Helper.Instance.TokenSource)).TakeUntil(
                                 Observable.Merge(_navService.CancelSubscrption)
                             );
                    }
                    return Observable.Empty<PaginatedObject<PushNotificationData>>();
                }
            );

            GetNotifications.ThrownExceptions.Subscribe(ex => { ErrorHandling = true; });

            GetNotifications
                .Where(x => x != null)
                .Subscribe(x =>
                   {
                       IsLoading = false;
                       // An empty first page turns the empty state on, but the rest of the handler
                       // still runs on the empty data.
                       if (x.Data.Count == 0)
                       {
                           IsListVisible = false;
                           BlankStateMessage = Strings.NoNotifiationItems;
                       }

                       // All is used as a loop here; the lambda always returns true, so every item
                       // is formatted.
                       x.Data.All(y =>
                       {
                           modifyNotifications(y);
                           return true;
                       });

                       // Kept so GetMoreNotifications can read Next and request the following
                       // page.
                       PaginatedNotifications = x;
                       NotificationsList.AddRange(x.Data);

                       // Only unread items whose first model type is not "announcement" are
                       // patched; a null ModelTypes gives a null type and is patched as well.
                       x.Data.All(y =>
                       {
                           if(!y.Read)
                           {
                               string modelType = y.ModelTypes?[0];
                               if (modelType != "announcement")
                               {
                                   UpdateNotification(y);
                               }
                           }

                           return true;
                       });
                   });

            GetMoreNotifications = ReactiveCommand.CreateFromObservable((PushNotificationData notif) => {
                // A null Next means the last page is already loaded.
                if (PaginatedNotifications.Next == null)
                    return Observable.Empty<ReactiveList<PushNotificationData>>();
                // Fetches only when notif is the last row and differs from the row that triggered
                // the previous fetch. With 10 rows, the row at index 9 starts a fetch under key
                // "mynotifications_1", and asking again with that row returns empty.
                if (NotificationsList.Count() > 0 && NotificationsList.ToList().FindIndex(z => z.Id == notif.Id) == NotificationsList.Count() - 1 && _lastNotifId != notif.Id)
                {
                    IsLoading = true;
                    _lastNotifId = notif.Id;
                    return Observable.StartAsync(() =>
                         DataStore.Instance.getNextData<PushNotificationData>(PaginatedNotifications, getKey("mynotifications"), Helper.Instance.TokenSource)).TakeUntil(Observable.Merge(_navService.CancelSubscrption));
                }

                return Observable.Empty<ReactiveList<PushNotificationData>>();
            });

            // Clearing _lastNotifId after a failure lets the same last row start the fetch again.
            GetMoreNotifications.ThrownExceptions.Subscribe(ex => { IsLoading = false; _lastNotifId = ""; ErrorHandling = true; });

            // A non-empty page is appended at once. If the page arrives empty, the first
            // ShouldReset signal from that page appends whatever it holds then, only once, and
            // disposes the subscription. Both wait only until CancelSubscrption emits.
            GetMoreNotifications.Subscribe(x =>
            {
                var alreadyReset = false;
                var alreadyAdded = false;
                IDisposable fetchmore = null;
                if (x.Count() != 0)
                {
                    alreadyAdded = true;
                    AddNotifications(x);
                    IsLoading = false;
                }
                else
                {
                    // A failed fetch comes back as an empty page: the loader stops and the last
                    // row may ask again.
                    IsLoading = false;
                    _lastNotifId = "";
                }
                fetchmore = x.ShouldReset.TakeUntil(_navService.CancelSubscrption).Subscribe(async z =>
                {
                    if (!alreadyReset && !alreadyAdded)
                    {
                        alreadyReset = true;
                        AddNotifications(x);
                        
                        fetchmore?.Dispose();
                        IsLoading = false;
                    }
                });
            });
            // The command only dispatches GetNotifications to a thread-pool task and returns, so
            // IsRefreshing covers that dispatch and not the load itself.
            RefreshCommand = ReactiveCommand.Create(() =>
            {
                Task.Run(() => GetNotifications.InvokeCommand(Observable.Return(Unit.Default)));

            });

            _isRefreshing = RefreshCommand.IsExecuting.ToProperty(this, x => x.IsRefreshing, initialValue: false);

            BackButton = ReactiveCommand.Create(() =>
            {
                // Broadcasts "RefreshHamburger" with an empty-string sender before popping the
                // page.
                MessagingCenter.Send<string>("", "RefreshHamburger");
                _navService.PopAsync(true);
            });
        }

        /// <summary>
        /// Same format, append and mark-read sequence as the first-page handler, applied to a later
        /// page.
        /// </summary>
        private void AddNotifications(IEnumerable<PushNotificationData> x)
        {
            var list = x.ToList();

            list.All(y =>
            {
                modifyNotifications(y);
                return true;
            });

            IsLoading = false;
            NotificationsList.AddRange(x);

            list.All(y =>
            {
                if (!y.Read)
                {
                    string modelType = y.ModelTypes?[0];
                    if (modelType != "announcement")
                    {
                        UpdateNotification(y);
                    }
                }

                return true;
            });
        }

        /// <summary>
        /// Rewrites a notification in place for display: placeholders in Message are filled, and
        /// DateCreated is turned into local time.
        /// </summary>
        private void modifyNotifications(PushNotificationData notif)
        {

            if (notif.Message != null)
            {
                notif.Message = parse(notif);
            }

            try
            {
                // ParseExact yields an unspecified-kind value, which ToLocalTime treats as UTC, so
                // the server time is read as UTC. The output looks like "MMM d, yyyy at h tt". A
                // string that does not match the input format, including one already rewritten, is
                // left unchanged by the empty catch.
                var dateTime = DateTime.ParseExact(notif.DateCreated, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                DateTime time = dateTime.ToLocalTime();
                string date = String.Format("{0:MMM d, yyyy}", time) + " at " + String.Format("{0:h tt}", time);
                notif.DateCreated = date;
            }
            catch (Exception)
            {
            }
        }

        public override void Refresh()
        {
            Task.Run(() => GetNotifications.InvokeCommand(Observable.Return(Unit.Default)), Helper.Instance.TokenSource.Token);
        }

        /// <summary>
        /// Fills numbered name placeholders from ModelNames. With ModelNames ["Design"], "Posted in
        /// {{{name0}}}" becomes "Posted in Design". Any exception, such as a null ModelNames,
        /// yields the default message.
        /// </summary>
        private string parse(PushNotificationData payload)
        {
            try
            {
                List<string> models = payload.ModelNames;
                string message = payload.Message;

                int count = 0;

                foreach (var model in models)
                {
                    // The triple-brace form is replaced first; replacing "{{name0}}" first would
                    // leave a stray brace on each side.
                    message = message.Replace("{{{name" + count + "}}}", model);
                    message = message.Replace("{{name" + count + "}}", model);
                    count++;
                }

                // Line breaks become spaces so the message stays on one line in the list.
                message = message.Replace(Environment.NewLine, " ");

                return message;
            }
            catch (Exception e)
            {
                return Strings.DefaultNotificationMessage;
            }
        }

        /// <summary>
        /// Marks the item read locally, then sends a PATCH built from the same object. The body is
        /// shaped {"data":{"id","type","attributes"}}. Attributes hold every serialized property
        /// except Icon, Id and Type, with the first letter of each name lowercased, so "ModelIds"
        /// becomes "modelIds".
        /// </summary>
        private void UpdateNotification(PushNotificationData notif)
        {
            notif.Read = true;
            JObject temp = JObject.Parse(JsonConvert.SerializeObject(notif));
            temp.Remove("Icon");
            temp.Remove("Id");
            temp.Remove("Type");  

            Dictionary<string, object> attributes = new Dictionary<string, object>();

            foreach (KeyValuePair<string, JToken> prop in temp)
            {
                attributes.Add(char.ToLowerInvariant(prop.Key[0]) + prop.Key.Substring(1), prop.Value);
            }

            Dictionary<string, object> data = new Dictionary<string, object>()
            {
                { "id", notif.Id },
                { "type", notif.Type },
                { "attributes", attributes}
            };

            Dictionary<string, object> patchPayload = new Dictionary<string, object>
            {
                { "data",  data }
            };

            var service = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();

            try
            {
                // An exception thrown by this call only sets ErrorHandling; the local Read flag
                // stays true.
                service.UserInitiated.PatchNotifications(Authorize.Instance.getUserID(), notif.Id, patchPayload, Authorize.Instance.getAuthForHeader(false));
            }
            catch (Exception e)
            {
                ErrorHandling = true;
            }
        }

        /// <summary>
        /// The key suffix is the current row count divided by 10 with integer division, so 25 rows
        /// give "mynotifications_2". With useListSize false the suffix is always "0".
        /// </summary>
        private string getKey(string prefix, bool useListSize = true)
        {
            return prefix + "_" + (useListSize ? (NotificationsList.Count() / 10).ToString() : "0");
        }

    }
}
