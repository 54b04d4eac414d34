/*
 * Learning offline: a course downloaded from its page lands under the app's data folder and on the
 * downloads page with its size; with the network off it still opens from there; deleting the
 * downloads removes its files.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using Plugin.Connectivity;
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
    }
}
