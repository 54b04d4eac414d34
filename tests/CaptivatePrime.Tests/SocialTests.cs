/*
 * Social learning through the screens that the Android head draws itself (the device shows the
 * renderers' views): My boards lists the posts of the boards the user created, grouped under each
 * board, and a board opened from there shows its description and its posts.
 */
using System.Threading;

using Xunit;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class SocialTests
    {
        readonly AppFixture app;

        public SocialTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void My_boards_shows_the_users_boards_and_a_board_its_posts()
        {
            app.SignOutThroughTheApp();
            var phone = app.SignIn("sam.lee@example.com");
            phone.Tap(AppFixture.Number(phone.WaitFor("Hi Sam"), "Profile"));
            phone.Tap(AppFixture.Number(phone.WaitFor("social_page_normal.png"), "social_page_normal.png"));

            var screen = phone.WaitFor("Managers' Lounge", 30);
            Assert.IsType<MyBoardsPage>(phone.CurrentPage);
            Assert.Contains("Safety Corner", screen);
            Assert.Contains("Remember to keep fire exits clear!", screen);
            Assert.Contains("How do you run your first one-on-one?", screen);
            // Board 3 is another account's.
            Assert.DoesNotContain("Privacy Questions", screen);

            phone.Tap(AppFixture.Number(screen, "Safety Corner"));
            screen = phone.WaitFor("Share safety tips.", 30);
            screen = phone.WaitFor("Which safety topic next?", 30);
            Assert.IsType<BoardPage>(phone.CurrentPage);
            Assert.Contains("Remember to keep fire exits clear!", screen);
            Assert.DoesNotContain("How do you run your first one-on-one?", screen);
        }
    }
}
