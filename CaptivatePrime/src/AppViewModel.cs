/*
 * The application's binding context (App.xaml): the tab bar of HeaderFooterTemplate binds to it
 * through Parent.BindingContext, and deep links run its commands. Each tab command shows its page
 * (home through Helper.PushHomePage; catalogue, my learning and social as cached top pages of the
 * detail navigation, the first two with their filters cleared) and marks the tab as selected,
 * which switches its image and the red bar under it. Pages that leave or reach a tab some other
 * way say so with the messages "UpdateButton" (my learning), "UpdateCatalogButton" (catalogue),
 * "UpdateFooter" (a page outside the tabs, or the boards page from the immersive home) and
 * "UpdateHomeButton" (back on home), which move the selection here.
 */
using System;
using System.Reactive;

using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public class AppViewModel : BaseViewModel
    {
        enumAppPage? selectedPage = enumAppPage.Dashboard;

        public AppViewModel()
        {
            // Deep links run these from worker threads, so each goes to the main thread first.
            HomeButton = ReactiveCommand.Create(() => Device.BeginInvokeOnMainThread(() =>
            {
                Helper.Instance.PushHomePage();
                SelectedPage = enumAppPage.Dashboard;
            }));
            LearningButton = ReactiveCommand.Create(() => Device.BeginInvokeOnMainThread(() =>
            {
                OpenTopPage(typeof(LearnerPageViewModel), "LearnerFilter", "LearnerCatalogFilter");
                SelectedPage = enumAppPage.MyLearning;
            }));
            CatalogButton = ReactiveCommand.Create(() => Device.BeginInvokeOnMainThread(() =>
            {
                OpenTopPage(typeof(CatalogPageViewModel), "CatalogFilter", "CatalogCatalogFilter");
                SelectedPage = enumAppPage.Catalog;
            }));
            SocialButton = ReactiveCommand.Create(() => Device.BeginInvokeOnMainThread(() =>
            {
                DependencyService.Get<IPlatformServices>()?.trackState1("SocialPageVisited", null);
                _navService.PushCachedTopPageAsync(typeof(MyBoardsViewModel));
                SelectedPage = enumAppPage.Social;
            }));

            MessagingCenter.Subscribe<HomeScreenViewModel>(this, "UpdateButton", _ => SelectedPage = enumAppPage.MyLearning);
            MessagingCenter.Subscribe<HomeScreenImmersiveViewModel>(this, "UpdateButton", _ => SelectedPage = enumAppPage.MyLearning);
            MessagingCenter.Subscribe<HomeScreenViewModel>(this, "UpdateCatalogButton", _ => SelectedPage = enumAppPage.Catalog);
            MessagingCenter.Subscribe<HomeScreenImmersiveViewModel>(this, "UpdateCatalogButton", _ => SelectedPage = enumAppPage.Catalog);
            MessagingCenter.Subscribe<HomeScreenViewModel>(this, "UpdateFooter", _ => SelectedPage = null);
            // The immersive home sends it only when it opens the boards page.
            MessagingCenter.Subscribe<HomeScreenImmersiveViewModel>(this, "UpdateFooter", _ => SelectedPage = enumAppPage.Social);
            MessagingCenter.Subscribe<ProfilePage>(this, "UpdateHomeButton", _ => SelectedPage = enumAppPage.Dashboard);
        }

        public ReactiveCommand<Unit, Unit> HomeButton { get; }

        public ReactiveCommand<Unit, Unit> CatalogButton { get; }

        public ReactiveCommand<Unit, Unit> LearningButton { get; }

        public ReactiveCommand<Unit, Unit> SocialButton { get; }

        /// <summary>
        /// The tab whose page is showing; null while a page outside the tabs is shown.
        /// </summary>
        public enumAppPage? SelectedPage
        {
            get { return selectedPage; }
            set
            {
                this.RaiseAndSetIfChanged(ref selectedPage, value);
                this.RaisePropertyChanged(nameof(HomeImage));
                this.RaisePropertyChanged(nameof(HomeButtonVisible));
                this.RaisePropertyChanged(nameof(CatalogImage));
                this.RaisePropertyChanged(nameof(CatalogButtonVisible));
                this.RaisePropertyChanged(nameof(LearningImage));
                this.RaisePropertyChanged(nameof(LearnerButtonVisible));
                this.RaisePropertyChanged(nameof(SocialImage));
                this.RaisePropertyChanged(nameof(SocialButtonVisible));
                // The account's social setting may have been read since the bar was last drawn.
                this.RaisePropertyChanged(nameof(IsSocialEnabled));
            }
        }

        public bool HomeButtonVisible
        {
            get { return selectedPage == enumAppPage.Dashboard; }
        }

        public bool CatalogButtonVisible
        {
            get { return selectedPage == enumAppPage.Catalog; }
        }

        public bool LearnerButtonVisible
        {
            get { return selectedPage == enumAppPage.MyLearning; }
        }

        public bool SocialButtonVisible
        {
            get { return selectedPage == enumAppPage.Social; }
        }

        public FileImageSource HomeImage
        {
            get { return TabImage("home", HomeButtonVisible); }
        }

        public FileImageSource CatalogImage
        {
            get { return TabImage("catalog", CatalogButtonVisible); }
        }

        public FileImageSource LearningImage
        {
            get { return TabImage("learning", LearnerButtonVisible); }
        }

        public FileImageSource SocialImage
        {
            get { return TabImage("social", SocialButtonVisible); }
        }

        /// <summary>
        /// Shows the cached page of a tab and clears the filters left on it, so it opens unfiltered.
        /// </summary>
        void OpenTopPage(Type viewModelType, string filter, string catalogFilter)
        {
            _navService.PushCachedTopPageAsync(viewModelType);
            Helper.Instance.ResetFilterPages(filter, catalogFilter,
                Helper.Instance.GetCachedPages(viewModelType.ToString()) as Page);
        }

        // Named like the home icon the home screen already uses, "home_page_normal.png".
        static FileImageSource TabImage(string tab, bool selected)
        {
            return new FileImageSource { File = tab + "_page_" + (selected ? "selected" : "normal") + ".png" };
        }
    }
}
