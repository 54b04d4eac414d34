/*
 * Provides the native board search screen shown as a modal page. Typing in the SearchView writes
 * the text into the view model and shows a spinner. When the page raises ShowSearchResult, the
 * current results are bound to a BoardListViewAdapter and the spinner is hidden. Tapping a board
 * stores it in whichever post or share view model is present, flags it for update and closes the
 * modal page. The adapter draws each board's name and skills, or a single disabled "no boards" row
 * when nothing matched.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using CaptivatePrime.Droid;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.ViewModels;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using View = Android.Views.View;
using ProgressBar = Android.Widget.ProgressBar;
using ListView = Android.Widget.ListView;

[assembly: ExportRenderer(typeof(SearchBoardPage), typeof(SearchBoardRenderer))]
namespace CaptivatePrime.Droid
{
    public class SearchBoardRenderer : PageRenderer, View.IOnFocusChangeListener
    {
        
        private readonly INavigationService _navService;
      
        private readonly Services.IPlatformServices _platformServices;

        SearchBoardViewModel viewModel;
        View view;
        Android.App.Activity activity;
        Toolbar toolbar;
        ImageView exitSearch;
        SearchView searchBar;
        ProgressBar progressBar;
        ListView searchResultList;


        /// <summary>
        /// This constructor leaves the navigation and platform services unset. Handlers that use
        /// them rely on the Context constructor having been used instead.
        /// </summary>
        public SearchBoardRenderer(IntPtr handle, JniHandleOwnership transfer)
        {
        }

        public SearchBoardRenderer(Context context) : base(context)
        {
            _navService = Locator.CurrentMutable.GetService<INavigationService>();
            
                _platformServices = DependencyService.Get<Services.IPlatformServices>();
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);

            // Setup runs only when an element arrives with none before it. Replacing or detaching
            // the element skips it.
            if (e.OldElement != null || Element == null)
            {
                return;
            }

            try
            {
                activity = Context as Android.App.Activity;

                view = activity.LayoutInflater.Inflate(Resource.Layout.searchboardpage, this, false);
                AddView(view);

                // The view model is captured once here, and every handler below reads this
                // captured instance.
                viewModel = (Element as SearchBoardPage).ViewModel;
                (Element as SearchBoardPage).ShowSearchResult += ShowSearchResult;

                toolbar = view.FindViewById<Toolbar>(Resource.Id.toolbar);
                exitSearch = view.FindViewById<ImageView>(Resource.Id.exitSearch);
                searchBar = view.FindViewById<SearchView>(Resource.Id.searchBar);
                progressBar = view.FindViewById<ProgressBar>(Resource.Id.progressBar);
                searchResultList = view.FindViewById<ListView>(Resource.Id.searchResultList);

                exitSearch.Click += ExitSearch_Click;
                searchBar.QueryTextChange += SearchBar_QueryTextChange;
                searchBar.QueryTextSubmit += SearchBar_QueryTextSubmit;
                searchBar.Close += SearchBar_Close;
                
                
                //Hack to get the "search" softkey to show
                searchBar.SetOnQueryTextFocusChangeListener(this);
                searchResultList.ItemClick += SearchResultList_ItemClick;

                toolbar.Title = Strings.SelectBoard;
                searchBar.SetQueryHint(Strings.SearchBoardPlaceholder);

              

                searchBar.Iconified = false;
                searchBar.RequestFocus();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Sizes the inflated layout to exactly the renderer's bounds, because Forms does not
        /// measure this plain Android child. For example, l=0 and r=720 give a width of 720.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            int msw = MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly);
            int msh = MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly);

            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);
        }

        private bool IsOffline()
        {
            return !_platformServices.CheckNetworkConnection();
        }

        /// <summary>
        /// When this listener fires while the search box has focus, focus is requested again after
        /// 200 ms, but only if the current modal page is still a SearchBoardPage. The timer
        /// callback returns false, so it fires once per focus change.
        /// </summary>
        public void OnFocusChange(View v, bool hasFocus)
        {
            if (searchBar != null && searchBar.HasFocus)
            {
                Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
                {
                    var currentPage = _navService?.GetCurrentModalPage();
                    if(currentPage != null && currentPage is SearchBoardPage)
                    {
                        searchBar.RequestFocus();
                    }
                    return false;
                });
            }
        }

        /// <summary>
        /// An empty or null result is shown as a list holding one item whose Id is null. The
        /// adapter renders that item as the no-boards message and disables it. The 100 passed as
        /// the resource id is not what rows use, since GetView inflates its own layout.
        /// </summary>
        private void ShowSearchResult(object sender, EventArgs e)
        {
            if(viewModel.SearchResult == null || viewModel.SearchResult.IsEmpty)
            {
                searchResultList.Adapter = new BoardListViewAdapter(activity, 100, new ReactiveUI.ReactiveList<SocialSearchObject>()
                {
                    new SocialSearchObject
                    {
                        Id = null
                    }
                });
            }
            else
            {
                searchResultList.Adapter = new BoardListViewAdapter(activity, 100, viewModel.SearchResult);
            }

            progressBar.Visibility = ViewStates.Gone;
        }

        private void SearchResultList_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // The row position indexes viewModel.SearchResult, the same list the adapter was built
            // from when it had results. The placeholder row is disabled, so it does not raise this
            // event. A post view model takes precedence over a share view model when both exist.
            if(viewModel?.PostViewModel != null)
            {
                viewModel.PostViewModel.SelectedBoard = viewModel.SearchResult[e.Position];
                viewModel.PostViewModel.UpdateSelectedBoard = true;
            }
            else if (viewModel?.ShareViewModel != null)
            {
                viewModel.ShareViewModel.SelectedBoard = viewModel.SearchResult[e.Position];
                viewModel.ShareViewModel.UpdateSelectedBoard = true;
            }

         

            _navService.PopModalAsync();
        }

        private void SearchBar_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
        {
            
            // The text is stored before any check, so clearing the box also reaches the view model
            // as an empty or null value.
            viewModel.SearchText = e?.NewText;

            // Empty text empties the list and hides the spinner without checking the network.
            if(string.IsNullOrEmpty(e?.NewText))
            {
                ((searchResultList.Adapter) as BoardListViewAdapter)?.Clear();

                ((searchResultList.Adapter) as BoardListViewAdapter)?.NotifyDataSetChanged();

                progressBar.Visibility = ViewStates.Gone;

                return;
            }
            // When offline, only a toast is shown and the spinner keeps its current state. When
            // online, the spinner stays visible until ShowSearchResult hides it.
            if (IsOffline())
            {
                AndroidUtils.DisplayToast(Strings.InternetTryAgain);
      
            }
            else
            {
                progressBar.Visibility = ViewStates.Visible;
            }
            
        }

        /// <summary>
        /// Closing the search box empties the shown rows but leaves the view model's text and
        /// results as they were.
        /// </summary>
        private void SearchBar_Close(object sender, SearchView.CloseEventArgs e)
        {
            ((searchResultList.Adapter) as BoardListViewAdapter)?.Clear();
            ((searchResultList.Adapter) as BoardListViewAdapter)?.NotifyDataSetChanged();
        }

        private void SearchBar_QueryTextSubmit(object sender, SearchView.QueryTextSubmitEventArgs e)
        {
        }

        void ExitSearch_Click(object sender, EventArgs e)
        {
            _navService.PopModalAsync();
        }
    }

    /// <summary>
    /// Shows search results one board per row, or the no-boards message for a placeholder item
    /// whose Id is null.
    /// </summary>
    public class BoardListViewAdapter : ArrayAdapter<SocialSearchObject>
    {
        Context context1;
        public BoardListViewAdapter(Context context, int textViewResourceId, IList<SocialSearchObject> objects) : base(context, textViewResourceId, objects)
        {
            this.context1 = context;
        }

        /// <summary>
        /// A new row is inflated on every call and convertView is not reused. Each call sets the
        /// visibility of all three text views, so a row shows either the board or the message,
        /// never leftovers of both.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.searchboardpagelistitem, parent, false);
            var boardTitle = view.FindViewById<TextView>(Resource.Id.boardTitle);
            var boardSkillSet = view.FindViewById<TextView>(Resource.Id.boardSkillSet);
            var noResultText = view.FindViewById<TextView>(Resource.Id.noResultText);
            noResultText.Visibility = ViewStates.Gone;

            SocialSearchObject boardListItem = GetItem(position);

            if(boardListItem.Id == null)
            {
                noResultText.Text = Strings.NoBoardsFound;

                boardTitle.Visibility = ViewStates.Gone;
                boardSkillSet.Visibility = ViewStates.Gone;
                noResultText.Visibility = ViewStates.Visible;

                return view;
            }

           
            boardTitle.Text = boardListItem.Name;
            // Null board details or skills reach PopulateSkills as null through the
            // null-conditional chain.
            boardSkillSet.Text = Utils.Helper.Instance.PopulateSkills(boardListItem?.BoardDetails?.Skills); //list of skills

            boardTitle.Visibility = ViewStates.Visible;
            boardSkillSet.Visibility = ViewStates.Visible;
            noResultText.Visibility = ViewStates.Gone;

            return view;
        }

        /// <summary>
        /// Because of the null-conditional access, a null item also counts as disabled.
        /// </summary>
        public override bool IsEnabled(int position)
        {
            //return false if selected row item has no Id. We don't want the row item to be "clickable" in that case

            if(GetItem(position)?.Id == null)
            {
                return false;
            }

            return true;
        }

    }
}
