/*
 * The phone's camera: `scan FILE` holds a picture (PNG, JPEG or BMP) up to the scanner that the
 * page on screen shows, as pointing the camera at a printed code would. The scanner view decodes
 * it and hands the code to the page; a picture without a code is noted below the screen.
 */
using System;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace Device
{
    public sealed partial class Phone
    {
        /// <summary>
        /// Shows the picture at path to the scanner on screen and waits until the screen is still;
        /// the decoded text, or null when the picture holds no code.
        /// </summary>
        public string Scan(string path)
        {
            var file = Path.GetFullPath(path);
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("No picture " + file + ".", file);
            }
            string text = null;
            Do(() =>
            {
                var scanner = screen.Chain(true).Select(Scanner).LastOrDefault(s => s != null)
                    ?? throw new InvalidOperationException("No scanner on screen.");
                text = scanner.ScanImageFile(file)?.Text;
                if (text == null)
                {
                    Note("camera: no code in " + Path.GetFileName(file));
                }
            });
            return text;
        }

        /// <summary>The scanner view shown in an element's tree, if any.</summary>
        static ZXingScannerView Scanner(Element element)
        {
            if (element is ZXingScannerView scanner)
            {
                return scanner.IsVisible ? scanner : null;
            }
            return ((IElementController)element).LogicalChildren.Select(Scanner).FirstOrDefault(s => s != null);
        }
    }
}
