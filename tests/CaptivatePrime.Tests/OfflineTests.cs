/*
 * Learning offline: a course downloaded from its page lands under the app's data folder and on the
 * downloads page with its size; with the network off it still opens from there; deleting the
 * downloads removes its files. Progress made in the player offline is queued and reaches the server
 * when the phone is back online, where the LoL check offers the download for update; a download
 * whose content the server lacks shows that it failed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using System.Threading;

using CaptivatePrime.Resources;
using Plugin.Connectivity;
using Xamarin.Forms;
using Xunit;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class OfflineTests
    {
        readonly AppFixture app;

        public OfflineTests(AppFixture app)
        {
            this.app = app;
        }

        string ModulesFolder(string loid)
        {
            return Directory.GetDirectories(app.DataFolder, "Modules", SearchOption.AllDirectories)
                .Select(d => Path.Combine(d, loid)).FirstOrDefault(Directory.Exists);
        }

        static void Run(Action action)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
        }

        [Fact]
        public void A_downloaded_course_opens_offline_from_the_downloads_page_and_its_removal_deletes_its_files()
        {
            var phone = LearnerTests.OpenMyLearning(app);
            phone.Tap(AppFixture.Number(phone.Screen(), "Workplace Safety Basics"));
            phone.WaitFor("Reporting an incident", 30);
            var course = Assert.IsType<CoursePage>(phone.CurrentPage).ViewModel;
            Run(() => course.SaveCourse.Execute().Subscribe());
            Assert.True(SpinWait.SpinUntil(() => course.LearningObjectInfo.IsAvailableOffline || course.DownloadFailed, 60000), phone.Screen());
            Assert.False(course.DownloadFailed);
            var folder = ModulesFolder("course:101");
            Assert.NotNull(folder);
            Assert.NotEmpty(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));

            phone.Back();
            var screen = phone.WaitFor("=== LearnerPage ===", 30);
            phone.Tap(AppFixture.Number(screen, "Downloads"));
            screen = phone.WaitFor("Workplace Safety Basics", 30);
            Assert.IsType<DownloadPage>(phone.CurrentPage);
            Assert.True(Regex.IsMatch(screen, @"\] Workplace Safety Basics · (0\.0*[1-9]|[1-9])[0-9.]* [KMG]?B\n"), screen);

            ((ConnectivityImplementation)CrossConnectivity.Current).IsConnectedOverride = false;
            try
            {
                phone.Tap(AppFixture.Number(screen, "Workplace Safety Basics"));
                phone.WaitFor("Reporting an incident", 30);
                Assert.IsType<CoursePage>(phone.CurrentPage);
            }
            finally
            {
                ((ConnectivityImplementation)CrossConnectivity.Current).IsConnectedOverride = null;
            }

            phone.Back();
            screen = phone.WaitFor("Delete All Downloads", 30);
            Assert.IsType<DownloadPage>(phone.CurrentPage);
            phone.Tap(AppFixture.Number(screen, "Delete All Downloads"));
            phone.Tap(AppFixture.Number(phone.WaitFor("Yes"), "Yes"));
            Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(folder), 30000), phone.Screen());
        }

        [Fact]
        public void Progress_made_in_the_player_offline_reaches_the_server_back_online()
        {
            var phone = LearnerTests.OpenMyLearning(app);
            phone.Tap(AppFixture.Number(phone.Screen(), "Workplace Safety Basics"));
            var screen = phone.WaitFor("Reporting an incident", 30);
            var course = Assert.IsType<CoursePage>(phone.CurrentPage).ViewModel;
            Run(() => course.SaveCourse.Execute().Subscribe());
            Assert.True(SpinWait.SpinUntil(() => course.LearningObjectInfo.IsAvailableOffline || course.DownloadFailed, 60000), phone.Screen());

            phone.Network(false);
            phone.Tap(AppFixture.Number(screen, "Spotting hazards"));
            phone.WaitFor("Player: Workplace Safety Basics", 30);
            var page = Assert.IsType<WebViewPage>(phone.CurrentPage);
            // The player's script calls the bridge that the Android head's web view renderer adds.
            object bridge = null;
            Run(() =>
            {
                var renderer = new Droid.CustomWebViewRenderer(Forms.Context);
                renderer.SetElement(page.FindByName<WebView>("webView"));
                bridge = renderer.Control.JavascriptInterfaces["vueJSBridge"];
            });
            Assert.True(SpinWait.SpinUntil(() => bridge != null, 15000));
            var url = app.Server.BaseUrl + "/primeapi/v2/users/2001/playerLOState?loId=course:101&loResourceId=course:101_1_1";
            bridge.GetType().GetMethod("lrsPOSTData").Invoke(bridge, new object[] { url,
                "type=PUT|url=" + url + "|data={\"bookmark\":\"slide 4\"}|contentType=application/json" });
            phone.Back();
            phone.WaitFor("Reporting an incident", 30);
            Assert.Null(Sent());

            phone.Network(true);
            Assert.True(SpinWait.SpinUntil(() => Sent() != null, 30000), phone.Screen());
            Assert.Equal("slide 4", Sent()["bookmark"].GetValue<string>());

            // Back online the LoL check offers the downloaded course for update; unticked, it is deleted.
            screen = phone.WaitFor("=== LoLPage ===", 30);
            Assert.Contains("Workplace Safety Basics · Course", screen);
            phone.Tap(AppFixture.Number(screen, "Workplace Safety Basics") + 1);
            phone.Tap(AppFixture.Number(phone.Screen(), "Update Content"));
            screen = phone.WaitFor("Update the selected content now?", 30);
            phone.Tap(int.Parse(Regex.Match(screen, @"\[(\d+)\] Update\n").Groups[1].Value));
            phone.Tap(AppFixture.Number(phone.WaitFor("Update Started", 30), "OK"));
            Assert.True(SpinWait.SpinUntil(() => ModulesFolder("course:101") == null, 30000), phone.Screen());
        }

        [Fact]
        public void A_download_whose_content_the_server_lacks_shows_that_it_failed()
        {
            var phone = LearnerTests.OpenMyLearning(app);
            phone.Tap(AppFixture.Number(phone.Screen(), "Writing Clear Emails"));
            phone.WaitFor("Core Content", 30);
            var course = Assert.IsType<CoursePage>(phone.CurrentPage).ViewModel;
            Assert.True(SpinWait.SpinUntil(() => course.ContentListItemSource?.Count > 0, 30000), phone.Screen());
            JsonNode resource;
            string url;
            lock (app.Server.State.Gate)
            {
                // The resource now names content that the server does not hold (404).
                resource = app.Server.State.Find("resource", "res:1121")["attributes"];
                url = resource["contentZipUrl"].GetValue<string>();
                resource["contentZipUrl"] = url.Replace("/content/", "/content/missing/");
            }
            try
            {
                Assert.DoesNotContain(Strings.DownloadFailureMessage, phone.Screen());
                Run(() => course.SaveCourse.Execute().Subscribe());
                phone.WaitFor(Strings.DownloadFailureMessage, 60);
                Assert.False(course.LearningObjectInfo.IsAvailableOffline);
            }
            finally
            {
                lock (app.Server.State.Gate)
                {
                    resource["contentZipUrl"] = url;
                }
            }
        }

        JsonNode Sent()
        {
            lock (app.Server.State.Gate)
            {
                return app.Server.State.Find("playerState", "playerLOState:2001:course:101:course:101_1_1")?["state"];
            }
        }
    }
}
