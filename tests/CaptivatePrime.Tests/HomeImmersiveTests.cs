/*
 * The immersive home: signed in to an account of the immersive layout, the phone shows the
 * masthead announcements, my learning, the recommendations and the skills from the server's data,
 * and the tab buttons that the page's bindings show for that data; the header, the catalogue strip
 * and the leaderboard; its cards open their learning object, a catalogue tile the catalogue, its
 * video masthead the player, a masthead's "Learn more" its link, its "Social" button My boards and
 * a post card its post; back home, the catalogue and my learning are as they were. The action
 * bar's icons open search and the announcements on both layouts; a link opened while signed out
 * is followed after sign-in; signing out while the home's sections still load raises nothing, nor
 * does a masthead announcement without content; a catalogue table without cells loses no other
 * catalogue.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Device;
using Xamarin.Forms;
using Xunit;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class HomeImmersiveTests
    {
        readonly AppFixture app;

        public HomeImmersiveTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>Signs in to the immersive account and waits for its last sections.</summary>
        Phone Home(bool announcements = false)
        {
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Europe", announcements);
            phone.WaitFor("Recommended for the European office", 30);
            phone.WaitFor("Europe Catalog", 30);
            return phone;
        }

        /// <summary>The number of the card whose first line is the name, followed by its second.</summary>
        static int Card(string screen, string name, string next)
        {
            return int.Parse(Regex.Match(screen, @"\[(\d+)\] " + Regex.Escape(name) + " · (\\[\\d+\\] )?" + Regex.Escape(next)).Groups[1].Value);
        }

        [Fact]
        public void The_immersive_home_shows_its_sections_from_the_data()
        {
            var phone = Home();
            var page = Assert.IsType<HomeScreenImmersive>(phone.CurrentPage);
            var vm = page.ViewModel;

            // The admin's and the peers' recommendations are the last sections to load.
            var screen = phone.WaitFor("1 of your peers is taking this", 30);
            Assert.Contains("Recommended for the European office", screen);
            Assert.Contains("GDPR in Practice", screen);
            Assert.Contains("Data Privacy", screen);
            Assert.DoesNotContain("(loading…)", screen);

            Assert.True(SpinWait.SpinUntil(() => vm.MastheadItemSource.Count > 0, 15000));
            Assert.Equal(new[] { "Willkommen", "Privacy week: a word from the data protection officer" }, vm.MastheadItemSource.Select(m => m.plainTextBody));
            Assert.Contains("GDPR in Practice", vm.RecentlyVisitedItemSource.Select(lo => lo.Name));
            Assert.Equal(new[] { "Data Request Flowchart" }, vm.RecoAdminItemSource.Select(r => r.LO.Name));
            Assert.Equal(new[] { "Data Request Flowchart" }, vm.RecoPeerItemSource.Select(r => r.LO.Name));
            Assert.Equal(new[] { "Data Privacy" }, vm.SoftSkillsItems);

            // One assigned and one enrolled course, counted: every tab button shows.
            Assert.Equal(1, vm.assignedCount);
            Assert.True(vm.ShowActivities && vm.ShowActivities1 && vm.ShowRecentActivity && vm.openAllTasks);
            foreach (var tab in new[] { "taskbutton", "dashboardbutton", "recentactivitybutton" })
            {
                Assert.True(page.FindByName<Button>(tab).IsVisible, tab);
            }

            // The header, the masthead's image, the account's catalogues and the points leaderboard;
            // no list row shows a class name.
            screen = phone.WaitFor("Inés García · 5200", 30);
            Assert.Matches(@"\[2\] ≡ · Alex Morgan · Learner", screen);
            Assert.Contains("(willkommen.png)", screen);
            Assert.Contains("Europe Catalog", screen);
            Assert.Matches(@"Alex Morgan · \[\d+\] You · 600", screen);
            Assert.DoesNotContain("CaptivatePrime.Model", screen);

            // The drawer names the signed-in user, not the author of a post or a leaderboard row.
            phone.Menu();
            Assert.Contains("[1] Alex Morgan · View Profile", phone.Screen());

            // A catalogue tile opens the catalogue.
            phone.Menu();
            phone.Tap(AppFixture.Number(phone.Screen(), "Europe Catalog"));
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is CatalogPage, 30000), phone.Screen());
        }

        [Fact]
        public void A_my_learning_card_and_a_recommendation_open_their_learning_object()
        {
            var phone = Home();
            var screen = phone.Screen();
            phone.Tap(Card(screen, "GDPR in Practice", "Data Privacy | 0% complete"));
            phone.WaitFor("Privacy rules in daily work.", 30);
            Assert.IsType<CoursePage>(phone.CurrentPage);

            // Back home, the catalogue strip is still filled and my learning lists each item once.
            phone.Back();
            screen = phone.WaitFor("Europe Catalog", 30);
            Assert.Single(Regex.Matches(screen, Regex.Escape("GDPR in Practice · Data Privacy | 0% complete")));
            Assert.Contains("1 · Assigned", screen);

            // The recommended job aid is enrolled in and opens in the player.
            screen = phone.WaitFor("1 of your peers is taking this", 30);
            try
            {
                phone.Tap(Card(screen, "Data Request Flowchart", "(addIcon.png)"));
                Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is WebViewPage, 30000), phone.Screen());
                // The player's address names the job aid (its colon escaped when the server's player shows).
                Assert.Matches("lo_id=jobAid(:|%3A)451", phone.WaitFor("lo_id=jobAid", 30));
            }
            finally
            {
                lock (app.Server.State.Gate)
                {
                    var enrolments = app.Server.State.Data["resources"]["learningObjectInstanceEnrollment"].AsArray();
                    enrolments.Remove(enrolments.FirstOrDefault(e => e["user"].GetValue<string>() == "3001"
                        && e["relationships"]["learningObject"].GetValue<string>() == "jobAid:451"));
                }
            }
        }

        [Fact]
        public void The_video_masthead_plays_Social_opens_My_boards_and_a_post_card_its_post()
        {
            var phone = Home();
            phone.Tap(AppFixture.Number(phone.Screen(), "(bc-video-501)"));
            var screen = phone.WaitFor("=== VideoPlayerActivity ===", 30);
            Assert.Matches(@"plays: https://127\.0\.0\.1:\d+/public/videos/bc-video-501\.mp4", screen);
            phone.Back();

            // The image masthead's "Learn more" opens its link in the browser.
            phone.Tap(AppFixture.Number(phone.WaitFor("Learn more"), "Learn more"));
            Assert.Contains("/learner#/learningObject/course:151", phone.WaitFor("=== Browser ==="));
            phone.Back();

            screen = phone.WaitFor("Where do we log a data access request?", 30);
            phone.Tap(AppFixture.Number(screen, "Inés García"));
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is ViewPostPage, 30000), phone.Screen());
            phone.WaitFor("Where do we log a data access request?", 30);
            phone.Back();

            phone.Tap(AppFixture.Number(phone.WaitFor("=== HomeScreenImmersive ==="), "Social"));
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is MyBoardsPage, 30000), phone.Screen());
            phone.Tap(AppFixture.Number(phone.WaitFor("(searchParent)", 30), "(searchParent)"));
            phone.WaitFor("=== Search ===");
            Assert.Empty(phone.Errors);
        }

        [Fact]
        public void The_action_bar_opens_search_and_the_announcements_on_both_layouts()
        {
            foreach (var (account, typed, found) in new[] { ("Northwind Learning", "Effective", "Effective Remote Collaboration"), ("Northwind Europe", "GDPR", "GDPR in Practice") })
            {
                var phone = app.SignIn("alex.morgan@example.com", account, true);
                phone.Tap(AppFixture.Number(phone.WaitFor("cross.png", 30), "cross.png"));
                var screen = phone.WaitFor("(announcementbar)", 30);
                phone.Tap(AppFixture.Number(screen, "(searchIcon)"));
                screen = phone.WaitFor("=== Search ===");
                phone.Type(AppFixture.Number(screen, "entry"), typed);
                phone.Tap(int.Parse(Regex.Match(phone.Screen(), @"\[(\d+)\] Search\n").Groups[1].Value));
                screen = phone.WaitFor(found, 30);
                if (typed == "Effective")
                {
                    Assert.Contains("Giving Effective Feedback", screen);
                }

                phone.Tap(AppFixture.Number(screen, "Back"));
                phone.Tap(AppFixture.Number(phone.WaitFor("(announcementbar)", 30), "(announcementbar)"));
                Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is AnnouncementPage, 30000), phone.Screen());
            }
        }

        [Fact]
        public void A_link_opened_while_signed_out_opens_its_course_after_sign_in()
        {
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Europe", true, "https://learning.example/app/learner?accountId=1002#/course/151");
            phone.WaitFor("Privacy rules in daily work.", 30);
            Assert.IsType<CoursePage>(phone.CurrentPage);
            // After a link the app offers the unread announcements.
            phone.Tap(AppFixture.Number(phone.WaitFor("You have a new announcement.", 30), "Read Later"));
        }

        [Fact]
        public void Signing_out_while_the_home_still_loads_its_sections_raises_nothing()
        {
            app.SignIn("alex.morgan@example.com", "Northwind Europe");
            app.SignOutThroughTheApp();
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Europe");
            AppFixture.SignOutFromTheDrawer(phone);
            Thread.Sleep(10000);
            Assert.Empty(phone.Errors);
        }

        [Fact]
        public void A_masthead_announcement_without_content_raises_nothing()
        {
            var attributes = app.Server.State.Find("announcement", "ann:3")["attributes"];
            var content = attributes["contentMetaData"];
            lock (app.Server.State.Gate)
            {
                attributes["contentMetaData"] = new JsonArray();
            }
            try
            {
                var phone = Home();
                Assert.Contains("Willkommen", ((HomeScreenImmersive)phone.CurrentPage).ViewModel.MastheadAnnouncementData.Value.plainTextBody);
                Thread.Sleep(3000);
                Assert.Empty(phone.Errors);
            }
            finally
            {
                lock (app.Server.State.Gate)
                {
                    attributes["contentMetaData"] = content;
                }
            }
        }

        [Fact]
        public void A_catalogue_table_without_cells_loses_no_other_catalogue()
        {
            var attributes = app.Server.State.Find("account", "1002")["attributes"];
            var url = attributes["clientCatalogUrl"];
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The account's page as the server writes it, with an empty table before its own.
            var page = new HttpListener();
            page.Prefixes.Add("http://localhost:" + port + "/");
            page.Start();
            // Serves until the page is closed.
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = page.GetContext();
                        var html = app.Browser.GetStringAsync(app.Server.BaseUrl + "/public/accounts/1002/catalogs").Result;
                        var body = Encoding.UTF8.GetBytes(html.Replace("<body>", "<body><table class=\"box\"></table>"));
                        context.Response.ContentType = "text/html";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (System.Exception)
                {
                    // The page is closed.
                }
            });
            lock (app.Server.State.Gate)
            {
                attributes["clientCatalogUrl"] = "http://localhost:" + port + "/";
            }
            try
            {
                Home();
            }
            finally
            {
                lock (app.Server.State.Gate)
                {
                    attributes["clientCatalogUrl"] = url;
                }
                page.Close();
            }
        }
    }
}
