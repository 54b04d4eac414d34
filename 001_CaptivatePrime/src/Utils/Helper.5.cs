using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Services.Notifications;
using CaptivatePrime.ViewModels;
using MvvmHelpers;
using ReactiveUI;
using Splat;
using Xamarin.Forms;
using Refit;
using CaptivatePrime.Views;
using Newtonsoft.Json.Linq;
using System.Linq;
using Newtonsoft.Json;

namespace CaptivatePrime.Utils
{
    public partial class Helper
    {
        public async System.Threading.Tasks.Task GetVideosFromVideoID(List<Post> posts)
        {
            foreach (var post in posts)
            {
                if (post.Resource?.ContentType != null && (post.Resource.ContentType.Equals("VIDEO") || post.Resource.ContentType.Equals("AUDIO")))
                {

                    // Posts whose id is already in the store are skipped. Cached links are never
                    // refreshed here.
                    if (!string.IsNullOrEmpty(post.Resource.Data) && !Instance.objectStore.ContainsKey(post.Resource.Data))
                    {
                        var prime = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                        var jsonApiConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();

                        try
                        {
                            var videoResponse =
                                await prime.UserInitiated.GetNewVideoFromId("informal", post.Resource.Data, "post", post.Id, Authorize.Instance.getAuthForHeader(false));
                            var jsonVideoResponse = await jsonApiConverter.ExtractJsonContent(videoResponse);

                            // Takes the first source whose src starts with "https:". Any failure
                            // in the call, the parsing or a missing source ends in the catch, so
                            // nothing is cached for this key and a later call tries again.
                            var sources = jsonVideoResponse["sources"]?.Where(x => x["src"] != null && x["src"].ToString().StartsWith("https:")).FirstOrDefault();
                            if (post.Resource.ContentType.Equals("VIDEO"))
                            {
                                var thumbnail = jsonVideoResponse["thumbnail"];
                                // The thumbnail is cached under the resource id plus "_thumbnail",
                                // so it lives in the same store as the playable link without
                                // clashing with it. It is stored before the link, so a failure
                                // after this point can leave a thumbnail cached with no link.
                                Instance.SetObjectInStore(post.Resource.Data + "_thumbnail", thumbnail);
                            }
                           
                            // The link is stored last. ContainsKey on the bare resource id is what
                            // later calls check to skip the network request.
                            Instance.SetObjectInStore(post.Resource.Data, sources["src"]);
                          
                        }
                        catch (Exception e)
                        {
                            
                            // A failing post is skipped so that the other posts in the list still
                            // get their links.
                            continue;
                            
                        }
                    }

                }
            }
        }
        public async System.Threading.Tasks.Task GetVideoFromVideoID(Post post)
        {
            if (post.Resource?.ContentType != null && (post.Resource.ContentType.Equals("VIDEO") || post.Resource.ContentType.Equals("AUDIO")))
            {

                if (!string.IsNullOrEmpty(post.Resource.Data) && !Instance.objectStore.ContainsKey(post.Resource.Data))
                {
                    var prime = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                    try
                    {
                        var jsonApiConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();
                        var videoResponse =
                            await prime.UserInitiated.GetNewVideoFromId("informal", post.Resource.Data, "post", post.Id, Authorize.Instance.getAuthForHeader(false));
                        var jsonVideoResponse = await jsonApiConverter.ExtractJsonContent(videoResponse);

                        var sources = jsonVideoResponse["sources"]?.Where(x => x["src"] != null && x["src"].ToString().StartsWith("https:")).FirstOrDefault();
                        if (post.Resource.ContentType.Equals("VIDEO"))
                        {
                            var thumbnail = jsonVideoResponse["thumbnail"];
                            Instance.SetObjectInStore(post.Resource.Data + "_thumbnail", thumbnail);
                        }
                        Instance.SetObjectInStore(post.Resource.Data, sources["src"]);
                      
                    }
                    catch (Exception e)
                    {
                        
                    }
                }

            }
        }
        public async Task<string> GetVideoForAnnouncement(PushNotificationData announcement)
        {
            if (announcement?.Announcement != null && announcement?.Announcement?.ContentType != null && (announcement.Announcement.ContentType.Equals("VIDEO") || announcement.Announcement.ContentType.Equals("AUDIO")))
            {

                if (!string.IsNullOrEmpty(announcement.Announcement.ContentId) && Instance.objectStore.ContainsKey(announcement.Announcement.ContentId))
                {
                    // A cache hit returns the stored link without setting
                    // announcement.Announcement.VideoUrl. Only a fresh lookup sets that property.
                    return Instance.objectStore[announcement.Announcement.ContentId].ToString();
                }
                else if (!string.IsNullOrEmpty(announcement.Announcement.ContentId) && !Instance.objectStore.ContainsKey(announcement.Announcement.ContentId))
                {
                    var prime = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                    try
                    {
                        var jsonApiConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();
                        // Announcements are requested as "formal" and use ModelIds[0] as the owner
                        // id, so ModelIds must have at least one entry. If it is empty, the catch
                        // swallows the error and the method returns null.
                        var videoResponse =
                            await prime.UserInitiated.GetNewVideoFromId("formal", announcement.Announcement.ContentId, "announcement", announcement.ModelIds[0], Authorize.Instance.getAuthForHeader(false));
                        var jsonVideoResponse = await jsonApiConverter.ExtractJsonContent(videoResponse);

                        // Announcements need "mp4" somewhere in the link as well as an https
                        // start. Post lookups accept any https source.
                        var sources = jsonVideoResponse["sources"]?.Where(x => x["src"] != null && x["src"].ToString().StartsWith("https:") && x["src"].ToString().Contains("mp4")).FirstOrDefault();

                        announcement.Announcement.VideoUrl = sources["src"].ToString();
                        Instance.SetObjectInStore(announcement.Announcement.ContentId, sources["src"]);
                        return sources["src"].ToString();

                    }catch(Exception e)
                    {

                    }
                }

            }
            // Null means the item is not video or audio, has no content id, or the lookup failed.
            return null;
        }

        public async System.Threading.Tasks.Task GetVideosForAnnouncements(ReactiveList<PushNotificationData> announcements)
        {
            // The loop walks a snapshot of the list while index points into the live list. The two
            // stay aligned only if the list is not reordered during the awaits.
            var innerList = announcements.ToList();
            int index = 0;
            foreach (var announcement in innerList)
            {
            
                if (announcement?.Announcement?.ContentType != null && (announcement.Announcement.ContentType.Equals("VIDEO") || announcement.Announcement.ContentType.Equals("AUDIO")))
                {

                    if(!string.IsNullOrEmpty(announcement.Announcement.ContentId) && Instance.objectStore.ContainsKey(announcement.Announcement.ContentId))
                    {
                        announcements.ElementAt(index).Announcement.VideoUrl = Instance.objectStore[announcement.Announcement.ContentId].ToString();
                    }
                    else if (!string.IsNullOrEmpty(announcement.Announcement.ContentId) && !Instance.objectStore.ContainsKey(announcement.Announcement.ContentId))
                    {
                        var prime = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                        try
                        {
                            var jsonApiConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();
                            var videoResponse =
                                await prime.UserInitiated.GetNewVideoFromId("formal", announcement.Announcement.ContentId, "announcement", announcement.ModelIds[0], Authorize.Instance.getAuthForHeader(false));
                            var jsonVideoResponse = await jsonApiConverter.ExtractJsonContent(videoResponse);

                            // This list lookup checks Contains("https:") and ".mp4" rather than
                            // StartsWith. It therefore accepts links that the single-announcement
                            // lookup accepts, plus ones that merely contain "https:".
                            var sources = jsonVideoResponse["sources"]?.Where(x => x["src"] != null && x["src"].ToString().Contains("https:") && x["src"].ToString().Contains(".mp4")).FirstOrDefault();

                            announcement.Announcement.VideoUrl = sources["src"].ToString();
                            Instance.SetObjectInStore(announcement.Announcement.ContentId, sources["src"]);
                            // Writes to the live list item at the same position as well as to the
                            // snapshot item, so the update reaches the same item even if the list
                            // holds different instances.
                            announcements.ElementAt(index).Announcement.VideoUrl = sources["src"].ToString();

                        }catch(Exception e)
                        {

                        }
                    }

                }
                index++;
            }
        }
        public async System.Threading.Tasks.Task GetVideosForMastheadAnnouncements(ReactiveList<MastheadAnnouncementData> announcements)
        {
            var innerList = announcements.ToList();
            int index = 0;
            foreach (var announcement in innerList)
            {

                // Only the first ContentMetaData entry is looked at. If ContentMetaData is
                // non-null but empty, indexing it throws, and nothing in this loop catches that.
                if (announcement?.ContentMetaData?[0].ContentType != null && (announcement.ContentMetaData[0].ContentType.Equals("VIDEO") || announcement.ContentMetaData[0].ContentType.Equals("AUDIO")))
                {

                    if(!string.IsNullOrEmpty(announcement.ContentMetaData[0].ContentUrl) && Instance.objectStore.ContainsKey(announcement.ContentMetaData[0].ContentUrl))
                    {
                        announcements.ElementAt(index).ContentMetaData[0].VideoUrl = Instance.objectStore[announcement.ContentMetaData[0].ContentUrl].ToString();

                    }
                    else if (!string.IsNullOrEmpty(announcement.ContentMetaData[0].ContentUrl) && !Instance.objectStore.ContainsKey(announcement.ContentMetaData[0].ContentUrl))
                    {
                        var prime = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                        try
                        {
                            var jsonApiConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();
                            var videoResponse =
                                await prime.UserInitiated.GetNewVideoFromId("formal", announcement.ContentMetaData[0].ContentUrl, "announcement", announcement.Id, Authorize.Instance.getAuthForHeader(false));
                            var jsonVideoResponse = await jsonApiConverter.ExtractJsonContent(videoResponse);

                            var sources = jsonVideoResponse["sources"]?.Where(x => x["src"] != null && x["src"].ToString().StartsWith("https:")).FirstOrDefault();
                            announcement.ContentMetaData[0].VideoUrl = sources["src"].ToString();
                            Instance.SetObjectInStore(announcement.ContentMetaData[0].ContentUrl, sources["src"]);
                            announcements.ElementAt(index).ContentMetaData[0].VideoUrl = sources["src"].ToString();

                        }
                        catch (Exception e)
                        {

                        }
                    }

                }
                index++;
            }
        }

        public async System.Threading.Tasks.Task GetVideosForMastheadAnnouncement(MastheadAnnouncementData mastheadAnnouncement)
        {
            

                if (mastheadAnnouncement?.ContentMetaData?[0].ContentType != null && (mastheadAnnouncement.ContentMetaData[0].ContentType.Equals("VIDEO") || mastheadAnnouncement.ContentMetaData[0].ContentType.Equals("AUDIO")))
                {

                    if (!string.IsNullOrEmpty(mastheadAnnouncement.ContentMetaData[0].ContentUrl) && Instance.objectStore.ContainsKey(mastheadAnnouncement.ContentMetaData[0].ContentUrl))
                    {
                        mastheadAnnouncement.ContentMetaData[0].VideoUrl = Instance.objectStore[mastheadAnnouncement.ContentMetaData[0].ContentUrl].ToString();

                    }
                    else if (!string.IsNullOrEmpty(mastheadAnnouncement.ContentMetaData[0].ContentUrl) && !Instance.objectStore.ContainsKey(mastheadAnnouncement.ContentMetaData[0].ContentUrl))
                    {
                        var prime = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                        try
                        {
                            var jsonApiConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();
                            var videoResponse =
                                await prime.UserInitiated.GetNewVideoFromId("formal", mastheadAnnouncement.ContentMetaData[0].ContentUrl, "announcement", mastheadAnnouncement.Id, Authorize.Instance.getAuthForHeader(false));
                            var jsonVideoResponse = await jsonApiConverter.ExtractJsonContent(videoResponse);

                            var sources = jsonVideoResponse["sources"]?.Where(x => x["src"] != null && x["src"].ToString().StartsWith("https:")).FirstOrDefault();
                            mastheadAnnouncement.ContentMetaData[0].VideoUrl = sources["src"].ToString();
                            Instance.SetObjectInStore(mastheadAnnouncement.ContentMetaData[0].ContentUrl, sources["src"]);
                            mastheadAnnouncement.ContentMetaData[0].VideoUrl = sources["src"].ToString();

                        }
                        catch (Exception e)
                        {

                        }
                    }

                }
           

        }

        public bool IsUrlPost(string text)
        {

            // The detection call runs before the empty check, and its result is not used. The
            // returned value depends only on whether text is null or empty.
            platformServices.DetectFirstPostUrl(text);
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            else
            {
                return true;
            }

        }

        /// <summary>
        /// Empty ids are ignored so that no page is opened without something to load.
        /// </summary>
        public void NavigateToBoardPage(string boardId)
        {
            if (!string.IsNullOrEmpty(boardId))
            {
                Locator.Current.GetService<INavigationService>().PushAsync(new BoardViewModel(boardId));
            }
        }

        public void NavigateToViewPostPage(string postId, bool showKeyboard = false)
        {
            if (!string.IsNullOrEmpty(postId) )
            {
                 Locator.Current.GetService<INavigationService>().PushModalAsync(new ViewPostViewModel(postId, showKeyboard));
            }
        }

        public void NavigateToRepliesPage(string commentId)
        {
            if (!string.IsNullOrEmpty(commentId))
            {
                Locator.Current.GetService<INavigationService>().PushModalAsync(new ViewRepliesViewModel(commentId));
            }
        }

        /// <summary>
        /// Only the page types listed are refreshed. Any other current page is left as it is after
        /// a post is deleted.
        /// </summary>
        public void RefreshPostDelete()
        {
            var _page = Locator.Current.GetService<INavigationService>().GetCurrentPage();
            if (_page != null && _page.GetType().Equals(typeof(MyBoardsPage)))
            {
                (_page as MyBoardsPage).RefreshPage();
            }
            else if (_page != null && _page.GetType().Equals(typeof(BoardPage)))
            {
                (_page as BoardPage).RefreshPage();
            }
            else if (_page != null && _page.GetType().Equals(typeof(SearchPage)))
            {
                (_page as SearchPage).RefreshSocialPage();
            }
        }

        /// <summary>
        /// Comment and reply deletions look at the top modal page, because the post and reply
        /// screens are pushed modally by NavigateToViewPostPage and NavigateToRepliesPage.
        /// </summary>
        public void RefreshCommentDelete()
        {
            var modalPage = Locator.Current.GetService<INavigationService>().GetCurrentModalPage();
            if (modalPage != null && modalPage is ViewPostPage)
            {
                (modalPage as ViewPostPage).RefreshPage();
            }
        }

        public void RefreshReplyDelete()
        {
            var modalPage = Locator.Current.GetService<INavigationService>().GetCurrentModalPage();
            if (modalPage != null && modalPage is ViewRepliesPage)
            {
                (modalPage as ViewRepliesPage).RefreshPage();
            }
        }
        public String GetMediaPostType(string fileExtension)
        {
            var resourceType = "Document";
            if (String.IsNullOrEmpty(fileExtension))
            {
                return resourceType;
            }
            // Drops the first character on the assumption that it is a leading dot, so ".JPG"
            // becomes "jpg". Anything unrecognised, and null or empty input, stays "Document".
            var fileExt = fileExtension.Substring(1).ToLower(); // Ex. .jpg
            switch (fileExt)
            {
                //Document
                case "pdf":
                case "doc":
                case "docx":
                case "ppt":
                case "pptx":
                case "xls":
                case "xlsx":
                    resourceType = "Document";
                    break;
                //Video
                case "mp4":
                case "mpg":
                case "mpeg":
                case "m4v":
                case "mov":
                case "wmv":
                case "f4v":
                case "asf":
                case "3gp":
                case "3g2":
                case "avi":
                case "h264":
                    resourceType = "Video";
                    break;
                //Audio
                case "mp3":
                case "amr":
                case "m4a":
                case "wav":
                case "wma":
                case "aac":
                    resourceType = "Audio";
                    break;
                //Image
                case "jpg":
                case "jpeg":
                case "png":
                case "bmp":
                case "gif":
                    resourceType = "Image";
                    break;
            }
            return resourceType;
        }

        public bool IsMediaSupported(String fileExtension)
        {


            string fileExt = "";
            try
            {
                // With no dot, LastIndexOf returns -1, so the whole string is the extension: "mp4"
                // and "clip.mp4" both give "mp4". A null argument throws here and is reported as
                // unsupported.
                fileExt = fileExtension.Substring(fileExtension.LastIndexOf('.') + 1);
            }catch(Exception e)
            {
                return false;
            }
            switch (fileExt.ToLower())
            {
                //Document
                case "pdf":
                case "doc":
                case "docx":
                case "ppt":
                case "pptx":
                case "xls":
                case "xlsx":
                    //Video
                    
                case "mp4":
                case "mpg":
                case "mpeg":
                case "m4v":
                case "mov":
                case "wmv":
                case "f4v":
                case "asf":
                case "3gp":
                case "3g2":
                case "avi":
                case "h264":
                    
                //Audio
                case "mp3":
                case "amr":
                case "m4a":
                case "wav":
                case "wma":
                case "aac":
                    //Image
                case "jpg":
                case "jpeg":
                case "png":
                case "bmp":
                case "gif":
                    return true;
                default:
                    return false;
            }
        }
        public bool IsMediaSupportedForSubmission(String fileExtension)
        {
            string fileExt = "";
            try
            {
                // Same extension rule as IsMediaSupported: the text after the last dot, or the
                // whole string when there is no dot. A null argument ends up as false.
                fileExt = fileExtension.Substring(fileExtension.LastIndexOf('.') + 1);
            }catch(Exception e)
            {
                return false;
            }
            switch (fileExt.ToLower())
            {
                //Document
                case "pdf":
                case "doc":
                case "docx":
                //Image
                case "jpg":
                case "jpeg":
                case "png":
                case "gif":
                    return true;
                default:
                    return false;
            }
        }

        public void openSearchPage()
        {
            var platformServices = (Xamarin.Forms.DependencyService.Get<IPlatformServices>());
            platformServices.trackState1("SearchPageVisited", null);
            var navigationService = Splat.Locator.Current.GetService<INavigationService>();
            // Leaving the home tab is recorded before the push so that code reacting to the new
            // page sees the updated state.
            IsHomeTabCurrentTab = false;
            var page = navigationService.GetCurrentPage();
            // The search screen is told whether it was opened from MyBoardsPage.
            if (page != null && page.GetType() == typeof(MyBoardsPage))
            {
                navigationService.PushAsync(new SearchPageViewModel(true));
            }
            else
            {
                navigationService.PushAsync(new SearchPageViewModel(false));
            }

        }

        public void SwitchNetwork()
        {
            // The string is the message name that subscribers listen for. The sender is an empty
            // string because only the message itself carries meaning.
            MessagingCenter.Send<string>("", "SwitchNetwork");
        }

        public string GetCurrentLocaleInTwoChars()
        {
            // A missing UI locale is treated as "en-US". Any locale not found in localeMap falls
            // back to "en".
            var uiLocale = DataStore.Instance.getUserUILocale() ?? "en-US"; ;
            var localeInTwo = "en";
            if (localeMap.ContainsKey(uiLocale))
            {
                localeInTwo = localeMap[uiLocale];
            }
            return localeInTwo;
        }

        /// <summary>
        /// A flag that lets callers avoid opening a second player. Callers have to clear it
        /// themselves through SetPlayerAlreadyLaunched(false).
        /// </summary>
        public bool PlayerAlreadyLaunched()
        {
            return _isPlayerAlreadyLaunched;
        }

        public void SetPlayerAlreadyLaunched(bool val)
        {
            _isPlayerAlreadyLaunched = val;
        }
    }
}
