/*
 * Stand-in members of Mono.Android that the social board screens of the app call (boards, posts,
 * replies, sharing, the camera and recorder activities): the referrer of an activity, an action
 * bar's custom view given as a layout id (inflated), and removing an item from an ArrayAdapter.
 */
using System;

namespace Android.App
{
    public partial class Activity
    {
        /// <summary>
        /// Who started this activity: the intent's EXTRA_REFERRER, else its EXTRA_REFERRER_NAME,
        /// else null (as Android when it does not know).
        /// </summary>
        public Android.Net.Uri Referrer
        {
            get
            {
                var uri = Intent?.GetParcelableExtra(Android.Content.Intent.ExtraReferrer) as Android.Net.Uri;
                if (uri != null)
                {
                    return uri;
                }
                var name = Intent?.GetStringExtra(Android.Content.Intent.ExtraReferrerName);
                return string.IsNullOrEmpty(name) ? null : Android.Net.Uri.Parse(name);
            }
        }
    }

    public partial class ActionBar
    {
        /// <summary>The layout id given to SetCustomView(int), 0 when a view was given.</summary>
        public int CustomViewResId { get; private set; }

        /// <summary>The layout is inflated into the bar's custom view, as Android does.</summary>
        public void SetCustomView(int resId)
        {
            CustomViewResId = resId;
            CustomView = Android.Views.LayoutInflater.From(Application.Context).Inflate(resId, null);
        }
    }
}

namespace Android.Content
{
    public partial class Intent
    {
        public const string ExtraReferrer = "android.intent.extra.REFERRER";
        public const string ExtraReferrerName = "android.intent.extra.REFERRER_NAME";
    }
}

namespace Android.Widget
{
    public partial class ArrayAdapter<T>
    {
        public void Remove(T item)
        {
            if (items.Remove(item))
            {
                NotifyDataSetChanged();
            }
        }
    }
}
