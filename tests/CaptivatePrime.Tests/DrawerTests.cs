/*
 * The drawer of the classic home screen and the pages its rows open: the profile (skills with the
 * levels achieved, badges, points), the notifications (one shown unread is marked read and stays
 * so), the announcements (one swiped away is acknowledged on the server), the settings (the
 * analytics choice, changed and kept), the help links of the account, the legal page and the
 * sign-out, which asks first.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;

using CaptivatePrime.ViewModels;
using Device;
using Xunit;

namespace CaptivatePrime.Tests
{
    /// <summary>
    /// Joining the "app" collection makes xUnit give this class the shared AppFixture and run it
    /// one at a time with the other classes of that collection.
    /// </summary>
    [Collection("app")]
    public class DrawerTests
    {
        readonly AppFixture app;

        public DrawerTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>Sets a notification read or unread on the server, as another device would.</summary>
        void SetRead(string id, bool read)
        {
            // The server state is changed under State.Gate, the same lock the other reads and
            // writes of that state take, so the change never overlaps one of them.
            lock (app.Server.State.Gate)
            {
                app.Server.State.Find("pushNotificationData", id)["attributes"]["read"] = read;
            }
        }

        bool Read(string id)
        {
            lock (app.Server.State.Gate)
            {
                // The read takes the same lock; GetValue<bool> fails unless the read attribute
                // holds a JSON boolean.
                return app.Server.State.Find("pushNotificationData", id)["attributes"]["read"].GetValue<bool>();
            }
        }

        /// <summary>
        /// Signs in to the classic account and closes the announcements that the home screen opens
        /// by itself while some are unread.
        /// </summary>
        Phone SignIn()
        {
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning", true);
            // The announcement page is awaited for up to 10000 ms; if it never opens, the phone is
            // returned on whatever page it shows.
            if (SpinWait.SpinUntil(() => phone.CurrentPage is AnnouncementPage, 10000))
            {
                phone.Tap(AppFixture.Number(phone.WaitFor("cross.png"), "cross.png"));
                // The screen is passed as the assert's message, so a failure shows what the phone
                // displayed.
                Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is HomeScreen, 10000), phone.Screen());
            }
            return phone;
        }

        /// <summary>Opens the drawer and taps its row; returns the screen once the text shows.</summary>
        static string Open(Phone phone, string row, string shown)
        {
            // The drawer is opened on every call, so the helper can be called again from the page
            // a previous call left open.
            phone.Menu();
            phone.Tap(AppFixture.Number(phone.WaitFor(row), row));
            return phone.WaitFor(shown, 30);
        }

        [Fact]
        public void Each_drawer_row_opens_its_page_with_the_learners_data()
        {
            var phone = SignIn();

            // "(3)" counts the learner's skills; two show a level and Leadership, checked below,
            // shows none.
            var screen = Open(phone, "Profile", "My Skills (3)");
            Assert.Contains("Data Privacy · Level 1", screen);
            Assert.Contains("Workplace Safety · Level 1", screen);
            // The newline right after "Leadership" requires that no " · Level" text follows that
            // skill.
            Assert.Matches(@"\] Leadership\n", screen);
            Assert.Contains("Safety Star", screen);
            Assert.Contains("Privacy Pro", screen);
            Assert.Contains("1800", screen);

            screen = Open(phone, "Settings", "Privacy Agreement");
            Assert.Contains("Usage Analytics", screen);

            screen = Open(phone, "Help", "Contact support");
            Assert.Contains("FAQ", screen);

            screen = Open(phone, "Legal", "Terms of Use");
            Assert.Contains("Privacy Policy", screen);
            Assert.Contains("Third-Party Notices", screen);
        }

        [Fact]
        public void The_analytics_choice_changed_in_settings_is_kept_after_a_restart()
        {
            // Here no third argument is passed, unlike in SignIn, and the announcements are left
            // as the home screen shows them.
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            var screen = Open(phone, "Settings", "Usage Analytics");
            // The switch's current state is read first so the test works either way; for example,
            // "switch on" at the start means "switch off" is expected after the tap and again
            // after the restart.
            var was = screen.Contains("switch on");
            phone.Tap(AppFixture.Number(screen, "switch"));
            phone.WaitFor(was ? "switch off" : "switch on");

            // Restart returns a new Phone, and the old one is no longer used.
            phone = app.Restart();
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is HomeScreen, 30000), phone.Screen());
            screen = Open(phone, "Settings", "Usage Analytics");
            Assert.Contains(was ? "switch off" : "switch on", screen);
        }

        [Fact]
        public void Sign_out_asks_first_and_signs_out_only_on_yes()
        {
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            phone.Menu();
            phone.Tap(AppFixture.Number(phone.WaitFor("Sign Out"), "Sign Out"));
            // Answering No must leave the learner on the home screen, still signed in.
            phone.Tap(AppFixture.Number(phone.WaitFor("Do you want to sign out?"), "No"));
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is HomeScreen, 10000), phone.Screen());
            // The access token is taken while still signed in, with the "oauth " scheme, so it can
            // be sent to the server after sign-out.
            var token = "oauth " + AppFixture.SecuredData.Retreive("captivatePrimeMobile", "AuthDetails")["accessToken"];

            phone.Menu();
            phone.Tap(AppFixture.Number(phone.WaitFor("Sign Out"), "Sign Out"));
            phone.Tap(AppFixture.Number(phone.WaitFor("Do you want to sign out?"), "Yes"));
            phone.WaitFor("=== FirstPage ===");
            // After Yes, the stored authentication details are empty.
            Assert.Empty(AppFixture.SecuredData.Retreive("captivatePrimeMobile", "AuthDetails"));
            // The old token is polled until the server answers 401 Unauthorized, for up to 10000
            // ms; Result blocks on each request.
            Assert.True(SpinWait.SpinUntil(() => app.Get("/primeapi/v2/user", token).Result.StatusCode == HttpStatusCode.Unauthorized, 10000));
        }

        [Fact]
        public void A_notification_shown_unread_is_marked_read_and_stays_read()
        {
            // note:1 is made unread before sign-in, so the page shows it unread and the app must
            // mark it read.
            SetRead("note:1", false);
            var phone = SignIn();
            var screen = Open(phone, "Notifications", "You have been enrolled in New Manager Program.");
            Assert.Contains("Sam Lee commented on your post.", screen);
            Assert.True(SpinWait.SpinUntil(() => Read("note:1"), 10000));

            phone.Back();
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is HomeScreen, 10000), phone.Screen());
            Open(phone, "Notifications", "You have been enrolled in New Manager Program.");
            // Besides the server, the view model of the reopened page must list note:1 as read.
            var shown = Assert.IsType<NotificationsPage>(phone.CurrentPage).ViewModel.NotificationsList;
            Assert.True(shown.Single(n => n.Id == "note:1").Read);
        }

        [Fact]
        public void An_announcement_swiped_away_is_acknowledged_and_leaves_the_count()
        {
            // note:2 is made unread so the drawer row shows "Announcements (1)", the text that
            // Open waits for.
            SetRead("note:2", false);
            var phone = SignIn();
            Open(phone, "Announcements (1)", "The new feedback course is live.");
            var page = Assert.IsType<AnnouncementPage>(phone.CurrentPage);
            var cards = (SwipeCardView.SwipeCardView)page.FindByName("AnnouncementCardView");
            // The swipe changes a view, so it is run on the main thread, and Wait blocks until it
            // has run.
            Xamarin.Forms.Device.InvokeOnMainThreadAsync(() => cards.Swipe(SwipeCardView.Core.SwipeCardDirection.Left)).Wait();

            Assert.True(SpinWait.SpinUntil(() => Read("note:2"), 10000));
            // One swiped announcement takes the unread count from 1 to 0.
            Assert.Equal(0, page.ViewModel.UnreadAnnouncementsCount);
            phone.Tap(AppFixture.Number(phone.WaitFor("cross.png"), "cross.png"));
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is HomeScreen, 10000), phone.Screen());
            phone.Menu();
            var screen = phone.WaitFor("Notifications");
            // Without an unread announcement, the drawer row no longer shows the "(1)" count.
            Assert.DoesNotContain("Announcements (1)", screen);
        }
    }
}
