/*
 * Test helpers for the rating prompts. Each check loads a named scenario of stored player feedback
 * from an embedded JSON resource, asks PlayerRatingFeedbackUtil whether a dialog should show, and
 * returns that answer. populateTestData clears the feedback database, reads the array under the
 * given key and saves each entry, and every check relies on it running first. checkAppRatingTests
 * and checkPlayerFeedbackTests run groups of checks in sequence, each replacing the previous
 * scenario, and clear the database at the end. Nothing here asserts; callers compare the returned
 * bools.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CaptivatePrime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CaptivatePrime
{
    public class AppRatingTestFile
    {
        /// <summary>
        /// The database instance is set up here, before any helper reaches
        /// PlayerFeedbackDatabase.Instance.
        /// </summary>
        public AppRatingTestFile()
        {
            PlayerFeedbackDatabase.IntializeDataBaseInstance();
        }

        /// <summary>
        /// The key must exist at the top level of the JSON; for a missing key jObject[key] is null
        /// and calling ToString on it throws a NullReferenceException.
        /// </summary>
        public List<PlayerFeedbackInfo> populateTestData(string key)
        {
            // The database is cleared first so that records from an earlier scenario do not mix
            // with the new one.
            PlayerFeedbackDatabase.Instance.DeleteAllPlayerFeedbackAsync();
            var assembly = typeof(AppRatingTestFile).GetTypeInfo().Assembly;
            // Manifest names are the default namespace plus folder and file name; if the resource
            // is not found the stream is null and the StreamReader constructor throws
            // ArgumentNullException.
            Stream stream = assembly.GetManifestResourceStream("CaptivatePrime.Tests.AppRatingTestData.json");
            List<PlayerFeedbackInfo> testFeedbackInfos = new List<PlayerFeedbackInfo>();
            using (var reader = new System.IO.StreamReader(stream))
            {
                JObject jObject = JObject.Parse(reader.ReadToEnd());
                // The whole file is parsed, and only the chosen key's section is serialized again
                // and read as a list of feedback records.
                testFeedbackInfos = JsonConvert.DeserializeObject<List<PlayerFeedbackInfo>>(jObject[key].ToString());
            }
            foreach (PlayerFeedbackInfo feedbackInfo in testFeedbackInfos)
            {
                // Records are saved in file order.
                PlayerFeedbackDatabase.Instance.SavePlayerFeedbackAsync(feedbackInfo);
            }
            var playerFeedbacks = PlayerFeedbackDatabase.Instance.GetPlayerFeedbacksAsync().Result;
            // The list parsed from JSON is returned, not the records read back from the database.
            return testFeedbackInfos;
        }

        /// <summary>
        /// Runs the two course-dialog checks and then the Play Store rating checks in order; their
        /// answers are not collected, so each result is only available by calling that check
        /// directly.
        /// </summary>
        public void checkAppRatingTests()
        {
            checkIfAlreadyCourseIdAndModuleFeedbackSubmitted();
            checkIfAlreadyTwoFeedbacksForSameCourseSubmitted();
            checkIfUserNotShownAppRatingYet();
            checkIfUserNotShownAppRatingLastThreeHighestRatings();
            checkIfUserNotShownAppRatingNotLastThreeHighestRatings();
            checkIfUserNotShownAppRating75PercentRatingsTrue();
            checkIfUserNotShownAppRating75PercentRatingsFalse();
            checkIfUserClickedMayBeLater30DaysLessThanThreeFeedbacks();
            checkIfUserClickedMayBeLater30DaysWithThreeFeedbacksButLessThan60Percent4Or5Rated();
            checkIfUserClickedMayBeLater30DaysWithThreeFeedbacksButGreaterThan60Percent4Or5Rated();
            checkIfUserClickedMayBeLater30DaysLessWithLessThanEightFeedbacks();
            checkIfUserClickedMayBeLater30DaysLessWithGreaterThanEightFeedbackslessThan60Percent4Or5Rated();
            checkIfUserClickedMayBeLater30DaysLessWithGreaterThanEightFeedbacksGreaterThan60Percent4Or5Rated();
            checkIfUserClickedMayBeLaterMoreThanOnceLessWithLessThanEightFeedbacks();
            checkIfUserClickedMayBeLaterMoreThanOnceLessWithGreaterThanEightFeedbackslessThan60Percent4Or5Rated();
            checkIfUserClickedMayBeLaterMoreThanOnceLessWithGreaterThanEightFeedbacksGreaterThan60Percent4Or5Rated();
            checkIfUserRatedFeedbacksLesserThan60Percent4Or5Rated();
            checkIfUserRatedFeedbacksGreaterThan60Percent4Or5Rated();
            PlayerFeedbackDatabase.Instance.DeleteAllPlayerFeedbackAsync();
        }

        /// <summary>
        /// Runs the showAppStoreRating scenarios; their keys drop the "checkIf" prefix and start in
        /// lower case, so the JSON must hold exactly those strings.
        /// </summary>
        public void checkPlayerFeedbackTests()
        {
            checkIfAppRatedMoreThan90DaysPositive();
            checkIfAppRatedMoreThan90DaysNegative();
            checkIfAppRatedLessThan90DaysNegative();
            checkIfMayBeLaterClickedMoreThan7DaysPositive();
            checkIfMayBeLaterClickedMoreThan7DaysNegative();
            checkIfMayBeLaterClickedLessThan7DaysNegative();
            checkIfMayBelaterOrAppRatedNotClicked();
            PlayerFeedbackDatabase.Instance.DeleteAllPlayerFeedbackAsync();
        }

        /// <summary>
        /// Uses showPlayerFeedbackDialog with a fixed course id and a module key; the result is
        /// true when the dialog would be shown for that pair.
        /// </summary>
        public bool checkIfAlreadyCourseIdAndModuleFeedbackSubmitted()
        {
            populateTestData("checkIfAlreadyCourseIdAndModuleFeedbackSubmitted");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayerFeedbackDialog("course:1789574", "course:1789574_3446067_2390160_0");
            return isShowFeedback;
        }

        /// <summary>
        /// Same course id as the previous check but a different module key, so the two scenarios
        /// differ in the stored data and the key checked.
        /// </summary>
        public bool checkIfAlreadyTwoFeedbacksForSameCourseSubmitted()
        {
            populateTestData("checkIfAlreadyTwoFeedbacksForSameCourseSubmitted");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayerFeedbackDialog("course:1789574", "course:1789574_3446067_2390160_4");
            return isShowFeedback;
        }

        /// <summary>
        /// This and the following checks up to the app-store group all return showPlayStoreRating,
        /// which takes no arguments, so their answers depend only on the loaded scenario.
        /// </summary>
        public bool checkIfUserNotShownAppRatingYet()
        {
            populateTestData("checkIfUserNotShownAppRatingYet");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }
        /// <summary>
        /// Pairs with checkIfUserNotShownAppRatingNotLastThreeHighestRatings; the two differ only
        /// in the scenario key they load.
        /// </summary>
        public bool checkIfUserNotShownAppRatingLastThreeHighestRatings()
        {
            populateTestData("checkIfUserNotShownAppRatingLastThreeHighestRatings");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }

        public bool checkIfUserNotShownAppRatingNotLastThreeHighestRatings()
        {
            populateTestData("checkIfUserNotShownAppRatingNotLastThreeHighestRatings");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }

        /// <summary>
        /// Pairs with the next check; the two differ only in the scenario key, one ending in True
        /// and the other in False.
        /// </summary>
        public bool checkIfUserNotShownAppRating75PercentRatingsTrue()
        {
            populateTestData("checkIfUserNotShownAppRating75PercentRatingsTrue");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }

        public bool checkIfUserNotShownAppRating75PercentRatingsFalse()
        {
            populateTestData("checkIfUserNotShownAppRating75PercentRatingsFalse");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }

        /// <summary>
        /// The three MayBeLater30Days checks that follow share the same call and differ only in
        /// their scenario keys.
        /// </summary>
        public bool checkIfUserClickedMayBeLater30DaysLessThanThreeFeedbacks()
        {
            populateTestData("checkIfUserClickedMayBeLater30DaysLessThanThreeFeedbacks");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }

        public bool checkIfUserClickedMayBeLater30DaysWithThreeFeedbacksButLessThan60Percent4Or5Rated()
        {
            populateTestData("checkIfUserClickedMayBeLater30DaysWithThreeFeedbacksButLessThan60Percent4Or5Rated");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }
        public bool checkIfUserClickedMayBeLater30DaysWithThreeFeedbacksButGreaterThan60Percent4Or5Rated()
        {
            populateTestData("checkIfUserClickedMayBeLater30DaysWithThreeFeedbacksButGreaterThan60Percent4Or5Rated");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }

        /// <summary>
        /// Scenario keys must match these long method names exactly, since each name is repeated as
        /// a string.
        /// </summary>
        public bool checkIfUserClickedMayBeLater30DaysLessWithLessThanEightFeedbacks()
        {
            populateTestData("checkIfUserClickedMayBeLater30DaysLessWithLessThanEightFeedbacks");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }

        public bool checkIfUserClickedMayBeLater30DaysLessWithGreaterThanEightFeedbackslessThan60Percent4Or5Rated()
        {
            populateTestData("checkIfUserClickedMayBeLater30DaysLessWithGreaterThanEightFeedbackslessThan60Percent4Or5Rated");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }

        public bool checkIfUserClickedMayBeLater30DaysLessWithGreaterThanEightFeedbacksGreaterThan60Percent4Or5Rated()
        {
            populateTestData("checkIfUserClickedMayBeLater30DaysLessWithGreaterThanEightFeedbacksGreaterThan60Percent4Or5Rated");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }

        /// <summary>
        /// The MoreThanOnce checks mirror the three 30Days checks above, loading parallel scenario
        /// keys.
        /// </summary>
        public bool checkIfUserClickedMayBeLaterMoreThanOnceLessWithLessThanEightFeedbacks()
        {
            populateTestData("checkIfUserClickedMayBeLaterMoreThanOnceLessWithLessThanEightFeedbacks");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }

        public bool checkIfUserClickedMayBeLaterMoreThanOnceLessWithGreaterThanEightFeedbackslessThan60Percent4Or5Rated()
        {
            populateTestData("checkIfUserClickedMayBeLaterMoreThanOnceLessWithGreaterThanEightFeedbackslessThan60Percent4Or5Rated");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }

        public bool checkIfUserClickedMayBeLaterMoreThanOnceLessWithGreaterThanEightFeedbacksGreaterThan60Percent4Or5Rated()
        {
            populateTestData("checkIfUserClickedMayBeLaterMoreThanOnceLessWithGreaterThanEightFeedbacksGreaterThan60Percent4Or5Rated");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }

        /// <summary>
        /// Pairs with the next check; the two differ only in the scenario key they load.
        /// </summary>
        public bool checkIfUserRatedFeedbacksLesserThan60Percent4Or5Rated()
        {
            populateTestData("checkIfUserRatedFeedbacksLesserThan60Percent4Or5Rated");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }

        public bool checkIfUserRatedFeedbacksGreaterThan60Percent4Or5Rated()
        {
            populateTestData("checkIfUserRatedFeedbacksGreaterThan60Percent4Or5Rated");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showPlayStoreRating();
            return isShowFeedback;
        }

        /// <summary>
        /// The app-store group calls showAppStoreRating, and its Positive, Negative and NotClicked
        /// keys each load their own stored scenario.
        /// </summary>
        public bool checkIfAppRatedMoreThan90DaysPositive()
        {
            populateTestData("appRatedMoreThan90DaysPositive");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showAppStoreRating();
            return isShowFeedback;
        }
        public bool checkIfAppRatedMoreThan90DaysNegative()
        {
            populateTestData("appRatedMoreThan90DaysNegative");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showAppStoreRating();
            return isShowFeedback;
        }
        public bool checkIfAppRatedLessThan90DaysNegative()
        {
            populateTestData("appRatedLessThan90DaysNegative");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showAppStoreRating();
            return isShowFeedback;
        }
        public bool checkIfMayBeLaterClickedMoreThan7DaysPositive()
        {
            populateTestData("mayBeLaterClickedMoreThan7DaysPositive");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showAppStoreRating();
            return isShowFeedback;
        }
        public bool checkIfMayBeLaterClickedMoreThan7DaysNegative()
        {
            populateTestData("mayBeLaterClickedMoreThan7DaysNegative");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showAppStoreRating();
            return isShowFeedback;
        }
        public bool checkIfMayBeLaterClickedLessThan7DaysNegative()
        {
            populateTestData("mayBeLaterClickedLessThan7DaysNegative");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showAppStoreRating();
            return isShowFeedback;
        }
        /// <summary>
        /// Last check in checkPlayerFeedbackTests; after it, that method clears the database.
        /// </summary>
        public bool checkIfMayBelaterOrAppRatedNotClicked()
        {
            populateTestData("mayBelaterOrAppRatedNotClicked");
            bool isShowFeedback = PlayerRatingFeedbackUtil.Instance.showAppStoreRating();
            return isShowFeedback;
        }
    }
}
