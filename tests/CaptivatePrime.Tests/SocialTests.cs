/*
 * Social learning through the screens that the Android head draws itself (the device shows the
 * renderers' views): My boards lists the posts of the boards the user created, grouped under each
 * board, and a board opened from there shows its description and its posts; a post opened from a
 * board's row shows its comments and takes a new one (offline it says so and keeps it to send
 * again), a comment's replies take a new reply, and neither sends an empty one; votes change a
 * post's counts for everyone and are the voter's own; the social search finds a post by a word
 * of its text, each search its own answer; the board picker of a new post finds the account's
 * boards by name.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

using CaptivatePrime.Resources;
using Device;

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

        [Fact]
        public void A_post_from_a_board_takes_a_comment_and_its_comment_a_reply()
        {
            var phone = MyBoards();
            phone.Tap(AppFixture.Number(phone.Screen(), "Safety Corner"));
            var screen = phone.WaitFor("Remember to keep fire exits clear!", 30);
            // The row's comment box opens the post.
            phone.Tap(AppFixture.Number(Line(screen, "Remember to keep fire exits clear!"), "entry (Add a comment)"));

            screen = phone.WaitFor("Also check the extinguishers.", 30);
            Assert.IsType<ViewPostPage>(phone.CurrentPage);
            Assert.Contains("Good reminder, thanks.", screen);
            // No comment is typed yet: there is nothing to send.
            Assert.DoesNotContain("(commentShare)", screen);
            phone.Type(AppFixture.Number(screen, "(Type a comment)"), "Exits are marked in green.");
            // Offline it is not sent: the phone says so and the comment can be sent again.
            phone.Network(false);
            try
            {
                phone.Tap(AppFixture.Number(phone.Screen(), "(commentShare)"));
                phone.WaitFor(Strings.InternetTryAgain, 30);
            }
            finally
            {
                phone.Network(true);
            }
            phone.Tap(AppFixture.Number(phone.WaitFor("(commentShare)", 30), "(commentShare)"));
            screen = phone.WaitFor("· Exits are marked in green.", 30);
            var post = Record("post", "Remember to keep fire exits clear!");
            var comment = Record("comment", "Exits are marked in green.");
            Assert.Equal(post["id"].ToString(), comment["relationships"]["parent"].ToString());

            phone.Tap(AppFixture.Number(Line(screen, "Good reminder, thanks."), "View Replies"));
            screen = phone.WaitFor("Will do!", 30);
            Assert.IsType<ViewRepliesPage>(phone.CurrentPage);
            Assert.DoesNotContain("Also check the extinguishers.", screen);
            Assert.DoesNotContain("(commentShare)", screen);
            phone.Type(AppFixture.Number(screen, "(Type a reply)"), "Done for floor two.");
            phone.Tap(AppFixture.Number(phone.Screen(), "(commentShare)"));
            phone.WaitFor("· Done for floor two.", 30);
            var reply = Record("reply", "Done for floor two.");
            Assert.Equal(Record("comment", "Good reminder, thanks.")["id"].ToString(), reply["relationships"]["parent"].ToString());
        }

        [Fact]
        public void Votes_change_a_posts_counts_for_everyone_and_are_only_the_voters_own()
        {
            const string post = "Remember to keep fire exits clear!";
            var phone = MyBoards();
            var (up, down) = Votes(phone.Screen(), post);
            phone.Tap(AppFixture.Number(Line(phone.Screen(), post), "(UpVote)"));
            Assert.Equal((up + 1, down), Votes(phone.Screen(), post));
            Assert.True(SpinWait.SpinUntil(() => MyVote("2002") == "up", 10000));
            // A down-vote takes the up-vote back first.
            phone.Tap(AppFixture.Number(Line(phone.Screen(), post), "(DownVote)"));
            Assert.Equal((up, down + 1), Votes(phone.Screen(), post));
            Assert.True(SpinWait.SpinUntil(() => MyVote("2002") == "down", 10000));

            // Reloaded, the counts stay.
            phone = app.Restart();
            phone.Tap(AppFixture.Number(phone.WaitFor("Hi Sam", 30), "Profile"));
            phone.Tap(AppFixture.Number(phone.WaitFor("social_page_normal.png"), "social_page_normal.png"));
            Assert.True(SpinWait.SpinUntil(() => phone.Screen().Contains(post) && Votes(phone.Screen(), post) == (up, down + 1), 30000), phone.Screen());

            // Alex, the post's author, sees Sam's vote in the counts but not as theirs: a down-vote adds one.
            AppFixture.SignOutFromTheDrawer(phone);
            phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            phone.Menu();
            phone.Tap(AppFixture.Number(phone.WaitFor("Notifications", 30), "Notifications"));
            phone.Tap(AppFixture.Number(phone.WaitFor("Sam Lee commented on your post.", 30), "Sam Lee commented on your post."));
            var screen = phone.WaitFor("Also check the extinguishers.", 30);
            Assert.IsType<ViewPostPage>(phone.CurrentPage);
            Assert.Equal((up, down + 1), Votes(screen, post));
            phone.Tap(AppFixture.Number(Line(screen, post), "(DownVote)"));
            Assert.Equal((up, down + 2), Votes(phone.Screen(), post));
            Assert.True(SpinWait.SpinUntil(() => MyVote("2001") == "down", 10000));
        }

        /// <summary>The up- and down-vote counts that the row of the post shows.</summary>
        static (int, int) Votes(string screen, string post)
        {
            var counts = Regex.Match(Line(screen, post), @"\(UpVote\) · (\d+) · \[\d+\] \(DownVote\) · (\d+)");
            Assert.True(counts.Success, screen);
            return (int.Parse(counts.Groups[1].Value), int.Parse(counts.Groups[2].Value));
        }

        /// <summary>The user's vote on the fire exits post, as the server keeps it.</summary>
        string MyVote(string user)
        {
            lock (app.Server.State.Gate)
            {
                return Record("post", "Remember to keep fire exits clear!")["votes"]?[user]?.ToString();
            }
        }

        [Fact]
        public void A_poll_choice_is_counted_on_the_server_and_the_poll_shows_its_results()
        {
            var phone = MyBoards();
            phone.Tap(AppFixture.Number(phone.Screen(), "Safety Corner"));
            // The options show on one line, each as its row and its radio button.
            phone.Tap(int.Parse(Regex.Match(phone.WaitFor("Fire drills", 30), @"\[(\d+)\] \[ \] Fire drills").Groups[1].Value));
            phone.Tap(AppFixture.Number(phone.WaitFor(Strings.SubmitChoice, 30), Strings.SubmitChoice));

            var screen = phone.WaitFor(Strings.SubmittedChoice, 30);
            Assert.Contains("Fire drills · 50%", screen);
            var poll = Record("post", "Which safety topic next?");
            Assert.Equal("2", poll["attributes"]["pollStats"]["2"].ToString());
            Assert.Equal("2", poll["polls"]["2002"]["optionId"].ToString());
        }

        [Fact]
        public void The_board_picker_of_a_new_post_finds_the_accounts_boards_by_name()
        {
            var phone = MyBoards();
            phone.Tap(AppFixture.Number(phone.Screen(), "(createNewPost)"));
            phone.Tap(AppFixture.Number(phone.WaitFor("(selectBoardLayout)", 30), "(selectBoardLayout)"));
            var screen = phone.WaitFor("search (Search boards)", 30);
            Assert.IsType<SearchBoardPage>(phone.CurrentPage);

            phone.Type(AppFixture.Number(screen, "search "), "safety");
            screen = phone.WaitFor("Workplace Safety", 30);
            Assert.Contains("Safety Corner", screen);
            Assert.DoesNotContain("Managers' Lounge", screen);

            phone.Type(AppFixture.Number(screen, "search "), "lounge");
            screen = phone.WaitFor("Managers' Lounge", 30);
            Assert.DoesNotContain("Safety Corner", screen);

            // Board 3 is another account's.
            phone.Type(AppFixture.Number(screen, "search "), "privacy");
            screen = phone.WaitFor("No boards found", 30);
            Assert.DoesNotContain("Privacy Questions", screen);
        }

        [Fact]
        public void Post_search_finds_a_post_by_a_word_of_its_text()
        {
            var phone = MyBoards();
            // My boards' search icon in the action bar opens the search page on its social side.
            phone.Tap(AppFixture.Number(phone.WaitFor("(searchParent)", 30), "(searchParent)"));
            phone.Type(AppFixture.Number(phone.WaitFor("=== Search ==="), "entry"), "EXITS");

            var screen = phone.WaitFor("Remember to keep fire exits clear!", 30);
            Assert.DoesNotContain("Which safety topic next?", screen);

            // Each later search shows its own answer, not the one before.
            phone.Type(AppFixture.Number(screen, "entry"), "topic");
            Assert.DoesNotContain("Remember to keep fire exits clear!", phone.WaitFor("Which safety topic next?", 30));
            phone.Type(AppFixture.Number(phone.Screen(), "entry"), "zzqx");
            Assert.DoesNotContain("Which safety topic next?", phone.WaitFor("No posts found", 30));
            phone.Type(AppFixture.Number(phone.Screen(), "entry"), "EXITS");
            screen = phone.WaitFor("Remember to keep fire exits clear!", 30);
            phone.Tap(AppFixture.Number(screen, "Remember to keep fire exits clear!"));
            phone.WaitFor("Also check the extinguishers.", 30);
            Assert.IsType<ViewPostPage>(phone.CurrentPage);
        }

        /// <summary>Signs Sam in afresh and opens My boards from the profile.</summary>
        Phone MyBoards()
        {
            app.SignOutThroughTheApp();
            var phone = app.SignIn("sam.lee@example.com");
            phone.Tap(AppFixture.Number(phone.WaitFor("Hi Sam"), "Profile"));
            phone.Tap(AppFixture.Number(phone.WaitFor("social_page_normal.png"), "social_page_normal.png"));
            phone.WaitFor("Managers' Lounge", 30);
            return phone;
        }

        static string Line(string screen, string text)
        {
            return screen.Split('\n').First(l => l.Contains(text));
        }

        /// <summary>The server's record of the type whose text is the one given.</summary>
        JsonObject Record(string type, string text)
        {
            lock (app.Server.State.Gate)
            {
                return app.Server.State.All(type).Single(r => r["attributes"]?["text"]?.ToString() == text);
            }
        }
    }
}
