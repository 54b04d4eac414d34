/*
 * Stand-in for the ZXing.Net.Mobile.Forms package: the scanner view. No camera runs here, so the
 * device stand-in plays the camera by calling ScanImageFile with a picture of a code. The picture
 * is decoded with ZXing.Net, and while the view is scanning and analysing the result is raised
 * through OnScanResult, as a frame with a code would be on a phone.
 */
using System.IO;
using StbImageSharp;
using Xamarin.Forms;
using ZXing;

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingScannerView : View
    {
        private bool isScanning;
        private bool isTorchOn;

        public event ScanResultDelegate OnScanResult;

        /// <summary>
        /// Whether frames are decoded while scanning; turned on again when scanning starts.
        /// </summary>
        public bool IsAnalyzing { get; set; } = true;

        public bool IsScanning
        {
            get { return isScanning; }
            set
            {
                if (value && !isScanning)
                {
                    IsAnalyzing = true;
                }
                isScanning = value;
            }
        }

        /// <summary>
        /// The stand-in device has no flash unless it says so.
        /// </summary>
        public bool HasTorch { get; set; }

        public bool IsTorchOn
        {
            get { return isTorchOn; }
            set { isTorchOn = value && HasTorch; }
        }

        /// <summary>
        /// Decodes the PNG, JPEG or BMP at path as one camera frame. Returns the decoded code, or null
        /// when the picture holds none; OnScanResult is raised only while scanning and analysing.
        /// </summary>
        public Result ScanImageFile(string path)
        {
            ImageResult image;
            using (var stream = File.OpenRead(path))
            {
                image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlue);
            }
            var source = new RGBLuminanceSource(image.Data, image.Width, image.Height,
                RGBLuminanceSource.BitmapFormat.RGB24);
            var reader = new BarcodeReaderGeneric();
            reader.Options.TryHarder = true;
            reader.AutoRotate = true;
            var result = reader.Decode(source);
            if (result != null && IsScanning && IsAnalyzing)
            {
                OnScanResult?.Invoke(result);
            }
            return result;
        }
    }
}
