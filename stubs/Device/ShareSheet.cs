/*
 * The phone's share sheet: `share TEXT` sends a text from another app, as Android delivers a SEND
 * intent (type text/plain, the text in EXTRA_TEXT) to the activity of the app that declares it.
 */
using Android.Content;

namespace Device
{
    public sealed partial class Phone
    {
        /// <summary>Shares the text with the app, as another app's share button does.</summary>
        public void Share(string text)
        {
            var intent = new Intent(Intent.ActionSend);
            intent.SetType("text/plain");
            intent.PutExtra(Intent.ExtraText, text);
            Do(() => Deliver(intent, null, 0));
        }
    }
}
