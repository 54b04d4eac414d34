/*
 * Scanning a QR code from the drawer's Scan QR row: a course's code (a QR action of the server)
 * is posted to the server and leads to that course's page; a code with other text gets the app's
 * invalid-code message. The pictures are drawn with ZXing.Net and held up to the phone's camera.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using CaptivatePrime.Resources;
using Device;
using Xunit;
using ZXing;
using ZXing.Common;

namespace CaptivatePrime.Tests
{
    [Collection("app")]
    public class QrTests
    {
        readonly AppFixture app;

        public QrTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>A picture of the text's QR code, as a 24-bit BMP file.</summary>
        static string Picture(string text)
        {
            // Draws the QR code as 240 by 240 pixels with a 2-module margin, then writes those
            // pixels out by hand as an uncompressed BMP that the phone's camera is shown.
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new EncodingOptions { Width = 240, Height = 240, Margin = 2 }
            };
            var image = writer.Write(text);
            // BMP rows are padded to a multiple of 4 bytes: 240 pixels take 720 bytes and need no
            // padding, while 241 would take 723, rounded up to 724.
            var row = (image.Width * 3 + 3) / 4 * 4;
            // A fresh GUID in the name keeps each picture in its own temp file.
            var file = Path.Combine(Path.GetTempPath(), "qr-" + Guid.NewGuid().ToString("N") + ".bmp");
            using (var output = new BinaryWriter(File.Create(file)))
            {
                output.Write((byte)'B');
                output.Write((byte)'M');
                // The total size is the 54 header bytes (a 14-byte file header and a 40-byte info
                // header) plus the padded rows.
                output.Write(54 + row * image.Height);
                output.Write(0);
                output.Write(54);
                output.Write(40);
                output.Write(image.Width);
                // A positive height makes the rows bottom-up, so the loop below writes the last
                // pixel row first.
                output.Write(image.Height);
                output.Write((short)1);
                output.Write((short)24);
                // These are the info header's last 24 bytes; zero compression means plain RGB.
                output.Write(new byte[24]);
                for (var y = image.Height - 1; y >= 0; y--)
                {
                    for (var x = 0; x < image.Width; x++)
                    {
                        // Each source pixel is four bytes; only the first three are written and
                        // the fourth is dropped.
                        output.Write(image.Pixels, (y * image.Width + x) * 4, 3);
                    }
                    // Pads the row to the stride computed above.
                    output.Write(new byte[row - image.Width * 3]);
                }
            }
            return file;
        }

        /// <summary>
        /// Signs Sam in, taps the drawer's Scan QR row and waits up to 15 seconds for the scanner
        /// page, failing with the screen text.
        /// </summary>
        Phone OpenScanner()
        {
            var phone = app.SignIn("sam.lee@example.com");
            phone.Menu();
            phone.Tap(AppFixture.Number(phone.WaitFor(Strings.ScanQR), Strings.ScanQR));
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is CustomScanPage, 15000), phone.Screen());
            return phone;
        }

        [Fact]
        public void A_courses_qr_code_is_posted_and_leads_to_the_course_page()
        {
            var phone = OpenScanner();
            // The code is built on the test server's base URL, so scanning it reaches the server's
            // QR action for course 101, instance 1.
            var code = app.Server.BaseUrl + "/qrCodeAction/bl/v1/account/1001/course/101/courseInstance/1?s_qp_val=Enrollment";
            try
            {
                Assert.Equal(code, phone.Scan(Picture(code)));
                var screen = phone.WaitFor("Workplace Safety Basics", 30);
                Assert.IsType<QRScannedPage>(phone.CurrentPage);
                Assert.Contains(Strings.Enrolled + Strings.Successfully, screen);
                // The server's enrolment must point at instance 1 of course 101, as the code's
                // path names.
                Assert.Equal("course:101_1", Enrolment()?["relationships"]["loInstance"].GetValue<string>());

                phone.Tap(AppFixture.Number(screen, Strings.BackToCourse));
                phone.WaitFor("Hazards, reporting and first steps.", 30);
                Assert.Equal("course:101", Assert.IsType<CoursePage>(phone.CurrentPage).ViewModel.LearningObjectInfo.Id);
            }
            finally
            {
                // Removes the enrolment so later tests find Sam unenrolled; calling Enrolment
                // inside this lock works because C# locks are reentrant.
                lock (app.Server.State.Gate)
                {
                    app.Server.State.Data["resources"]["learningObjectInstanceEnrollment"].AsArray().Remove(Enrolment());
                }
            }
        }

        /// <summary>
        /// Returns user 2002's first enrolment on course 101, or null when there is none.
        /// </summary>
        System.Text.Json.Nodes.JsonObject Enrolment()
        {
            lock (app.Server.State.Gate)
            {
                return app.Server.State.All("learningObjectInstanceEnrollment").FirstOrDefault(e => LearningServer.LearningState.Str(e["user"]) == "2002"
                    && LearningServer.LearningState.Str(e["relationships"]["learningObject"]) == "course:101");
            }
        }

        [Fact]
        public void A_code_with_other_text_shows_the_invalid_code_message()
        {
            var phone = OpenScanner();
            phone.Scan(Picture("Lunch menu: soup of the day"));
            var screen = phone.WaitFor(Strings.ValidQRCode);

            phone.Tap(AppFixture.Number(screen, Strings.Ok));
            // After OK the app must return to the home screen within 10 seconds.
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is HomeScreen, 10000), phone.Screen());
        }
    }
}
