/* Stand-in for FFImageLoading.Transformations.CircleTransformation: crops an image to a circle with
   an optional border; its key names the border size and colour. */
using System.Globalization;
using FFImageLoading.Work;

namespace FFImageLoading.Transformations
{
    public class CircleTransformation : ITransformation
    {
        /// <summary>Border width; 0 draws none.</summary>
        public double BorderSize { get; set; }

        /// <summary>Border colour as #RRGGBB or #AARRGGBB.</summary>
        public string BorderHexColor { get; set; }

        public string Key => string.Format(CultureInfo.InvariantCulture,
            "CircleTransformation,borderSize={0},borderHexColor={1}", BorderSize, BorderHexColor);
    }
}
