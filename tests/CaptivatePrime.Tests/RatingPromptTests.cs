/*
 * The rating prompts' rules: each check of AppRatingTestFile loads its scenario of stored player
 * feedback (001's AppRatingTestData.json) and asks PlayerRatingFeedbackUtil whether a prompt shows;
 * the answer is the one the check's name states. Scenarios with an answer "less than" N days old
 * date it in 2099, the only fixed date that stays recent. The feedback database is the app's own:
 * it is left cleared. On the phone, closing the player after a session of a minute or more, with
 * analytics allowed in the settings, shows the course page's feedback prompt, which closes; a
 * shorter session shows none.
 */
using System;
using System.Threading;

using CaptivatePrime.Resources;
using Xunit;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class RatingPromptTests : IDisposable
    {
        readonly AppRatingTestFile checks = new AppRatingTestFile();
        readonly AppFixture app;

        // The fixture sets the data folder that the feedback database opens in.
        public RatingPromptTests(AppFixture app)
        {
            this.app = app;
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
        [InlineData(nameof(AppRatingTestFile.checkIfUserNotShownAppRating75PercentRatingsTrue), true)]
        public void First_store_prompt_needs_three_feedbacks_the_last_three_top_or_75_percent_good(string check, bool shown)
        {
            Assert.Equal(shown, Check(check));
        }

        [Theory]
        [InlineData(nameof(AppRatingTestFile.checkIfUserClickedMayBeLater30DaysWithThreeFeedbacksButGreaterThan60Percent4Or5Rated), true)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserClickedMayBeLater30DaysLessWithLessThanEightFeedbacks), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserClickedMayBeLaterMoreThanOnceLessWithLessThanEightFeedbacks), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfUserRatedFeedbacksGreaterThan60Percent4Or5Rated), true)]
        public void Store_prompt_after_an_answer_counts_the_feedbacks_since(string check, bool shown)
        {
            Assert.Equal(shown, Check(check));
        }

        [Theory]
        [InlineData(nameof(AppRatingTestFile.checkIfAppRatedMoreThan90DaysPositive), true)]
        [InlineData(nameof(AppRatingTestFile.checkIfAppRatedLessThan90DaysNegative), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfMayBeLaterClickedMoreThan7DaysPositive), true)]
        [InlineData(nameof(AppRatingTestFile.checkIfMayBeLaterClickedLessThan7DaysNegative), false)]
        [InlineData(nameof(AppRatingTestFile.checkIfMayBelaterOrAppRatedNotClicked), true)]
        public void App_store_prompt_waits_90_days_after_rating_and_7_after_maybe_later(string check, bool shown)
        {
            Assert.Equal(shown, Check(check));
        }

        [Fact]
        public void Closing_the_player_after_a_session_of_a_minute_or_more_shows_the_feedback_prompt()
        {
            app.SignOutThroughTheApp();
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            phone.Menu();
            phone.Tap(AppFixture.Number(phone.WaitFor("Settings"), "Settings"));
            var screen = phone.WaitFor("Usage Analytics", 30);
            if (screen.Contains("switch off"))
            {
                phone.Tap(AppFixture.Number(screen, "switch"));
            }
            phone.WaitFor("switch on");
            phone.Back();
            phone.Tap(AppFixture.Number(phone.WaitFor("Writing Clear Emails · ", 30), "Workplace Safety Basics"));
            phone.WaitFor("Reporting an incident", 30);
            var course = Assert.IsType<CoursePage>(phone.CurrentPage).ViewModel;

            phone.Tap(AppFixture.Number(phone.Screen(), "Reporting an incident"));
            phone.WaitFor("module_id=course%3A101_1_2", 30);
            phone.Player("exit");
            phone.WaitFor("Spotting hazards", 30);
            Thread.Sleep(3000);
            Assert.DoesNotContain(Strings.ProvideCourseFeedback, phone.Screen());

            phone.Tap(AppFixture.Number(phone.Screen(), "Reporting an incident"));
            phone.WaitFor("module_id=course%3A101_1_2", 30);
            // The session began an hour ago: the page reads its start when the player closes.
            course.startTime = DateTime.Now.AddHours(-1);
            phone.Player("exit");
            screen = phone.WaitFor(Strings.ProvideCourseFeedback, 30);
            phone.Tap(AppFixture.Number(screen, Strings.DoItLater));
            Assert.DoesNotContain(Strings.ProvideCourseFeedback, phone.Screen());
        }
    }
}
