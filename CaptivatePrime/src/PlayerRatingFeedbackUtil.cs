/*
 * Decides, from the rows of PlayerFeedbackDatabase, when to ask the learner to rate what the
 * player just played and when to ask for a store rating of the app. A row with a rating (1 to 5)
 * is a submitted player feedback for lastPlayedModuleid of courseId; a row with maybelater or
 * rated set is the learner's answer to the store prompt at its time; a row with neither only
 * records the module last opened in the player for a course.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CaptivatePrime
{
    public class PlayerRatingFeedbackUtil
    {
        const int MaxFeedbacksPerCourse = 2;
        const int HighestRating = 5;
        const int GoodRating = 4;
        const int FirstPromptMinFeedbacks = 3;
        const double FirstPromptGoodShare = 0.75;
        const double GoodShare = 0.6;
        const int MayBeLaterLongWaitDays = 30;
        const int FeedbacksAfterLongWait = 3;
        const int FeedbacksAfterShortWait = 8;
        const int RatedAgainDays = 90;
        const int MayBeLaterAgainDays = 7;

        static readonly Lazy<PlayerRatingFeedbackUtil> instance =
            new Lazy<PlayerRatingFeedbackUtil>(() => new PlayerRatingFeedbackUtil());

        string lastCourseId;
        string lastModuleId;

        public static PlayerRatingFeedbackUtil Instance => instance.Value;

        PlayerRatingFeedbackUtil()
        {
        }

        /// <summary>
        /// The module last opened in the player for the course, or null when none is recorded.
        /// The course and module are kept for showAppfeedbackDialog.
        /// </summary>
        public async Task<string> getLastModuleId(string courseId)
        {
            var rows = await PlayerFeedbackDatabase.Instance.GetPlayerFeedbacksAsync();
            var last = rows.Where(r => r.courseId == courseId && !string.IsNullOrEmpty(r.lastPlayedModuleid))
                .OrderByDescending(r => r.time).FirstOrDefault();
            lastCourseId = courseId;
            lastModuleId = last?.lastPlayedModuleid;
            return lastModuleId;
        }

        /// <summary>
        /// Whether to ask for feedback on the course and module read by the last getLastModuleId.
        /// </summary>
        public bool showAppfeedbackDialog()
        {
            return lastCourseId != null && showPlayerFeedbackDialog(lastCourseId, lastModuleId);
        }

        /// <summary>
        /// False when this module of the course was already rated, or when the course already has
        /// two feedbacks; a null module only checks the count.
        /// </summary>
        public bool showPlayerFeedbackDialog(string courseId, string moduleId)
        {
            var feedbacks = Feedbacks(Rows()).Where(r => r.courseId == courseId).ToList();
            if (moduleId != null && feedbacks.Any(r => r.lastPlayedModuleid == moduleId))
            {
                return false;
            }
            return feedbacks.Count < MaxFeedbacksPerCourse;
        }

        /// <summary>
        /// Whether the player feedbacks so far earn a store prompt. Never answered: at least three
        /// feedbacks, and the last three at the highest rating or 75% rated 4 or 5. After the
        /// app was rated: more than 60% of the feedbacks since then rated 4 or 5. After
        /// "maybe later": the feedbacks since the last one number at least 3 (a single answer
        /// 30 days old or more) or 8 (a newer one, or more than one answer), and more than 60% of
        /// them are rated 4 or 5.
        /// </summary>
        public bool showPlayStoreRating()
        {
            var rows = Rows();
            var answer = LastAnswer(rows);
            if (answer == null)
            {
                var feedbacks = Feedbacks(rows).OrderBy(r => r.time).ToList();
                if (feedbacks.Count < FirstPromptMinFeedbacks)
                {
                    return false;
                }
                if (feedbacks.Skip(feedbacks.Count - 3).All(r => r.rating >= HighestRating))
                {
                    return true;
                }
                return GoodRatingShare(feedbacks) >= FirstPromptGoodShare;
            }
            var since = Feedbacks(rows).Where(r => r.time > answer.time).ToList();
            if (answer.rated)
            {
                return since.Count > 0 && GoodRatingShare(since) > GoodShare;
            }
            var lastRated = rows.Where(r => r.rated).Select(r => (DateTime?)r.time).Max();
            int laterCount = rows.Count(r => r.maybelater && (lastRated == null || r.time > lastRated));
            int needed = laterCount == 1 && DaysSince(answer.time) >= MayBeLaterLongWaitDays
                ? FeedbacksAfterLongWait : FeedbacksAfterShortWait;
            return since.Count >= needed && GoodRatingShare(since) > GoodShare;
        }

        /// <summary>
        /// Whether enough time has passed since the last answer to the store prompt (90 days after
        /// rating, 7 after "maybe later", none without an answer) and more than 60% of the
        /// feedbacks since that answer (all of them without one) are rated 4 or 5.
        /// </summary>
        public bool showAppStoreRating()
        {
            var rows = Rows();
            var answer = LastAnswer(rows);
            var feedbacks = Feedbacks(rows);
            if (answer != null)
            {
                int wait = answer.rated ? RatedAgainDays : MayBeLaterAgainDays;
                if (DaysSince(answer.time) < wait)
                {
                    return false;
                }
                feedbacks = feedbacks.Where(r => r.time > answer.time);
            }
            var list = feedbacks.ToList();
            return list.Count > 0 && GoodRatingShare(list) > GoodShare;
        }

        static List<PlayerFeedbackInfo> Rows()
        {
            return PlayerFeedbackDatabase.Instance.GetPlayerFeedbacksAsync().Result;
        }

        static IEnumerable<PlayerFeedbackInfo> Feedbacks(IEnumerable<PlayerFeedbackInfo> rows)
        {
            return rows.Where(r => r.rating > 0);
        }

        static PlayerFeedbackInfo LastAnswer(IEnumerable<PlayerFeedbackInfo> rows)
        {
            return rows.Where(r => r.rated || r.maybelater).OrderByDescending(r => r.time).FirstOrDefault();
        }

        static double GoodRatingShare(List<PlayerFeedbackInfo> feedbacks)
        {
            return feedbacks.Count == 0 ? 0 : (double)feedbacks.Count(r => r.rating >= GoodRating) / feedbacks.Count;
        }

        static double DaysSince(DateTime time)
        {
            return (DateTime.Now - time).TotalDays;
        }
    }
}
