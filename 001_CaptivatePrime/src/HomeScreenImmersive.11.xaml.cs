using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.Model;
using CaptivatePrime.ViewModels;
using CaptivatePrime.CustomControls;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>
    {
        /// <summary>
        /// The recommendations carousel is shown or hidden before the rows are loaded.
        /// </summary>
        protected override void OnAppearing()
        {
            SetBackgroundColor();
            SkillsCarousel.Activate();
            changeViewCommand();
            ButtonEnabled(true);
            FilterDirectories();

            base.OnAppearing();

            if (ViewModel.CarouselViewModel != null)
            {
                // Server recommendations are reloaded only when some exist and no filter is
                // applied; otherwise the rows are rebuilt from the user's filters.
                if (ViewModel.RecommendationsLO != null && ViewModel.RecommendationsLO.Any() && !HomeScreenImmersiveViewModel.is_filter_applied)
                {
                    // The loader is shown before initialization starts, so the page shows loading
                    // while the carousel is rebuilt.
                    ShowLoader = true;
                    ViewModel.InitializeCarouselViewModel();
                }
                else
                {
                    loadCarouselItemsFromFilters();
                }
            }

            //Recommendations Carousel
            if (ContentPageOuter != null)
            {
                if (HomeScreenImmersiveViewModel.xScrollPositionOfSkillsCarousel != default(double))
                { //If user was in Recommendations section which he had scrolled to already.
                    // Only a non-zero X offset triggers the restore; a saved position with X of
                    // zero and any Y is never restored. The one-tick delay queues the scroll after
                    // this call returns, so it runs once the page has appeared.
                    Subscribe(Observable.Return(Unit.Default).Delay(TimeSpan.FromTicks(1)).Subscribe(_ =>
                    {
                        ContentPageOuter.ScrollToAsync(HomeScreenImmersiveViewModel.xScrollPositionOfSkillsCarousel, HomeScreenImmersiveViewModel.yScrollPositionOfSkillsCarousel, false);
                        //setting zero to avoid scrolling to recommendations page when user navigates back to Home after visiting Detailed LO page.
                        HomeScreenImmersiveViewModel.xScrollPositionOfSkillsCarousel = default(double);
                        // Both offsets are reset after the scroll is requested, so the restore
                        // happens once per saved position.
                        HomeScreenImmersiveViewModel.yScrollPositionOfSkillsCarousel = default(double);
                    }));
                }
            }

            if (PopularLOsCarouselView != null)
            {
                if (ViewModel.ShowPopularLoCarousel)
                {
                    PopularLOsCarouselView.IsVisible = true;
                }
                else
                {
                    PopularLOsCarouselView.IsVisible = false;
                }
            }

            if (CatalogLOCarousel != null)
            {
                if (ViewModel.IsCatalogLOCarousel)
                {
                    CatalogLOCarousel.IsVisible = true;
                }
                else
                {
                    CatalogLOCarousel.IsVisible = false;
                }
            }
        }

        //hide/unhide recommendations
        public void changeViewCommand()
        {
            if (Application.Current.Properties.ContainsKey(StringConstants.HAS_RECOMMENDATIONS))
            {
                // The stored value is read as a string first, so an empty value hides the carousel
                // instead of reaching Convert.ToBoolean. If the key is absent, visibility is left
                // as it was.
                if (!string.IsNullOrEmpty(Application.Current.Properties[StringConstants.HAS_RECOMMENDATIONS].ToString()) && Convert.ToBoolean(Application.Current.Properties[StringConstants.HAS_RECOMMENDATIONS]))
                {
                    SkillsCarousel.IsVisible = true;
                    Spacer.IsVisible = true;
                }
                else
                {
                    SkillsCarousel.IsVisible = false;
                    Spacer.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Replaces the carousel rows with one row per filter category whose type UID matches a
        /// known type. Categories with no match are skipped.
        /// </summary>
        private void loadCarouselItemsFromFilters()
        {
            if (ViewModel.CarouselViewModel.RecommendationsLO != null)
            {
                // Clearing first stops rows from piling up each time the page appears.
                ViewModel.CarouselViewModel.RecommendationsLO.Clear();

                //load categories to be displayed
                foreach (var obj in ViewModel.filterCategories)
                {
                    var obj2 = ViewModel.GetTypes().Where(t => t.UID == obj.TypeUID).FirstOrDefault();
                    if (obj2 != null)
                    {
                        var rec = new Recommendation() { LO = obj2, Type = StringConstants.TYPES };
                        ViewModel.CarouselViewModel.RecommendationsLO.Add(rec);
                    }
                }

                // The learning-path row is added last and only when learning paths exist.
                if (ViewModel.GetLearningPaths().Any())
                {
                    var rec = new Recommendation() { LO = ViewModel.LearningPathCategoryobj, Type = StringConstants.LEARNING_PATHS };
                    ViewModel.CarouselViewModel.RecommendationsLO.Add(rec);
                }
            }
        }
        private void HomePageOuterLayout_BindingContextChanged(object sender, EventArgs e)
        {
            if (ContentPageOuter != null)
            {
                if (HomeScreenImmersiveViewModel.xScrollPositionOfSkillsCarousel != default(double))
                { //If user was in Recommendations section which he had scrolled to already.
                    // Same restore as in OnAppearing; whichever of the two runs first clears the
                    // saved offsets, so the other does nothing.
                    Subscribe(Observable.Return(Unit.Default).Delay(TimeSpan.FromTicks(1)).Subscribe(_ =>
                    {
                        ContentPageOuter.ScrollToAsync(HomeScreenImmersiveViewModel.xScrollPositionOfSkillsCarousel, HomeScreenImmersiveViewModel.yScrollPositionOfSkillsCarousel, false);
                        //setting zero to avoid scrolling to recommendations page when user navigates back to Home after visiting Detailed LO page.
                        HomeScreenImmersiveViewModel.xScrollPositionOfSkillsCarousel = default(double);
                        HomeScreenImmersiveViewModel.yScrollPositionOfSkillsCarousel = default(double);
                    }));
                }
            }
        }

    }
}
