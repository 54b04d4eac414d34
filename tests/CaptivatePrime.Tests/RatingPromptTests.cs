/*
 * The rating prompts' rules: each check of AppRatingTestFile loads its scenario of stored player
 * feedback (001's AppRatingTestData.json) and asks PlayerRatingFeedbackUtil whether a prompt shows;
 * the answer is the one the check's name states. Scenarios with an answer "less than" N days old
 * date it in 2099, the only fixed date that stays recent. The feedback database is the app's own:
 * it is left cleared.
 */
using System;

using Xunit;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class RatingPromptTests : IDisposable
    {
        readonly AppRatingTestFile checks = new AppRatingTestFile();

        // The fixture sets the data folder that the feedback database opens in.
        public RatingPromptTests(AppFixture app)
        {
        }

        public void Dispose()
        {
            PlayerFeedbackDatabase.Instance.DeleteAllPlayerFeedbackAsync();
        }

        bool Check(string name)
        {
            return (bool)typeof(AppRatingTestFile).GetMethod(name).Invoke(checks, null);
        }

        [Fact]
        public void Player_feedback_is_asked_once_a_module_and_twice_a_course()
        {
            Assert.False(checks.checkIfAlreadyCourseIdAndModuleFeedbackSubmitted());
            Assert.True(PlayerRatingFeedbackUtil.Instance.showPlayerFeedbackDialog("course:1789574", "course:1789574_3446067_2390160_4"));
            Assert.False(checks.checkIfAlreadyTwoFeedbacksForSameCourseSubmitted());
        }

        [Theory]
        [InlineData(nameof(AppRatingTestFile.checkIfUserNotShownAppRatingYet), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserNotShownAppRatingLastThreeHighestRatings), true)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserNotShownAppRatingNotLastThreeHighestRatings), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserNotShownAppRating75PercentRatingsTrue), true)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserNotShownAppRating75PercentRatingsFalse), false)]
        public void First_store_prompt_needs_three_feedbacks_the_last_three_top_or_75_percent_good(string check, bool shown)
        {
            Assert.Equal(shown, Check(check));
        }

        [Theory]
        [InlineData(nameof(AppRatingTestFile.checkIfUserClickedMayBeLater30DaysLessThanThreeFeedbacks), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserClickedMayBeLater30DaysWithThreeFeedbacksButLessThan60Percent4Or5Rated), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserClickedMayBeLater30DaysWithThreeFeedbacksButGreaterThan60Percent4Or5Rated), true)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserClickedMayBeLater30DaysLessWithLessThanEightFeedbacks), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserClickedMayBeLater30DaysLessWithGreaterThanEightFeedbackslessThan60Percent4Or5Rated), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserClickedMayBeLater30DaysLessWithGreaterThanEightFeedbacksGreaterThan60Percent4Or5Rated), true)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserClickedMayBeLaterMoreThanOnceLessWithLessThanEightFeedbacks), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserClickedMayBeLaterMoreThanOnceLessWithGreaterThanEightFeedbackslessThan60Percent4Or5Rated), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserClickedMayBeLaterMoreThanOnceLessWithGreaterThanEightFeedbacksGreaterThan60Percent4Or5Rated), true)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserRatedFeedbacksLesserThan60Percent4Or5Rated), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserRatedFeedbacksGreaterThan60Percent4Or5Rated), true)]
        public void Store_prompt_after_an_answer_counts_the_feedbacks_since(string check, bool shown)
        {
            Assert.Equal(shown, Check(check));
        }

        [Theory]
        [InlineData(nameof(AppRatingTestFile.checkIfAppRatedMoreThan90DaysPositive), true)]
        [InlineData(nameof(AppRatingTestFile.checkIfAppRatedMoreThan90DaysNegative), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfAppRatedLessThan90DaysNegative), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfMayBeLaterClickedMoreThan7DaysPositive), true)]
        [InlineData(nameof(AppRatingTestFile.checkIfMayBeLaterClickedMoreThan7DaysNegative), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfMayBeLaterClickedLessThan7DaysNegative), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfMayBelaterOrAppRatedNotClicked), true)]
        public void App_store_prompt_waits_90_days_after_rating_and_7_after_maybe_later(string check, bool shown)
        {
            Assert.Equal(shown, Check(check));
        }

        [Fact]
        public void The_grouped_runs_load_every_scenario_and_leave_the_database_empty()
        {
            checks.checkAppRatingTests();
            checks.checkPlayerFeedbackTests();
            Assert.Empty(PlayerFeedbackDatabase.Instance.GetPlayerFeedbacksAsync().Result);
        }
    }
}
