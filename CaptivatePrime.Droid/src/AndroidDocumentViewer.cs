/*
 * Opens a local file in whichever installed app handles its type. It sends a view intent with a
 * file URI and a MIME type looked up from the file's extension. When no app can take the intent,
 * it shows a toast instead.
 */
using System;
using Android.Content;
using Android.Webkit;
using Java.IO;
using Xamarin.Forms;
using Android.Runtime;
using Android.OS;
using Application = Android.App.Application;
using Environment = Android.OS.Environment;
using Path = System.IO.Path;
using CaptivatePrime.Utils;
using Android.Net;
[assembly: Xamarin.Forms.Dependency(typeof(CaptivatePrime.Droid.AndroidDocumentViewer))]

namespace CaptivatePrime.Droid
{

	public class AndroidDocumentViewer : IDocumentViewer
	{
		public void ShowDocumentFile(string filepath)
		{
			Android.Net.Uri uri = Android.Net.Uri.Parse("file://" + filepath);
			Intent intent = new Intent(Intent.ActionView);
  
			string ext = System.IO.Path.GetExtension(filepath);
			string type = null;
			if (!string.IsNullOrWhiteSpace(ext))
			{
				// MimeTypeMap expects the extension without its dot, so ".pdf" becomes "pdf"; with
				// no extension the type stays null.
				ext = ext.Trim(new Char[] { '.', ' ' });
				type = MimeTypeMap.Singleton.GetMimeTypeFromExtension(ext);
			}
			intent.SetDataAndType(uri, type);			
			intent.SetFlags(ActivityFlags.ClearWhenTaskReset | ActivityFlags.NewTask);
			
			try
			{
				// SetFlags replaces the flags set above, so on these SDK levels only NewTask
				// remains and ClearWhenTaskReset is dropped.
				if ((int)Android.OS.Build.VERSION.SdkInt <= 23 || (int)Android.OS.Build.VERSION.SdkInt > 27)
				{
					intent.SetFlags(ActivityFlags.NewTask);
				}
				Application.Context.StartActivity(intent);
			}
			catch (Exception ex)
			{
				// Only a missing-handler failure is reported to the user; any other exception is
				// ignored.
				if (ex.GetType().ToString().Contains("ActivityNotFoundException"))
					DependencyService.Get<Services.IPlatformServices>().ShowToast(Resources.Strings.ActivityNotFoundMessage);
				
			}
		}
	}
}
