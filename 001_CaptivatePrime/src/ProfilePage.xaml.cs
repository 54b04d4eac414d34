using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using FFImageLoading;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.Utils;
using CaptivatePrime.Model;
using CaptivatePrime.ViewModels;
using Microsoft.AppCenter.Analytics;
using CaptivatePrime.Services;
namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProfilePage : CustomContentPage, IViewFor<ProfilePageViewModel>
    {
        private bool alreadyAppeared;
        public ProfilePage()
        {
            InitializeComponent();

            // On iOS the bindings are tied to activation and disposed on deactivation. Elsewhere
            // they are made once in the constructor and never disposed, because no
            // CompositeDisposable is passed.
            if (Device.RuntimePlatform == "iOS")
            {
                this.WhenActivated(DoBindings);
            }
            else
            {
                DoBindings();
            }
        }

        void DoBindings(CompositeDisposable disposable = null)
        {
            // Resetting the flag to false lets the view model raise the same alert again later,
            // because WhenAnyValue only emits on changes.
            var errorHandlingSubscription = this.WhenAnyValue(e => e.ViewModel.ErrorHandling).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                ViewModel.ErrorHandling = false;
                DisplayAlert(CaptivatePrime.Resources.Strings.NoInternetConnection, CaptivatePrime.Resources.Strings.InternetTryAgain, CaptivatePrime.Resources.Strings.Ok);
            });

            // Only acts after the first OnAppearing, so a connectivity change before the page is
            // shown does not trigger a refresh. ShowOnlineData runs only while this page is on top
            // of the navigation stack.
            var onlineSubscription = this.WhenAnyValue(e => e.ViewModel.IsOnline).Where(e => e == true && alreadyAppeared == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                var stack = Application.Current.MainPage.Navigation.NavigationStack.ToList();
                if (stack.Count > 0 && stack.LastOrDefault().GetType().Equals(typeof(ProfilePage)))
                {
                    ShowOnlineData();
                }
            });

            // Skills scroll to the last item and badges scroll to the first, but only when Param
            // names that list.
            var skillScrollSubscription = this.WhenAnyValue(e => e.ViewModel.SkillListItemSource, e => e.ViewModel.Param).Where(e => e.Item1 != null && e.Item2.Equals("skills")).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                if (ViewModel.SkillListItemSource.Count() > 0)
                {
                    skilllist.ScrollTo(ViewModel.SkillListItemSource.Last(), ScrollToPosition.MakeVisible, true);
                }
            });

            var badgeScrollSubscription = this.WhenAnyValue(e => e.ViewModel.BadgeListItemSource, e => e.ViewModel.Param).Where(e => e.Item1 != null && e.Item2.Equals("badges")).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                if (ViewModel.BadgeListItemSource.Count() > 0)
                {
                    badgeList.ScrollTo(ViewModel.BadgeListItemSource.First(), ScrollToPosition.Start, true);
                }
            });

            // IsRunning receives the filtered value, which is always true here. The end
            // subscription below only hides the indicator.
            var loadingStartSubscription = this.WhenAnyValue(e => e.ViewModel.IsLoading).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                Loading.IsVisible = true;
                Loading.IsRunning = busy;
            });

            // The flag is cleared first so that a later request emits a new true value even while
            // the alert is still open.
            var storagePermissionSubscription = this.WhenAnyValue(e => e.ViewModel.CheckForStoragePermission).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(async busy =>
            {
                ViewModel.CheckForStoragePermission = false;
                if (!Helper.Instance.CheckStoragePermission())
                {
                    if (await DisplayAlert(CaptivatePrime.Resources.Strings.NoPermissionTitle,
                    CaptivatePrime.Resources.Strings.NoPermissionMessage, CaptivatePrime.Resources.Strings.OpenAppSettings, CaptivatePrime.Resources.Strings.Cancel))
                    {
                        DependencyService.Get<IPlatformServices>().OpenAppSettings();
                    }
                }
            });

            var loadingEndSubscription = this.WhenAnyValue(e => e.ViewModel.IsLoading).Where(e => !e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                Loading.IsVisible = false;
            });

            // The flag is reset so that the next refresh request produces a fresh change
            // notification.
            var refreshSubscription = this.WhenAnyValue(e => e.ViewModel.IsRefreshing).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                ViewModel.IsRefreshing = false;
                if (ViewModel.IsOnline)
                {
                    ShowOnlineData();
                }
                else
                {
                    ShowOfflineData();
                }
            });

            var toastSizeSubscription = this.WhenAnyValue(e => e.ViewModel.FormattedToastMessage).Where(e => e != null).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                // The short download messages use the small 35 by 200 toast. Any other message
                // gets the larger 58 by 300 toast.
                if (ViewModel.FormattedToastMessage.ToString().Equals(CaptivatePrime.Resources.Strings.DownloadingMessage ) || ViewModel.FormattedToastMessage.ToString().Equals(CaptivatePrime.Resources.Strings.DownloadFailureMessage))
                {
                    toastdialog.HeightRequest = 35;
                    toastdialog.WidthRequest = 200;
                }
                else
                {
                    toastdialog.HeightRequest = 58;
                    toastdialog.WidthRequest = 300;
                }
            });

                // A zero radius is filtered out, so the initial default never overrides the frame.
                // The value is applied only on iOS.
                var cornerRadiusSubscription = this.WhenAnyValue(e => e.ViewModel.CornerRadiusOnBadgeDownload).Where(e => e != 0).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
                {
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        toastMessagePopupFrame.CornerRadius = ViewModel.CornerRadiusOnBadgeDownload;
                    }
                });

            // A null disposable means the non-iOS path, where the subscriptions live as long as
            // the page.
            if (disposable != null)
            {
                errorHandlingSubscription.DisposeWith(disposable);
                loadingStartSubscription.DisposeWith(disposable);
                storagePermissionSubscription.DisposeWith(disposable);
                loadingEndSubscription.DisposeWith(disposable);
                onlineSubscription.DisposeWith(disposable);
                skillScrollSubscription.DisposeWith(disposable);
                badgeScrollSubscription.DisposeWith(disposable);
                refreshSubscription.DisposeWith(disposable);
                cornerRadiusSubscription.DisposeWith(disposable);
                toastSizeSubscription.DisposeWith(disposable);
            }
        }

        public new ProfilePageViewModel ViewModel
        {
            get => (ProfilePageViewModel)GetValue(ViewModelProperty);
            set
            {
                SetValue(ViewModelProperty, value);
                // BindingContext is kept in step with the view model so that XAML bindings use the
                // same instance.
                BindingContext = ViewModel;
            }
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (ProfilePageViewModel)value;
        }

        /// <summary>
        /// The online or offline view is chosen on every appearance. alreadyAppeared is set last,
        /// so the IsOnline subscription cannot fire during the first appearance.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (ViewModel.IsOnline)
            {
                ShowOnlineData();
            }
            else
            {
                ShowOfflineData();
            }
            alreadyAppeared = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            var stack = Application.Current.MainPage.Navigation.NavigationStack.ToList();
            // Source is compared without a null check, so it must be set before the page
            // disappears.
            if (ViewModel.Source.Equals("HomeScreen") || ViewModel.Source.Equals("HomeScreenImmersive"))
            {
                // The page below this one is at Count-2. With fewer than two entries there is no
                // previous page to check.
                if(stack.Count>= 2)
                {

                // The home screen is told to update only when the user returns directly to one of
                // the two home screen types.
                if (stack[stack.Count-2].GetType().Equals(typeof(HomeScreen)) || stack[stack.Count - 2].GetType().Equals(typeof(HomeScreenImmersive)))
                {
                    MessagingCenter.Send<ProfilePage>(this, "UpdateHomeButton");
                }

                }


            }
             
            // The FFImageLoading memory cache is cleared and a collection is forced every time the
            // page is left, whichever way the user navigates away.
            ImageService.Instance.InvalidateMemoryCache();
            GC.Collect();
        }

        public void ShowOfflineData()
        {
            Content.BackgroundColor = Color.FromHex("ffffff");
            parent.IsVisible = false;
            EmptyState.IsVisible = true;
        }

        public void ShowOnlineData()
        {
            Content.BackgroundColor = Color.FromHex("#d5d5d5");
              
            parent.IsVisible = true;
            EmptyState.IsVisible = false;

            // Switching to the online view always reloads the data, so every return to this page
            // and every reconnection triggers a refresh.
            ViewModel.Refresh();
        }
    }
}
