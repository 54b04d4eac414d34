/*
 * The view model of the player page (WebViewPage). It builds the player address for a learning
 * object: the player path (Helper.GetPlayerPath) with lo_id, and when given module_id (the LO
 * resource to open), note_id and note_marker (a note's place), jobaid=true, reset=true (the
 * module opens as a new attempt), then access_token. The page binds its web view to PlayerUrl
 * and shows its loading indicator while IsLoading. The player's bridge ends the loading
 * ("CloseLoader") and closes the player ("ClosePlayer"): the page is popped and the pages below
 * are told to refresh. The module opened is recorded for the rating prompt after the session.
 */
using System;
using System.Text;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime.ViewModels
{
    public class WebViewPageViewModel : BaseViewModel
    {
        string _playerUrl;
        bool _isLoading = true;

        public string LoId { get; }
        public string LoResourceId { get; }
        public bool IsJobAid { get; }
        public string NoteId { get; }
        public string NoteMarker { get; }
        public bool IsModuleReset { get; }

        public string PlayerUrl
        {
            get { return _playerUrl; }
            set { this.RaiseAndSetIfChanged(ref _playerUrl, value); }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            set { this.RaiseAndSetIfChanged(ref _isLoading, value); }
        }

        public WebViewPageViewModel(string loId, string loResourceId = null, bool isJobAid = false,
            string noteId = "", string noteMarker = "", bool isModuleReset = false)
        {
            LoId = loId;
            LoResourceId = loResourceId;
            IsJobAid = isJobAid;
            NoteId = noteId;
            NoteMarker = noteMarker;
            IsModuleReset = isModuleReset;

            Helper.Instance.IsLODownloaded = loId != null && DataStore.Instance.IfExistsOffline(loId);
            PlayerUrl = BuildPlayerUrl();

            if (!isJobAid && loId != null && !string.IsNullOrEmpty(loResourceId))
            {
                PlayerFeedbackDatabase.Instance.SavePlayerFeedbackAsync(new PlayerFeedbackInfo
                {
                    id = "played:" + loId,
                    courseId = loId,
                    lastPlayedModuleid = loResourceId,
                    time = DateTime.Now
                });
            }

            MessagingCenter.Subscribe<string>(this, "CloseLoader", sender => IsLoading = false);
            MessagingCenter.Subscribe<string>(this, "ClosePlayer", sender => Device.BeginInvokeOnMainThread(ClosePlayer));
        }

        string BuildPlayerUrl()
        {
            // lo_id stays unescaped: the renderer reads it with [a-zA-Z0-9:]*.
            var url = new StringBuilder(Helper.Instance.GetPlayerPath());
            url.Append("lo_id=").Append(LoId);
            Add(url, "module_id", LoResourceId);
            Add(url, "note_id", NoteId);
            Add(url, "note_marker", NoteMarker);
            if (IsJobAid)
            {
                url.Append("&jobaid=true");
            }
            if (IsModuleReset)
            {
                url.Append("&reset=true");
            }
            Add(url, "access_token", Authorize.Instance.GetAuthToken(true));
            return url.ToString();
        }

        static void Add(StringBuilder url, string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                url.Append('&').Append(key).Append('=').Append(Uri.EscapeDataString(value));
            }
        }

        /// <summary>
        /// Only the view model of the page on top closes it, so an older player page's view model
        /// that is still alive does not pop another page.
        /// </summary>
        void ClosePlayer()
        {
            var page = _navService.GetCurrentPage() as IViewFor;
            if (page == null || page.ViewModel != this)
            {
                return;
            }
            MessagingCenter.Unsubscribe<string>(this, "CloseLoader");
            MessagingCenter.Unsubscribe<string>(this, "ClosePlayer");
            IsLoading = false;
            MessagingCenter.Send("", "RefreshData");
            DependencyService.Get<IPlatformServices>().removeCookies();
            _navService.PopAsync();
        }
    }
}
