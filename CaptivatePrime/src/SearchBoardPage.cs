/*
 * The modal page that picks a board for a new post or a shared item, for SearchBoardViewModel.
 * On Android SearchBoardRenderer draws it natively and listens to ShowSearchResult; the plain
 * Forms views below (search box, result list, no-boards message) do the same where no renderer
 * runs: typing searches, tapping a board hands it to the post or share view model and closes.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using CaptivatePrime.Model;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Splat;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public class SearchBoardPage : ContentPage, IViewFor<SearchBoardViewModel>
    {
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create(nameof(ViewModel), typeof(SearchBoardViewModel), typeof(SearchBoardPage), null, BindingMode.OneWay);

        public event EventHandler ShowSearchResult;

        readonly SearchBar searchBar = new SearchBar { Placeholder = CaptivatePrime.Resources.Strings.SearchBoardPlaceholder };
        readonly Label emptyLabel = new Label { Text = CaptivatePrime.Resources.Strings.NoBoardsFound, IsVisible = false };
        readonly ListView resultList = new ListView();

        public SearchBoardPage()
        {
            Title = CaptivatePrime.Resources.Strings.SelectBoard;
            resultList.ItemTemplate = new DataTemplate(() =>
            {
                var cell = new TextCell();
                cell.SetBinding(TextCell.TextProperty, nameof(SocialSearchObject.Name));
                return cell;
            });
            searchBar.TextChanged += (s, e) =>
            {
                ViewModel.SearchText = e.NewTextValue;
                if (string.IsNullOrEmpty(e.NewTextValue))
                {
                    resultList.ItemsSource = null;
                    emptyLabel.IsVisible = false;
                }
            };
            resultList.ItemTapped += (s, e) => SelectBoard(e.Item as SocialSearchObject);
            var exit = new ToolbarItem { Text = CaptivatePrime.Resources.Strings.Cancel };
            exit.Clicked += (s, e) => Locator.Current.GetService<INavigationService>().PopModalAsync();
            ToolbarItems.Add(exit);
            Content = new StackLayout
            {
                Padding = new Thickness(10),
                Children = { searchBar, emptyLabel, resultList }
            };

            // The flag is cleared before the event is raised, so the next true notifies again.
            this.WhenAnyValue(e => e.ViewModel.ShowSearchResult).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ =>
            {
                ViewModel.ShowSearchResult = false;
                var results = ViewModel.SearchResult?.ToList();
                resultList.ItemsSource = results;
                emptyLabel.IsVisible = results == null || results.Count == 0;
                ShowSearchResult?.Invoke(this, EventArgs.Empty);
            });
        }

        public SearchBoardViewModel ViewModel
        {
            get { return (SearchBoardViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                BindingContext = value;
            }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (SearchBoardViewModel)value; }
        }

        /// <summary>
        /// Hands the board to the post view model, or else to the share view model, flags it for
        /// update and closes the page, as the Android renderer does.
        /// </summary>
        void SelectBoard(SocialSearchObject board)
        {
            resultList.SelectedItem = null;
            if (board?.Id == null)
            {
                return;
            }
            if (ViewModel?.PostViewModel != null)
            {
                ViewModel.PostViewModel.SelectedBoard = board;
                ViewModel.PostViewModel.UpdateSelectedBoard = true;
            }
            else if (ViewModel?.ShareViewModel != null)
            {
                ViewModel.ShareViewModel.SelectedBoard = board;
                ViewModel.ShareViewModel.UpdateSelectedBoard = true;
            }
            Locator.Current.GetService<INavigationService>().PopModalAsync();
        }
    }
}
