/*
 * The view model of one social board (BoardPage, drawn on Android by BoardPageRenderer): the
 * board itself (name, skills, description, whether posting is allowed) and its posts, loaded a
 * page of ten at a time through the data store. ShowPosts and ShowEmptyMessage are one-shot flags
 * that the page turns into events for the renderer.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using ReactiveUI;

namespace CaptivatePrime.ViewModels
{
    public class BoardViewModel : BaseViewModel
    {
        public string boardId;
        public Board board;

        bool _showPosts;
        public bool ShowPosts
        {
            get { return _showPosts; }
            set { this.RaiseAndSetIfChanged(ref _showPosts, value); }
        }

        bool _showEmptyMessage;
        public bool ShowEmptyMessage
        {
            get { return _showEmptyMessage; }
            set { this.RaiseAndSetIfChanged(ref _showEmptyMessage, value); }
        }

        ReactiveList<Post> _listItemSource = new ReactiveList<Post>();
        public ReactiveList<Post> ListItemSource
        {
            get { return _listItemSource; }
            set { this.RaiseAndSetIfChanged(ref _listItemSource, value); }
        }

        PaginatedObject<Post> _paginatedLO;
        public PaginatedObject<Post> PaginatedLO
        {
            get { return _paginatedLO; }
            set { this.RaiseAndSetIfChanged(ref _paginatedLO, value); }
        }

        /// <summary>
        /// Loads the board and the first page of its posts (also the pull-to-refresh).
        /// </summary>
        public ReactiveCommand<Unit, PaginatedObject<Post>> GetBoardPosts { get; protected set; }

        /// <summary>
        /// Loads the page after the last one shown.
        /// </summary>
        public ReactiveCommand<Unit, ReactiveList<Post>> FetchMoreData { get; protected set; }

        public BoardViewModel(string boardId)
        {
            this.boardId = boardId;

            GetBoardPosts = ReactiveCommand.CreateFromObservable(() =>
            {
                IsGCNeeded = false;
                return Observable.StartAsync(() => LoadFirstPage()).TakeUntil(_navService.CancelSubscrption);
            });

            GetBoardPosts.Subscribe(x =>
            {
                // A failed or empty first page clears the list; the renderer then shows the
                // board header with the empty message.
                if (x == null || x.Data == null || x.Data.IsEmpty)
                {
                    PaginatedLO = x;
                    ListItemSource.Clear();
                    ShowEmptyMessage = true;
                    return;
                }
                PaginatedLO = x;
                ListItemSource.Clear();
                ListItemSource.AddRange(x.Data);
                ShowPosts = true;
            });

            FetchMoreData = ReactiveCommand.CreateFromObservable((Unit _) =>
            {
                // With no further page an empty list comes back, so the page still hears the
                // answer and hides its loader.
                if (PaginatedLO == null || PaginatedLO.Next == null)
                {
                    return Observable.Return(new ReactiveList<Post>());
                }
                return Observable.StartAsync(() => DataStore.Instance.getNextData<Post>(PaginatedLO, getKey(true), Helper.Instance.TokenSource, true)).TakeUntil(_navService.CancelSubscrption);
            });

            FetchMoreData.ThrownExceptions.Subscribe(ex =>
            {
            });
            FetchMoreData.Subscribe(x =>
            {
                if (x == null || x.IsEmpty)
                {
                    ShowEmptyMessage = true;
                    return;
                }
                // A new list is swapped in, so the view gets one change for the whole page.
                var list = new ReactiveList<Post>();
                list.AddRange(ListItemSource);
                list.AddRange(new List<Post>(x));
                ListItemSource = list;
                ShowPosts = true;
                checkGCNeeded();
            });
        }

        async Task<PaginatedObject<Post>> LoadFirstPage()
        {
            var token = Helper.Instance.TokenSource.Token;
            // The board is read from the server each time, so a refresh shows its latest state;
            // the renderer reads the same "board" + id entry when there are no posts.
            var loaded = await DataStore.Instance.GetObjectAndUpdate<Board>("board" + boardId,
                new Func<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetBoard).Partial(boardId, token),
                false, false);
            if (loaded != null)
            {
                board = loaded;
            }
            return await DataStore.Instance.GetPaginatedObjectAndUpdate<Post>(getKey(false), string.Empty,
                new Func<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetBoardPosts).Partial(boardId, token),
                Helper.Instance.TokenSource, null, false);
        }

        /// <summary>
        /// One cache key per page of ten: with 20 posts shown the next page is "boards/ID/posts_2".
        /// </summary>
        string getKey(bool useListSize)
        {
            return "boards/" + boardId + "/posts_" + (useListSize ? (ListItemSource.Count / 10).ToString() : "0");
        }
    }
}
