using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Akavache;
using CaptivatePrime.Helpers;
using CaptivatePrime.Interface;
using CaptivatePrime.Model;
using CaptivatePrime.ViewModels;
using OxyPlot;
using PanCardView;
using ReactiveUI;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HomeScreen : CustomBrandingPage, IViewFor<HomeScreenViewModel>, IActivatable
	{
		#region Constructor
        public HomeScreen()
		{
			InitializeComponent();
			ViewModel = new HomeScreenViewModel(Locator.Current.GetService<IPlatformInterface>(), new Services.APIServices());
			// The initial order is new user first, then pending, matching position 0 in
			// lblNewUserTapped.
			CarouselView.ItemsSource = new object[]{
                     new NewUserView(),pendingView
			};
            // A tap anywhere on the pending carousel moves focus to the achievement button.
            pendingView.CarouselView.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = ReactiveCommand.Create(() => btnAchievement.Focus()),
            });


            pendingView.CarouselView.PositionSelected = (obj) =>
            {
                int position = (int)obj;
                // When the learner is a new user or has no user info, the pending carousel's first
                // page is counted as page 1, so the tab switch below treats position 0 as position
                // 1.
                if ((ViewModel.IsEmptyStateForNewUser || ViewModel.UserObjInfo == null))
                    position += 1;
                
                
                // Position 0 highlights the completed tab and clears the new-user empty state; any
                // other position highlights the new-user tab.
                if (position == 0)
                {
                    lblCompleted.BackgroundColor = AppColor.WHITE;  
                    lblCompleted.TextColor = AppColor.ONBOARDINGBORDER;  
                    lblNewUser.BackgroundColor = Color.Transparent;  
                    lblNewUser.TextColor = AppColor.ONBOARDINGTEXTLABELCOLOR;               
                    ViewModel.IsEmptyStateForNewUser = false;   
                    // Puts pendingView first so the pending list shows at carousel position 0; a
                    // fresh NewUserView is created on each switch, while pendingView is the same
                    // instance reused.
                    CarouselView.ItemsSource = new object[]{
                            pendingView,
                            new NewUserView()
                    };
                }
                else
                {
                    lblNewUser.BackgroundColor = AppColor.WHITE;  
                    lblNewUser.TextColor = AppColor.ONBOARDINGBORDER;  
                    lblCompleted.BackgroundColor = Color.Transparent;  
                    lblCompleted.TextColor = AppColor.ONBOARDINGTEXTLABELCOLOR;               
                    CarouselView.ItemsSource = new object[]{
                            new NewUserView(),pendingView
                    };

                }
            };
            // Dark styling is applied to these views only when the device asks for the light
            // theme.
            if (OSAppTheme.Light == Application.Current.RequestedTheme)
            {
                breakOutV.SetDarkMode();
                mylearningV.SetDarkMode();
                pendingView.SetDarkMode();
            }
            
			// Bindings made here are tied to page activation; those passed to DisposeWith are
			// released when the page deactivates.
			this.WhenActivated(disposable =>
			{
				this.OneWayBind(this.ViewModel, vm => vm.UserObjInfo.PointsEarned, v => v.PointsEarned.Text);
				// Formats the greeting from the first name; this converter runs with whatever
				// UserObjInfo holds, including null.
				this.OneWayBind(this.ViewModel, vm => vm.UserObjInfo, v => v.WelcomeLabel.Text, x => String.Format(AppResources.Hi, x.FirstName)).DisposeWith(disposable);
				this.OneWayBind(this.ViewModel, vm => vm.UserObjInfo.PointsEarned, v => v.PointsEarned.Text).DisposeWith(disposable);
				this.OneWayBind(this.ViewModel, vm => vm.ListDoughnut, v => v.donutview.ItemsSource).DisposeWith(disposable);
				this.Bind(this.ViewModel, vm => vm.DoughnutSelectedItem, v => v.donutview.SelectedItem);
				this.OneWayBind(this.ViewModel, vm => vm.IsEmptyStateForPendingList, v => v.pendingView.IsVisible);
				this.OneWayBind(this.ViewModel, vm => vm.IsEmptyStateForNewUser, v => v.emptyState.IsVisible);
                this.OneWayBind(this.ViewModel, vm => vm.BrowseToCatalogCommand, v => v.glBrowseToCatalog.Command);
                // A missing badge image falls back to the placeholder, and the same rule applies
                // to both badge image views.
                this.OneWayBind(this.ViewModel, vm => vm.RecentBadgeImage, v => v.imgBlocker.Source, x => x == null ? AppResources.BadgeProxyImage : x).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.RecentBadgeImage, v => v.imgBlocker2.Source, x => x == null ? AppResources.BadgeProxyImage : x).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.RecentBadgeName, v => v.RecentBadgeLabel.Text).DisposeWith(disposable);
				this.OneWayBind(this.ViewModel, vm => vm.BadgeLabel, v => v.BadgeLowLabel.Text).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.ScrollInProfilePage, v => v.glProfile.Command).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.ScrollInProfilePage, v => v.glProfile2.Command).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.IsGridVisible, v => v.grdRecentBadge.IsVisible).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.ScrollInProfilePage, v => v.gdAchievementTap.Command).DisposeWith(disposable);
                // The carousel hides whenever the new-user empty state is shown, so the two never
                // appear together.
                this.OneWayBind(this.ViewModel, vm => vm.IsEmptyStateForNewUser, v => v.CarouselView.IsVisible,x=>!x).DisposeWith(disposable);
				// A missing skill image falls back to the same placeholder used for badges.
				this.OneWayBind(this.ViewModel, vm => vm.RecentSkillImage, v => v.imgSkillBlocker.Source, x => x == null ? AppResources.BadgeProxyImage : x).DisposeWith(disposable);
				this.OneWayBind(this.ViewModel, vm => vm.RecentSkillImage, v => v.imgSkillBlocker2.Source, x => x == null ? AppResources.BadgeProxyImage : x).DisposeWith(disposable);
				this.OneWayBind(this.ViewModel, vm => vm.RecentSkillName, v => v.RecentSkillLabel.Text).DisposeWith(disposable);
				this.OneWayBind(this.ViewModel, vm => vm.SkillLabel, v => v.SkillsLowLabel.Text).DisposeWith(disposable);
				this.OneWayBind(this.ViewModel, vm => vm.ScrollInProfilePage, v => v.gdSkillsTap.Command).DisposeWith(disposable);

			});
        }
        #endregion

        #region public Methods
        /// <summary>
        /// Handles the lbl new user tapped event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        void lblNewUserTapped(object sender, TappedEventArgs e)
        {
			this.CarouselView.Position = 0;
        }

        /// <summary>
        /// Handles the lbl complted tapped event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        void lblCompltedTapped(object sender, TappedEventArgs e)
        {
			// Switching to position 1 is done only while the carousel is visible, so it does
			// nothing while the empty state is shown.
			if (this.CarouselView.IsVisible == true)
			{
				this.CarouselView.Position = 1;
			}

        }
        #endregion
}
}
