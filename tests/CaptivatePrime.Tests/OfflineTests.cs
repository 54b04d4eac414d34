/*
 * Learning offline: a course saved from its page's button lands under the app's data folder (its
 * video module and the player too) and on the downloads page with its size; with the network off
 * it opens from there and its player plays from the phone's files while no request reaches the
 * server, also in the run of the sign-in. Progress and a note that the player posts offline are
 * queued and reach the server when the phone is back online, where the app offers the download for
 * update and lists the note; the page's button then removes the course's files. The downloads page's
 * Delete All removes every saved course, whose page then offers the download again. A download
 * whose content the server lacks shows that it failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using System.Threading;

using CaptivatePrime.Resources;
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

        /// <summary>Opens the course from My learning and saves it with its page's button.</summary>
        Device.Phone Save(string course)
        {
            var phone = LearnerTests.OpenMyLearning(app);
            phone.Tap(AppFixture.Number(phone.Screen(), course));
            phone.Tap(AppFixture.Number(phone.WaitFor("] " + Strings.Download, 30), Strings.Download));
            phone.Tap(AppFixture.Number(phone.WaitFor("[alert] " + Strings.Download), Strings.Download));
            phone.WaitFor("] " + Strings.Remove, 60);
            return phone;
        }

        [Fact]
        public void A_course_saved_from_its_page_plays_offline_from_its_files_and_its_progress_reaches_the_server_back_online()
        {
            var phone = Save("Workplace Safety Basics");
            var folder = ModulesFolder("course:101");
            Assert.True(File.Exists(Path.Combine(folder, "course:101_1_1", "res:1011", "vid1011.mp4")));
            Assert.Single(Directory.GetFiles(app.DataFolder, "index.html", SearchOption.AllDirectories), f => f.EndsWith("/playerfordevice/prime-player/index.html"));

            // In the run of the sign-in, the downloads page lists it with its size.
            phone.Back();
            phone.Tap(AppFixture.Number(phone.WaitFor("=== LearnerPage ===", 30), "Downloads"));
            var screen = phone.WaitFor("Workplace Safety Basics", 30);
            Assert.IsType<DownloadPage>(phone.CurrentPage);
            Assert.True(Regex.IsMatch(screen, @"\] Workplace Safety Basics · (0\.0*[1-9]|[1-9])[0-9.]* [KMG]?B\n"), screen);

            // Offline, the saved player plays it and keeps what it posts: progress, then a note.
            phone.Network(false);
            var note = app.Server.BaseUrl + "/primeapi/v2/learningObjects/course:101/resources/course:101_1_1/note";
            try
            {
                using (var requests = new ServerRequests())
                {
                    phone.Tap(AppFixture.Number(screen, "Workplace Safety Basics"));
                    phone.Tap(AppFixture.Number(phone.WaitFor("Reporting an incident", 30), "Spotting hazards"));
                    screen = phone.WaitFor("web: Player 3.5.0 <", 30);
                    Assert.Contains("module_id=course%3A101_1_1", screen);
                    var video = phone.Player("contentURLForModule", "course:101 course:101_1_1 res:1011");
                    Assert.Equal(Path.Combine(folder, "course:101_1_1", "res:1011", "vid1011.mp4"), new Uri(video).LocalPath);
                    var url = app.Server.BaseUrl + "/primeapi/v2/users/2001/playerLOState?loId=course:101&loResourceId=course:101_1_1";
                    phone.Player("lrsPOSTData", url + " type=PUT|url=" + url + "|data={\"bookmark\":\"slide 4\"}|contentType=application/json");
                    phone.Player("lrsPOSTData", note + " type=POST|url=" + note
                        + "|data={\"data\":{\"type\":\"note\",\"attributes\":{\"text\":\"Exits stay clear\",\"marker\":\"4\"}}}|contentType=application/json");
                    phone.Player("exit");
                    phone.WaitFor("Reporting an incident", 30);
                    Assert.IsType<CoursePage>(phone.CurrentPage);
                    Assert.Empty(phone.Errors);
                    Assert.Equal(0, requests.Count);
                }
                Assert.Null(Sent());
            }
            finally
            {
                phone.Network(true);
            }
            // Back online, both reach the server, the app offers the download for update (it now
            // knows where the player lives) and the note is listed.
            Assert.True(SpinWait.SpinUntil(() => Sent() != null, 30000), phone.Screen());
            Assert.Equal("slide 4", Sent()["bookmark"].GetValue<string>());
            Assert.True(SpinWait.SpinUntil(() => app.Server.State.All("note").Any(n => (string)n["attributes"]["text"] == "Exits stay clear"), 30000));
            phone.WaitFor("=== LoLPage ===", 30);
            phone.Back();
            phone.Tap(AppFixture.Number(phone.WaitFor("] Notes", 30), "Notes"));
            phone.WaitFor("Exits stay clear", 30);
            phone.Back();

            phone.Tap(AppFixture.Number(phone.WaitFor("] " + Strings.Remove, 30), Strings.Remove));
            phone.Tap(AppFixture.Number(phone.WaitFor("[alert] " + Strings.Remove), Strings.Remove));
            Assert.True(SpinWait.SpinUntil(() => ModulesFolder("course:101") == null, 30000), phone.Screen());
        }

        [Fact]
        public void Delete_all_downloads_removes_the_saved_courses_and_their_pages_offer_the_download_again()
        {
            var phone = Save("Writing Clear Emails");
            Assert.NotNull(ModulesFolder("course:112"));

            phone.Back();
            phone.Tap(AppFixture.Number(phone.WaitFor("=== LearnerPage ===", 30), "Downloads"));
            phone.Tap(AppFixture.Number(phone.WaitFor("Writing Clear Emails", 30), Strings.DeleteContent));
            phone.Tap(AppFixture.Number(phone.WaitFor("[alert]"), Strings.Yes));
            Assert.True(SpinWait.SpinUntil(() => ModulesFolder("course:112") == null, 30000), phone.Screen());
            phone.Back();
            phone.Tap(AppFixture.Number(phone.WaitFor("=== LearnerPage ===", 30), "Writing Clear Emails"));
            phone.WaitFor("] " + Strings.Download, 30);
        }

        [Fact]
        public void A_download_whose_content_the_server_lacks_shows_that_it_failed()
        {
            var phone = LearnerTests.OpenMyLearning(app);
            phone.Tap(AppFixture.Number(phone.Screen(), "Writing Clear Emails"));
            var screen = phone.WaitFor("] " + Strings.Download, 30);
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
                Assert.DoesNotContain(Strings.DownloadFailureMessage, screen);
                phone.Tap(AppFixture.Number(screen, Strings.Download));
                phone.Tap(AppFixture.Number(phone.WaitFor("[alert] " + Strings.Download), Strings.Download));
                screen = phone.WaitFor(Strings.DownloadFailureMessage, 60);
                Assert.DoesNotContain("] " + Strings.Remove, screen);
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

        /// <summary>Counts the requests that reach the server (its hosting's diagnostic events) while kept.</summary>
        sealed class ServerRequests : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>, IDisposable
        {
            readonly List<IDisposable> subscriptions = new List<IDisposable>();
            int count;

            public ServerRequests()
            {
                subscriptions.Add(DiagnosticListener.AllListeners.Subscribe(this));
            }

            public int Count => Volatile.Read(ref count);

            public void OnNext(DiagnosticListener listener)
            {
                if (listener.Name == "Microsoft.AspNetCore")
                {
                    lock (subscriptions)
                    {
                        subscriptions.Add(listener.Subscribe(this, name => name == "Microsoft.AspNetCore.Hosting.BeginRequest"));
                    }
                }
            }

            public void OnNext(KeyValuePair<string, object> value)
            {
                if (value.Key == "Microsoft.AspNetCore.Hosting.BeginRequest")
                {
                    Interlocked.Increment(ref count);
                }
            }

            public void OnCompleted()
            {
            }

            public void OnError(Exception error)
            {
            }

            public void Dispose()
            {
                lock (subscriptions)
                {
                    subscriptions.ForEach(s => s.Dispose());
                }
            }
        }
    }
}
