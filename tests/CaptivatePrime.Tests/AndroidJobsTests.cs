/*
 * The Android head's own jobs, run by the phone as Android runs them: signing in registers the
 * phone's push token with the server and signing out takes it off; a push message for a course (an
 * enrolment, a completion reminder) shows a notification whose tap opens the course, and raises
 * nothing when tapped with the network off; a link to a course opens it.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;

using Xunit;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class AndroidJobsTests
    {
        /// <summary>The server's push for Alex's enrolment in Workplace Safety Basics.</summary>
        const string Enrolment = "{\"channel\":\"course::adminEnrollment\",\"message\":\"You have been enrolled in {{name0}}.\","
            + "\"modelIds\":[\"course:101\"],\"modelNames\":[\"Workplace Safety Basics\"],\"modelTypes\":[\"learningObject\"]}";

        readonly AppFixture app;

        public AndroidJobsTests(AppFixture app)
        {
            this.app = app;
        }

        JsonObject Registration(string token)
        {
            lock (app.Server.State.Gate)
            {
                return app.Server.State.All("appNotification").FirstOrDefault(r => r["id"]?.GetValue<string>() == token);
            }
        }

        [Fact]
        public void Signing_in_registers_the_push_token_and_pushed_courses_open_on_tap()
        {
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            Assert.True(SpinWait.SpinUntil(() => Registration(phone.PushToken)?["user"]?.GetValue<string>() == "2001", 15000));
            Assert.Equal("GCM", Registration(phone.PushToken)["attributes"]["platform"].GetValue<string>());

            var delivered = phone.Push(Enrolment);
            Assert.Equal(1, delivered);
            Assert.Equal("You have been enrolled in Workplace Safety Basics.", phone.Notifications().Last());

            phone.TapNotification(phone.Notifications().Count);
            phone.WaitFor("Hazards, reporting and first steps.", 30);
            Assert.IsType<CoursePage>(phone.CurrentPage);

            // A completion reminder of the server's own notifications opens its course too.
            Assert.Equal(1, phone.Push("{\"notification\":\"note:6\"}"));
            phone.TapNotification(phone.Notifications().Count);
            phone.WaitFor("Handling personal data.", 30);
            Assert.IsType<CoursePage>(phone.CurrentPage);
        }

        [Fact]
        public void A_pushed_course_tapped_with_the_network_off_raises_nothing()
        {
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            Assert.True(SpinWait.SpinUntil(() => Registration(phone.PushToken) != null, 15000));
            Assert.Equal(1, phone.Push(Enrolment));
            phone.Network(false);
            try
            {
                phone.TapNotification(phone.Notifications().Count);
                Thread.Sleep(3000);
                // A failure in a task that nothing awaits is raised when the task is collected.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Assert.Empty(phone.Errors);
            }
            finally
            {
                phone.Network(true);
            }
        }

        [Fact]
        public void After_signing_out_a_push_reaches_no_phone()
        {
            var phone = app.SignIn("sam.lee@example.com");
            Assert.True(SpinWait.SpinUntil(() => Registration(phone.PushToken) != null, 15000));
            AppFixture.SignOutFromTheDrawer(phone);

            Assert.Null(Registration(phone.PushToken));
            Assert.Equal(0, phone.Push("{\"channel\":\"course::adminEnrollment\",\"message\":\"x\",\"modelIds\":[\"course:101\"],\"modelNames\":[\"x\"]}"));
            Assert.Empty(phone.Notifications());
        }

        [Fact]
        public void A_link_to_a_course_opens_that_course()
        {
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            phone.Link("https://learning.example/app/learner?accountId=1001#/course/102");
            phone.WaitFor("Feedback conversations that work.", 30);
            Assert.IsType<CoursePage>(phone.CurrentPage);
        }
    }
}
