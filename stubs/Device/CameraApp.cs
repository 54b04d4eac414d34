/*
 * The phone's camera app: an activity of the app that asks another app for a picture
 * (StartActivityForResult with an IMAGE_CAPTURE intent, alone or offered in a chooser) waits;
 * `photo FILE` takes that picture: the camera writes the file where the intent's EXTRA_OUTPUT
 * names and hands the result OK back to the waiting activity, as Android's camera app does.
 */
using System;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Provider;

namespace Device
{
    public sealed partial class Phone
    {
        (Activity Caller, Intent Intent, int Code)? askedOtherApp;

        /// <summary>Keeps an activity's request for another app's result until that app answers.</summary>
        void AskOtherApp(Intent intent, Activity caller, int code)
        {
            if (caller != null)
            {
                askedOtherApp = (caller, intent, code);
            }
        }

        /// <summary>Takes the picture at path with the camera that the app opened; its result goes to the app.</summary>
        public void Photo(string path)
        {
            var file = Path.GetFullPath(path);
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("No picture " + file + ".", file);
            }
            Do(() =>
            {
                var asked = askedOtherApp ?? throw new InvalidOperationException("No app waits for the camera.");
                var capture = Capture(asked.Intent) ?? throw new InvalidOperationException("The app asked for no picture: " + asked.Intent);
                askedOtherApp = null;
                var output = capture.GetParcelableExtra(MediaStore.ExtraOutput) as Android.Net.Uri;
                var target = ContentResolver.PathOf(output) ?? throw new InvalidOperationException("The camera has nowhere to write: " + output);
                File.Copy(file, target, true);
                Note("camera: took " + Path.GetFileName(file));
                asked.Caller.PerformActivityResult(asked.Code, Result.Ok, null);
            });
        }

        /// <summary>The image capture intent itself, or the one a chooser offers.</summary>
        static Intent Capture(Intent intent)
        {
            if (intent.Action == MediaStore.ActionImageCapture)
            {
                return intent;
            }
            var extras = intent.Extras;
            var offered = (extras?.Get(Intent.ExtraInitialIntents) as IParcelable[] ?? new IParcelable[0]).OfType<Intent>()
                .Append(extras?.Get(Intent.ExtraIntent) as Intent);
            return offered.FirstOrDefault(i => i?.Action == MediaStore.ActionImageCapture);
        }
    }
}
