/*
 * Writing social posts through the screens that the Android head draws itself: a text post from a
 * board's create-post screen, which the board then shows first, the server keeps and My boards
 * lists on return; an empty one, which the screen does not let through; a picture from the camera,
 * which goes up through the signed upload, is kept by the server with the post and shown by the
 * board as a picture; a text shared from another app, posted on the board picked for it. A board
 * page left for another board's page and back refreshes its own posts when pulled, and a board
 * without a description that takes no posts offers no create-post button.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using Xunit;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class PostingTests
    {
        readonly AppFixture app;

        public PostingTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>Signs Sam in and opens the Safety Corner board from My boards.</summary>
        Device.Phone OpenBoard()
        {
            app.SignOutThroughTheApp();
            var phone = app.SignIn("sam.lee@example.com");
            phone.Tap(AppFixture.Number(phone.WaitFor("Hi Sam"), "Profile"));
            phone.Tap(AppFixture.Number(phone.WaitFor("social_page_normal.png"), "social_page_normal.png"));
            phone.Tap(AppFixture.Number(phone.WaitFor("Safety Corner", 30), "Safety Corner"));
            phone.WaitFor("Which safety topic next?", 30);
            Assert.IsType<BoardPage>(phone.CurrentPage);
            return phone;
        }

        /// <summary>The number of the publish button, "Post" alone on its line.</summary>
        static int Publish(string screen)
        {
            var button = Regex.Match(screen, @"^\[(\d+)\] Post\r?$", RegexOptions.Multiline);
            Assert.True(button.Success, screen);
            return int.Parse(button.Groups[1].Value);
        }

        [Fact]
        public void A_text_post_written_on_a_board_is_on_the_server_and_first_on_the_board()
        {
            var phone = OpenBoard();
            phone.Tap(AppFixture.Number(phone.Screen(), "(createPost)"));
            var screen = phone.WaitFor("Safety Corner");
            Assert.IsType<CreatePostPage>(phone.CurrentPage);

            var text = "Check the extinguisher tags " + Guid.NewGuid().ToString("N").Substring(0, 6);
            phone.Type(AppFixture.Number(screen, "entry"), text);
            phone.Tap(Publish(phone.Screen()));

            screen = phone.WaitFor(text, 30);
            Assert.IsType<BoardPage>(phone.CurrentPage);
            Assert.True(screen.IndexOf(text) < screen.IndexOf("Which safety topic next?"), screen);
            var post = app.Server.State.All("post").Single(p => (string)p["attributes"]["text"] == text);
            Assert.Equal("DEFAULT", (string)post["attributes"]["postingType"]);

            // Back on My boards, the board's new post is listed.
            phone.Back();
            phone.WaitFor(text, 30);
            Assert.IsType<MyBoardsPage>(phone.CurrentPage);
        }

        [Fact]
        public void Back_from_a_second_board_page_a_pull_refreshes_the_first()
        {
            var phone = OpenBoard();
            var pushed = "{\"channel\":\"social::postLive\",\"message\":\"A post is live on {{name1}}.\","
                + "\"modelIds\":[\"post:3\",\"board:2\"],\"modelNames\":[\"x\",\"Managers' Lounge\"],\"modelTypes\":[\"post\",\"board\"]}";
            Assert.True(SpinWait.SpinUntil(() => phone.Push(pushed) == 1, 15000));
            phone.TapNotification(phone.Notifications().Count);
            phone.WaitFor("How do you run your first one-on-one?", 30);
            phone.Back();
            phone.WaitFor("Which safety topic next?", 30);

            var attributes = app.Server.State.All("post").Single(p => (string)p["attributes"]["text"] == "Which safety topic next?")["attributes"];
            var text = "Which safety topic next? " + Guid.NewGuid().ToString("N").Substring(0, 6);
            lock (app.Server.State.Gate)
            {
                attributes["text"] = text;
            }
            try
            {
                phone.Pull();
                phone.WaitFor(text, 30);
                Assert.IsType<BoardPage>(phone.CurrentPage);
            }
            finally
            {
                lock (app.Server.State.Gate)
                {
                    attributes["text"] = "Which safety topic next?";
                }
            }
        }

        [Fact]
        public void A_board_without_a_description_that_takes_no_posts_offers_no_create_post()
        {
            var attributes = app.Server.State.Find("board", "board:1")["attributes"];
            var description = (string)attributes["description"];
            lock (app.Server.State.Gate)
            {
                attributes["description"] = null;
                attributes["postingAllowed"] = false;
            }
            try
            {
                var phone = OpenBoard();
                Assert.True(SpinWait.SpinUntil(() => !phone.Screen().Contains("(createPost)"), 10000), phone.Screen());
            }
            finally
            {
                lock (app.Server.State.Gate)
                {
                    attributes["description"] = description;
                    attributes["postingAllowed"] = true;
                }
            }
        }

        [Fact]
        public void An_empty_post_cannot_be_published()
        {
            var phone = OpenBoard();
            var before = app.Server.State.All("post").Count();
            phone.Tap(AppFixture.Number(phone.Screen(), "(createPost)"));
            var screen = phone.WaitFor("Safety Corner");
            phone.Type(AppFixture.Number(screen, "entry"), "   ");

            // Blank text leaves the publish button disabled: it shows but takes no tap.
            screen = phone.Screen();
            Assert.Contains("Post", screen);
            Assert.DoesNotMatch(new Regex(@"^\[\d+\] Post\r?$", RegexOptions.Multiline), screen);
            Assert.IsType<CreatePostPage>(phone.CurrentPage);

            // From My boards' "+", with no board and no text yet, neither.
            phone.Back();
            phone.Back();
            phone.Tap(AppFixture.Number(phone.WaitFor("(createNewPost)", 30), "(createNewPost)"));
            screen = phone.WaitFor("(selectBoardLayout)", 30);
            Assert.IsType<CreatePostPage>(phone.CurrentPage);
            Assert.DoesNotMatch(new Regex(@"^\[\d+\] Post\r?$", RegexOptions.Multiline), screen);
            Assert.Equal(before, app.Server.State.All("post").Count());
        }

        [Fact]
        public void A_picture_from_the_camera_goes_up_with_the_post_and_the_server_keeps_it()
        {
            var picture = Path.Combine(app.DataFolder, "extinguisher.png");
            var bytes = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
            File.WriteAllBytes(picture, bytes);
            var phone = OpenBoard();
            phone.Tap(AppFixture.Number(phone.Screen(), "(createPost)"));
            phone.Tap(AppFixture.Number(phone.WaitFor("Safety Corner"), "(createPostMenuImage)"));
            phone.Photo(picture);

            var screen = phone.WaitFor("Remove", 30);
            Assert.IsType<CreatePostPage>(phone.CurrentPage);
            var text = "The new extinguisher " + Guid.NewGuid().ToString("N").Substring(0, 6);
            phone.Type(AppFixture.Number(screen, "entry"), text);
            phone.Tap(Publish(phone.Screen()));

            phone.WaitFor(text, 30);
            var post = app.Server.State.All("post").Single(p => (string)p["attributes"]["text"] == text);
            var data = (string)post["attributes"]["resource"]["data"];
            var upload = app.Server.State.All("upload").Single(u => data.Contains((string)u["id"]));
            Assert.Equal(bytes, Convert.FromBase64String((string)upload["attributes"]["data"]));

            // The board shows the post as its picture, which opens full screen.
            var row = phone.WaitFor("(imagepost)", 30).Split('\n').First(l => l.Contains(text));
            phone.Tap(AppFixture.Number(row, "(imagepost)"));
            Assert.True(System.Threading.SpinWait.SpinUntil(() => phone.CurrentPage is FullScreenImage, 10000), phone.Screen());
        }

        [Fact]
        public void A_text_shared_from_another_app_is_posted_on_the_board_picked()
        {
            app.SignOutThroughTheApp();
            var phone = app.SignIn("sam.lee@example.com");
            phone.WaitFor("Hi Sam");
            var text = "Test the alarms monthly " + Guid.NewGuid().ToString("N").Substring(0, 6);
            phone.Share(text);

            var screen = phone.WaitFor("Posting to", 30);
            Assert.IsType<SharePage>(phone.CurrentPage);
            Assert.Contains(text, screen);
            Assert.DoesNotMatch(new Regex(@"^\[\d+\] Post\r?$", RegexOptions.Multiline), screen);
            phone.Tap(AppFixture.Number(screen, "Posting to"));
            phone.Type(AppFixture.Number(phone.WaitFor("search (Search boards)", 30), "search "), "safety");
            phone.Tap(AppFixture.Number(phone.WaitFor("Safety Corner", 30), "Safety Corner"));
            phone.Tap(Publish(phone.WaitFor("(deleteSelectedBoard)", 30)));

            phone.WaitFor("Posted.", 30);
            var post = app.Server.State.All("post").Single(p => (string)p["attributes"]["text"] == text);
            Assert.Equal("board:1", (string)post["relationships"]["parent"]);
        }
    }
}
