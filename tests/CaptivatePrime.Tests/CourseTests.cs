/*
 * The course page: a course opened from the classic home shows its name and modules and starts
 * the player on the launch address the server gives.
 */
using System.Linq;
using System.Text.RegularExpressions;

using CaptivatePrime.Resources;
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

            phone.Tap(AppFixture.Number(screen, "Safety quiz"));
            screen = phone.WaitFor("Player: Workplace Safety Basics - Safety quiz", 30);
            Assert.IsType<WebViewPage>(phone.CurrentPage);
            Assert.Contains("<" + app.Server.BaseUrl + "/public/player/3.5.0/index.html?", screen);
            Assert.Contains("lo_id=course%3A101&module_id=course%3A101_1_3&access_token=", screen);

            phone.Back();
            phone.WaitFor("Spotting hazards", 30);
            Assert.IsType<CoursePage>(phone.CurrentPage);
        }
    }
}
