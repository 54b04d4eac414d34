/*
 * Replaces the default link tap of a text span: a click opens WebViewActivity instead of handing
 * the URL to the system, passing the link as the "url" extra and starting the activity from the
 * application context.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text.Style;
using Android.Views;
using CaptivatePrime.Droid;
namespace CaptivatePrime.Droid
{
    public class CustomURLSpan : URLSpan
    {
        public CustomURLSpan(Parcel src) : base(src)
        {
        }

        public CustomURLSpan(string url) : base(url)
        {
        }

        protected CustomURLSpan(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public override void OnClick(View widget)
        {
            string href = URL;
            Intent formsWebPage = new Intent(Application.Context, typeof(WebViewActivity));
            formsWebPage.PutExtra("url", href);
            // NewTask is added only when the API level is 23 or lower, or 28 or higher. On levels
            // 24 through 27 the intent starts without it.
            if ((int)Build.VERSION.SdkInt <= 23 || (int)Build.VERSION.SdkInt > 27)
            {
                formsWebPage.SetFlags(ActivityFlags.NewTask);
            }
            Application.Context.StartActivity(formsWebPage);
        }

      
    }


}
