/*
 * Loads one comment and its replies page by page, following the same pattern as the post view but
 * with comment keys. GetComment fetches the comment under "comment_" plus commentId and raises
 * ShowComment and UpdateReplyCount; GetCommentReplies loads the first reply page into
 * ListItemSource and stores PaginatedLO; FetchMoreReplies uses that PaginatedLO to fetch and
 * append the next page. FetchMoreReplies has nothing to do until GetCommentReplies has stored a
 * page with a Next link. Each request stops when _navService.CancelSubscrption emits.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Forms;

using ReactiveUI;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Splat;

using CaptivatePrime.Utils;
using CaptivatePrime.Model;
using CaptivatePrime.Services;

namespace CaptivatePrime
{
    public class ViewRepliesViewModel : BaseViewModel
    {
        public string commentId;
        /// <summary>
        /// Set by the GetComment subscriber; null before that.
        /// </summary>
        public Post comment;

        bool _showComment;

        public bool ShowComment
        {
            get { return _showComment; }
            set { this.RaiseAndSetIfChanged(ref _showComment, value); }
        }

        bool _showMoreReplies;

        public bool ShowMoreReplies
        {
            get { return _showMoreReplies; }
            set { this.RaiseAndSetIfChanged(ref _showMoreReplies, value); }
        }

        bool _showCommentReplies;

        public bool ShowCommentReplies
        {
            get { return _showCommentReplies; }
            set { this.RaiseAndSetIfChanged(ref _showCommentReplies, value); }
        }

        bool _showEmptyMessage;

        public bool ShowEmptyMessage
        {
            get { return _showEmptyMessage; }
            set { this.RaiseAndSetIfChanged(ref _showEmptyMessage, value); }
        }

        bool _captureMedia;

        public bool CaptureMedia
        {
            get { return _captureMedia; }
            set { this.RaiseAndSetIfChanged(ref _captureMedia, value); }
        }

        /// <summary>
        /// Initialised empty so Clear, AddRange and getKey work before the first page arrives.
        /// </summary>
        ReactiveList<Post> _listItemSource = new ReactiveList<Post>();
        public ReactiveList<Post> ListItemSource
        {
            get { return _listItemSource; }
            set { this.RaiseAndSetIfChanged(ref _listItemSource, value); }
        }

        /// <summary>
        /// Holds the latest page; FetchMoreReplies reads its Next and passes it to
        /// DataStore.getNextData.
        /// </summary>
        PaginatedObject<Post> _paginatedLO;
        public PaginatedObject<Post> PaginatedLO
        {
            get { return _paginatedLO; }
            set { this.RaiseAndSetIfChanged(ref _paginatedLO, value); }
        }

        bool _updateReplyCount;
        public bool UpdateReplyCount
        {
            get { return _updateReplyCount; }
            set { this.RaiseAndSetIfChanged(ref _updateReplyCount, value); }
        }

        public ReactiveCommand<Unit, Post> GetComment { get; protected set; }
        public ReactiveCommand<Unit, PaginatedObject<Post>> GetCommentReplies { get; protected set; }
        public ReactiveCommand<Unit, ReactiveList<Post>> FetchMoreReplies { get; protected set; }

        public ViewRepliesViewModel(string id)
        {
            this.commentId = id;

            // The cache key is "comment_" followed by commentId; the fetch is bound to commentId
            // and the shared Helper token.
            GetComment = ReactiveCommand.CreateFromObservable(() => Observable.StartAsync(() => DataStore.Instance.GetObjectAndUpdate<Post>(
                                                                                                   "comment_" + commentId,
                                                                                                   new Func<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetComment).Partial(commentId, Helper.Instance.TokenSource.Token),
                                                                                                   false, false))
                                                                                 .TakeUntil(_navService.CancelSubscrption));

            // Unlike the post view, no media lookup happens here, so ShowComment is raised as soon
            // as the comment arrives.
            GetComment.Subscribe((x) =>
            {
                comment = x;
                ShowComment = true;
                UpdateReplyCount = true;
            });

            GetCommentReplies = ReactiveCommand.CreateFromObservable(() =>
            {
                // Cleared on each first-page load; only an appended page calls checkGCNeeded.
                IsGCNeeded = false;
                // getKey(false) always yields the suffix "_0", so the first page uses one cache
                // key per commentId.
                return Observable.StartAsync(() => DataStore.Instance.GetPaginatedObjectAndUpdate<Post>(
                                                                     getKey(false), string.Empty,
                                                                     new Func<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetCommentReplies).Partial(commentId, Helper.Instance.TokenSource.Token),
                                                                     Helper.Instance.TokenSource, null, false))
                                 .TakeUntil(_navService.CancelSubscrption);
            });

            GetCommentReplies.Subscribe(x =>
            {
                // A null result or an empty first page clears the list and replaces
                // PaginatedLO, so Next cannot point to an earlier page.
                if (x == null || x.Data.IsEmpty)
                {
                    this.PaginatedLO = x;
                    ListItemSource.Clear();
                    ShowEmptyMessage = true;
                    return;
                }

                this.PaginatedLO = x;
                ListItemSource.Clear();
                ListItemSource.AddRange(x.Data);
                ShowCommentReplies = true;
            });

            FetchMoreReplies = ReactiveCommand.CreateFromObservable<Unit, ReactiveList<Post>>(_ =>
            {
                if (this.PaginatedLO != null && this.PaginatedLO.Next != null)
                {
                    // The key uses the list size before the new page is appended.
                    return Observable.StartAsync(() => DataStore.Instance.getNextData<Post>(PaginatedLO, getKey(true), Helper.Instance.TokenSource, true)).TakeUntil(_navService.CancelSubscrption);
                }
                else
                {
                    // With no further page the command completes with no value and the subscriber
                    // is skipped.
                    return Observable.Empty<ReactiveList<Post>>();
                }
            });
            FetchMoreReplies.Subscribe(async (x) =>
            {
                // An empty or null extra page is ignored without raising ShowEmptyMessage, so the
                // replies already listed stay as they are.
                if(x == null || x.IsEmpty)
                {
                    return;
                }

                var posts = new List<Post>(x);

                // Old and new replies are copied into a fresh list that replaces ListItemSource,
                // raising one change for the whole property instead of one per added item.
                var temp = new ReactiveList<Post>();
                temp.AddRange(this.ListItemSource);
                temp.AddRange(posts);
                this.ListItemSource = temp;

                ShowMoreReplies = true;
                checkGCNeeded();
            });
            DependencyService.Get<IPlatformServices>().trackState1("ReplyVisited");
        }
        /// <summary>
        /// Reply page key: "comments/{commentId}/replies_" plus 0, or the list count divided by ten
        /// with integer division, e.g. 37 replies give the suffix "_3".
        /// </summary>
        private string getKey(bool useListSize = true)
        {
            return "comments/" + commentId + "/replies_" + (useListSize ? (ListItemSource.Count / 10).ToString() : "0");
        }
    }
}
