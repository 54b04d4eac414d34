/*
 * My learning: the home's "Learning · All Courses" card opens the learner page, which lists the
 * user's enrolled courses, each row opening its course as often as it is tapped, and, on its other
 * tab, the enrolled job aids, a job aid added in the catalogue among them and one added elsewhere
 * once the tab is pulled; the tab bar's Home returns home from there and from Profile.
 */
using System.Linq;
using System.Text.RegularExpressions;

using Xunit;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class LearnerTests
    {
        readonly AppFixture app;

        public LearnerTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>Signs Alex in to the classic account and opens My learning from the home.</summary>
        public static Device.Phone OpenMyLearning(AppFixture app)
        {
            app.SignOutThroughTheApp();
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            var home = phone.WaitFor("] Learning · All Courses", 30);
            phone.Tap(int.Parse(Regex.Match(home, @"\[(\d+)\] Learning · All Courses").Groups[1].Value));
            phone.WaitFor("Writing Clear Emails · Short, friendly and to the point.", 30);
            Assert.IsType<LearnerPage>(phone.CurrentPage);
            return phone;
        }

        [Fact]
        public void My_learning_lists_the_enrolled_courses_and_job_aids()
        {
            var phone = OpenMyLearning(app);
            var screen = phone.Screen();
            Assert.Contains("Workplace Safety Basics · Hazards, reporting and first steps.", screen);
            Assert.Contains("Presentation Skills", screen);
            Assert.DoesNotContain("Incident Report Checklist", screen);

            // A row opens its course, and again after coming back.
            for (var i = 0; i < 2; i++)
            {
                phone.Tap(AppFixture.Number(phone.WaitFor("=== LearnerPage ==="), "Workplace Safety Basics"));
                phone.WaitFor("=== Workplace Safety Basics ===", 30);
                phone.Back();
            }
            screen = phone.WaitFor("=== LearnerPage ===");

            phone.Tap(AppFixture.Number(screen, "Job Aid"));
            screen = phone.WaitFor("Incident Report Checklist", 30);
            Assert.DoesNotContain("Workplace Safety Basics", screen);
            Assert.DoesNotContain("One-on-One Meeting Template", screen);

            // The tab bar's Home returns home, from here and from Profile.
            phone.Tap(AppFixture.Number(screen, "home_page_normal.png"));
            phone.Tap(AppFixture.Number(phone.WaitFor("Hi Alex", 30), "Profile"));
            phone.Tap(AppFixture.Number(phone.WaitFor("=== ProfilePage ===", 30), "home_page_normal.png"));
            phone.WaitFor("Hi Alex", 30);
            Assert.IsType<HomeScreen>(phone.CurrentPage);
            Assert.Empty(phone.Errors);
        }

        [Fact]
        public void A_job_aid_added_in_the_catalogue_shows_on_the_job_aid_tab()
        {
            const string jobAid = "One-on-One Meeting Template";
            app.SignOutThroughTheApp();
            var phone = app.SignIn("sam.lee@example.com");
            try
            {
                var home = phone.WaitFor("] Learning · All Courses", 30);
                phone.Tap(int.Parse(Regex.Match(home, @"\[(\d+)\] Learning · All Courses").Groups[1].Value));
                phone.Tap(AppFixture.Number(phone.WaitFor("] Job Aid", 30), "Job Aid"));
                Assert.DoesNotContain(jobAid, phone.WaitFor("Showing all", 30));

                phone.Tap(AppFixture.Number(phone.Screen(), "catalog_page_normal.png"));
                var row = phone.WaitFor(jobAid, 30).Split('\n').First(l => l.Contains(jobAid));
                phone.Tap(AppFixture.Number(row, "addJobAid.png"));
                phone.WaitFor("removeJobAid.png", 30);

                phone.Tap(AppFixture.Number(phone.Screen(), "learning_page_normal.png"));
                phone.Tap(AppFixture.Number(phone.WaitFor("] Job Aid", 30), "Job Aid"));
                phone.WaitFor(jobAid, 30);
                Assert.IsType<LearnerPage>(phone.CurrentPage);

                // One added since (on the web) shows once the tab is pulled down.
                lock (app.Server.State.Gate)
                {
                    var enrollments = app.Server.State.Data["resources"]["learningObjectInstanceEnrollment"].AsArray();
                    var added = enrollments.First(e => (string)e["id"] == "enr:2001_401").DeepClone();
                    added["id"] = "enr:2002_401";
                    added["user"] = "2002";
                    added["relationships"]["learner"] = "2002";
                    enrollments.Add(added);
                }
                phone.Pull();
                Assert.Contains(jobAid, phone.WaitFor("Incident Report Checklist", 30));
            }
            finally
            {
                lock (app.Server.State.Gate)
                {
                    var enrollments = app.Server.State.Data["resources"]["learningObjectInstanceEnrollment"].AsArray();
                    enrollments.Remove(enrollments.FirstOrDefault(e => (string)e["user"] == "2002" && (string)e["relationships"]["learningObject"] == "jobAid:402"));
                    enrollments.Remove(enrollments.FirstOrDefault(e => (string)e["id"] == "enr:2002_401"));
                }
            }
        }
    }
}
