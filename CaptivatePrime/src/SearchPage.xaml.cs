/*
 * The search screen for SearchPageViewModel. The XAML binds the typed text, recent searches,
 * learning results and social posts; this file turns the view model's one-shot flags into the
 * events that the Android SearchPageRenderer draws from (posts, loader, empty message, tab
 * changes), hands list taps and scrolling to the view model, passes filter results on
 * (refreshPage) and reruns the social search after a post is deleted (RefreshSocialPage).
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Utils;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchPage : CustomSearchPage, IViewFor<SearchPageViewModel>
    {
        public event EventHandler ShowMyPosts;
        public event EventHandler ShowSocialSearchLoader;
        public event EventHandler HideSocialSearchLoader;
        public event EventHandler ShowEmptyMessage;
        public event EventHandler UpdateSearchBar;
        public event EventHandler HideSocialSearchResults;
        public event EventHandler ShowSocialSearchResults;

        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(nameof(ViewModel), typeof(SearchPageViewModel), typeof(SearchPage), default(SearchPageViewModel), BindingMode.OneWay);

        public SearchPageViewModel ViewModel
        {
            get { return (SearchPageViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                BindingContext = value;
                SearchCommand = value?.SearchButton;
            }
        }

        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (SearchPageViewModel)value; }

        public SearchPage()
        {
            InitializeComponent();

            // Each flag is cleared as soon as it is seen, so the next true raises the event again.
            this.WhenAnyValue(e => e.ViewModel.ShowMyPosts).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                ViewModel.ShowMyPosts = false;
                ShowMyPosts?.Invoke(this, EventArgs.Empty);
            });
            this.WhenAnyValue(e => e.ViewModel.ShowEmptyMessage).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                ViewModel.ShowEmptyMessage = false;
                ShowEmptyMessage?.Invoke(this, EventArgs.Empty);
            });
            this.WhenAnyValue(e => e.ViewModel.IsSocialLoading).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                ViewModel.IsSocialLoading = false;
                ShowSocialSearchLoader?.Invoke(this, EventArgs.Empty);
            });
            this.WhenAnyValue(e => e.ViewModel.RemoveSocialLoader).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                ViewModel.RemoveSocialLoader = false;
                HideSocialSearchLoader?.Invoke(this, EventArgs.Empty);
            });
            this.WhenAnyValue(e => e.ViewModel.ShowSocialSearch).ObserveOn(RxApp.MainThreadScheduler).Subscribe(social => RaiseTabEvent(social));

            this.WhenAnyValue(e => e.ViewModel.ErrorHandling).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                ViewModel.ErrorHandling = false;
                DisplayAlert(Strings.NoInternetConnection, Strings.InternetTryAgain, Strings.Ok);
            });
            this.WhenAnyValue(e => e.ViewModel.IllFormedUrl).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                ViewModel.IllFormedUrl = false;
                DisplayAlert(Strings.Alert, Strings.SomethingErrorMessage, Strings.Ok);
            });
        }

        /// <summary>
        /// Takes the value a filter modal returns; closing the modal also drops the dimming of the
        /// page.
        /// </summary>
        public void refreshPage(string filterParam, Type viewType, bool popModal, bool resetSource)
        {
            if (popModal)
            {
                ViewModel.IsFilterVisible = false;
                ViewModel.IsCatalogFilterVisible = false;
            }
            ViewModel.RefreshPage(filterParam, viewType, popModal, resetSource);
        }

        /// <summary>
        /// After a post was deleted: the social search runs again for the same text, when that tab
        /// is shown.
        /// </summary>
        public void RefreshSocialPage()
        {
            var text = ViewModel?.SearchText;
            if (ViewModel == null || !ViewModel.ShowSocialSearch || string.IsNullOrEmpty(text))
            {
                return;
            }
            Task.Run(() =>
            {
                Observable.Return(text).InvokeCommand(ViewModel.GetMyPosts);
            }, Helper.Instance.TokenSource.Token);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (ViewModel != null)
            {
                // Back from a result, the player or a filter modal.
                ViewModel.DisableView = false;
                ViewModel.IsFilterVisible = false;
                ViewModel.IsCatalogFilterVisible = false;
            }
            UpdateSearchBar?.Invoke(this, EventArgs.Empty);
            if (ViewModel != null)
            {
                RaiseTabEvent(ViewModel.ShowSocialSearch);
            }
        }

        /// <summary>
        /// Tells the renderer which tab is shown, so it shows or hides its list of posts.
        /// </summary>
        void RaiseTabEvent(bool social)
        {
            if (social)
            {
                ShowSocialSearchResults?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                HideSocialSearchResults?.Invoke(this, EventArgs.Empty);
            }
        }

        void OnRecentTapped(object sender, ItemTappedEventArgs e)
        {
            // Setting the pick starts the search at once; clearing it lets the same text be picked
            // again later.
            ViewModel.RecentSelectedItem = e.Item as string;
            ViewModel.RecentSelectedItem = null;
            recentList.SelectedItem = null;
        }

        void OnResultTapped(object sender, ItemTappedEventArgs e)
        {
            ViewModel.SearchSelectedItem = e.Item as SearchObject;
            ViewModel.SearchSelectedItem = null;
            searchList.SelectedItem = null;
        }

        void OnResultAppearing(object sender, ItemVisibilityEventArgs e)
        {
            // The view model fetches only when this is the last row of a whole page.
            if (e.Item is SearchObject so)
            {
                Observable.Return(so).InvokeCommand(ViewModel.FetchMoreData);
            }
        }

        void OnJobAidClicked(object sender, EventArgs e)
        {
            if ((sender as BindableObject)?.BindingContext is SearchObject so)
            {
                Observable.Return(so).InvokeCommand(ViewModel.JobAidAddRemove);
            }
        }

        void OnPostTapped(object sender, ItemTappedEventArgs e)
        {
            postsList.SelectedItem = null;
            if (e.Item is Post post)
            {
                Helper.Instance.NavigateToViewPostPage(post.Id);
            }
        }

        void OnPostAppearing(object sender, ItemVisibilityEventArgs e)
        {
            // The last post on screen asks for the next page of posts.
            var posts = ViewModel.MyPostsItemSource;
            if (posts != null && posts.Count > 0 && ReferenceEquals(e.Item, posts[posts.Count - 1]))
            {
                Observable.Return(Unit.Default).InvokeCommand(ViewModel.FetchMoreMyPosts);
            }
        }
    }
}
