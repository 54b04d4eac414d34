/*
 * Builds one row view for each Post in the list by choosing a PostCreationHelper builder from the
 * resource content type, then the posting type, then board header or footer marker text, then
 * whether the text looks like a link. Each builder gets null in place of a recycled view, so every
 * row is inflated fresh. After building, the row goes to AndroidUtils.UpdateVoting and then to
 * ViewPostComments, except for the empty placeholder view. Header and footer rows use their own
 * layouts and open the parent board when tapped. A nested click listener remembers one VideoView
 * and pauses it when a different one is tapped.
 */
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using CaptivatePrime.Resources;
using CaptivatePrime.Utils;
using System;

namespace CaptivatePrime.Droid
{
    public class PostViewAdapter : ArrayAdapter<CaptivatePrime.Model.Post>
    {
        /// <summary>
        /// Context kept from construction, passed to every builder and used to create the empty
        /// placeholder view.
        /// </summary>
        private Context context1;
        private VideoViewOnClickListener videoViewOnClickListener;

        public PostViewAdapter(Context context, int textViewResourceId, System.Collections.Generic.IList<CaptivatePrime.Model.Post> objects) : base(context, textViewResourceId, objects)
        {
            this.context1 = context;
            this.videoViewOnClickListener = new VideoViewOnClickListener();
        }
        /// <summary>
        /// The order of checks decides the layout: content type wins over posting type, so a
        /// QUESTION post whose resource is VIDEO renders as a video post.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view = convertView;
            Model.Post post = GetItem(position);
            String type = post.Resource?.ContentType;
            String postingType = post.PostingType;

            // IMAGE, VIDEO, AUDIO and PDF must match exactly and case-sensitively, while PPT, XLS
            // and DOC match as substrings, so values such as DOCX also reach the file builder.
            if(type != null && type.Equals("IMAGE"))
            {
                if(post?.Resource?.SourceUrl != null)
                {
                    // Takes the file name between the last '/' and a following '?'. For
                    // ".../img/pic.GIF?s=1" the substring is "pic.GIF" and the lowercased
                    // extension is ".gif".
                    var startIndex = post.Resource.SourceUrl.LastIndexOf('/');
                    var endIndex = post.Resource.SourceUrl.LastIndexOf('?');
                    // LastIndexOf returns -1 when there is no '?', and a '?' can also come before
                    // the last '/'. In both cases the name runs to the end of the URL. With no
                    // '/', startIndex is -1 and the name starts at index 0.
                    if(endIndex <= startIndex)
                    {
                        endIndex = post.Resource.SourceUrl.Length;
                    }
                    var extension = System.IO.Path.GetExtension(post.Resource.SourceUrl.Substring(startIndex+1,endIndex-startIndex-1)).ToLower();
                    if(extension == ".gif")
                    {
                        // GIFs go to the file builder, which receives the content type "IMAGE",
                        // and not to the static image builder.
                        view = PostCreationHelper.CreateFilePost(null, this.context1, parent, post, position, AndroidUtils.POST, type);
                    }
                    else
                    {
                        view = PostCreationHelper.CreateImagePost(null, this.context1, parent, post, position,AndroidUtils.POST);
                    }
                }
                else
                {
                    // An image with no source URL still gets the image layout.
                    view = PostCreationHelper.CreateImagePost(null, this.context1, parent, post, position, AndroidUtils.POST);
                }
            }
            else if (type != null && (type.Equals("PDF") || type.Contains("PPT") || type.Contains("XLS") || type.Contains("DOC")))
            {
                view = PostCreationHelper.CreateFilePost(null, this.context1, parent, post, position,AndroidUtils.POST, type);
            }
            else if (type != null && type.Equals("VIDEO"))
            {
                view = PostCreationHelper.CreateVideoPost(null, this.context1, parent, post, position, AndroidUtils.POST);
            }
            else if (type != null && type.Equals("AUDIO"))
            {
                view = PostCreationHelper.CreateAudioPost(null, this.context1, parent, post, position, AndroidUtils.POST);
            }
            else if (postingType != null && postingType.Equals("QUESTION"))
            {

                view = PostCreationHelper.CreateQuestionPost(null, this.context1, parent, post, position, AndroidUtils.POST);
            }
            else if (postingType != null && postingType.Equals("POLL"))
            {
                view = PostCreationHelper.CreatePollPost(null, this.context1, parent, post, position,AndroidUtils.POST);
            }
            else if(post.Text != null && post.Text.Equals(AndroidUtils.BOARD_HEADER))
            {
                view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.boardmentionedheader, parent, false);
                TextView boardName = view.FindViewById<TextView>(Resource.Id.boardname);
                view.FindViewById<TextView>(Resource.Id.board).Text = Resources.Strings.Board + ":";
                view.Tag = new PostHeaderHolder() { BoardName = boardName };
                var final = ((PostHeaderHolder)view.Tag);
                final.BoardName.Text = post.Parent?.Name;
                // Navigation uses post.Parent?.Id, so a post without a parent passes a null id.
                final.BoardName.Click += (a, b) => { Helper.Instance.NavigateToBoardPage(post.Parent?.Id); };

            }
            else if(post.Text != null && post.Text.Equals(AndroidUtils.BOARD_FOOTER))
            {
                view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.boardmentionedfooter, parent, false);
                TextView textView = view.FindViewById<TextView>(Resource.Id.gotoboard);
                textView.Text = Resources.Strings.GoToBoard;
                view.Tag = new PostFooterHolder() { GotoBoard = textView };
                var final = ((PostFooterHolder)view.Tag);
                final.GotoBoard.Click += (a, b) => { Helper.Instance.NavigateToBoardPage(post.Parent?.Id); };
            }
            else
            {
                // The case-insensitive "http"/"www" test is only a cheap prefilter, and IsUrlPost
                // decides between the link layout and the plain text layout.
                if(post.Text != null && (post.Text.ToLower().Contains("http") || post.Text.ToLower().Contains("www")))
                {
                    if(Helper.Instance.IsUrlPost(post.Text))
                    {
                        view = PostCreationHelper.CreateUrlPost(null, this.context1, parent, post, position, AndroidUtils.POST);
                    }else
                    {
                        view = PostCreationHelper.CreateTextPost(null, this.context1, parent, post, position, AndroidUtils.POST);
                    }
                }
                else
                {
                    // With no text and no creator, an empty view is returned and the vote and
                    // comment controls are skipped.
                    if(post.Text != null || post.CreatedBy != null)
                    {
                        view = PostCreationHelper.CreateTextPost(null, this.context1, parent, post, position, AndroidUtils.POST);
                    }
                    else
                    {
                        return new View(this.context1);
                    }
                }
            }
            // Runs for header and footer rows too. ViewPostComments skips those rows itself.
            AndroidUtils.UpdateVoting(view, post);
            this.ViewPostComments(view, post);
            return view;
        }

        /// <summary>
        /// Needs the row to contain viewcomments, commentbox and commenttick. FindViewById returns
        /// null when an id is missing, and the property assignments below would then throw.
        /// </summary>
        private void ViewPostComments(View view,Model.Post post)
        {
            if(post.Text != null && (post.Text.Equals(AndroidUtils.BOARD_HEADER) || post.Text.Equals(AndroidUtils.BOARD_FOOTER)))
            {
                return;
            }
            TextView viewcomments = view.FindViewById<TextView>(Resource.Id.viewcomments);
            AppCompatEditText commentbox = view.FindViewById<AppCompatEditText>(Resource.Id.commentbox);
            TextView commenttick = view.FindViewById<TextView>(Resource.Id.commenttick);
            commentbox.Hint =Strings.CommentPlaceholder;
            commenttick.Visibility = ViewStates.Gone;
            // Shows the localized label followed directly by the count, e.g. "(3)" for three
            // comments, with no space.
            viewcomments.Text = Strings.ViewComments +"(" + post.CommentCount+")";
            // Both handlers open the same post page. The comments link passes false and the
            // comment box passes true.
            viewcomments.Click += (a, b) => { Helper.Instance.NavigateToViewPostPage(post.Id, false); };
            commentbox.Click += (a, b) => { Helper.Instance.NavigateToViewPostPage(post.Id, true); };
           
        }

        public class VideoViewOnClickListener : Java.Lang.Object, View.IOnClickListener
        {
            public VideoView currentlyPlayingVideoView;

            public void OnClick(View v)
            {
                // The cast throws if this listener is attached to any view other than a VideoView.
                VideoView videoView = (VideoView)v;
                // The first tap only records the view. A tap on a different view pauses the
                // recorded one and records the new one. A repeat tap on the same view does
                // nothing. Playback is never started here.
                if(currentlyPlayingVideoView == null)
                {
                    currentlyPlayingVideoView = videoView;
                }else if(currentlyPlayingVideoView != videoView)
                {
                    currentlyPlayingVideoView.Pause();
                    currentlyPlayingVideoView = videoView;
                }
            }
        }
    }
}
