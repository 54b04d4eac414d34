/*
 * Loads one post and its comments page by page, exposing visibility flags for each stage. The
 * constructor builds three commands: GetPost fetches the post under the cache key "post_" plus
 * postId, GetPostComments loads the first comment page and replaces the list, and
 * FetchMoreComments appends the page after PaginatedLO. PaginatedLO is the state linking the first
 * load to later ones, so GetPostComments must have stored a page with a Next link before
 * FetchMoreComments fetches anything. Comment pages use cache keys from getKey, and every request
 * ends early when _navService.CancelSubscrption emits.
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
    public class ViewPostViewModel : BaseViewModel
    {
        /// <summary>
        /// Filled by the GetPost subscriber; null until the first fetch completes.
        /// </summary>
        public Post post;
        public string postId;

        bool _showPost;

        public bool ShowPost
        {
            get { return _showPost; }
            set { this.RaiseAndSetIfChanged(ref _showPost, value); }
        }

        bool _showPostComments;

        public bool ShowPostComments
        {
            get { return _showPostComments; }
            set { this.RaiseAndSetIfChanged(ref _showPostComments, value); }
        }

        bool _showMoreComments;

        public bool ShowMoreComments
        {
            get { return _showMoreComments; }
            set { this.RaiseAndSetIfChanged(ref _showMoreComments, value); }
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
        /// Starts as an empty list so getKey, Clear and AddRange work before any page loads.
        /// </summary>
        ReactiveList<Post> _listItemSource = new ReactiveList<Post>();
        public ReactiveList<Post> ListItemSource
        {
            get { return _listItemSource; }
            set { this.RaiseAndSetIfChanged(ref _listItemSource, value); }
        }

        /// <summary>
        /// The last page returned; its Next decides whether FetchMoreComments fetches anything.
        /// </summary>
        PaginatedObject<Post> _paginatedLO;
        public PaginatedObject<Post> PaginatedLO
        {
            get { return _paginatedLO; }
            set { this.RaiseAndSetIfChanged(ref _paginatedLO, value); }
        }

        bool _updateCommentCount;
        public bool UpdateCommentCount
        {
            get { return _updateCommentCount; }
            set { this.RaiseAndSetIfChanged(ref _updateCommentCount, value); }
        }

        private bool _showKeyboard;
        public bool ShowKeyboard
        {
            get { return _showKeyboard; }
            set { this.RaiseAndSetIfChanged(ref _showKeyboard, value); }
        }

        public ReactiveCommand<Unit, Post> GetPost { get; protected set; }
        public ReactiveCommand<Unit, PaginatedObject<Post>> GetPostComments { get; protected set; }
        public ReactiveCommand<Unit, ReactiveList<Post>> FetchMoreComments { get; protected set; }

        public ViewPostViewModel(string id, bool showKeyboard)
        {
            this.postId = id;
            this.ShowKeyboard = showKeyboard;

            // The fetch is bound to postId and the shared Helper token; the cache key is "post_"
            // followed by postId.
            GetPost = ReactiveCommand.CreateFromObservable(() => Observable.StartAsync(() => DataStore.Instance.GetObjectAndUpdate<Post>(
                                                                                               "post_" + postId,
                                                                                               new Func<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetPost).Partial(postId, Helper.Instance.TokenSource.Token),
                                                                                               false, false))
                                                                                           .TakeUntil(_navService.CancelSubscrption));

            GetPost.Subscribe(async (x) =>
            {
                post = x;
                // The video lookup is awaited before ShowPost is raised, so the post is shown only
                // after GetVideoFromVideoID finishes.
                await Helper.Instance.GetVideoFromVideoID(post);
                ShowPost = true;
                UpdateCommentCount = true;
            });

            GetPostComments = ReactiveCommand.CreateFromObservable(() =>
            {
                // IsGCNeeded is reset on each fresh load; checkGCNeeded runs only after an
                // appended page.
                IsGCNeeded = false;
                return Observable.StartAsync(() => DataStore.Instance.GetPaginatedObjectAndUpdate<Post>(
                                                                    getKey(false), string.Empty,
                                                                    new Func<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetPostComments).Partial(postId, Helper.Instance.TokenSource.Token),
                                                                    Helper.Instance.TokenSource, null, false))
                                 .TakeUntil(_navService.CancelSubscrption);
            });

            GetPostComments.Subscribe(x =>
            {
                // A null result or an empty first page clears the list and replaces
                // PaginatedLO, so Next cannot point to an earlier page.
                if (x == null || x.Data.IsEmpty)
                {
                    this.PaginatedLO = x;
                    this.ListItemSource.Clear();
                    ShowEmptyMessage = true;
                    return;
                }

                this.PaginatedLO = x;
                this.ListItemSource.Clear();
                this.ListItemSource.AddRange(x.Data);
                ShowPostComments = true;
            });

            FetchMoreComments = ReactiveCommand.CreateFromObservable<Unit, ReactiveList<Post>>(_ =>
            {
                if (this.PaginatedLO != null && this.PaginatedLO.Next != null)
                {
                    // The key is computed from the list size before the new page is added to it.
                    return Observable.StartAsync(() => DataStore.Instance.getNextData<Post>(PaginatedLO, getKey(true), Helper.Instance.TokenSource, true)).TakeUntil(_navService.CancelSubscrption);
                }
                else
                {
                    // Without a further page the command completes without a value, so the
                    // subscriber below does not run.
                    return Observable.Empty<ReactiveList<Post>>();
                }
            });
            FetchMoreComments.Subscribe(async (x) =>
            {
                // An empty or null extra page raises ShowEmptyMessage even though the comments
                // already loaded stay listed.
                if(x == null || x.IsEmpty)
                {
                    ShowEmptyMessage = true;
                    return;
                }

                var posts = new List<Post>(x);

                // A new list is built and assigned rather than appended in place, so setting
                // ListItemSource raises a property change for the whole list.
                var temp = new ReactiveList<Post>();
                temp.AddRange(this.ListItemSource);
                temp.AddRange(posts);
                this.ListItemSource = temp;

                ShowMoreComments = true;
                checkGCNeeded();
            });
            DependencyService.Get<IPlatformServices>().trackState1("PostVisited");
        }
        /// <summary>
        /// Builds the cache key for a comment page; with useListSize false the suffix is always
        /// "0", otherwise it is the list count divided by ten with integer division, e.g. 23 items
        /// give "posts/{postId}/comments_2".
        /// </summary>
        private string getKey(bool useListSize = true)
        {
            return "posts/" + postId + "/comments_" + (useListSize ? (ListItemSource.Count / 10).ToString() : "0");
        }
    }
}
