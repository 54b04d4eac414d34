/*
 * Answers whether a given feedback notification has had its action taken. It fetches the user's
 * notifications on the feedback channels page by page and looks for the same id on each page. The
 * singleton keeps the target notification in a field and the latest page in a list.
 * getNotifications replaces that list and the search loop reads it, so each fetch must finish
 * before the loop runs. Each page is fetched by blocking on a background task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using Splat;
using ReactiveUI;

namespace CaptivatePrime
{
    public class CheckCourseFeedbackSubmittedUtil
    {   
        private static readonly CheckCourseFeedbackSubmittedUtil instance =   new CheckCourseFeedbackSubmittedUtil();

        public static CheckCourseFeedbackSubmittedUtil Instance
        {
            get {
               return instance; 
            }
        }

        private readonly INavigationService _navService;

        private List<string> feedbackChannels;
        private List<string> allChannels;

        public string channels;

        private ReactiveList<PushNotificationData> _notificationsList = new ReactiveList<PushNotificationData>();

        private PushNotificationData current;


        private CheckCourseFeedbackSubmittedUtil()
        {
            // These are joined with commas into the channels query value:
            // "course::l1FeedbackPrompt,learningProgram::l1Feedback".
            feedbackChannels = new List<string> { "course::l1FeedbackPrompt", "learningProgram::l1Feedback" };
            allChannels = new List<string>();
            allChannels.AddRange(feedbackChannels);
            channels = string.Join(",", allChannels);
               
        }

        /// <summary>
        /// Stores the notification being looked up, then searches from the first page; the caller
        /// blocks until the answer is known.
        /// </summary>
        public bool checkCourseFeedbackSubmitted(PushNotificationData pushNotificationData) {
            current = pushNotificationData;
            return getCourseFeedbackStatus(null);
        }

        private bool getCourseFeedbackStatus(string next) {
             // Blocks on the async fetch through Task.Run and Result; the list it fills is what
             // the loop below scans.
             PaginatedObject<PushNotificationData> pageObj = Task.Run( async () => await getNotifications(next))?.Result;
                foreach (var obj in _notificationsList)
                {
                    if (obj.Id != null)
                    {
                        // The first entry with a matching id decides the answer: true if its
                        // action was taken, false if not, and later pages are not read.
                        if (obj.Id.Equals(current.Id) && obj.ActionTaken)
                        {
                            return true;
                        }
                        else if(obj.Id.Equals(current.Id)) {
                            return false;
                        }
                    }
                }

               // With no match on this page, it recurses with the server's next-page link; when a
               // page has no Next, the result is false.
               if(pageObj?.Next != null) {
                   return getCourseFeedbackStatus(pageObj.Next);
               }
 

            return false;
    
        }

        private async Task<PaginatedObject<PushNotificationData>> getNotifications(string next)
        {
            // Falls back to en-US and swaps dashes for underscores, so fr-FR is sent as fr_FR.
            var locale = DataStore.Instance.getUserUILocale() ?? "en-US";
            locale = locale.Replace("-", "_");

            PaginatedObject<PushNotificationData> paginatedObj = null;
            IPrimeApiService<IAuthPrimeApi> primeApiService = Splat.Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
            System.Net.Http.HttpResponseMessage response;

            // The first page is queried by user, channels and locale; later pages follow the link
            // the server returned.
            if (next == null)
            {
                response = await primeApiService.UserInitiated.GetNotifications(Authorize.Instance.getUserID(), channels, locale, Authorize.Instance.getAuthForHeader(false));
            }
            else
            {
                response = await primeApiService.UserInitiated.GetPaginatedData(next, Authorize.Instance.getAuthForHeader(false), Helper.Instance.TokenSource.Token);
            }

            if (response.IsSuccessStatusCode)
            {
                paginatedObj = await jsonApiConverter.ConvertPaginatedObject<PushNotificationData>(response, "notifications-feedback", Helper.Instance.TokenSource, true);
                _notificationsList = new ReactiveList<PushNotificationData>();
                _notificationsList.AddRange(paginatedObj.Data);
            }
            return paginatedObj;


        }

        private IJsonApiConverter jsonApiConverter
        {
            get
            {
                return Splat.Locator.CurrentMutable.GetService<IJsonApiConverter>();
            }

        }

    }
}
