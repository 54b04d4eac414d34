using Xamarin.Forms;
using CaptivatePrime.ViewModels;
using System;
using System.Linq;
using System.Reactive.Linq;
using CaptivatePrime.Model;
using System.Reactive.Disposables;
using ReactiveUI;
using CaptivatePrime.Helpers;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;
using CaptivatePrime.Views.Common;
using FFImageLoading;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CatalogPage : CustomBrandingPage, IViewFor<CatalogPageViewModel>
    {
        public CatalogPage()
        {
            InitializeComponent();

            SearchBox.TextChanged = (s, e) => {

                // Index 2 is the learning paths tab, which reloads without the search text; the
                // other tabs pass the text to the recommendation search.
                if (TabBar.SelectedIndex == 2)
                    ViewModel.RefreshList();
                else
                    ViewModel.RefreshRecommendations((string)e);
            };

            this.WhenActivated(disposable =>
            {
                // The first list is set only when recommendations already exist; an empty list
                // waits for the change subscription below.
                if (ViewModel.Recommendations.Any())
                {
                    RecommendationsView.ItemsSource = ViewModel.Recommendations.Where(rm => rm.Decision == Decision.Accepted || rm.Decision == Decision.Pending);
                    LearningPathsView.ItemsSource = ViewModel.LearningPaths;
                }

                TabBar.RxPropertyChanged(x => x.SelectedIndex)
                .Subscribe(i =>
                {
                    if (i == 0)
                    {
                        FavoritesView.IsVisible = true;
                        RecommendationsView.IsVisible = false;
                        LearningPathsView.IsVisible = false;
                        // Grouping is only on for tab 1, where the items are type groups; it is
                        // turned off on the other tabs.
                        RecommendationsView.IsGroupingEnabled = false;
                    }
                    else if (i == 1)
                    {
                        FavoritesView.IsVisible = false;
                        RecommendationsView.IsVisible = true;
                        LearningPathsView.IsVisible = false;
                        RecommendationsView.IsGroupingEnabled = true;
                    }
                    else
                    {
                        FavoritesView.IsVisible = false;
                        RecommendationsView.IsVisible = false;
                        LearningPathsView.IsVisible = true;
                        RecommendationsView.IsGroupingEnabled = false;
                    }
                })
                .DisposeWith(disposable);

                ViewModel.RxPropertyChanged(x => x.Recommendations)
                         .Where(v => v.Recommendations.Any())
                         .Subscribe(() => {
                             
                             // Ordering on the Rejected flag puts rejected recommendations after
                             // the others; false sorts before true, and grouping by type name
                             // keeps that order inside each group.
                             var sorted = from rec in ViewModel.Recommendations
                                          orderby rec.Decision == Decision.Rejected ? true : false
                                          group rec by rec.Type.Name;

                             // The grouped list replaces the filtered list set on activation, so
                             // after this runs rejected items are shown again, at the end of their
                             // group.
                             RecommendationsView.ItemsSource = sorted.ToList();
                          })
                         .DisposeWith(disposable);
            });

            Models.RemoveItem = rec =>
                {

                    // A failed reject shows a short notice instead of letting the exception escape
                    // the item action.
                    try
                    {
                        ViewModel.RejectLORecommendation(rec);
                    }
                    catch (Exception)
                    {
                        Helper.ShowToast("Could not Reject " + rec.LO.Name);
                    }
                };

            Models.FavoriteItem = rec =>
                {
                    try
                    {
                        ViewModel.FavoriteLORecommendation(rec);
                    }
                    catch (Exception)
                    {
                        Helper.ShowToast("Could not Like " + rec.LO.Name);
                    }
                };
        }

        // Methods
        public static void SetImage(Recommendation rm, System.IO.Stream stream)
        {
            // The lambda returns the same stream on every call, so the image can be read only as
            // often as that stream can be read from its current position.
            ImageSource imageSource = ImageSource.FromStream(() =>
            {
                return stream;
            });
            if (rm != null)
            {
                LearningObject lO = rm.LO;
                if (lO != null)
                {
                    lO.Image = imageSource;
                }
            }
        }

    
        public CatalogPageViewModel ViewModel { get ; set ; }
    }
}
