/*
 * The view model of AnnouncementPage: the learner's unread announcements as a stack of cards
 * (CurrentAnnouncements, TopAnnouncement on top) and as a list (Announcements). A swipe or a swipe
 * in the list marks one read on the server, with an undo; "read later" moves the top card to the
 * end. Opened from a notification it shows that one announcement only. The unread count is kept
 * here and, for the full list, in Helper (the header badge and the session count).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.SwipeCardView.Core;
using CaptivatePrime.Utils;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using Splat;
using Xamarin.Forms;

namespace CaptivatePrime.ViewModels
{
    public class AnnouncementPageViewModel : BaseViewModel
    {
        /// <summary>
        /// True while later pages of the list are still being loaded.
        /// </summary>
        public bool hasMoreAnnouncementsToFetch;
        public bool isAnnouncementOpenedFromNotification;
        public bool isSingleAnnouncement;

        readonly PushNotificationData notification;
        readonly IPlatformServices platformServices = DependencyService.Get<IPlatformServices>();
        int undoTicket;

        ReactiveList<PushNotificationData> _announcements = new ReactiveList<PushNotificationData>();
        public ReactiveList<PushNotificationData> Announcements
        {
            get { return _announcements; }
            set { this.RaiseAndSetIfChanged(ref _announcements, value); }
        }

        ReactiveList<PushNotificationData> _currentAnnouncements = new ReactiveList<PushNotificationData>();
        public ReactiveList<PushNotificationData> CurrentAnnouncements
        {
            get { return _currentAnnouncements; }
            set { this.RaiseAndSetIfChanged(ref _currentAnnouncements, value); }
        }

        PushNotificationData _topAnnouncement;
        public PushNotificationData TopAnnouncement
        {
            get { return _topAnnouncement; }
            set { this.RaiseAndSetIfChanged(ref _topAnnouncement, value); }
        }

        PushNotificationData _markedReadAnnouncement;
        /// <summary>
        /// The announcement marked read last, which Undo puts back.
        /// </summary>
        public PushNotificationData MarkedReadAnnouncement
        {
            get { return _markedReadAnnouncement; }
            set { this.RaiseAndSetIfChanged(ref _markedReadAnnouncement, value); }
        }

        int _unreadAnnouncementsCount;
        public int UnreadAnnouncementsCount
        {
            get { return _unreadAnnouncementsCount; }
            set { this.RaiseAndSetIfChanged(ref _unreadAnnouncementsCount, value); }
        }

        bool _isListVisible;
        /// <summary>
        /// True while the list is shown instead of the cards.
        /// </summary>
        public bool IsListVisible
        {
            get { return _isListVisible; }
            set { this.RaiseAndSetIfChanged(ref _isListVisible, value); }
        }

        bool _isUnreadLayoutVisible;
        public bool IsUnreadLayoutVisible
        {
            get { return _isUnreadLayoutVisible; }
            set { this.RaiseAndSetIfChanged(ref _isUnreadLayoutVisible, value); }
        }

        bool _isReadLaterVisible;
        public bool IsReadLaterVisible
        {
            get { return _isReadLaterVisible; }
            set { this.RaiseAndSetIfChanged(ref _isReadLaterVisible, value); }
        }

        bool _isUndoLayoutVisible;
        public bool IsUndoLayoutVisible
        {
            get { return _isUndoLayoutVisible; }
            set { this.RaiseAndSetIfChanged(ref _isUndoLayoutVisible, value); }
        }

        bool _isUndoneLayoutVisible;
        public bool IsUndoneLayoutVisible
        {
            get { return _isUndoneLayoutVisible; }
            set { this.RaiseAndSetIfChanged(ref _isUndoneLayoutVisible, value); }
        }

        bool _showEmptyMessage;
        public bool ShowEmptyMessage
        {
            get { return _showEmptyMessage; }
            set { this.RaiseAndSetIfChanged(ref _showEmptyMessage, value); }
        }

        bool _isLoaderVisible;
        public bool IsLoaderVisible
        {
            get { return _isLoaderVisible; }
            set { this.RaiseAndSetIfChanged(ref _isLoaderVisible, value); }
        }

        bool _isOffline;
        public bool IsOffline
        {
            get { return _isOffline; }
            set { this.RaiseAndSetIfChanged(ref _isOffline, value); }
        }

        bool _tileViewEnable;
        public bool TileViewEnable
        {
            get { return _tileViewEnable; }
            set { this.RaiseAndSetIfChanged(ref _tileViewEnable, value); }
        }

        public bool TileViewVisible { get; set; }
        public Color ToolBarColor { get; set; }
        public string AnnouncementIcon { get; set; }
        public string ListViewIcon { get; set; }
        public string CrossIcon { get; set; }
        public string ZeroUnread { get; set; }
        public string AnnouncementsOffline { get; set; }
        public SwipeCardDirection SupportedSwipeDirections { get; set; }
        public SwipeCardDirection SupportedDraggingDirections { get; set; }

        public ReactiveCommand<Unit, Unit> ExitCommand { get; protected set; }

        /// <summary>
        /// Run by the card view when a card is swiped away; the parameter is the swiped card or
        /// the card view's event arguments (whose Item is the card).
        /// </summary>
        public ReactiveCommand<object, Unit> SwipedCommand { get; protected set; }

        /// <summary>
        /// notification: the announcement to show alone (from the notifications list or a push),
        /// or null for all unread ones. source: where the page was opened from, for analytics.
        /// </summary>
        public AnnouncementPageViewModel(PushNotificationData notification, string source)
        {
            this.notification = notification;
            isAnnouncementOpenedFromNotification = notification != null;
            isSingleAnnouncement = notification != null;
            TileViewVisible = !isSingleAnnouncement;

            ToolBarColor = titleColor(Helper.Instance.getStoredAccountInfo()?.ThemeData);
            var suffix = ToolBarColor != Color.White ? "_black.png" : ".png";
            AnnouncementIcon = "announcement" + suffix;
            ListViewIcon = "list_view" + suffix;
            CrossIcon = "cross" + suffix;
            ZeroUnread = "0 " + Strings.Unread;
            AnnouncementsOffline = Strings.AnnouncementsOffline;
            SupportedSwipeDirections = SwipeCardDirection.Left;
            SupportedDraggingDirections = SwipeCardDirection.Left;

            ExitCommand = ReactiveCommand.Create(Exit);
            SwipedCommand = ReactiveCommand.Create<object>(swiped =>
            {
                var item = swiped as PushNotificationData
                    ?? swiped?.GetType().GetProperty("Item")?.GetValue(swiped) as PushNotificationData
                    ?? TopAnnouncement;
                platformServices?.PauseVideos();
                if (item != null && !item.Read)
                {
                    platformServices?.trackAction1("AnnouncementRead", new Dictionary<string, string> { { "AnnouncementMarkedReadFrom", "Card View" } });
                    MarkAsRead(item);
                    ShowUndoLayout();
                }
            });

            platformServices?.trackState1("AnnouncementPageVisited", new Dictionary<string, string> { { "AnnouncementPageOpenedFrom", source } });
            Task.Run(() => load());
        }

        /// <summary>
        /// Adds source's items to target; filling the card stack also puts its first card on top.
        /// </summary>
        public void AddItemsUtil(ReactiveList<PushNotificationData> target, IEnumerable<PushNotificationData> source)
        {
            target.AddRange(source.ToList());
            if (target == CurrentAnnouncements)
            {
                TopAnnouncement = target.FirstOrDefault();
            }
        }

        public void updateUnreadAnnouncementsCount(IEnumerable<PushNotificationData> list)
        {
            UnreadAnnouncementsCount = list.Count(x => !x.Read);
            if (!isSingleAnnouncement)
            {
                Helper.Instance.setUnreadAnnouncementCount(UnreadAnnouncementsCount);
            }
        }

        /// <summary>
        /// Takes the announcement out of both lists, lowers the counts and tells the server.
        /// </summary>
        public void MarkAsRead(PushNotificationData item)
        {
            if (item == null)
            {
                return;
            }
            item.Read = true;
            MarkedReadAnnouncement = item;
            Announcements.Remove(item);
            CurrentAnnouncements.Remove(item);
            TopAnnouncement = CurrentAnnouncements.FirstOrDefault();
            UnreadAnnouncementsCount = Math.Max(0, UnreadAnnouncementsCount - 1);
            if (!isSingleAnnouncement)
            {
                Helper.Instance.setUnreadAnnouncementCount(UnreadAnnouncementsCount);
            }
            Helper.Instance.AnnouncementsCountInSession(Math.Max(0, Helper.Instance.AnnouncementsCountInSession() - 1));
            if (Announcements.Count == 0)
            {
                ShowEmptyMessage = true;
                IsReadLaterVisible = false;
                IsUnreadLayoutVisible = false;
            }
            PatchAnnouncement(true);
        }

        /// <summary>
        /// Shows the undo bar for three seconds; a later mark restarts the time.
        /// </summary>
        public void ShowUndoLayout()
        {
            var ticket = ++undoTicket;
            IsUndoneLayoutVisible = false;
            IsUndoLayoutVisible = true;
            Device.StartTimer(TimeSpan.FromSeconds(3), () =>
            {
                if (ticket == undoTicket)
                {
                    IsUndoLayoutVisible = false;
                }
                return false;
            });
        }

        /// <summary>
        /// Sets MarkedReadAnnouncement read (or unread again, for Undo) here and on the server.
        /// </summary>
        public async Task PatchAnnouncement(bool read)
        {
            var item = MarkedReadAnnouncement;
            if (item == null)
            {
                return;
            }
            item.Read = read;
            var patchPayload = new Dictionary<string, object>
            {
                {
                    "data", new Dictionary<string, object>
                    {
                        { "id", item.Id },
                        { "type", item.Type },
                        { "attributes", new Dictionary<string, object> { { "read", read } } }
                    }
                }
            };
            try
            {
                var service = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                var response = await service.UserInitiated.PatchNotifications(Authorize.Instance.getUserID(), item.Id, patchPayload, Authorize.Instance.getAuthForHeader(false));
                if (response == null || !response.IsSuccessStatusCode)
                {
                    ErrorHandling = true;
                }
            }
            catch (Exception)
            {
                ErrorHandling = true;
            }
        }

        /// <summary>
        /// "Read later": the top card goes to the end of the stack; with one card left the page
        /// closes and the announcement stays unread.
        /// </summary>
        public void updateAnnouncementToTheEnd()
        {
            if (CurrentAnnouncements.Count <= 1)
            {
                Exit();
                return;
            }
            var top = TopAnnouncement ?? CurrentAnnouncements[0];
            var list = CurrentAnnouncements.Where(x => x != top).ToList();
            list.Add(top);
            CurrentAnnouncements.Clear();
            AddItemsUtil(CurrentAnnouncements, list);
        }

        void Exit()
        {
            platformServices?.PauseVideos();
            Helper.Instance.SetIsAnnouncementPageOpened(false);
            _navService.PopModalAsync();
        }

        async Task load()
        {
            if (!IsOnline)
            {
                onMain(() => IsOffline = true);
                return;
            }
            onMain(() => IsLoaderVisible = true);
            var tokenSource = Helper.Instance.TokenSource;
            PaginatedObject<PushNotificationData> page = null;
            if (notification == null || notification.Announcement == null)
            {
                page = await DataStore.Instance.GetPaginatedObjectAndUpdate<PushNotificationData>("announcements_0", string.Empty,
                    () => FetchFunctions.GetAnnouncements(tokenSource.Token), tokenSource, null, false);
            }
            List<PushNotificationData> items;
            if (notification != null)
            {
                // The entry of the notification may lack its announcement; the unread list has it.
                items = new List<PushNotificationData> { page?.Data?.FirstOrDefault(x => x.Id == notification.Id) ?? notification };
            }
            else
            {
                items = page?.Data?.Where(x => x.Announcement != null).ToList() ?? new List<PushNotificationData>();
            }
            var withVideos = new ReactiveList<PushNotificationData>(items);
            await Helper.Instance.GetVideosForAnnouncements(withVideos);
            hasMoreAnnouncementsToFetch = notification == null && page?.Next != null;
            onMain(() =>
            {
                IsLoaderVisible = false;
                if (page == null && notification == null)
                {
                    ErrorHandling = true;
                }
                AddItemsUtil(Announcements, items);
                AddItemsUtil(CurrentAnnouncements, items);
                updateUnreadAnnouncementsCount(Announcements);
                if (!isSingleAnnouncement)
                {
                    Helper.Instance.AnnouncementsCountInSession(UnreadAnnouncementsCount);
                }
                showState();
            });
            // Later pages are added behind the cards already shown.
            var pageNumber = 1;
            while (hasMoreAnnouncementsToFetch)
            {
                var more = await DataStore.Instance.getNextData<PushNotificationData>(page, "announcements_" + pageNumber++, tokenSource);
                var added = more?.Where(x => x.Announcement != null).ToList() ?? new List<PushNotificationData>();
                await Helper.Instance.GetVideosForAnnouncements(new ReactiveList<PushNotificationData>(added));
                hasMoreAnnouncementsToFetch = more != null && more.Count > 0 && page.Next != null;
                onMain(() =>
                {
                    Announcements.AddRange(added);
                    CurrentAnnouncements.AddRange(added);
                    TopAnnouncement = TopAnnouncement ?? CurrentAnnouncements.FirstOrDefault();
                    updateUnreadAnnouncementsCount(Announcements);
                    Helper.Instance.AnnouncementsCountInSession(UnreadAnnouncementsCount);
                    showState();
                });
            }
        }

        void showState()
        {
            var any = Announcements.Count > 0;
            ShowEmptyMessage = !any;
            IsReadLaterVisible = any && !IsListVisible;
            IsUnreadLayoutVisible = any && !isAnnouncementOpenedFromNotification;
            TileViewEnable = any && !hasMoreAnnouncementsToFetch;
        }

        static void onMain(Action action)
        {
            Device.BeginInvokeOnMainThread(action);
        }

        /// <summary>
        /// Black on a light brand colour, white on a dark one (and on the default dark blue).
        /// </summary>
        static Color titleColor(string themeData)
        {
            try
            {
                var brand = Color.FromHex(JObject.Parse(themeData)["brandColor"]?.ToString() ?? "#004685");
                var light = brand.R * 255 * 0.299 + brand.G * 255 * 0.587 + brand.B * 255 * 0.114 >= 128;
                return light ? Color.Black : Color.White;
            }
            catch (Exception)
            {
                return Color.White;
            }
        }
    }
}
