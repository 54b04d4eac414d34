/*
 * A CachedImage subclass that adds nothing beyond its FFImageLoading base.
 */
using Xamarin.Forms;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;

namespace CaptivatePrime
{
    public class ImageGradient:CachedImage
    {
        public ImageGradient()
        {

        }               
    }
}
