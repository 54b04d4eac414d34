/*
 * The view model of the profile page: the user's record (avatar, name, role, bio, points), the
 * skills of the user's enrolments with the levels achieved, and the badges, a page at a time. A
 * badge that has been earned can be saved to the device as its picture or as a one-page PDF; a
 * toast tells how the download went. Param names the list to scroll to ("skills" or "badges"),
 * Source the page it came from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;

using ReactiveUI;
using Xamarin.Forms;

using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;

namespace CaptivatePrime.ViewModels
{
    public class ProfilePageViewModel : BaseViewModel
    {
        const string BadgesKey = "userBadges";
        const string SkillsKey = "userSkills";
        const string LevelsKey = "userSkillLevels";
        const float ShortToastRadius = 17f;
        const float LongToastRadius = 29f;

        readonly IPlatformServices _platformServices;
        readonly SerialDisposable _toastTimer = new SerialDisposable();
        PaginatedObject<UserBadge> _paginatedBadges;
        string _lastBadgeId;

        string _param;
        string _source;
        UserInfo _userObjInfo;
        ReactiveList<string> _skillListItemSource;
        ReactiveList<UserBadge> _badgeListItemSource;
        string _skillSelectedItem;
        UserBadge _badgeSelectedItem;
        bool _hasNoBadges;
        bool _isLoading;
        bool _isRefreshing;
        bool _checkForStoragePermission;
        bool _showToastMessage;
        FormattedString _formattedToastMessage;
        float _cornerRadiusOnBadgeDownload;

        public string Param
        {
            get { return _param; }
            set { this.RaiseAndSetIfChanged(ref _param, value); }
        }

        public string Source
        {
            get { return _source; }
            set { this.RaiseAndSetIfChanged(ref _source, value); }
        }

        public UserInfo UserObjInfo
        {
            get { return _userObjInfo; }
            set { this.RaiseAndSetIfChanged(ref _userObjInfo, value); }
        }

        /// <summary>
        /// Skill names; each row shows the name itself, followed by the highest level achieved
        /// in it ("Workplace Safety · Level 1").
        /// </summary>
        public ReactiveList<string> SkillListItemSource
        {
            get { return _skillListItemSource; }
            set { this.RaiseAndSetIfChanged(ref _skillListItemSource, value); }
        }

        public ReactiveList<UserBadge> BadgeListItemSource
        {
            get { return _badgeListItemSource; }
            set { this.RaiseAndSetIfChanged(ref _badgeListItemSource, value); }
        }

        public string SkillSelectedItem
        {
            get { return _skillSelectedItem; }
            set { this.RaiseAndSetIfChanged(ref _skillSelectedItem, value); }
        }

        public UserBadge BadgeSelectedItem
        {
            get { return _badgeSelectedItem; }
            set { this.RaiseAndSetIfChanged(ref _badgeSelectedItem, value); }
        }

        public bool HasNoBadges
        {
            get { return _hasNoBadges; }
            set { this.RaiseAndSetIfChanged(ref _hasNoBadges, value); }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            set { this.RaiseAndSetIfChanged(ref _isLoading, value); }
        }

        /// <summary>
        /// Set by the list's pull to refresh (or RefreshCommand); the page clears it and reloads.
        /// </summary>
        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set { this.RaiseAndSetIfChanged(ref _isRefreshing, value); }
        }

        /// <summary>
        /// Set when a download needs the storage permission; the page asks for it and clears it.
        /// </summary>
        public bool CheckForStoragePermission
        {
            get { return _checkForStoragePermission; }
            set { this.RaiseAndSetIfChanged(ref _checkForStoragePermission, value); }
        }

        public bool ShowToastMessage
        {
            get { return _showToastMessage; }
            set { this.RaiseAndSetIfChanged(ref _showToastMessage, value); }
        }

        public FormattedString FormattedToastMessage
        {
            get { return _formattedToastMessage; }
            set { this.RaiseAndSetIfChanged(ref _formattedToastMessage, value); }
        }

        /// <summary>
        /// Half the height of the toast shown, so that its frame is round at the ends (iOS).
        /// </summary>
        public float CornerRadiusOnBadgeDownload
        {
            get { return _cornerRadiusOnBadgeDownload; }
            set { this.RaiseAndSetIfChanged(ref _cornerRadiusOnBadgeDownload, value); }
        }

        // Set by the page's Init (career-centre code): the logout command, the catch-up path
        // progress and the combined score read before InitialLoad.
        public System.Windows.Input.ICommand GoBackCommand { get; set; }
        public double _pathProgress;
        public int CombinedScore { get; set; }

        bool _hasChallenge;

        /// <summary>
        /// Whether the career challenge section is shown; the page follows it.
        /// </summary>
        public bool HasChallenge
        {
            get { return _hasChallenge; }
            set { this.RaiseAndSetIfChanged(ref _hasChallenge, value); }
        }

        public ReactiveCommand<Unit, (UserInfo User, SkillsTagsAPIResponse Skills, PaginatedObject<UserSkill> Levels, PaginatedObject<UserBadge> Badges)> LoadProfile { get; protected set; }
        public ReactiveCommand<Unit, Unit> RefreshCommand { get; protected set; }
        public ReactiveCommand<UserBadge, ReactiveList<UserBadge>> FetchMoreBadges { get; protected set; }
        public ReactiveCommand<UserBadge, Unit> downloadbadge { get; protected set; }
        public ReactiveCommand<UserBadge, Unit> downloadUserBadge { get; protected set; }

        public ProfilePageViewModel(string param, string source)
        {
            // The page compares both with Equals, so neither may be null.
            Param = param ?? string.Empty;
            Source = source ?? string.Empty;
            _platformServices = DependencyService.Get<IPlatformServices>();

            // The four loads run together and wait for the server, so what is shown is current.
            LoadProfile = ReactiveCommand.CreateFromTask(async () =>
            {
                var user = DataStore.Instance.GetObjectAndUpdate<UserInfo>(Authorize.Instance.getUserID() + "_user", FetchFunctions.GetUserInfo, false, true);
                var skills = DataStore.Instance.GetObjectAndUpdate<SkillsTagsAPIResponse>(SkillsKey, FetchFunctions.GetUserSkillList, false);
                var levels = DataStore.Instance.GetPaginatedObjectAndUpdate<UserSkill>(LevelsKey, string.Empty, FetchFunctions.GetUserSkills, Helper.Instance.TokenSource, null, false);
                var badges = DataStore.Instance.GetPaginatedObjectAndUpdate<UserBadge>(BadgesKey, string.Empty, FetchFunctions.GetUserBadges, Helper.Instance.TokenSource, null, false);
                await Task.WhenAll(user, skills, levels, badges);
                return (user.Result, skills.Result, levels.Result, badges.Result);
            });

            LoadProfile.Subscribe(x =>
            {
                IsLoading = false;
                if (x.User != null)
                {
                    UserObjInfo = x.User;
                }
                SkillListItemSource = new ReactiveList<string>((x.Skills?.Names ?? Enumerable.Empty<string>()).Select(n => WithLevel(n, x.Levels?.Data)));
                if (x.Badges?.Data != null)
                {
                    _paginatedBadges = x.Badges;
                    BadgeListItemSource = new ReactiveList<UserBadge>(x.Badges.Data);
                    HasNoBadges = BadgeListItemSource.Count == 0;
                }
                // The fetch functions answer null when the server cannot be reached.
                if (x.User == null || x.Skills == null || x.Levels == null || x.Badges == null)
                {
                    ErrorHandling = true;
                }
            });

            LoadProfile.ThrownExceptions.Subscribe(ex =>
            {
                IsLoading = false;
                ErrorHandling = true;
            });

            RefreshCommand = ReactiveCommand.Create(() =>
            {
                IsRefreshing = true;
            });

            // Asks for the next page when the last badge shown appears, once per last badge.
            FetchMoreBadges = ReactiveCommand.CreateFromObservable<UserBadge, ReactiveList<UserBadge>>(badge =>
            {
                var shown = BadgeListItemSource;
                if (badge == null || _paginatedBadges?.Next == null || shown == null || shown.Count == 0
                    || shown[shown.Count - 1].Id != badge.Id || _lastBadgeId == badge.Id)
                {
                    return Observable.Empty<ReactiveList<UserBadge>>();
                }
                _lastBadgeId = badge.Id;
                IsLoading = true;
                return Observable.StartAsync(() => DataStore.Instance.getNextData(_paginatedBadges, BadgesKey + "_next", Helper.Instance.TokenSource))
                    .TakeUntil(_navService.CancelSubscrption)
                    .Finally(() => IsLoading = false);
            });

            FetchMoreBadges.Subscribe(x =>
            {
                IsLoading = false;
                if (x != null && x.Count > 0)
                {
                    var all = new ReactiveList<UserBadge>(BadgeListItemSource);
                    all.AddRange(x);
                    BadgeListItemSource = all;
                    checkGCNeeded();
                }
            });

            FetchMoreBadges.ThrownExceptions.Subscribe(ex =>
            {
                IsLoading = false;
                ErrorHandling = true;
            });

            downloadbadge = ReactiveCommand.CreateFromTask<UserBadge>(badge => DownloadBadge(badge, false));
            downloadUserBadge = ReactiveCommand.CreateFromTask<UserBadge>(badge => DownloadBadge(badge, true));
            downloadbadge.ThrownExceptions.Merge(downloadUserBadge.ThrownExceptions).Subscribe(ex =>
            {
                ShowToast(Strings.DownloadFailureMessage, true);
            });
        }

        /// <summary>
        /// The skill's name with the highest level achieved in it, or the name alone.
        /// </summary>
        static string WithLevel(string name, IEnumerable<UserSkill> achieved)
        {
            var level = (achieved ?? Enumerable.Empty<UserSkill>())
                .Select(s => s?.SkillLevelObj)
                .Where(l => l?.Skills?.Name == name && !string.IsNullOrEmpty(l.Name))
                .OrderByDescending(l => int.TryParse(l.Level, out var n) ? n : 0)
                .FirstOrDefault();
            return level == null ? name : name + " · " + level.Name;
        }

        /// <summary>
        /// Loads the profile again; the page calls it whenever it shows its online view.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();
            IsGCNeeded = false;
            _lastBadgeId = null;
            IsLoading = true;
            Observable.Return(Unit.Default).InvokeCommand(LoadProfile);
        }

        /// <summary>
        /// First load after Init: loads the profile unless a load is already running.
        /// </summary>
        public void InitialLoad()
        {
            if (!IsLoading)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Saves an earned badge under the app's folder, in Badges: its picture, or a PDF naming
        /// the badge, its skill, the learner and the date. Badges not earned yet are not saved.
        /// </summary>
        async Task DownloadBadge(UserBadge badge, bool asPdf)
        {
            if (badge?.Badges == null || !badge.DownloadEnable)
            {
                return;
            }
            if (!Helper.Instance.CheckStoragePermission())
            {
                CheckForStoragePermission = true;
                return;
            }

            ShowToast(Strings.DownloadingMessage, false);
            var folder = Path.Combine(_platformServices.getCPRootFolder(), "Badges");
            _platformServices.CreatePathIfNotExists(folder);
            var name = FileName(badge.Badges.Name ?? badge.Id);
            string path;
            if (asPdf)
            {
                path = Path.Combine(folder, name + ".pdf");
                using (var pdf = new MemoryStream(BadgePdf(badge)))
                {
                    _platformServices.saveToFile(path, pdf);
                }
            }
            else
            {
                var url = badge.Badges.ImageUrl;
                var extension = Path.GetExtension(new Uri(url).AbsolutePath);
                path = Path.Combine(folder, name + (string.IsNullOrEmpty(extension) ? ".png" : extension));
                await _platformServices.downloadUrl(url, path);
            }
            ShowToast(Strings.Downloaded + ": " + Path.GetFileName(path), true);
        }

        /// <summary>
        /// Shows the toast; a final message hides itself after three seconds.
        /// </summary>
        void ShowToast(string message, bool isFinal)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var shortToast = message == Strings.DownloadingMessage || message == Strings.DownloadFailureMessage;
                CornerRadiusOnBadgeDownload = shortToast ? ShortToastRadius : LongToastRadius;
                FormattedToastMessage = new FormattedString { Spans = { new Span { Text = message } } };
                ShowToastMessage = true;
                _toastTimer.Disposable = !isFinal ? null : Observable.Timer(TimeSpan.FromSeconds(3))
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ => ShowToastMessage = false);
            });
        }

        static string FileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        }

        /// <summary>
        /// A one-page PDF (Helvetica, ASCII) with one line per fact about the badge.
        /// </summary>
        byte[] BadgePdf(UserBadge badge)
        {
            var lines = new List<string> { badge.Badges.Name };
            if (!string.IsNullOrEmpty(badge.ToComplete?.Skills?.Name))
            {
                lines.Add(badge.ToComplete.Skills.Name);
            }
            if (!string.IsNullOrEmpty(UserObjInfo?.Name))
            {
                lines.Add(UserObjInfo.Name);
            }
            DateTime achieved;
            lines.Add(DateTime.TryParse(badge.DateAchieved, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out achieved)
                ? Strings.Completed + " " + Strings.on + " " + achieved.ToString("MMM dd, yyyy", CultureInfo.CurrentCulture)
                : Strings.Completed);

            var text = new StringBuilder("BT /F1 20 Tf 72 720 Td 30 TL\n");
            foreach (var line in lines)
            {
                text.Append('(').Append(PdfText(line)).Append(") Tj T*\n");
            }
            text.Append("ET");
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets)
            {
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>
        /// A PDF string literal's text: brackets and backslashes escaped, other than printable
        /// ASCII shown as "?", so that every character is one byte.
        /// </summary>
        static string PdfText(string value)
        {
            var text = new StringBuilder();
            foreach (var c in value ?? string.Empty)
            {
                if (c == '(' || c == ')' || c == '\\')
                {
                    text.Append('\\').Append(c);
                }
                else
                {
                    text.Append(c >= ' ' && c <= '~' ? c : '?');
                }
            }
            return text.ToString();
        }
    }
}
