/*
 * Course feedback (L1): a learner opens the feedback prompt from the notifications, answers the
 * course's questions on the feedback page and submits them; the server keeps the answers on the
 * enrolment and the prompt counts as submitted afterwards.
 */
using System.Linq;
using System.Threading;

using CaptivatePrime.Model;
using Xunit;

namespace CaptivatePrime.Tests
{
    /// <summary>
    /// Joining the "app" collection makes xUnit give this class the shared AppFixture through the
    /// constructor and run it one at a time with the other classes of that collection.
    /// </summary>
    [Collection("app")]
    public class CourseFeedbackTests
    {
        readonly AppFixture app;

        public CourseFeedbackTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void Feedback_answered_on_the_page_reaches_the_server_and_counts_as_submitted()
        {
            // Signing out first means the sign-in below starts from the first page, whatever
            // session an earlier test left open.
            app.SignOutThroughTheApp();
            var phone = app.SignIn("sam.lee@example.com");
            phone.Menu();
            phone.Tap(AppFixture.Number(phone.WaitFor("Notifications", 30), "Notifications"));
            var prompt = "Tell us what you thought of Giving Effective Feedback.";
            phone.Tap(AppFixture.Number(phone.WaitFor(prompt, 30), prompt));
            phone.Tap(AppFixture.Number(phone.WaitFor("Proceed", 30), "Proceed"));

            var screen = phone.WaitFor("1. How likely are you to recommend this course?", 30);
            Assert.IsType<CourseFeedback>(phone.CurrentPage);
            // Next is tapped without choosing a rating, yet the server later holds "5" for
            // question 1, so the first question's preset answer is the one submitted.
            phone.Tap(AppFixture.Number(screen, "Next"));
            screen = phone.WaitFor("2. What would you change?", 30);
            phone.Type(AppFixture.Number(screen, "editor"), "More role play");
            phone.Tap(AppFixture.Number(phone.Screen(), "Next"));
            phone.WaitFor("Thank you! Your feedback has been submitted.", 30);

            // The answers are read back from the server's state for enrolment enr:2002_102, as a
            // questions array matched by questionId.
            var answers = app.Server.State.Find("learningObjectInstanceEnrollment", "enr:2002_102")["attributes"]["l1Feedback"]["questions"].AsArray();
            Assert.Equal("5", (string)answers.Single(a => (string)a["questionId"] == "1")["answer"]);
            Assert.Equal("More role play", (string)answers.Single(a => (string)a["questionId"] == "2")["answer"]);
            // actionTaken is polled for up to 10000 ms because the notification is updated after
            // the thank-you message can already show; a timeout makes SpinUntil return false and
            // fail the assert.
            Assert.True(SpinWait.SpinUntil(() => app.Server.State.Find("pushNotificationData", "note:5")["attributes"]["actionTaken"].GetValue<bool>(), 10000));
            // The app's own check is given only the notification's Id, so it must answer from the
            // stored state rather than from the object passed in.
            Assert.True(CheckCourseFeedbackSubmittedUtil.Instance.checkCourseFeedbackSubmitted(new PushNotificationData { Id = "note:5" }));
        }
    }
}
