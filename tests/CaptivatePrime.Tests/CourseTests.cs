/*
 * The course page: a course opened from the classic home shows its name and modules and starts
 * the player on the launch address the server gives; a course picked by instance from the catalog
 * shows all the instance's modules, is not enrolled while the network is off (the connection
 * message shows), is enrolled in that instance online and lists the note that its player adds; a
 * learning program opens on its overview with its courses.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

using CaptivatePrime.Resources;
using CaptivatePrime.Utils;
using Xunit;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class CourseTests
    {
        readonly AppFixture app;

        public CourseTests(AppFixture app)
        {
            this.app = app;
        }

        Device.Phone SignInAlex()
        {
            app.SignOutThroughTheApp();
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            phone.WaitFor("Writing Clear Emails · 90% Completed", 30);
            return phone;
        }

        /// <summary>The number of the last item that shows the text: a row of the home's list.</summary>
        static int Row(string screen, string text)
        {
            return Regex.Matches(screen, @"\[(\d+)\] ([^\[\n·]*)").Where(m => m.Groups[2].Value.Contains(text))
                .Select(m => int.Parse(m.Groups[1].Value)).Last();
        }

        [Fact]
        public void A_course_opened_from_the_home_shows_its_modules_and_plays_a_module()
        {
            var phone = SignInAlex();
            phone.Tap(Row(phone.Screen(), "Workplace Safety Basics"));
            var screen = phone.WaitFor("Reporting an incident", 30);
            Assert.IsType<CoursePage>(phone.CurrentPage);
            Assert.Contains("Hazards, reporting and first steps.", screen);
            Assert.Contains("Spotting hazards", screen);
            Assert.Contains("Safety quiz", screen);
            Assert.Contains("[" + AppFixture.Number(screen, Strings.ContinueButton) + "] " + Strings.ContinueButton, screen);

            // The page is the server's, or the local copy of the player once the app has one.
            phone.Tap(AppFixture.Number(screen, "Safety quiz"));
            screen = phone.WaitFor("module_id=course%3A101_1_3&access_token=", 30);
            Assert.IsType<WebViewPage>(phone.CurrentPage);
            Assert.Contains("<" + app.Server.BaseUrl + "/public/prime-player/3.5.0/index.html?device=true&", screen);

            phone.Back();
            phone.WaitFor("Spotting hazards", 30);
            Assert.IsType<CoursePage>(phone.CurrentPage);
        }

        [Fact]
        public void A_course_is_enrolled_in_the_instance_chosen_and_its_notes_are_listed()
        {
            app.SignOutThroughTheApp();
            var phone = app.SignIn("new.starter@example.com");
            phone.Tap(AppFixture.Number(phone.WaitFor("Catalog · Explore", 30), "Catalog"));
            phone.Tap(AppFixture.Number(phone.WaitFor("Giving Effective Feedback", 30), "Giving Effective Feedback"));
            phone.Tap(AppFixture.Number(phone.WaitFor("Autumn cohort", 30), "Autumn cohort"));
            var screen = phone.WaitFor("[1] " + Strings.EnrollButton, 30);
            Assert.IsType<CoursePage>(phone.CurrentPage);
            Assert.Contains("Feedback conversations that work.", screen);
            Assert.Contains("\n1h", screen);
            Assert.Contains("\nLeadership", screen);
            Assert.Contains("Why feedback matters", screen);
            Assert.Contains("Feedback workshop (virtual classroom) · Virtual Classroom", screen);
            Assert.DoesNotContain("Notes", screen);

            phone.Network(false);
            try
            {
                phone.Tap(1);
                phone.Tap(AppFixture.Number(phone.WaitFor(Strings.InternetTryAgain, 30), Strings.Ok));
                Assert.DoesNotContain(app.Server.State.All("learningObjectInstanceEnrollment"), e => (string)e["user"] == "2004");
            }
            finally
            {
                phone.Network(true);
            }
            phone.Tap(1);
            screen = phone.WaitFor("[1] " + Strings.StartButton, 30);
            var enrollment = app.Server.State.All("learningObjectInstanceEnrollment").Single(e => (string)e["user"] == "2004");
            Assert.Equal("course:102_2", (string)enrollment["relationships"]["loInstance"]);

            phone.Tap(AppFixture.Number(screen, "Why feedback matters"));
            phone.WaitFor("module_id=course%3A102_2_1", 30);
            Assert.IsType<WebViewPage>(phone.CurrentPage);

            // The player keeps a note on the module it plays.
            var url = app.Server.BaseUrl + "/primeapi/v2/learningObjects/course:102/resources/course:102_2_1/note";
            phone.Player("lrsPOSTData", url + " type=POST|url=" + url
                + "|data={\"data\":{\"type\":\"note\",\"attributes\":{\"text\":\"Ask before advising\",\"marker\":\"12\"}}}|contentType=application/json");
            phone.Back();
            phone.Tap(AppFixture.Number(phone.WaitFor("Notes", 30), "Notes"));
            screen = phone.WaitFor("Ask before advising", 30);
            Assert.IsType<NotesPage>(phone.CurrentPage);
            Assert.Contains("Why feedback matters", screen);
        }

        [Fact]
        public void A_learning_program_opens_on_its_overview_with_its_courses()
        {
            var phone = SignInAlex();
            phone.Tap(Row(phone.Screen(), "New Manager Program"));
            var screen = phone.WaitFor("Giving Effective Feedback", 30);
            Assert.IsType<LearningObjectOverviewPage>(phone.CurrentPage);
            Assert.Contains("] Workplace Safety Basics", screen);
            Assert.DoesNotContain("loading", screen);
            Assert.Empty(phone.Errors);
        }
    }
}
