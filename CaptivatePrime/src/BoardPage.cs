/*
 * The page of one social board, for BoardViewModel. On Android BoardPageRenderer draws it
 * natively and listens to ShowPosts and ShowEmptyMessage; the plain Forms views below (board
 * name, description, post list, empty message, create-post item) show the same where no renderer
 * runs. The page loads the board when its view model is set, and RefreshPage reloads it after a
 * post is deleted or edited.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Splat;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public class BoardPage : CustomContentPage, IViewFor<BoardViewModel>
    {
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create(nameof(ViewModel), typeof(BoardViewModel), typeof(BoardPage), null, BindingMode.OneWay);

        public event EventHandler ShowPosts;
        public event EventHandler ShowEmptyMessage;

        readonly Label nameLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18 };
        readonly Label descriptionLabel = new Label();
        readonly Label emptyLabel = new Label { Text = CaptivatePrime.Resources.Strings.EmptyPosts, IsVisible = false };
        readonly ListView postList = new ListView { HasUnevenRows = true };
        readonly ToolbarItem createPost = new ToolbarItem { Text = CaptivatePrime.Resources.Strings.CreateNewPostTitle };

        public BoardPage()
        {
            Title = CaptivatePrime.Resources.Strings.Board;
            postList.ItemTemplate = new DataTemplate(() =>
            {
                var cell = new TextCell();
                cell.SetBinding(TextCell.TextProperty, nameof(Post.Text));
                cell.SetBinding(TextCell.DetailProperty, nameof(Post.CreatedBy) + "." + nameof(UserInfo.Name));
                return cell;
            });
            postList.ItemTapped += (s, e) =>
            {
                postList.SelectedItem = null;
                Helper.Instance.NavigateToViewPostPage((e.Item as Post)?.Id);
            };
            // Reaching the last row asks for the next page, as the renderer's scroll listener does.
            postList.ItemAppearing += (s, e) =>
            {
                var posts = ViewModel?.ListItemSource;
                if (posts != null && posts.Count > 0 && e.Item == posts[posts.Count - 1])
                {
                    Observable.Return(System.Reactive.Unit.Default).InvokeCommand(ViewModel.FetchMoreData);
                }
            };
            createPost.Clicked += (s, e) =>
                Locator.Current.GetService<INavigationService>().PushModalAsync(new CreatePostViewModel(ViewModel?.boardId, null));
            Content = new StackLayout
            {
                Padding = new Thickness(10),
                Children = { nameLabel, descriptionLabel, emptyLabel, postList }
            };

            // Each flag is cleared before its event is raised, so the next true notifies again.
            this.WhenAnyValue(e => e.ViewModel.ShowPosts).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ =>
            {
                ViewModel.ShowPosts = false;
                showBoard();
                postList.ItemsSource = ViewModel.ListItemSource.ToList();
                postList.IsVisible = true;
                emptyLabel.IsVisible = false;
                ShowPosts?.Invoke(this, EventArgs.Empty);
            });
            this.WhenAnyValue(e => e.ViewModel.ShowEmptyMessage).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ =>
            {
                ViewModel.ShowEmptyMessage = false;
                showBoard();
                if (ViewModel.ListItemSource.IsEmpty)
                {
                    postList.IsVisible = false;
                    emptyLabel.IsVisible = true;
                }
                ShowEmptyMessage?.Invoke(this, EventArgs.Empty);
            });
            // Loading a board tells My boards to reload when it shows again, for a vote or a post
            // made here.
            this.WhenAnyValue(e => e.ViewModel).Where(e => e != null).Subscribe(_ =>
            {
                Helper.Instance.BoardPageLoaded = true;
                RefreshPage();
            });
        }

        public BoardViewModel ViewModel
        {
            get { return (BoardViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                BindingContext = value;
            }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (BoardViewModel)value; }
        }

        /// <summary>
        /// Reloads the board and its first page of posts.
        /// </summary>
        public void RefreshPage()
        {
            if (ViewModel == null)
            {
                return;
            }
            // Started after the main thread's work in hand, so a modal closing over the board just
            // after asking for this (its pop cancels the loads under way) does not cut it short.
            Device.BeginInvokeOnMainThread(() => Task.Run(() =>
            {
                Observable.Return(System.Reactive.Unit.Default).InvokeCommand(ViewModel.GetBoardPosts);
            }, Helper.Instance.TokenSource.Token));
        }

        void showBoard()
        {
            var board = ViewModel.board;
            if (board == null)
            {
                return;
            }
            nameLabel.Text = board.Name;
            descriptionLabel.Text = board.Description;
            descriptionLabel.IsVisible = !string.IsNullOrEmpty(board.Description);
            ToolbarItems.Remove(createPost);
            if (board.PostingAllowed)
            {
                ToolbarItems.Add(createPost);
            }
        }
    }
}
