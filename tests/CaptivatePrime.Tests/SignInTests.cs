/*
 * Signing in and out through the phone: the first page, the account list of an address with two
 * accounts, the app's sign-in page and its redirect, the home page, a restart and the drawer's
 * sign-out; signing in again after a sign-out in the same run; and the first page's refusals.
 */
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
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            AppFixture.SignOutFromTheDrawer(phone);

            phone.Type(1, "alex.morgan@example.com");
            phone.Tap(AppFixture.Number(phone.WaitFor("Northwind Europe"), "Northwind Learning"));
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is HomeScreen, 30000), phone.Screen());
            Assert.Equal("2001", Authorize.Instance.getUserID());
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
