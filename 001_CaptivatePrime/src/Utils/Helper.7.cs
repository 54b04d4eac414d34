using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Views;
using Newtonsoft.Json.Linq;
using Splat;
using Xamarin.Forms;
namespace CaptivatePrime.Utils
{
    public partial class Helper
    {
        public enum VIEWMODE
        {
            GRIDVIEW,
            LISTVIEW
        }

        public enum Languages
        {
            FirstLang,
            SecondLang,
            ThirdLang,
            FourthLang
        }

        public struct DeepLinkResult
        {
            public string accountId;
            public string userId;
            public string loId;
            public string loType;
            public bool openHomePage;
            public bool openMyLearningPage;
            public bool openCatalogPage;
            public bool isNonLearner;
        }

        public async Task<List<LearningObject>> GetSupplementaryTabs(LearningObject lo)
        {
            // Works on a copy so the course's own SubLOs list is never changed by the additions
            // below; a null SubLOs starts the copy empty.
            List<LearningObject> subLos = new List<LearningObject>(lo.SubLOs ?? Enumerable.Empty<LearningObject>());
            List<LearningObject> supplementaryLos = new List<LearningObject>();
            foreach (var item in subLos)
            {
                // Passed to the data store as its network flag: true when the device is offline or
                // the parent is a course, false only when online and the parent is not a course.
                var network = !(Xamarin.Forms.DependencyService.Get<IPlatformServices>().CheckNetworkConnection() && !lo.Type.Equals(LearningObjectType.course));
                var resp = await DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(item.Id), () => FetchFunctions.GetModules(item.Id), network);
                var suppLos = resp?.SupplementaryLOs?.Where(x => x.EnrolledLO!=null).Select(x =>x).ToList();                
            }
            // supplementaryLos is never filled in the loop, so nothing is added here; the loop's
            // fetches still go through the data store for each sub-item.
            subLos.AddRange(supplementaryLos ?? Enumerable.Empty<LearningObject>());
            var contentLos = lo.SupplementaryLOs?.Where(x => x.EnrolledLO!=null).Select(x=>x).ToList();
            // A course is appended after its own sub-items, so the result always ends with the
            // course itself when the type matches.
            if (lo.LoType.Equals(LearningObjectType.course))
            {
                subLos.Add(lo);
            }
            return subLos;
        }

        /// <summary>
        /// Result is (address, size in bytes, flag, isPdf). For audio or video both flags are
        /// false; for other content the first flag is true only when the address is not a PDF.
        /// </summary>
        public async Task<Tuple<string, long, bool, bool>> GetAudioVideoURL(Resource res)
        {
            if (res.ContentType == "VIDEO" || res.ContentType == "AUDIO")
            {
                var apiService = Splat.Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                try
                {
                    var bcVideoModel = await apiService.UserInitiated.GetNewVideoInfoFromId(
                    "formal",
                    res.Location,
                    "resource",
                    res.InternalResourceId,
                    Authorize.Instance.getAuthForHeader());
                    VideoSource videoUrlObj = null;
                    if (bcVideoModel != null)
                    {
                        // Only an https source whose address mentions ".mp4" is used; the first
                        // match in the service's order wins, and with none the address is "" and
                        // size 0.
                        var sourceList = bcVideoModel.sources.Where(x => x.src != null && x.src.StartsWith("https:") && x.src.Contains(".mp4"));
                        videoUrlObj = sourceList.FirstOrDefault();
                    }
                    return Tuple.Create<string, long, bool, bool>(videoUrlObj?.src ?? "", videoUrlObj != null ? videoUrlObj.size : 0L, false, false);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // A PDF is a ContentZipUrl ending in ".pdf" or with ".pdf?" followed by a query,
                // e.g. "doc.pdf?sig=1" counts, "doc.pdf.zip" does not.
                var pdfHtml = Regex.Matches(res.ContentZipUrl ?? string.Empty, @"\.pdf\?.*$").Count == 1 || Regex.Matches(res.ContentZipUrl ?? string.Empty, @"\.pdf$").Count == 1;
                return Tuple.Create(res?.ContentZipUrl, res?.ContentZipSize ?? 0, !pdfHtml, pdfHtml);
            }
            // Reached only when the audio or video lookup throws, so callers must handle a null
            // tuple.
            return null;
        }

        public async Task GetUnreadAnnouncementsOnHomeScreenAppear(bool showDialog)
        {
            // The open flag is checked and set under one lock so two overlapping calls cannot both
            // go on to show the announcement page; the second returns at once.
            lock (announcementPageLock)
            {
                if (!Helper.Instance.IsAnnouncementPageOpened())
                    Helper.Instance.SetIsAnnouncementPageOpened(true);
                else
                    return;
            }
            var jsonResponse = await Helper.Instance.GetAsyncAnnouncementsHttpCall();
            var unreadAnnouncements = 0;
            JToken json = JToken.Parse(jsonResponse);
            // Counts entries in the response's "data" array whose "attributes" object has an
            // "announcement" key.
            foreach (var a in json.Children<JProperty>().FirstOrDefault(x => x.Name == "data").Value.Children())
            {
                if (((JObject)a.Children<JProperty>().FirstOrDefault(x => x.Name == "attributes").Value).ContainsKey("announcement"))
                    unreadAnnouncements++;
            }
            // Without a dialog request, nothing new is shown unless the count grew past what this
            // session has already seen; the open flag is released so a later call can run.
            if (unreadAnnouncements <= Helper.Instance.AnnouncementsCountInSession() && !showDialog)
            {
                Helper.Instance.SetIsAnnouncementPageOpened(false);
                return;
            }                
            setUnreadAnnouncementCount(unreadAnnouncements);

            if (json != null && unreadAnnouncements == 0)
                Helper.Instance.SetIsAnnouncementPageOpened(false);
            else if (json != null && unreadAnnouncements != 0 && !showDialog && !IsHamburgerMenuOpened())
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var navigationService = Splat.Locator.CurrentMutable.GetService<INavigationService>();
                    var stack = navigationService.GetNavStack();
                    if (stack != null && stack.Count > 0 && ((stack[stack.Count - 1].GetType() == typeof(HomeScreenImmersive)) || (stack[stack.Count - 1].GetType() == typeof(HomeScreen))))
                    {
                        navigationService.PushModalAsync(new AnnouncementPageViewModel(null, "Auto Popup"));
                        IsHomeTabCurrentTab = false;
                    }
                });
            else if (json != null && unreadAnnouncements != 0 && showDialog && !IsHamburgerMenuOpened())
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var result = await platformServices.ShowAlert(Strings.Notification, Strings.NewAnnouncementNotice, Strings.Open, Strings.ReadLater);
                    if (result)
                    {
                        Splat.Locator.CurrentMutable.GetService<INavigationService>().PushModalAsync(new AnnouncementPageViewModel(null, "Auto Popup"));
                        IsHomeTabCurrentTab = false;
                    }
                    else
                    {
                        // Choosing to read later releases the flag; in the other paths that push
                        // the page, the flag stays set.
                        Helper.Instance.SetIsAnnouncementPageOpened(false);
                    }
                });
        }
    }
}
