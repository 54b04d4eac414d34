/*
 * Renders NavigationPage on Android by replacing the action bar content with a custom, full-size
 * empty RelativeLayout and hiding the up arrow and icon. Building that layout reads cached account
 * info from the offline store. If nothing is cached and the network is up, it starts a background
 * fetch that refreshes the cache without delaying the layout. Two helpers derive colours from a
 * theme JSON's brandColor: a black or white title colour chosen for contrast, and a slightly
 * darkened status bar colour.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Widget;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using Newtonsoft.Json.Linq;
using AlertDialog = Android.App.AlertDialog;
using Android.OS;
using Color = Android.Graphics.Color;
using ActionBar = Android.App.ActionBar;
using RelativeLayout = Android.Widget.RelativeLayout;
using Android.Graphics.Drawables;
using Android.Content.PM;
using Object = Java.Lang.Object;
using Android.Views;
using CaptivatePrime.Services;
using Splat;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;

[assembly: ExportRenderer(typeof(NavigationPage), typeof(CaptivatePrime.Droid.CustomNavigationRenderer))]
namespace CaptivatePrime.Droid
{
	public class CustomNavigationRenderer : NavigationRenderer
	{
		public CustomNavigationRenderer(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) { }
        
        public CustomNavigationRenderer(Android.Content.Context context) : base(context)
		{
		}

        private async Task<RelativeLayout> createCustomActionBar()
		{
			RelativeLayout primaryLayout = new RelativeLayout(this.Context);
			primaryLayout.LayoutParameters = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);

            AccountInfo cachedAccountData = await DataStore.Instance.FetchFromOfflineStore<AccountInfo>("accountInfo", false);
			if (cachedAccountData == null)
			{
				try
				{
					if (DependencyService.Get<Services.IPlatformServices>()?.CheckNetworkConnection() == true)
					{
#pragma warning disable 4014
						// Not awaited: the layout is returned at once while the fetch runs, and
						// the fetch can be cancelled through the shared token source.
						Task.Run(async () =>
						{
							await GetAccountInfo();
						}, Helper.Instance.TokenSource.Token);

#pragma warning restore 4014
					}
				}
				catch (Exception)
				{
					// A failure while checking the network still yields the same empty layout.
					return primaryLayout;

				}
			}
			
			return primaryLayout;
		}
		/// <summary>
		/// Returns black for a null theme. A three-digit shorthand such as "#abc" doubles each
		/// digit: aa=170, bb=187, cc=204. Luminance is 170*0.299+187*0.587+204*0.114 ≈ 183.9, which
		/// is at least 128, so the result is black.
		/// </summary>
		private Color SetTitleColor(String themeData)
		{
			if (themeData == null)
				return Color.ParseColor("#000000");
			String brand = (JObject.Parse(themeData)["brandColor"]).ToString();
			int R, G, B;
			// Shorter strings are read as "#rgb" shorthand and longer ones as "#rrggbb"; index 0
			// is skipped as the '#'.
			if (brand.Length < 7)
			{
				R = Convert.ToInt32(brand[1].ToString() + brand[1].ToString(), 16);
				G = Convert.ToInt32(brand[2].ToString() + brand[2].ToString(), 16);
				B = Convert.ToInt32(brand[3].ToString() + brand[3].ToString(), 16);
			}
			else
			{
				R = Convert.ToInt32(brand.Substring(1, 2), 16);
				G = Convert.ToInt32(brand.Substring(3, 2), 16);
				B = Convert.ToInt32(brand.Substring(5, 2), 16);
			}
			// Weighted brightness on a 0–255 scale: light brand colours get a black title and dark
			// ones get white.
			if ((R * 0.299 + G * 0.587 + B * 0.114) >= 128)
				return Color.ParseColor("#000000");
   
			return Color.ParseColor("#FFFFFF");


		}

		/// <summary>
		/// Any failure, such as bad JSON, a missing brandColor key, an unparsable colour or a
		/// context that is not an Activity, leaves the status bar unchanged.
		/// </summary>
		private void setstatusBarColor(String themeData)
		{
			try
			{
				String brand = (JObject.Parse(themeData)["brandColor"]).ToString();
				Android.Views.Window window = ((Android.App.Activity)Context).Window;
				float[] color = new float[3];
				Android.Graphics.Color.ColorToHSV(Android.Graphics.Color.ParseColor(brand), color);
				// Scaling the HSV value by 0.95 darkens the brand colour by 5% while keeping its
				// hue and saturation.
				color[2] = color[2] * 0.95f;
				// Android ignores SetStatusBarColor unless the window draws the system bar
				// backgrounds.
				window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
				window.SetStatusBarColor(Android.Graphics.Color.HSVToColor(color));
			}
			catch (Exception)
			{
   
			}
		}

        async Task<AccountInfo> GetAccountInfo()
		{
			
			try
			{
				// Any error while fetching or storing account info becomes a null result.
				return await DataStore.Instance.GetObjectAndUpdate<AccountInfo>("accountInfo", FetchFunctions.GetAccountInfo, false, true);
			}
			catch (Exception) 
			{
				return null;
			}
		}

        protected override void OnElementChanged(ElementChangedEventArgs<NavigationPage> e)
		{
			base.OnElementChanged(e);
			ActionBar actionBar = ((Activity)this.Context).ActionBar;
			// Activities without a native action bar get no customisation.
			if (actionBar == null)
			{
				return;
			}
			actionBar.SetHomeAsUpIndicator(Resource.Drawable.back);
			actionBar.SetDisplayShowCustomEnabled(true);
            // Blocks the UI thread until the layout is built. Because the async work runs on the
            // thread pool, its continuations do not need the blocked UI thread.
            Task<RelativeLayout> newTask = Task.Run(async() =>
            {
                return await createCustomActionBar();
            });
            newTask.Wait();
            RelativeLayout bt = newTask.Result;
			actionBar.SetCustomView(bt, new ActionBar.LayoutParams
									   (ActionBar.LayoutParams.MatchParent,
										ActionBar.LayoutParams.MatchParent));
			actionBar.SetDisplayHomeAsUpEnabled(false);
			actionBar.SetIcon(Android.Resource.Color.Transparent);
		}
	}
}
