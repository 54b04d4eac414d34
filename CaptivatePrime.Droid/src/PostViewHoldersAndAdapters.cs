/*
 * Builds the Android list rows for a post's comment thread and reply thread. The holder classes
 * only carry references to a row's child views; they derive from Java.Lang.Object so an instance
 * can be stored in a View's Tag. CommentViewAdapter and ReplyViewAdapter run the same steps for
 * each row. They pick a builder in PostCreationHelper from the post's resource content type,
 * posting type or marker text, apply voting state through AndroidUtils.UpdateVoting, and then hide
 * or relabel the row's action buttons. Every branch of GetView assigns a newly built view, so the
 * recycled convertView is replaced on each call.
 */
using System;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Widget;
using CaptivatePrime.Droid;
using System.Collections.Generic;
using FFImageLoading.Views;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using FFImageLoading;
using FFImageLoading.Transformations;
using Android.Provider;
using Android.Graphics;
using CaptivatePrime.Utils;
using OxyPlot.Xamarin.Forms.Platform.Android;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using FFImageLoading.Cache;
using CaptivatePrime.Model;

namespace CaptivatePrime.Droid
{
    /// <summary>
    /// Holds the child views of a link-preview row: the author's avatar, name and date, then the
    /// preview image, title, description, provider and two link labels.
    /// </summary>
    public class PostUrlHolder : Java.Lang.Object
    {
        public ImageViewAsync UserImage { get; set; }

        public TextView UserName { get; set; }

        public TextView CreationDate { get; set; }

        public ImageViewAsync PostImage { get; set; }

        public TextView PostTitle { get; set; }

        public TextView PostDescription { get; set; }

        public TextView PostProvider { get; set; }

        public TextView Clickhere { get; set; }

        public TextView VisitPage { get; set; }
    }

    /// <summary>
    /// Holds the child views of an image row; the post image is a plain ImageView, while the avatar
    /// is an ImageViewAsync.
    /// </summary>
    public class PostImageHolder : Java.Lang.Object
    {
        public ImageViewAsync UserImage { get; set; }

        public TextView UserName { get; set; }

        public TextView CreationDate { get; set; }

        public ImageView PostImage { get; set; }
    }

    /// <summary>
    /// Holds the child views of a plain-text row: the author block and the post text.
    /// </summary>
    public class PostTextHolder : Java.Lang.Object
    {
        public ImageViewAsync UserImage { get; set; }

        public TextView UserName { get; set; }

        public TextView CreationDate { get; set; }

        public TextView PostText { get; set; }
    }

    /// <summary>
    /// Holds the child views of a question row; the layout matches the text holder, but the body
    /// view is named for the question.
    /// </summary>
    public class PostQuestionHolder : Java.Lang.Object
    {
        public ImageViewAsync UserImage { get; set; }

        public TextView UserName { get; set; }

        public TextView CreationDate { get; set; }

        public TextView QuestionText { get; set; }
    }

    /// <summary>
    /// Holds the child views of a video row: a preview image, the layout that contains it, and an
    /// overlay playback control.
    /// </summary>
    public class PostVideoHolder : Java.Lang.Object
    {
        public ImageViewAsync UserImage { get; set; }

        public TextView UserName { get; set; }

        public TextView CreationDate { get; set; }

        public ImageView VideoPreview { get; set; }

        public RelativeLayout VideoLayout { get; set; }

        public ImageView PlaybackControl { get; set; }

        /// <summary>
        /// Flag kept per row alongside the playback control; this file never reads or writes it.
        /// </summary>
        public bool ControlShouldHide { get; set; }
    }

    /// <summary>
    /// Holds the child views of an audio row; it has the same shape as the video holder, including
    /// the property named VideoLayout.
    /// </summary>
    public class PostAudioHolder : Java.Lang.Object
    {
        public ImageViewAsync UserImage { get; set; }

        public TextView UserName { get; set; }

        public TextView CreationDate { get; set; }

        public ImageView AudioPreview { get; set; }

        public RelativeLayout VideoLayout { get; set; }

        public ImageView PlaybackControl { get; set; }

        public bool ControlShouldHide { get; set; }
    }

    /// <summary>
    /// Holds the child views of a document row: the author block and the file name label.
    /// </summary>
    public class PostDocHolder : Java.Lang.Object
    {
        public ImageViewAsync UserImage { get; set; }

        public TextView UserName { get; set; }

        public TextView CreationDate { get; set; }

        public TextView DocName { get; set; }
    }

    /// <summary>
    /// Holds the child views of a poll row: the question label and the submit label.
    /// </summary>
    public class PostPollHolder : Java.Lang.Object
    {
        public ImageViewAsync UserImage { get; set; }

        public TextView UserName { get; set; }

        public TextView CreationDate { get; set; }

        public TextView PollQuestion { get; set; }

        public TextView Submit { get; set; }
    }

    /// <summary>
    /// Holds the single label of a board header row.
    /// </summary>
    public class PostHeaderHolder : Java.Lang.Object
    {
        public TextView BoardName { get; set; }
    }

    /// <summary>
    /// Holds the single label of a board footer row.
    /// </summary>
    public class PostFooterHolder : Java.Lang.Object
    {
        public TextView GotoBoard { get; set; }
    }

    /// <summary>
    /// Holds the single label of the comment or reply header rows; both adapters below use it for
    /// both kinds of header.
    /// </summary>
    public class CommentHeaderHolder : Java.Lang.Object
    {
        public TextView CommentCount { get; set; }
    }

    /// <summary>
    /// Supplies rows for the comments list. Position 0 is built with the HEADER view id and every
    /// other position with the COMMENT view id. The marker posts COMMENT_HEADER and
    /// COMMENT_VIEW_HEADER become count or empty-state header rows.
    /// </summary>
    public class CommentViewAdapter : ArrayAdapter<Post>
    {
        /// <summary>
        /// Context passed to every PostCreationHelper builder; it is kept separately from the base
        /// adapter's own context.
        /// </summary>
        private Context context1;
        /// <summary>
        /// Page renderer passed through unchanged to each row builder.
        /// </summary>
        private global::Xamarin.Forms.Platform.Android.PageRenderer renderer;
        public CommentViewAdapter(global::Xamarin.Forms.Platform.Android.PageRenderer renderer,Context context, int textViewResourceId, IList<Post> objects) : base(context, textViewResourceId, objects)
        {
            this.context1 = context;
            this.renderer = renderer;
        }

        /// <summary>
        /// Branch order decides the row type. Resource content type is checked first, then posting
        /// type, then marker text, then whether the text looks like a link. For example, a QUESTION
        /// post that carries a VIDEO resource renders as a video row.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view = convertView;
            var post = GetItem(position);

            // Null when the post has no Resource, which makes every content-type branch fall
            // through to the posting-type checks.
            var contentType = post.Resource?.ContentType;
            var postingType = post.PostingType;
            var viewId = string.Empty;

            // The first item is the post being commented on, so it gets the header view id; all
            // later items are comments.
            if (position == 0)
            {
                viewId = AndroidUtils.HEADER;
            }
            else
            {
                viewId = AndroidUtils.COMMENT;
            }
            

            if (contentType != null && contentType.Equals("IMAGE"))
            {
                if (post != null && post.Resource?.SourceUrl != null)
                {
                    int startIndexPath = post.Resource.SourceUrl.LastIndexOf('/');
                    int endIndexPath = post.Resource.SourceUrl.LastIndexOf('?');
                    // When there is no '?' (LastIndexOf returns -1), or it appears before the last
                    // '/', the name runs to the end of the URL. For "h/x?y/a.png", this gives
                    // "a.png".
                    if (endIndexPath <= startIndexPath)
                    {
                        endIndexPath = post.Resource.SourceUrl.Length;
                    }
                    string extension = System.IO.Path.GetExtension(post.Resource.SourceUrl.Substring(startIndexPath + 1, endIndexPath - startIndexPath - 1));
                    if (extension.ToLower() == ".gif")
                    {
                        // GIF images go to the file-post builder with content type "IMAGE" instead
                        // of the static image builder.
                        view = PostCreationHelper.CreateFilePost(renderer, context1, parent, post, position, viewId, contentType);
                    }
                    else
                    {
                        view = PostCreationHelper.CreateImagePost(renderer, context1, parent, post, position, viewId);
                    }
                }
                else
                {
                    // An image post without a source URL still gets an image row; the builder
                    // receives the post unchanged.
                    view = PostCreationHelper.CreateImagePost(renderer, context1, parent, post, position, viewId);
                }
            }
            else if (contentType != null && (contentType.Equals("PDF") || contentType.Contains("PPT") || contentType.Contains("XLS") || contentType.Contains("DOC")))
            {
                view = PostCreationHelper.CreateFilePost(renderer, context1, parent, post, position, viewId, contentType);
            }
            else if (contentType != null && contentType.Equals("VIDEO"))
            {
                view = PostCreationHelper.CreateVideoPost(renderer, context1, parent, post, position, viewId);
            }
            else if (contentType != null && contentType.Equals("AUDIO"))
            {
                view = PostCreationHelper.CreateAudioPost(renderer, context1, parent, post, position, viewId);
            }
            else if (postingType != null && postingType.Equals("QUESTION"))
            {
                view = PostCreationHelper.CreateQuestionPost(renderer, context1, parent, post, position, viewId);
            }
            else if (postingType != null && postingType.Equals("POLL"))
            {
                view = PostCreationHelper.CreatePollPost(renderer, context1, parent, post, position, viewId);
            }
            else if (post.Text.Equals(AndroidUtils.COMMENT_HEADER))
            {
                // Inflates the header without attaching it to the parent (false), so the ListView
                // can attach it itself.
                view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.comment_header, parent, false);

                var tvComments = view.FindViewById<TextView>(Resource.Id.tv_comments);

                //holder
                view.Tag = new CommentHeaderHolder()
                {
                    CommentCount = tvComments,
                };

                var holder = view.Tag as CommentHeaderHolder;
                // Shows the localized label with the count, for example "Comments (4)" when
                // CommentCount is 4.
                holder.CommentCount.Text = Strings.Comments + " (" + post.CommentCount + ")";
            }
            else if (post.Text.Equals(AndroidUtils.COMMENT_VIEW_HEADER))
            {
                view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.view_comment_header, parent, false);

                var tvComments = view.FindViewById<TextView>(Resource.Id.tv_view_comments);

                //holder
                view.Tag = new CommentHeaderHolder()
                {
                    CommentCount = tvComments
                };

                var holder = view.Tag as CommentHeaderHolder;
                // Empty-state row; it shows only the localized no-comments text and no count.
                holder.CommentCount.Text = Strings.EmptyComments;

            }
            else if (post.Text.ToLower().Contains("http") || post.Text.ToLower().Contains("www"))
            {
                if (Helper.Instance.IsUrlPost(post.Text))
                {
                    view = PostCreationHelper.CreateUrlPost(renderer, context1, parent, post, position, viewId);
                }
                else
                {
                    view = PostCreationHelper.CreateTextPost(renderer, context1, parent, post, position, viewId);
                }
            }
            else
            {
                view = PostCreationHelper.CreateTextPost(renderer, context1, parent, post, position, viewId);
            }

            // Runs for every row, including the header marker rows built in this method.
            AndroidUtils.UpdateVoting(view, post);
            // Must follow the builder call, because it looks up buttons inside the view just
            // built.
            HideViewComments(view, post, position);
            return view;
        }

        /// <summary>
        /// Comment rows drop their like and subscribe buttons and turn the replies label into a
        /// link to the replies page for that post.
        /// </summary>
        private void HideViewComments(View view, Post post, int position)
        {
            // Marker rows return early, so the lookups and visibility changes below apply only to
            // rows built by PostCreationHelper.
            if(post.Text.Equals(AndroidUtils.COMMENT_HEADER) || post.Text.Equals(AndroidUtils.COMMENT_VIEW_HEADER))
            {
                return;
            }

            var btnLike = view.FindViewById<TextView>(Resource.Id.btn_like);
            var btnSubscribe = view.FindViewById<TextView>(Resource.Id.btn_subscribe);
            var viewReplies = view.FindViewById<TextView>(Resource.Id.tv_view_replies);

            btnLike.Visibility = Android.Views.ViewStates.Gone;
            btnSubscribe.Visibility = Android.Views.ViewStates.Gone;

            // Position 0 is the parent post and keeps its label text. A comment at any later
            // position with ReplyCount 3 shows ViewReplies followed by "(3)".
            if(position != 0)
            {
                viewReplies.Text = Strings.ViewReplies + "(" + post.ReplyCount + ")";
            }

            // Tapping opens the replies page for this row's post Id. This applies to position 0 as
            // well, even though its label is not rewritten.
            viewReplies.Click += (a, b) =>
            {
                Helper.Instance.NavigateToRepliesPage(post.Id);
            };
        }
    }

    /// <summary>
    /// Supplies rows for the replies list. It uses the same dispatch as CommentViewAdapter, with
    /// the REPLY view id for later positions and the REPLY_HEADER and REPLY_VIEW_HEADER markers.
    /// Its header rows reuse the comment header layouts and CommentHeaderHolder.
    /// </summary>
    public class ReplyViewAdapter : ArrayAdapter<Post>
    {
        /// <summary>
        /// Context passed to every row builder.
        /// </summary>
        private Context context1;
        private global::Xamarin.Forms.Platform.Android.PageRenderer renderer;
        public ReplyViewAdapter(global::Xamarin.Forms.Platform.Android.PageRenderer renderer, Context context, int textViewResourceId, IList<Post> objects) : base(context, textViewResourceId, objects)
        {
            this.context1 = context;
            this.renderer = renderer;
        }

        /// <summary>
        /// Apart from the view id and marker constants, the branch order and the GIF extension
        /// check match the comments adapter. A change to one GetView usually needs the same change
        /// in the other.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view = convertView;
            var post = GetItem(position);

            var contentType = post.Resource?.ContentType;
            var postingType = post.PostingType;
            var viewId = string.Empty;

            // The first item is the comment being replied to; all later items are replies.
            if (position == 0)
            {
                viewId = AndroidUtils.HEADER;
            }
            else
            {
                viewId = AndroidUtils.REPLY;
            }


            if (contentType != null && contentType.Equals("IMAGE"))
            {
                if (post != null && post.Resource?.SourceUrl != null)
                {
                    // Same file-name cut as in the comments adapter: text after the last '/' and
                    // before a later '?', or up to the end of the URL.
                    int startIndexPath = post.Resource.SourceUrl.LastIndexOf('/');
                    int endIndexPath = post.Resource.SourceUrl.LastIndexOf('?');
                    if (endIndexPath <= startIndexPath)
                    {
                        endIndexPath = post.Resource.SourceUrl.Length;
                    }
                    string extension = System.IO.Path.GetExtension(post.Resource.SourceUrl.Substring(startIndexPath + 1, endIndexPath - startIndexPath - 1));
                    if (extension.ToLower() == ".gif")
                    {
                        view = PostCreationHelper.CreateFilePost(renderer, context1, parent, post, position, viewId, contentType);
                    }
                    else
                    {
                        view = PostCreationHelper.CreateImagePost(renderer, context1, parent, post, position, viewId);
                    }
                }
                else
                {
                    view = PostCreationHelper.CreateImagePost(renderer, context1, parent, post, position, viewId);
                }
            }
            else if (contentType != null && (contentType.Equals("PDF") || contentType.Contains("PPT") || contentType.Contains("XLS") || contentType.Contains("DOC")))
            {
                view = PostCreationHelper.CreateFilePost(renderer, context1, parent, post, position, viewId, contentType);
            }
            else if (contentType != null && contentType.Equals("VIDEO"))
            {
                view = PostCreationHelper.CreateVideoPost(renderer, context1, parent, post, position, viewId);
            }
            else if (contentType != null && contentType.Equals("AUDIO"))
            {
                view = PostCreationHelper.CreateAudioPost(renderer, context1, parent, post, position, viewId);
            }
            else if (postingType != null && postingType.Equals("QUESTION"))
            {
                view = PostCreationHelper.CreateQuestionPost(renderer, context1, parent, post, position, viewId);
            }
            else if (postingType != null && postingType.Equals("POLL"))
            {
                view = PostCreationHelper.CreatePollPost(renderer, context1, parent, post, position, viewId);
            }
            else if (post.Text.Equals(AndroidUtils.REPLY_HEADER))
            {
                view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.comment_header, parent, false);

                var tvComments = view.FindViewById<TextView>(Resource.Id.tv_comments);

                //holder
                view.Tag = new CommentHeaderHolder()
                {
                    CommentCount = tvComments,
                };

                var holder = view.Tag as CommentHeaderHolder;
                // The reply header shows ReplyCount, for example "Replies (2)", using the same
                // layout as the comment header.
                holder.CommentCount.Text = Strings.Replies + " (" + post.ReplyCount + ")";
            }
            else if (post.Text.Equals(AndroidUtils.REPLY_VIEW_HEADER))
            {
                view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.view_comment_header, parent, false);

                var tvComments = view.FindViewById<TextView>(Resource.Id.tv_view_comments);

                //holder
                view.Tag = new CommentHeaderHolder()
                {
                    CommentCount = tvComments,
                };

                var holder = view.Tag as CommentHeaderHolder;
                // Empty-state row for a comment that has no replies yet.
                holder.CommentCount.Text = Strings.EmptyReplies;

            }
            else if (post.Text.ToLower().Contains("http") || post.Text.ToLower().Contains("www"))
            {
                if (Helper.Instance.IsUrlPost(post.Text))
                {
                    view = PostCreationHelper.CreateUrlPost(renderer, context1, parent, post, position, viewId);
                }
                else
                {
                    view = PostCreationHelper.CreateTextPost(renderer, context1, parent, post, position, viewId);
                }
            }
            else
            {
                view = PostCreationHelper.CreateTextPost(renderer, context1, parent, post, position, viewId);
            }
            // Voting state is applied before the buttons are hidden, for every row type.
            AndroidUtils.UpdateVoting(view, post);
            HideViewComments(view, post, position);
            return view;
        }

        /// <summary>
        /// Unlike the comments version, this also hides the view-replies label, so reply rows offer
        /// no link to further replies. It attaches no click handler.
        /// </summary>
        private void HideViewComments(View view, Post post, int position)
        {
            // Header marker rows keep their layout untouched.
            if (post.Text.Equals(AndroidUtils.REPLY_HEADER) || post.Text.Equals(AndroidUtils.REPLY_VIEW_HEADER))
            {
                return;
            }

            var btnLike = view.FindViewById<TextView>(Resource.Id.btn_like);
            var btnSubscribe = view.FindViewById<TextView>(Resource.Id.btn_subscribe);
            var viewReplies = view.FindViewById<TextView>(Resource.Id.tv_view_replies);

            btnLike.Visibility = Android.Views.ViewStates.Gone;
            btnSubscribe.Visibility = Android.Views.ViewStates.Gone;
            viewReplies.Visibility = Android.Views.ViewStates.Gone;
        }
    }
}
