/*
 * The immersive home: signed in to an account of the immersive layout, the phone shows the
 * masthead announcements, my learning, the recommendations and the skills from the server's data,
 * and the tab buttons that the page's bindings show for that data.
 */
using System.Linq;
using System.Threading;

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

        [Fact]
        public void The_immersive_home_shows_its_sections_from_the_data()
        {
            var phone = app.SignIn("alex.morgan@example.com", "Northwind Europe");
            var page = Assert.IsType<HomeScreenImmersive>(phone.CurrentPage);
            var vm = page.ViewModel;

            // The admin's and the peers' recommendations are the last sections to load.
            phone.WaitFor("Recommended for the European office", 30);
            var screen = phone.WaitFor("1 of your peers is taking this", 30);
            Assert.Contains("Recommended for the European office", screen);
            Assert.Contains("GDPR in Practice", screen);
            Assert.Contains("Data Privacy", screen);
            Assert.DoesNotContain("(loading…)", screen);

            Assert.True(SpinWait.SpinUntil(() => vm.MastheadItemSource.Count > 0, 15000));
            Assert.Equal(new[] { "Willkommen" }, vm.MastheadItemSource.Select(m => m.plainTextBody));
            Assert.Equal(new[] { "GDPR in Practice" }, vm.RecentlyVisitedItemSource.Select(lo => lo.Name));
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
        }
    }
}
