/*
 * The Android head's own jobs, run by the phone as Android runs them: signing in registers the
 * phone's push token with the server; a push message for a course shows a notification whose tap
 * opens the course; a link to a course opens it; the network coming back runs the offline sync,
 * which sends what was queued to the server; a video starts the video player with its address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text.Json.Nodes;
using System.Threading;

using Akavache;
using CaptivatePrime.Services;
using Xamarin.Forms;
using Xunit;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class AndroidJobsTests
    {
        readonly AppFixture app;

        public AndroidJobsTests(AppFixture app)
        {
            this.app = app;
        }

        JsonObject Registration(string token)
        {
            lock (app.Server.State.Gate)
            {
                return app.Server.State.All("appNotification").FirstOrDefault(r => r["id"]?.GetValue<string>() == token);
            }
        }

        [Fact]
        public void Signing_in_registers_the_push_token_and_a_pushed_course_opens_on_tap()
        {
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            Assert.True(SpinWait.SpinUntil(() => Registration(phone.PushToken)?["user"]?.GetValue<string>() == "2001", 15000));
            Assert.Equal("GCM", Registration(phone.PushToken)["attributes"]["platform"].GetValue<string>());

            var delivered = phone.Push("{\"channel\":\"course::adminEnrollment\",\"message\":\"You have been enrolled in {{name0}}.\","
                + "\"modelIds\":[\"course:101\"],\"modelNames\":[\"Workplace Safety Basics\"],\"modelTypes\":[\"learningObject\"]}");
            Assert.Equal(1, delivered);
            Assert.Equal("You have been enrolled in Workplace Safety Basics.", phone.Notifications().Last());

            phone.TapNotification(phone.Notifications().Count);
            phone.WaitFor("Hazards, reporting and first steps.", 30);
            Assert.IsType<CoursePage>(phone.CurrentPage);
        }

        [Fact]
        public void A_push_to_a_token_the_server_does_not_know_reaches_no_phone()
        {
            var phone = app.SignIn("sam.lee@example.com");
            Assert.True(SpinWait.SpinUntil(() => Registration(phone.PushToken) != null, 15000));
            lock (app.Server.State.Gate)
            {
                ((JsonArray)app.Server.State.Data["resources"]["appNotification"]).Remove(Registration(phone.PushToken));
            }
            Assert.Equal(0, phone.Push("{\"channel\":\"course::adminEnrollment\",\"message\":\"x\",\"modelIds\":[\"course:101\"],\"modelNames\":[\"x\"]}"));
        }

        [Fact]
        public void A_link_to_a_course_opens_that_course()
        {
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            phone.Link("https://learning.example/app/learner?accountId=1001#/course/102");
            phone.WaitFor("Feedback conversations that work.", 30);
            Assert.IsType<CoursePage>(phone.CurrentPage);
        }

        [Fact]
        public void Back_online_the_network_broadcast_sends_the_queued_progress()
        {
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            var body = Path.Combine(app.DataFolder, "queued-progress.json");
            File.WriteAllText(body, "{\"bookmark\":\"slide 7\"}");
            var url = app.Server.BaseUrl + "/primeapi/v2/users/2001/playerLOState?loId=course:103";
            BlobCache.UserAccount.InsertObject("LRSPost", new List<Tuple<string, string, string, string>>
            {
                Tuple.Create(url, body, "application/json", "PUT")
            }).Wait();

            phone.Network(false);
            Assert.Null(Sent());
            phone.Network(true);
            Assert.True(SpinWait.SpinUntil(() => Sent() != null, 20000), phone.Screen());
            Assert.Equal("slide 7", Sent()["bookmark"].GetValue<string>());
            Assert.False(File.Exists(body));
        }

        JsonNode Sent()
        {
            lock (app.Server.State.Gate)
            {
                return app.Server.State.Find("playerState", "playerLOState:2001:course:103:")?["state"];
            }
        }

        [Fact]
        public void A_video_starts_the_video_player_with_its_address()
        {
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            var video = app.Server.BaseUrl + "/public/videos/welcome.mp4";
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => DependencyService.Get<IPlatformServices>().PlayVideo(video));
            Assert.True(SpinWait.SpinUntil(() => phone.Activities.LastOrDefault() is Droid.VideoPlayerActivity, 15000), phone.Screen());
            Assert.Equal(video, phone.Activities.Last().Intent.GetStringExtra("url"));
        }
    }
}
