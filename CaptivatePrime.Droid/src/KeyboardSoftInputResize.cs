/*
 * Shrinks the activity's root content view to the area left visible by the soft keyboard, but only
 * while a WebViewPage is on top of the navigation stack. It does this by handling global layout
 * events on the root view. A static field tracks the one active instance, so each new call
 * detaches the previous handler. On any other page, each layout pass restores full height.
 */
using System;
using Android.App;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using CaptivatePrime.Services;
using Splat;

namespace CaptivatePrime.Droid
{
	public class KeyboardSoftInputResize
	{
		private View mChildOfContent;
		/// <summary>
		/// Last measured visible height; 0 means the view was last reset to full height.
		/// </summary>
		private int usableHeightPrevious;
		private FrameLayout.LayoutParams frameLayoutParams;
		private FrameLayout.LayoutParams absoluteParams;
		/// <summary>
		/// Largest window height seen so far, used to restore the height after the keyboard closes.
		/// </summary>
		private Int32 defaultHeight;
		private static KeyboardSoftInputResize current;

		/// <summary>
		/// Each call detaches the handler of the previous instance; with resize false the new
		/// instance resets the height and detaches at once.
		/// </summary>
		public static void ResizeLayout(Activity activity, bool resize)
		{
			// A dead ViewTreeObserver throws when used, so the handler is detached only while it
			// is alive.
			if (current != null && current.mChildOfContent.ViewTreeObserver.IsAlive)
			{
				current.mChildOfContent.ViewTreeObserver.GlobalLayout -= current.ResizeChildOfContent;
			}
			var instance = new KeyboardSoftInputResize(activity,resize);
			current = resize ? instance : null;
		}

		private KeyboardSoftInputResize(Activity activity, bool resize)
		{
			FrameLayout content = activity.FindViewById<FrameLayout>(Android.Resource.Id.Content);
			// The first child of Android's content frame is the app's root view.
			mChildOfContent = content.GetChildAt(0);
			var vto = this.mChildOfContent.ViewTreeObserver;
			vto.GlobalLayout += ResizeChildOfContent;

			frameLayoutParams = (FrameLayout.LayoutParams)mChildOfContent.LayoutParameters;
			if(!resize)                                     
			{
					
        frameLayoutParams.Height = ViewGroup.LayoutParams.MatchParent; 
				mChildOfContent.RequestLayout();
				usableHeightPrevious = 0;               
				vto.GlobalLayout -= ResizeChildOfContent;     
			}		
		}

		private void ResizeChildOfContent(object sender,EventArgs e)  
		{
			// if the page is not a WebViewPage, maximize the screen
			var navStack = Locator.CurrentMutable.GetService<INavigationService>().GetNavStack();
			if (navStack.Count == 0 || navStack[navStack.Count - 1].GetType() != typeof(WebViewPage))
			{
				frameLayoutParams.Height = ViewGroup.LayoutParams.MatchParent;
				mChildOfContent.RequestLayout();
				usableHeightPrevious = 0;
				return;
			}

			int usableHeightNow = this.computeUsableHeight();      

			if(usableHeightNow != usableHeightPrevious)
			{
				int windowHeight = mChildOfContent.RootView.Height;
				int keyboardHeight = windowHeight - usableHeightNow;
				// A gap over a quarter of the window counts as the keyboard. For example, a 2000
				// window with 1200 usable gives 800 > 500, so the height becomes 1200.
				if (keyboardHeight > (windowHeight / 4))
				{
					// keyboard probably just became visible
					frameLayoutParams.Height = windowHeight - keyboardHeight;
				}
				else
				{
					// keyboard probably just became hidden
					if (defaultHeight != 0 && usableHeightPrevious != 0 && windowHeight > usableHeightPrevious && (defaultHeight - windowHeight) <= 200)
					{
						windowHeight = defaultHeight;
					}
					frameLayoutParams.Height = windowHeight;
				}
				if (defaultHeight < windowHeight)
				{
					defaultHeight = windowHeight;
				}
				mChildOfContent.RequestLayout();
				usableHeightPrevious = usableHeightNow;
			}
		}

		private int computeUsableHeight()
		{
			Rect r = new Rect();
			mChildOfContent.GetWindowVisibleDisplayFrame(r);
			// The visible frame excludes the keyboard and system bars.
			return (r.Bottom - r.Top);                  
		}
	}
}
