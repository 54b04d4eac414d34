using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ReactiveUI;
using XamForms.Controls;
using PanCardView;
using OxyPlot.Series;
using OxyPlot;
using OxyPlot.Axes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using DLToolkit.Forms.Controls;
using Xamarin.Forms.Internals;
using System.Reactive.Subjects;
using Plugin.Connectivity;
using ICSharpCode.SharpZipLib.Zip;
using FFImageLoading.Forms;
using FFImageLoading.Work;
using System.IO;
using Stream = System.IO.Stream;
using HtmlAgilityPack;
using CaptivatePrime.Keys;
using static CaptivatePrime.Helpers.WebServiceHelper;
using CaptivatePrime.Helpers;
using CaptivatePrime.ViewModels;
using CaptivatePrime.DataStore.Api;
using CaptivatePrime.Model;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using CaptivatePrime.Cells;
using Refit;
using CaptivatePrime.Custom;
using CaptivatePrime.Views;
using Microsoft.AppCenter;
using CaptivatePrime.PresentationHelpers;
using OxyPlot.Xamarin.Forms;
using FFImageLoading.Transformations;
using CaptivatePrime.ViewModels.Calendar;
using static CaptivatePrime.ViewModels.SettingsViewModel;

namespace CaptivatePrime
{
	[XamlCompilation (XamlCompilationOptions.Compile)]public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>
	{
		/// <summary>
		/// Dashboard page for HomeScreenImmersiveViewModel. The constructor must register the
		/// converter before InitializeComponent, because the XAML resolves
		/// "UriImageSourceConverter" from application resources while the page is being built.
		/// </summary>
		public HomeScreenImmersive ()
		{
			// This replaces any converter already stored under this key, once for every page
			// instance that is created.
			Application.Current.Resources["UriImageSourceConverter"] = new UriImageSourceConverter();
			InitializeComponent ();
			// Every binding and subscription made here is disposed through d when the page
			// deactivates, and made again on the next activation. Handlers added with += are not
			// covered by d.
			this.WhenActivated (d => {
				this.OneWayBind (ViewModel, vm => vm.collapsedCardCount, v => v.CardView.CollapsedCardCount).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.cardPositions, v => v.cardpositions.ItemsSource).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.statementList, v => v.cardhistory.ItemsSource).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.tileData, v => v.flowItems.ItemsSource).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.kpiTotalCount, v => v.kpiTotalCount.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.kpiUnreadCount, v => v.kpiUnreadCount.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.recommendations.IsItemsLoaded, v => v.homeleftframe.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.recommendations.RecommendationData, v => v.taskitem.ItemsSource).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.recommendations.RecommendationData, v => v.searchCollectionView.ItemsSource).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.recommendations.RecommendationData, v => v.taskitem2.ItemsSource).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.recommendations.IsItemsLoaded, v => v.homeructframe.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.courseGoals, v => v.course_goals.ItemsSource).DisposeWith (d);

				this.OneWayBind (ViewModel, vm => vm.graphPlot, v => v.barchart.Model).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.cardSkills, v => v.skillItemOverview.ItemsSource).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.calendarItems, v => v.calendar.Events).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.calendarItems, v => v.mobileMonthYearCalendar.Events).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.barSeries, v => v.stackedBarSeries.ItemsSource).DisposeWith (d);

				this.OneWayBind (ViewModel, vm => vm.kpiEnrolledCount, v => v.kpiEnrolledCount.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.assignedCount, v => v.kpiEnrolledCount1.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.enrolledCount, v => v.kpiEnrolledCount12.Text).DisposeWith (d);

				this.OneWayBind (ViewModel, vm => vm.kpiIncompleteCount, v => v.kpiCompletedCount.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.kpiIncompleteCount1, v => v.kpiCompletedCount1.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.kpiIncompleteCount12, v => v.kpiCompletedCount12.Text).DisposeWith (d);

				this.OneWayBind (ViewModel, vm => vm.kpiPendingApprovalCount, v => v.kpiPendingCount.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.noRecordmessage, v => v.nofoundrecords.Text).DisposeWith (d);
				// The enum name is shown without its "SortBy_" prefix. For example, a value named
				// SortBy_Title is displayed as "Title".
				this.OneWayBind (ViewModel, vm => vm.homeScreenFilter.RecentActivityOrderTarget, v => v.SortModeLabel.Text, x => x.ToString().Replace("SortBy_","")).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.homeScreenFilter.SortModeRecommendations, v => v.SortModeLabelRecommendations.Text, x => x.ToString().Replace("SortBy_","")).DisposeWith (d);

				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.SortByTitle, v => v.sortbytitle.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.SortByTasks, v => v.sortbytasks.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.SortByType, v => v.sortbytype.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.SortByStartDate, v => v.sortbystartdate.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.SortByRecentlyAdded, v => v.sortbyrecentlyadded.Text).DisposeWith (d);

				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.SortByType, v => v.sortbytype1.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.SortByDueDate, v => v.sortbyduedate.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.FilterCourses, v => v.filteroptions.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.ClearFilterText, v => v.clearFilters.Text).DisposeWith (d);

				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePageCompletedText, v => v.kpiEnrolledCountLabel.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePageAssignedText, v => v.kpiEnrolledCount1Label.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePageEnrolledText, v => v.kpiEnrolledCount12Label.Text).DisposeWith (d);

				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePageIncompleteText, v => v.kpiCompletedCountLabel.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePageIncompleteText, v => v.kpiCompletedCount1Label.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePageOverdueText, v => v.kpiCompletedCount12Label.Text).DisposeWith (d);

				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePagePendingApprovalText, v => v.kpiPendingCountLabel.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePageReportedLabel, v => v.kpiTotalCountLabel.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.UnreadMessagesLabel, v => v.kpiUnreadCountLabel.Text).DisposeWith (d);

				this.OneWayBind (ViewModel, vm => vm.UserEnrollments, v => v.RecentActivitiesListView.ItemsSource).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.openAllTasks, v => v.viewAllTasksArea.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.homeScreenFilter.DropdownOptions, v => v.ContentListView.ItemsSource).DisposeWith (d);

				this.OneWayBind (ViewModel, vm => vm.NotificationItems, v => v.NotificationLstView.ItemsSource).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.loggedInUserName, v => v.UserNameLabel.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.loggedInUserRole, v => v.UserTypeLabel.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.loggedInUserName, v => v.UserNameLable.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.loggedInUserRole, v => v.UserTypeLabel1.Text).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.UserImageUrl, v => v.UserImage.Source).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.UserImageUrl, v => v.UserImage1.Source).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.UserImageUrlMobile, v => v.UserImageMobileRecommendations.Source).DisposeWith (d);
				// Both recommendation dialogs receive the same recommendations object, so paging
				// or clearing through one of them is visible in the other.
				this.OneWayBind (ViewModel, vm => vm.recommendations, v => v.viewAllRecommendations2.RecommendationList).DisposeWith(d);
				this.OneWayBind (ViewModel, vm => vm.recommendations, v => v.ViewRecommendationsMobile.RecommendationList).DisposeWith(d);

				// Settings.CAP2 is read on each activation. When it is false, FavoriteLstView
				// keeps whatever ItemsSource it already has.
				if (Settings.CAP2) {
					this.OneWayBind (ViewModel, vm => vm.favoritesItems, v => v.FavoriteLstView.ItemsSource).DisposeWith (d);

				}
				this.OneWayBind (ViewModel, vm => vm.openAllTasks, v => v.viewAllTasksArea1.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.openAllTasks, v => v.statemenrView.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.openAllTasks, v => v.statemenrViewPrimary.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.UserEnrollments, v => v.UserEnrollLstView.ItemsSource).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.RecommendationText, v => v.recommendationText.Text).DisposeWith (d);

				this.OneWayBind (ViewModel, vm => vm.isLoading, v => v.academyLoadingOverlay1.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.isLoading, v => v.ActivityIndicatorRecommendations.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.isLoading, v => v.ActivityIndicatorRecommendations.IsRunning).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.isLoading1, v => v.kpiLoading.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.isLoading1, v => v.kpiLoading1.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.isLoading1, v => v.kpiLoading2.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.SoftSkillsLoading, v => v.SoftSkillsLoading.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.UserEnrollmentsInProgress, v => v.iProgressLstView.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.UserEnrollments1InProgress, v => v.iProgressLstView1.IsVisible).DisposeWith (d);
				// An ItemsSource stays bound to the collection it was given. Count-based
				// visibility like this is recomputed only when the property is assigned a new
				// collection, not when items are added to or removed from that same collection.
				this.OneWayBind (ViewModel, vm => vm.UserEnrollments, v => v.iRecentActivitiesListView.IsVisible, x => x.Count > 0).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.SoftSkillsItems, v => v.SoftSkillsListView.IsVisible, x => x.Count > 0).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.UserEnrollments1, v => v.iRecentActivitiesListView1.IsVisible, x => x.Count > 0).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.isLoading2, v => v.NotificationProgressBar.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.isLoading3, v => v.RecommendationsFullLoading.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.ShowActivities, v => v.taskbutton.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.ShowActivities, v => v.taskbutton1.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.ShowActivities1, v => v.dashboardbutton.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.ShowActivities1, v => v.dashboardbutton1.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.ShowRecentActivity, v => v.recentactivitybutton.IsVisible).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.ShowRecentActivity, v => v.recentactivitybutton1.IsVisible).DisposeWith (d);

				// This is the inverse of the Count > 0 binding above, so at any one time either
				// the list or the empty-state label is shown.
				this.OneWayBind (ViewModel, vm => vm.UserEnrollments, v => v.adddmyinlabel.IsVisible, x => x.Count==0).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.UserEnrollments1, v => v.adddmyinlabel1.IsVisible, x => x.Count==0).DisposeWith (d);

				this.OneWayBind (ViewModel, vm => vm.UserEnrollments, v => v.browsecoursedummytext.IsVisible, x => x.Count==0).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.UserEnrollments, v => v.browsecoursedummybutton.IsVisible, x => x.Count==0).DisposeWith (d);

				// The selector also reads the page's SoftSkillsItems, but it is evaluated only
				// when UserEnrollments changes. A later change to the soft skills alone does not
				// update this label.
				this.OneWayBind (ViewModel, vm => vm.UserEnrollments, v => v.addsomesoftskillinlabel.IsVisible, x => x.Count==0 && SoftSkillsItems.Count<2).DisposeWith (d);
				// Because this is outside the disposable d, each activation adds another handler.
				// After n activations, one OpenAllView event runs HandleClick n times.
				this.ViewRecommendationsMobile.OpenAllView += HandleClick;
				// The next page is awaited before the full list opens, so the dialog opens with
				// that page already in place. If LoadNextPage fails, the list is not opened.
				this.viewRecommendationBtn.Subscribe (async _ => {
					await ViewModel.recommendations.LoadNextPage.Execute ();
					await ViewModel.openAllRecommendations.Execute ();
				}).DisposeWith (d);
				this.OneWayBind (ViewModel, vm => vm.NoOfDaysLeftforSubscriptionText, v => v.NoOfDaysLeftforSubscriptionText.Text).DisposeWith (d);
				// Under this setting the three logos are hidden on every activation. Nothing in
				// this page makes them visible again.
				if (Settings.AzureB2CBelviTro)
				{
					Cloudkarafka.IsVisible = false;
					MobiLogo.IsVisible = false;
					MSLogo.IsVisible = false;
				}
			});

			// The chart is built here, after InitializeComponent, so that barchart exists. Once a
			// view model is active, the graphPlot binding replaces this model.
			var activitiesBarChartModel = new PlotModel ();
			barchart.Model = activitiesBarChartModel;
			barchart.BackgroundColor = Color.FromHex (Constants.LINECHARTCOLOR);
			activitiesBarChartModel.TextColor = OxyColors.White;
			activitiesBarChartModel.TitleColor = OxyColors.White;
			// Making the plot border transparent leaves only the page background around the plot
			// area.
			activitiesBarChartModel.PlotAreaBorderColor = Color.Transparent.ToOxyColor();
			activitiesBarChartModel.IsLegendVisible = true;

			// IntervalLength is in device-independent units, so with a 600-unit tall plot area the
			// value axis shows roughly three major steps.
			var valueAxis = new LinearAxis { Position = AxisPosition.Left, FontSize = 12, IntervalLength = 200 };
			activitiesBarChartModel.Axes.Add (valueAxis);

			var categoryAxis = new CategoryAxis { Position = AxisPosition.Bottom, FontSize = 12,StringFormat="3"} ;
			activitiesBarChartModel.Axes.Add (categoryAxis);
		}
		/// <summary>
		/// This is set from outside the page. The event handlers below assume it is non-null when
		/// they run.
		/// </summary>
		public HomeScreenImmersiveViewModel ViewModel { get; set; }

		/// <summary>
		/// The filter options are handled entirely in the view model. The page only forwards the
		/// tap.
		/// </summary>
		public void FilterButtonClicked (object sender, EventArgs args)
		{
			ViewModel.filterOptions();
		}

		/// <summary>
		/// Opens the full recommendation list starting from an empty RecommendationAllData. The
		/// cast assumes the last child of the page is a ViewAllRecommendationDialog and throws
		/// InvalidCastException otherwise. It throws ArgumentOutOfRangeException if the page has no
		/// children.
		/// </summary>
		public void HandleClick (object sender, EventArgs args)
		{
			// The list is cleared before the dialog is flagged open, so the dialog never shows
			// results left over from an earlier opening.
			ViewModel.recommendations.RecommendationAllData.Clear ();
			((ViewAllRecommendationDialog) this.Children[Children.Count - 1]).IsAllRecommendationOpen = true;
		}

		/// <summary>
		/// Clears the filter options.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="args">Arguments.</param>
		public void ClearFilters(object sender, EventArgs args)
		{
			// The filters are reset in the view model, and the bound labels and lists then update
			// through their bindings.
			ViewModel.clearFilters();   
		}
    }
}
