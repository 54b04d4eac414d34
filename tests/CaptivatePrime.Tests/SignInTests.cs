/*
 * Signing in and out through the phone: the first page, the account list of an address with two
 * accounts, the app's sign-in page and its redirect, the home page, a restart and the drawer's
 * sign-out; signing in again after a sign-out in the same run, where nothing of the first user's
 * session (its name, its pages, its action bar) answers; and the first page's refusals.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using CaptivatePrime.Utils;
using Xunit;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class SignInTests
    {
        readonly AppFixture app;

        public SignInTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void A_user_signs_in_with_one_of_two_accounts_stays_signed_in_and_signs_out()
        {
            app.SignOut();
            var phone = app.Restart();
            Assert.Contains("=== FirstPage ===", phone.Screen());
            phone.Type(1, "alex.morgan@example.com");
            var accounts = phone.WaitFor("Northwind Europe");
            Assert.Contains("Northwind Learning", accounts);

            phone.Tap(AppFixture.Number(accounts, "Northwind Learning"));
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is HomeScreen, 30000), phone.Screen());
            Assert.Equal("2001", Authorize.Instance.getUserID());

            phone = app.Restart();
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is HomeScreen, 30000), phone.Screen());
            Assert.True(SpinWait.SpinUntil(() => Helper.Instance.GetUserName() == "Alex Morgan", 15000));
            AppFixture.SignOutFromTheDrawer(phone);
            Assert.False(Authorize.Instance.isAuthorized());
        }

        [Fact]
        public void Signing_out_and_in_again_in_one_run_reaches_the_home()
        {
            // Sam visits My boards, then signs out.
            var phone = app.SignIn("sam.lee@example.com");
            phone.Tap(AppFixture.Number(phone.WaitFor("Hi Sam"), "Profile"));
            phone.Tap(AppFixture.Number(phone.WaitFor("social_page_normal.png"), "social_page_normal.png"));
            phone.WaitFor("Managers' Lounge", 30);
            AppFixture.SignOutFromTheDrawer(phone);

            // The account list's action bar icons open their pages and raise nothing.
            phone.Type(1, "alex.morgan@example.com");
            var screen = phone.WaitFor("Northwind Europe");
            foreach (var icon in Regex.Matches(screen.Split('\n').FirstOrDefault(l => l.StartsWith("bar:")) ?? "", @"\[(\d+)\]").Select(m => int.Parse(m.Groups[1].Value)))
            {
                phone.Tap(icon);
                Assert.Empty(phone.Errors);
                phone.Back();
                phone.WaitFor("=== AccountList ===");
            }

            // Alex's home is titled with Alex's name; the announcements close and Profile's social
            // tab opens My boards, raising nothing.
            phone.Tap(AppFixture.Number(phone.Screen(), "Northwind Learning"));
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is HomeScreen, 30000), phone.Screen());
            Assert.Equal("2001", Authorize.Instance.getUserID());
            Assert.StartsWith("=== Alex ===", phone.WaitFor("=== Alex ===", 30));
            phone.Tap(AppFixture.Number(phone.Screen(), "Announcements"));
            phone.Tap(AppFixture.Number(phone.WaitFor("=== AnnouncementPage ==="), "(cross.png)"));
            phone.Tap(AppFixture.Number(phone.WaitFor("Hi Alex"), "Profile"));
            phone.Tap(AppFixture.Number(phone.WaitFor("social_page_normal.png"), "social_page_normal.png"));
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is MyBoardsPage, 30000), phone.Screen());
            Assert.Empty(phone.Errors);
        }

        [Fact]
        public void The_first_page_refuses_an_empty_or_unknown_address()
        {
            app.SignOut();
            var phone = app.Restart();
            Assert.Contains("[1] entry (Email address)", phone.Screen());
            phone.Tap(AppFixture.Number(phone.Screen(), "Continue"));
            Assert.Contains("Enter a valid email address.", phone.Screen());
            phone.Tap(1);

            phone.Type(1, "nobody@example.com");
            Assert.Contains("No account was found for this email address.", phone.WaitFor("No account"));
            phone.Tap(1);
            phone.Back();
        }
    }
}
