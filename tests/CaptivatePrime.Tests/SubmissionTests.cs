/*
 * A file submission for a module that asks for one: from the course page a learner opens the
 * classroom module's details, uploads a file picked on the phone through the upload screen that
 * the Android head draws (whose Submit takes no tap before), and submits it; the server keeps the
 * file's bytes and the submission, pending approval, on that module, which the module's details
 * then show.
 */
using System;
using System.IO;
using System.Linq;

using CaptivatePrime.Resources;
using Xunit;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class SubmissionTests
    {
        readonly AppFixture app;

        public SubmissionTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void A_file_picked_for_a_classroom_module_is_uploaded_and_submitted_for_approval()
        {
            var file = Path.Combine(app.DataFolder, "workshop-notes-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt");
            File.WriteAllText(file, "What went well, what to try next.\n");
            app.SignOutThroughTheApp();
            var phone = app.SignIn("sam.lee@example.com");
            try
            {
                phone.Tap(AppFixture.Number(phone.WaitFor("Giving Effective Feedback", 30), "Giving Effective Feedback"));
                phone.Tap(AppFixture.Number(phone.WaitFor("View Details", 30), "View Details"));
                var screen = phone.WaitFor(Strings.UploadFile, 30);
                Assert.IsType<QRCodePage>(phone.CurrentPage);
                Assert.Contains(Strings.NotSubmitted, screen);

                phone.Tap(AppFixture.Number(screen, Strings.UploadFile));
                screen = phone.WaitFor(Strings.ClassroomSubmissionLabel, 30);
                Assert.IsType<FileUploadPage>(phone.CurrentPage);
                // Nothing is picked yet: Submit takes no tap.
                Assert.DoesNotMatch(@"\[\d+\] " + Strings.Submit, screen);
                phone.Tap(AppFixture.Number(screen, "(menuAttachment)"));
                phone.Pick(file);
                screen = phone.WaitFor(".TXT FILE", 30);
                Assert.Contains(Path.GetFileName(file), screen);
                phone.Tap(AppFixture.Number(screen, Strings.Submit));

                phone.WaitFor(Strings.FileUploadSuccess, 30);
                Assert.IsType<QRCodePage>(phone.CurrentPage);
                var submission = Submission();
                Assert.Equal("PENDING_APPROVAL", (string)submission["attributes"]["submissionState"]);
                var url = (string)submission["attributes"]["submissionUrl"];
                var upload = app.Server.State.All("upload").Single(u => url.Contains((string)u["id"]) && url.Contains((string)u["attributes"]["uploadId"]));
                Assert.Equal(File.ReadAllBytes(file), Convert.FromBase64String((string)upload["attributes"]["data"]));

                // The details opened again show the submission waiting for approval, and no upload link.
                phone.Back();
                phone.Tap(AppFixture.Number(phone.WaitFor("View Details", 30), "View Details"));
                screen = phone.WaitFor(Strings.PendingApprovalButton, 30);
                Assert.IsType<QRCodePage>(phone.CurrentPage);
                Assert.DoesNotContain(Strings.UploadFile, screen);
            }
            finally
            {
                lock (app.Server.State.Gate)
                {
                    app.Server.State.Data["resources"]["submission"]?.AsArray().Remove(Submission());
                }
            }
        }

        /// <summary>Sam's submission on the classroom module of the feedback course, if any.</summary>
        System.Text.Json.Nodes.JsonObject Submission()
        {
            lock (app.Server.State.Gate)
            {
                return app.Server.State.All("submission").FirstOrDefault(s => LearningServer.LearningState.Str(s["user"]) == "2002"
                    && LearningServer.LearningState.Str(s["relationships"]["loResource"]) == "course:102_1_2");
            }
        }
    }
}
