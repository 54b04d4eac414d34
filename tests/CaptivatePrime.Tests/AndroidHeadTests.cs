/*
 * The Android head as the launcher starts it: 001's platform services and secure store are the
 * head's own, and they keep files and secrets under the app's data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using CaptivatePrime.Droid;
using CaptivatePrime.Services;
using Xamarin.Forms;
using Xunit;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class AndroidHeadTests
    {
        readonly AppFixture app;

        public AndroidHeadTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void The_started_head_serves_files_and_secrets_under_the_data_folder()
        {
            var services = DependencyService.Get<IPlatformServices>();
            Assert.IsType<AndroidPlatfromServices>(services);
            var file = Path.Combine(services.getCPRootFolder(), "notes", "a.txt");
            services.saveToFile(file, new MemoryStream(Encoding.UTF8.GetBytes("kept")));
            Assert.StartsWith(app.DataFolder, file);
            Assert.True(services.fileExists(file));
            Assert.Equal("kept", File.ReadAllText(file));

            var store = AppFixture.SecuredData;
            Assert.IsType<AndroidSecuredDataProvider>(store);
            store.Store("tester", "tests", new Dictionary<string, string> { { "secret", "s3" } });
            Assert.Equal("s3", store.Retreive("tests", "tester")["secret"]);
            Assert.Contains("s3", File.ReadAllText(Path.Combine(app.DataFolder, "files", "accounts.json")));
        }
    }
}
