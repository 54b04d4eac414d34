using Akavache;
using CaptivatePrime.Helpers;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static CaptivatePrime.Helpers.Cache;
using static CaptivatePrime.Utils.CompletedWorkloadsData;
using static CaptivatePrime.Utils.FinishedCoursesManager;
using CaptivatePrime.Model;
using CaptivatePrime.Views;
using CaptivatePrime.ViewModels;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>
    {
        public HomeScreenImmersive()
        {
            InitializeComponent();

            BindingContext = ViewModel = new HomeScreenImmersiveViewModel();

            this.WhenActivated(disposable =>
            {
                this.OneWayBind(ViewModel, vm => vm.MastheadAnnouncementData.Value.ContentMetaData[0].ContentUrl, v => v.BannerData.Command)
                    .DisposeWith(disposable);

                // The image and the video are shown only for the first content entry, and only
                // when it is not null and its flag is exactly true.
                this.OneWayBind(ViewModel, vm => vm.MastheadAnnouncementData.Value, v => v.BannerData.IsVisible, data => data != null && data.ContentMetaData != null && data.ContentMetaData[0] != null && (data.ContentMetaData[0].IsImageVisible == true))
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, vm => vm.MastheadAnnouncementData.Value, v => v.PageVideo.IsVisible, data => data != null && data.ContentMetaData != null && data.ContentMetaData[0] != null && (data.ContentMetaData[0].IsVideoVisible == true))
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, vm => vm.MastheadAnnouncementData.Value.ContentMetaData[0].ThumbnailUrl, v => v.PageVideo.Thumbnail)
                    .DisposeWith(disposable);

                // Without an action the banner gets no tap handling and full opacity, so it does
                // not look tappable.
                this.WhenAnyValue(x => x.ViewModel.MastheadHasAction)
                    .Subscribe(_ =>
                {
                    if(!ViewModel.MastheadHasAction)
                    {
                        BannerData.GestureRecognizers.Clear();
                        BannerData.Opacity = 1;
                        BannerDataBorder.GestureRecognizers.Clear();
                    }
                })
                    .DisposeWith(disposable);

                // This one recognizer is shared by the banner, its border and the video, so a tap
                // anywhere opens the same content URL.
                var tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += (s, e) =>
                {
                    HookDeepLink.TapHandler(ViewModel.MastheadAnnouncementData.Value.ContentMetaData[0].ContentUrl);
                };

                // Attaches the shared tap recognizer only when the announcement has an action URL.
                // Image banners clear their recognizers first so the same tap is not added twice.
                this.WhenAnyValue(x => x.ViewModel.MastheadAnnouncementData.Value.HasActionUrl)
                    .Subscribe(_ =>
                {
                    if (ViewModel.MastheadAnnouncementData.Value.HasActionUrl == true)
                    {
                        if(ViewModel.MastheadAnnouncementData.Value.ContentMetaData[0].IsImageVisible == true)
                        {
                            BannerData.GestureRecognizers.Clear();
                            // A result of 1 from TapHandler puts the tap on the banner itself, and
                            // any other result puts it on the border around it.
                            if (HookDeepLink.TapHandler(ViewModel.MastheadAnnouncementData.Value) == 1)
                            {
                                BannerData.GestureRecognizers.Add(tapGestureRecognizer);
                            }
                            else
                            {
                                BannerDataBorder.GestureRecognizers.Add(tapGestureRecognizer);
                            }
                        }
                        else
                        {
                            PageVideo.GestureRecognizers.Clear();
                            if (HookDeepLink.TapHandler(ViewModel.MastheadAnnouncementData.Value) == 1)
                            {
                                PageVideo.GestureRecognizers.Add(tapGestureRecognizer);
                            }
                            else
                            {
                                PageVideo.GestureRecognizers.Add(tapGestureRecognizer);
                            }
                        }
                    }
                })
                .DisposeWith(disposable);
            });

            // Deferred loading runs fire-and-forget, and any exception is logged instead of
            // reaching the constructor.
            BannerData.Deferred().SafeFireAndForget(ex => ex.LogException());
            SociallyHelpPictId.Deferred().SafeFireAndForget(ex => ex.LogException());
            KnowledgePictId.Deferred().SafeFireAndForget(ex => ex.LogException());

            AdjustListViewHeights(ListViewHelpful);
            // With no print-agent teams, the teams tab, its list and its label are all hidden, and
            // their heights are not set.
            if (_printAgentTeams.Any())
            {
                AdjustListViewHeights(ListViewTeams);
            }
            else
            {
                _ = UpdateMyTeamsTab.IsVisible = false;
                _ = ListViewTeams.IsVisible = false;
                _ = MyTeamLabel.IsVisible = false;
            }

            ListViewHelpful.ItemSelected += (s, e) =>
            {
                if (e.SelectedItem != null)
                {
                    // Any selected item that is not a Course is cast to Workload, so the helpful
                    // list must hold only these two types.
                    if (e.SelectedItem is Course)
                    {
                        var res = (Course)e.SelectedItem;
                        var openPage = new CourseDetailsPage(res);
                        _ = (Navigation.PushAsync(openPage, true));
                    }
                    else
                    {
                        var res = (Workload)e.SelectedItem;
                        var openPage = new WorkLoadDetails(res);
                        _ = (Navigation.PushAsync(openPage, true));
                    }
                }
            };

            ListViewTeams.ItemSelected += (s, e) =>
            {
                if (e.SelectedItem != null)
                {
                    var selectedItem = (Slots)e.SelectedItem;
                    var openPage = new MyTeamUpdated(selectedItem);
                    _ = Navigation.PushAsync(openPage, true);
                    // Clears the selection so tapping the same team again raises ItemSelected once
                    // more.
                    ListViewTeams.SelectedItem = null;
                    return;
                }
            };

            // Checks for an app update after the page is built, without blocking it, and logs any
            // failure.
            CheckForAppUpdate().Deferred().SafeFireAndForget(ex => ex.LogException());
        }

        protected override bool OnBackButtonPressed()
        {
            // With another page above this one, back behaves normally and only pops that page.
            if (Navigation.NavigationStack.Count > 1)
            {
                return base.OnBackButtonPressed();
            }

            // Home is the root page here, so it is removed before the app closes.
            var vToDelete = Navigation.NavigationStack.LastOrDefault();
            if (vToDelete != null)
            {
                Navigation.RemovePage(vToDelete);
            }
            // On Android back closes the app and returns true so the system does not handle it
            // again.
            if (Device.RuntimePlatform == Device.Android)
            {
                DependencyService.Get<CloseApplication>().CloseApp();
                return true;
            }
            else
            {
                base.OnBackButtonPressed();
                return true;
            }
        }

        /// <summary>
        /// Each row counts as 110 units and at most 10 rows are counted. For example, 3 items give
        /// 330 and 25 items give 1100.
        /// </summary>
        public new void AdjustListViewHeights(ListView listView)
        {
            var count = listView.ItemsSource.GetItemsCount();

            if (count > 10)
            {
                count = 10;
            }

            listView.HeightRequest = 110 * count;
        }

        private async void VisitAllTeamsClicked(object sender, EventArgs e)
        {
            _ = VisitAllTeamsIndicator.IsVisible = true;
            var visitAllTeams = new TeamsOrMemberTab(1);
            // The indicator is hidden on the main thread once the push task finishes, whether it
            // succeeds or fails.
            _ = await Navigation.PushAsync(visitAllTeams).ContinueWith((t) => Device.InvokeOnMainThreadAsync(() => { VisitAllTeamsIndicator.IsVisible = false; }));
        }

        private async void ViewAllWorkLoadsClicked(object sender, EventArgs e)
        {
            _ = VisitAllWorkLoadsIndicator.IsVisible = true;
            var visitAllWorkLoadsPage = new HelpfulCourse(1);
            _ = await Navigation.PushAsync(visitAllWorkLoadsPage).ContinueWith((t) => Device.InvokeOnMainThreadAsync(() => { VisitAllWorkLoadsIndicator.IsVisible = false; }));
        }

        private async void UpdateMyTeamsTabClicked(object sender, EventArgs e)
        {
            _ = UpdateMyTeamsTabIndicator.IsVisible = true;
            var visitMyTeamsPage = new TeamsOrMemberTab();
            _ = await Navigation.PushAsync(visitMyTeamsPage).ContinueWith((t) => Device.InvokeOnMainThreadAsync(() => { UpdateMyTeamsTabIndicator.IsVisible = false; }));
        }
    }
}
