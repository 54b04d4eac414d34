/*
 * The catalogue on the classic layout: reached from the home's Catalog card, it lists the
 * account's learning page by page; the filter page narrows it to a type or a skill and sorts it
 * by name, and keeps its choices for the next time it opens; the search page finds learning by a
 * word of its name, keeps recent searches, says when nothing matches and adds a job aid found.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Utils;
using Device;
using Xunit;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class CatalogTests
    {
        readonly AppFixture app;

        public CatalogTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>Signs in to Northwind Learning and opens the catalogue from the home's card.</summary>
        Phone OpenCatalog()
        {
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Learning");
            phone.Tap(AppFixture.Number(phone.WaitFor("Catalog · Explore"), "Catalog"));
            phone.WaitFor("=== Catalog ===");
            return phone;
        }

        static CatalogPage Catalog(Phone phone)
        {
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is CatalogPage, 15000), phone.Screen());
            return (CatalogPage)phone.CurrentPage;
        }

        /// <summary>The account's learning that the catalogue lists, from the server's data.</summary>
        string[] ListedNames(params string[] types)
        {
            return app.Server.State.All("learningObject")
                .Where(lo => (string)lo["account"] == "1001" && (string)lo["attributes"]["state"] != "Retired")
                .Where(lo => types.Contains((string)lo["attributes"]["loType"]))
                .Select(lo => (string)lo["attributes"]["name"]).OrderBy(n => n).ToArray();
        }

        /// <summary>Opens the filter page from the catalogue's filter button, taps the choices and applies.</summary>
        static void Filter(Phone phone, params string[] choices)
        {
            var screen = phone.Screen();
            phone.Tap(int.Parse(Regex.Match(screen, @"\[(\d+)\] \[\d+\] \(filter\.png\)").Groups[1].Value));
            screen = phone.WaitFor("=== FilterPage ===");
            foreach (var choice in choices)
            {
                screen = phone.WaitFor(choice);
                phone.Tap(AppFixture.Number(screen, choice));
            }
            phone.Tap(AppFixture.Number(phone.Screen(), "Apply"));
            phone.WaitFor("=== Catalog ===");
        }

        /// <summary>The number of the item whose whole text is the text (a button, not an entry's hint).</summary>
        static int Exact(string screen, string text)
        {
            return int.Parse(Regex.Match(screen, @"\[(\d+)\] " + Regex.Escape(text) + "\n").Groups[1].Value);
        }

        static string[] Shown(Phone phone, int count)
        {
            var vm = Catalog(phone).ViewModel;
            SpinWait.SpinUntil(() => vm.ListItemSource.Count == count && !vm.IsLoading, 15000);
            return vm.ListItemSource.Select(lo => lo.Name).ToArray();
        }

        [Fact]
        public void The_catalogue_lists_the_accounts_learning_page_by_page()
        {
            var phone = OpenCatalog();
            var all = ListedNames("course", "learningProgram", "certification", "jobAid");
            var names = Shown(phone, all.Length);
            // More than a page of ten: the last row of the first page brought the second.
            Assert.True(all.Length > 10);
            Assert.Equal(all, names.OrderBy(n => n).ToArray());
            Assert.DoesNotContain("Legacy Tools (retired)", names);

            var screen = phone.Screen();
            Assert.Contains("Certified Safety Lead · 0.8 · Workplace Safety · Certification", screen);
            Assert.Contains("New Manager Program · 0.8 · Leadership · Learning Program", screen);
            Assert.Contains("Workplace Safety Basics · 0.8 · Workplace Safety · Course", screen);
            Assert.Null(Catalog(phone).ViewModel.PaginatedLO.Next);
        }

        [Fact]
        public void The_filter_narrows_to_a_type_or_a_skill_sorts_by_name_and_is_kept()
        {
            var phone = OpenCatalog();
            Filter(phone, "Courses");
            var courses = ListedNames("course");
            Assert.Equal(courses, Shown(phone, courses.Length).OrderBy(n => n).ToArray());
            Assert.All(Catalog(phone).ViewModel.ListItemSource, lo => Assert.Equal(LearningObjectType.course, lo.LoType));

            // The page opens again with Courses still chosen: tapping it clears it, then one skill
            // and the name order are chosen.
            Filter(phone, "Courses", "Leadership", "A to Z");
            Assert.Equal(new[] { "Giving Effective Feedback", "New Manager Program" }, Shown(phone, 2));

            Filter(phone, "Z to A");
            Assert.Equal(new[] { "New Manager Program", "Giving Effective Feedback" }, Shown(phone, 2));
        }

        [Fact]
        public void Search_finds_learning_by_name_keeps_recent_searches_and_says_when_nothing_matches()
        {
            var phone = OpenCatalog();
            // The action bar's search icon (drawn by the Android renderer) opens the search page.
            phone.Tap(AppFixture.Number(phone.WaitFor("(searchIcon)", 30), "(searchIcon)"));
            var screen = phone.WaitFor("=== Search ===");
            phone.Type(AppFixture.Number(screen, "entry"), "Effective");
            phone.Tap(Exact(phone.Screen(), "Search"));
            screen = phone.WaitFor("Giving Effective Feedback");
            Assert.Contains("Effective Remote Collaboration", screen);
            var vm = ((SearchPage)phone.CurrentPage).ViewModel;
            Assert.Equal(new[] { "Effective Remote Collaboration", "Giving Effective Feedback" }, vm.SearchListItemSource.Select(r => r.Name).OrderBy(n => n));
            Assert.All(vm.SearchListItemSource, r => Assert.Equal(LearningObjectType.course, r.ModelSubType));

            phone.Type(AppFixture.Number(phone.Screen(), "entry"), "xyzzy");
            phone.Tap(Exact(phone.Screen(), "Search"));
            screen = phone.WaitFor(vm.IsSocialEnabled ? Strings.NoResultSearchFormal : Strings.NoResults);
            Assert.DoesNotContain("Giving Effective Feedback", screen);

            // The next time the search page opens, it offers the recent searches, newest first.
            phone.Tap(AppFixture.Number(phone.Screen(), "Back"));
            phone.WaitFor("=== Catalog ===");
            phone.Tap(AppFixture.Number(phone.WaitFor("(searchIcon)", 30), "(searchIcon)"));
            screen = phone.WaitFor(Strings.RecentSearches);
            Assert.True(screen.IndexOf("xyzzy") < screen.IndexOf("Effective"), screen);
            Assert.Equal(new[] { "xyzzy", "Effective" }, Helper.Instance.GetRecentSearches());
            phone.Tap(AppFixture.Number(screen, "Effective"));
            phone.WaitFor("Effective Remote Collaboration");

            // A job aid found that the learner lacks is added by a tap, with no error shown.
            phone.Type(AppFixture.Number(phone.Screen(), "entry"), "One-on-One");
            phone.Tap(Exact(phone.Screen(), "Search"));
            phone.Tap(AppFixture.Number(phone.WaitFor("One-on-One Meeting Template"), "One-on-One Meeting Template"));
            try
            {
                Assert.True(SpinWait.SpinUntil(() => AlexsJobAid() != null, 30000), phone.Screen());
                Thread.Sleep(2000);
                Assert.DoesNotContain(Strings.NoInternetConnection, phone.Screen());
            }
            finally
            {
                lock (app.Server.State.Gate)
                {
                    app.Server.State.Data["resources"]["learningObjectInstanceEnrollment"].AsArray().Remove(AlexsJobAid());
                }
            }
        }

        JsonNode AlexsJobAid()
        {
            lock (app.Server.State.Gate)
            {
                return app.Server.State.All("learningObjectInstanceEnrollment")
                    .FirstOrDefault(e => (string)e["user"] == "2001" && (string)e["relationships"]["learningObject"] == "jobAid:402");
            }
        }
    }
}
