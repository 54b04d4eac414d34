/* Stand-in for FFImageLoading.Forms.Platform.CachedImageRenderer: renders a CachedImage as an
   ImageViewAsync and loads the element's source into it. */
using FFImageLoading.Forms;
using FFImageLoading.Views;
using FFImageLoading.Work;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace FFImageLoading.Forms.Platform
{
    public class CachedImageRenderer : ViewRenderer<CachedImage, ImageViewAsync>
    {
        public CachedImageRenderer()
        {
        }

        /// <summary>Registers the renderer for CachedImage, as the app does once at start.</summary>
        public static void Init(bool? enableFastRenderer)
        {
            Xamarin.Forms.Internals.Registrar.Registered.Register(typeof(CachedImage), typeof(CachedImageRenderer));
        }

        /// <summary>
        /// Loads only when the element is set, so a later Source change is not reloaded, unlike
        /// FFImageLoading, which reloads on Source changes.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<CachedImage> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement == null)
            {
                return;
            }
            if (Control == null)
            {
                SetNativeControl(new ImageViewAsync(Context));
            }
            TaskParameter load = null;
            if (e.NewElement.Source is UriImageSource uri)
            {
                load = ImageService.Instance.LoadUrl(uri.Uri.ToString());
            }
            else if (e.NewElement.Source is FileImageSource file)
            {
                load = ImageService.Instance.LoadCompiledResource(file.File);
            }
            load?.Into(Control);
        }
    }
}
