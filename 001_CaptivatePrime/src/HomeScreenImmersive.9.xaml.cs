using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using CaptivatePrime.Core;
using CaptivatePrime.Helpers;
using CaptivatePrime.ViewModels;
using FFImageLoading;
using FFImageLoading.Forms;
using Plugin.Connectivity;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>
	{
		/// <summary>
		/// Each size is converted from device pixels to device-independent units once, when the
		/// page is constructed. They are not recomputed if the display changes later.
		/// </summary>
		int pixelWidthTablets = (int)DependencyService.Get<IScreenResolutionService>().DevicePixelToDipConverter(300);
		int pixelWTablets = (int)DependencyService.Get<IScreenResolutionService>().DevicePixelToDipConverter(600);
		int pixelHTablets = (int)DependencyService.Get<IScreenResolutionService>().DevicePixelToDipConverter(2000);

		/// <summary>
		/// Phone card sizes, used when FirstImageAttribute.SelectedCardStatus is true.
		/// </summary>
		int pixelWidthIphone = (int)DependencyService.Get<IScreenResolutionService>().DevicePixelToDipConverter(100);
		int pixelHMobile = (int)DependencyService.Get<IScreenResolutionService>().DevicePixelToDipConverter(200);
		int pixelWMobile = (int)DependencyService.Get<IScreenResolutionService>().DevicePixelToDipConverter(300);

		public HomeScreenImmersive()
		{
			this.InitializeComponent();
			ViewModel = new HomeScreenImmersiveViewModel(UserDialogs.Instance);

			this.WhenActivated(
				(CompositeDisposable d) =>
				{
					// Connectivity is checked only when the page activates, so the exit command
					// stays unbound for that activation if the device was offline then.
					if (CrossConnectivity.Current.IsConnected)
					{
						d.Add(this.BindCommand(ViewModel, x => x.ImmersiveExit, x => x.immersiveexit));
					}
					ViewModel.IsScanQR = false;

					// StartWith(0) makes CountChangedHandler run once with zero before any change
					// arrives. The Where skips a null view model or null Announcements. ObserveOn
					// keeps the handler on the UI thread.
					this.WhenAnyValue(x => x.ViewModel).Where(q => q != null && q.Announcements != null)
					.SelectMany(vm => vm.Announcements.Changed.Select(_ => vm.Announcements.Count)
	                .StartWith(0)).ObserveOn(RxApp.MainThreadScheduler)
	                .Subscribe(CountChangedHandler);

					// Card sizes are pushed into each acknowledgement's ImageValue whenever the
					// list is replaced, and only on Android. A null or empty list is left
					// untouched.
					ViewModel.WhenAnyValue(r => r.Acknowledgement).Subscribe(a =>
					{
						if (Device.RuntimePlatform == Device.Android)
						{

							double rendererWidth = 0;
							double rendererHeight = 0;
							double rendererPictureHeight = 0;
							// A true SelectedCardStatus picks the phone sizes and a false one
							// picks the tablet sizes. The same flag also chooses font size 1 with
							// centred text, or font size 10 with start-aligned text.
							if (ViewModel.FirstImageAttribute.SelectedCardStatus)
							{
								rendererWidth = pixelWidthIphone;
								rendererHeight = pixelHMobile;
								rendererPictureHeight = pixelWMobile;

							}
							else {
								rendererWidth = pixelWidthTablets;
								rendererHeight = pixelWTablets;
								rendererPictureHeight = pixelHTablets;
							}
							if (a != null && a.Count > 0)
							{
								for (int i = 0; i < a.Count; i++)
								{
									a[i].ImageValue.Internalheight = rendererHeight;
									a[i].ImageValue.InternalWidth = rendererWidth;
									a[i].ImageValue.Internalpheight = rendererPictureHeight;
									a[i].ImageValue.Internalpwidth = rendererHeight;
									a[i].ImageValue.InternalFontSize = ViewModel.FirstImageAttribute.SelectedCardStatus == true ? 1 : 10;
									a[i].ImageValue.InternalFontAlignment = ViewModel.FirstImageAttribute.SelectedCardStatus == true ? TextAlignment.Center : TextAlignment.Start;
								}
							}

						}
					}).DisposeWith(d); ;

					// The two filtered subscriptions together set the sidebar width on every
					// ShowCalender change: 1000 while the calendar shows, 388 otherwise.
					this.WhenAnyValue(x => x.ViewModel.ShowCalender).Where(r => r == true).Subscribe(_ =>
					{
						this._sidebarWeb.WidthRequest = 1000;
					}).DisposeWith(d);
					this.WhenAnyValue(x => x.ViewModel.ShowCalender).Where(r => r == false).Subscribe(_ =>
					{
						this._sidebarWeb.WidthRequest = 388;
					}).DisposeWith(d);
				});
		}

		/// <summary>
		/// The template is built once, and each item it inflates gets its own set of views.
		/// </summary>
		public DataTemplate RecommendationTemplate { get; } = CreateRecommendationTemplate();

		private static DataTemplate CreateRecommendationTemplate()
		{
			return new DataTemplate(() =>
			{
				var card = new StackLayout();
				// Binding "." makes the item itself the card's context. Taps bound to "." pass the
				// whole item, while those bound to "LO" pass only its LO.
				card.SetBinding(BindingContextProperty, ".");

				var thumbnail = new CachedImage { Aspect = Aspect.AspectFill };
				thumbnail.SetBinding(CachedImage.SourceProperty, "LO.ImageUrl");

				var tile = new BoxView();
				tile.SetBinding(BoxView.ColorProperty, "LO.TileColor");

				var emptyTileIcon = new CachedImage();
				emptyTileIcon.SetBinding(CachedImage.SourceProperty, "LO.EmptyTileIcon");

				var emptyTileIconLarge = new CachedImage();
				emptyTileIconLarge.SetBinding(CachedImage.SourceProperty, "LO.EmptyTileIcon");

				var name = new Label();
				name.SetBinding(Label.TextProperty, "LO.Name");

				var loading = new ActivityIndicator();
				loading.SetBinding(ActivityIndicator.IsRunningProperty, "LO.ActivityIndicatorVisible");

				var enrollIcon = new CachedImage();
				enrollIcon.SetBinding(CachedImage.SourceProperty, "LO.LOCardEnrollIcon");
				var enrollTap = new TapGestureRecognizer();
				enrollTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "LO");
				enrollIcon.GestureRecognizers.Add(enrollTap);

				var cardTap = new TapGestureRecognizer();
				cardTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
				card.GestureRecognizers.Add(cardTap);

				var overlay = new StackLayout();
				overlay.SetBinding(IsVisibleProperty, "LO.ActivityIndicatorVisible");
				var overlayIndicator = new ActivityIndicator();
				overlayIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "LO.ActivityIndicatorVisible");
				overlay.Children.Add(overlayIndicator);

				var skills = new ListView();
				skills.SetBinding(ListView.ItemsSourceProperty, "LO.LearningObjSkills");

				var datePublished = new Label();
				datePublished.SetBinding(Label.TextProperty, "LO.DatePublished");

				var authors = new ListView();
				authors.SetBinding(ListView.ItemsSourceProperty, "LO.AuthorNames");

				var authorsCompact = new ListView();
				authorsCompact.SetBinding(ListView.ItemsSourceProperty, "LO.AuthorNames");

				var details = new StackLayout();
				var detailsTap = new TapGestureRecognizer();
				detailsTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "LO");
				details.GestureRecognizers.Add(detailsTap);

				var duration = new Label();
				duration.SetBinding(Label.TextProperty, "LO.Duration");

				var reasons = new ListView();
				// Reason is read from the item itself, not from its LO.
				reasons.SetBinding(ListView.ItemsSourceProperty, "Reason");

				var openTap = new TapGestureRecognizer();
				openTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "LO");
				thumbnail.GestureRecognizers.Add(openTap);

				var removeTap = new TapGestureRecognizer();
				removeTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
				tile.GestureRecognizers.Add(removeTap);

				var nameTap = new TapGestureRecognizer();
				nameTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "LO");
				name.GestureRecognizers.Add(nameTap);

				var iconTap = new TapGestureRecognizer();
				iconTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "LO");
				emptyTileIcon.GestureRecognizers.Add(iconTap);

				details.Children.Add(skills);
				details.Children.Add(datePublished);
				details.Children.Add(authors);
				details.Children.Add(authorsCompact);
				details.Children.Add(duration);
				details.Children.Add(reasons);

				card.Children.Add(thumbnail);
				card.Children.Add(tile);
				card.Children.Add(emptyTileIcon);
				card.Children.Add(emptyTileIconLarge);
				card.Children.Add(name);
				card.Children.Add(loading);
				card.Children.Add(enrollIcon);
				card.Children.Add(overlay);
				card.Children.Add(details);

				return card;
			});
		}

		private void CountChangedHandler(int count)
		{
		}
        protected override void OnAppearing()
		{
			base.OnAppearing();
			// The view model is sent on every appearance, not just the first.
			MessagingCenter.Send(this.ViewModel, Constants.ChangeBackground);
		}
		Point pt;
		string deviceModel = DependencyService.Get<IDeviceInfo>().Model;
		string manufaturer = DependencyService.Get<IDeviceInfo>().Manufacturer;

		private void CollectionView_ChildAdded(object sender, ElementEventArgs e)
		{
		   //do nothing
		}
		private void Carousel_ChildAdded(object sender, ElementEventArgs e)
		{
		   //do nothing
		}
		/// <summary>
		/// The side pane is toggled. While it is open the main content and chat are disabled, the
		/// notification is hidden and the side menu takes input. Closing reverses this and restores
		/// the background.
		/// </summary>
		private void Back_menu_Clicked(object sender, EventArgs e)
		{
			ViewModel.IsNavigationIconShownMobile = true;
			ViewModel.IsNavigationIconShown = true;
			if (!ViewModel.IsSideBarPaneOpen)
			{
				ViewModel.IsSideBarPaneOpen = true;
				ViewModel.AltText = NamedResources.MenuButtonLightHighContrast;
                ViewModel.SearchMenuIcon = NamedResources.SearchButtonDarkHighContrast;
				ViewModel.Heading = NamedResources.LearnerAppTitle;
				mainStackLayout.IsEnabled = false;
                Chat.IsEnabled = false;
                Notification.IsVisible = false;
				sidemenuStackLayout.IsEnabled = true;
			}
			else
			{
				ViewModel.IsSideBarPaneOpen = false;
                ViewModel.AltText = NamedResources.LeftArrow;
                ViewModel.SearchMenuIcon = NamedResources.SearchButtonLight;
				ViewModel.Heading = "";

				// BackgroundImage is used only when a first image attribute exists, otherwise the
				// bundled default image is used.
				if (ViewModel.IsFirstImageAttributeAvailable)
				{
					ViewModel.BackgroundImagePath = ViewModel.BackgroundImage;
				}
				else
				{
					ViewModel.BackgroundImagePath = "DefaultBackground.png";
				}

				mainStackLayout.IsEnabled = true;
				sidemenuStackLayout.IsEnabled = false;
                Chat.IsEnabled = true;
                Notification.IsVisible = true;

			}
		}
		/// <summary>
		/// The feedback popup is placed relative to the touched segment. X is always shifted 16
		/// left, and Y uses a different offset per orientation and device.
		/// </summary>
		private void ProgressRing_OnSegmentSelected(object sender, OxyPlot.SectionEventArgs e)
		{
			pt = e.CurrentPosition;

			// When this service reports true, the popup is lifted 305 above the touch point.
			if (DependencyService.Get<IDeviceOrientationService>().GetOrientationStatus())
			{
				InnerFeedbackViewBG.TranslationX = pt.X - 16;
				InnerFeedbackViewBG.TranslationY = pt.Y - 305;
			}
			else
			{
				// One device model gets its own vertical placement in the other orientation.
				if ((deviceModel == "SM-T560"))
				{
					// Below 250 the popup moves down by half the overshoot. For example, Y = 300
					// gives x = (250 - 300) / 2 = -25, so newY = 325. At 250 or less, Y is pinned
					// to 110.
					if (pt.Y > 250)
					{
						var newY = pt.Y;
						var x = ((250 - newY)) / 2;
						newY = pt.Y - x;
						InnerFeedbackViewBG.TranslationX = pt.X - 16;
						InnerFeedbackViewBG.TranslationY = newY;
					}
					else
					{
						InnerFeedbackViewBG.TranslationX = pt.X - 16;
						InnerFeedbackViewBG.TranslationY = 110;
					}
				}
				else
				{
					// All other devices lift the popup 170 above the touch point.
					InnerFeedbackViewBG.TranslationX = pt.X - 16;
					InnerFeedbackViewBG.TranslationY = pt.Y - 170;
				}
			}
		}

		/// <summary>
		/// This variant also shows the search item and the closing panel and hides the search bar
		/// on open. It does not touch the navigation icon flag for larger screens or the
		/// notification.
		/// </summary>
		private void Back_Menu_Clicked(object sender, EventArgs e)
		{
			ViewModel.IsNavigationIconShownMobile = true;
			if (!ViewModel.IsSideBarPaneOpen)
			{
				ViewModel.IsSideBarPaneOpen = true;
				ViewModel.AltText = NamedResources.MenuButtonLightHighContrast;
				SearchMenuItem.IsVisible = true;
				ViewModel.Heading = NamedResources.SideMenuOptionJourneysText;
				mainStackLayout.IsEnabled = false;
				Chat.IsEnabled = false;
				sidemenuStackLayout.IsEnabled = true;
				ViewModel.ShowClosingPanel = true;
				ViewModel.ShowSearchBar = false;
			}
			else
			{
				ViewModel.IsSideBarPaneOpen = false;
				ViewModel.AltText = NamedResources.LeftArrow;
				SearchMenuItem.IsVisible = false;
				ViewModel.Heading = "";
				ViewModel.ShowClosingPanel = false;

				if (ViewModel.IsFirstImageAttributeAvailable)
				{
					ViewModel.BackgroundImagePath = ViewModel.BackgroundImage;
				}
				else
				{
					ViewModel.BackgroundImagePath = "DefaultBackground.png";
				}

				mainStackLayout.IsEnabled = true;
				sidemenuStackLayout.IsEnabled = false;
				Chat.IsEnabled = true;

			}
		}
	}
}
