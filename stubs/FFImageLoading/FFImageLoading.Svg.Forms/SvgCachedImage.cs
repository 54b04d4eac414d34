/* Stand-in for FFImageLoading.Svg.Forms.SvgCachedImage: a CachedImage whose Source is an SVG file or
   address; it keeps the same settings for a renderer that rasterises SVG. */
using FFImageLoading.Forms;

namespace FFImageLoading.Svg.Forms
{
    public class SvgCachedImage : CachedImage
    {
    }
}
