/* Stand-in for FFImageLoading.Views.ImageViewAsync, the Android ImageView that image loads are
   shown in, and for the Into extension that runs a load into it. */
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Widget;
using FFImageLoading.Views;
using FFImageLoading.Work;

namespace FFImageLoading.Views
{
    public class ImageViewAsync : ImageView
    {
        public ImageViewAsync(Context context) : base(context)
        {
        }
    }
}

namespace FFImageLoading
{
    public static class TaskParameterPlatformExtensions
    {
        /// <summary>
        /// Loads the image and shows it in the view once its bytes are read; an image that cannot
        /// be loaded leaves the view as it is (the task does not fail, as callers do not await it).
        /// </summary>
        public static Task Into(this TaskParameter parameters, ImageViewAsync imageView)
        {
            return IntoAsync(parameters, imageView);
        }

        static async Task IntoAsync(TaskParameter parameters, ImageViewAsync imageView)
        {
            try
            {
                using (var stream = await parameters.AsPNGStreamAsync())
                {
                    var bitmap = await BitmapFactory.DecodeStreamAsync(stream);
                    imageView.Post(() => imageView.SetImageBitmap(bitmap));
                }
            }
            catch (System.Net.Http.HttpRequestException)
            {
            }
        }
    }
}
