/*
 * Code-behind of the immersive home page: it binds view-model values to the XAML controls through
 * ReactiveUI, builds several list cards in code as data templates, and handles taps on the
 * masthead, calendar, side menu and team lists. The constructor makes one
 * HomeScreenImmersiveViewModel both the BindingContext and the ViewModel, then registers several
 * WhenActivated blocks whose bindings end on deactivation. The account's page setting is parsed
 * into widget flags on that view model. Each appearance restores the background, rebuilds one card
 * template, refreshes the view model and may restore a saved scroll offset; subscriptions made
 * then live in one CompositeDisposable that is cleared on disappearance. Card templates take their
 * commands from the BindingContext of named lists, so those lists must exist before any cell is
 * created.
 */
using System;
using CaptivatePrime.ViewModels;
using Newtonsoft.Json.Linq;
using Splat;
using Xamarin.Forms;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using ReactiveUI;
using XamForms.Controls;
using CaptivatePrime.Model;
using Xamarin.Forms.Xaml;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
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
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Refit;
using CaptivatePrime.Views;
using Microsoft.AppCenter;
using OxyPlot.Xamarin.Forms;
using FFImageLoading.Transformations;
using Xamarin.Forms.PlatformConfiguration;
using CaptivatePrime.Resources;
using Akavache;
using System.Threading.Tasks;
using FFImageLoading;
using CaptivatePrime;
using System.Runtime.CompilerServices;
using ReactiveUI.Legacy;
using static CaptivatePrime.ViewModels.HomeScreenImmersiveViewModel;
using System.ComponentModel;
using System.Collections.Generic;
using CaptivatePrime.Services.Api;
using IPlatformServices = CaptivatePrime.Services.IPlatformServices;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>, IActivatable
    {
        /// <summary>
        /// Tap handler of every masthead cell. It ignores the sender and plays
        /// ViewModel.SelectedMastHeadItem, so the carousel's current selection decides what plays,
        /// not the tapped cell. Only the first ContentMetaData entry is read. A VIDEO or AUDIO item
        /// without a VideoUrl has its address looked up first; if VideoUrl is still null after
        /// that, nothing is opened.
        /// </summary>
        private async void PlayVideo_Tapped(object sender, EventArgs e)
        {
            var platform = DependencyService.Get<IPlatformServices>();
            // ContentType is compared case-sensitively with exactly "VIDEO" or "AUDIO". Any other
            // type skips the lookup here and later reaches neither playback branch. When
            // SelectedMastHeadItem is null, every ?. comparison in this method is false.
            if(ViewModel.SelectedMastHeadItem?.ContentMetaData[0].ContentType == "VIDEO" || ViewModel.SelectedMastHeadItem?.ContentMetaData[0].ContentType == "AUDIO")
            {
                if (ViewModel.SelectedMastHeadItem?.ContentMetaData[0].VideoUrl == null)
                {
                    // The video's address is looked up before the checks below read it.
                    await Helper.Instance.GetVideosForMastheadAnnouncement(ViewModel.SelectedMastHeadItem);
                }
            }

            
            // The navigation service comes from Splat's mutable locator. Only the non-Android
            // branches below use it.
            var nav = Locator.CurrentMutable.GetService<INavigationService>();
            // This flag is set before either playback path runs, so it is set even when nothing
            // plays, for example when SelectedMastHeadItem is null or VideoUrl stays null.
            ViewModel.shouldNotRefreshOnAppearing = true;
            if (ViewModel.SelectedMastHeadItem?.ContentMetaData[0].ContentType == "VIDEO")
            {
                if (ViewModel.SelectedMastHeadItem?.ContentMetaData[0].VideoUrl != null)
                {

                    // Android hands the URL to the platform service's own player. Other platforms
                    // open the same URL in a modal web page.
                    if (Device.RuntimePlatform == "Android")
                    {
                        // The second argument is false for video and true for audio. That flag is
                        // the only difference between this call and the audio branch below.
                        platform?.PlayVideo(ViewModel.SelectedMastHeadItem?.ContentMetaData[0].VideoUrl, false);
                    }
                    else
                    {
                        // PushModalAsync is not awaited, so the handler returns while the modal
                        // page is still opening.
                        nav.PushModalAsync(new WKWebPageViewModel(ViewModel.SelectedMastHeadItem?.ContentMetaData[0].VideoUrl));
                    }

                }

            }
            else if (ViewModel.SelectedMastHeadItem?.ContentMetaData[0].ContentType == "AUDIO")
            {
                if (ViewModel.SelectedMastHeadItem?.ContentMetaData[0].VideoUrl != null)
                {
                    if (Device.RuntimePlatform == "Android")
                    {
                        // Audio reads the same VideoUrl field as video; only the flag passed to
                        // the player changes.
                        platform?.PlayVideo(ViewModel.SelectedMastHeadItem?.ContentMetaData[0].VideoUrl, true);
                    }
                    else
                    {
                        nav.PushModalAsync(new WKWebPageViewModel(ViewModel.SelectedMastHeadItem?.ContentMetaData[0].VideoUrl));
                    }
                }
            }
        }

        /// <summary>
        /// The calendar date whose events are listed; the DateTime default when none is.
        /// </summary>
        DateTime? selectedDate;

        /// <summary>
        /// The date click works as a toggle. Clicking the date already held in selectedDate resets
        /// it to default(DateTime) and loads nothing. Clicking any other date stores it and asks
        /// the view model for that day's events. Example: click day A and A's events load; click A
        /// again and it clears; click A a third time and it loads again.
        /// </summary>
        async void ccControls_DateClicked(object sender, System.EventArgs e)
        {
            // The sender must be the Calendar control. Its SelectedDate is read before the popups
            // are reset.
            var date = ((Calendar)sender).SelectedDate;


            // Any open event popup or empty-calendar popup is hidden first, on both the select
            // path and the clear path.
            resetCalendarPopup();

            // selectedDate is a nullable DateTime, and Equals compares the stored value. A second
            // click on the same value therefore matches, and the method returns early.
            if (selectedDate.Equals(date))
            {
                selectedDate = new DateTime();
                return;
            }

            selectedDate = date;


            // Reached only for a newly selected date. The view model receives the calendar's value
            // unchanged.
            ViewModel.AddEventsForSelectedDate(date);

        }

        /// <summary>
        /// A tap on the content area closes both calendar popups.
        /// </summary>
        async void ContentViewTapped(object sender, System.EventArgs e)
        {
            this.resetCalendarPopup();
        }

        /// <summary>
        /// Any scroll closes the calendar popups and hides the page's loading indicator.
        /// OnAppearing can show that indicator through ShowLoader.
        /// </summary>
        async void LayoutScrolled(object sender, ScrolledEventArgs e)
        {
            this.resetCalendarPopup();

            if (Loading.IsVisible == true)
            {
                Loading.IsVisible = false;
            }

        }

        /// <summary>
        /// The date, tap and scroll handlers all call this. Each popup is hidden only if it is
        /// showing, so a call with both closed changes nothing.
        /// </summary>
        void resetCalendarPopup()
        {
            if (ShowEvent.IsVisible == true)
            {
                ShowEvent.IsVisible = false;
            }

            if (EmptyCalendar.IsVisible == true)
            {
                EmptyCalendar.IsVisible = false;
            }
        }

        /// <summary>
        /// Reads the page-setting JSON text. ps must be a JSON object, or JObject.Parse throws. It
        /// needs a "widgets" entry; each child of that entry is enumerated again to reach widget
        /// objects that carry a "widgetRef" string. A new AdminWidgetSettings replaces the view
        /// model's previous one on every call, so flags from an earlier parse do not carry over.
        /// Example: one group holding a masthead ref and a calendar ref sets HasMastHead and
        /// HasCalendar and sets no other flag.
        /// </summary>
        private void parsePageSetting(string ps)
        {
            JObject pageSettings = JObject.Parse(ps);
            var widgets = pageSettings["widgets"];
            ViewModel.AdminWidgetSettingsModel = new AdminWidgetSettings();
            foreach (var devicewidget in widgets)
            {
                // Each continue moves on to the next widget after a known widgetRef, so later
                // widgets in the same device group are also read; unknown refs are skipped and the
                // scan continues.
                foreach (var widget in devicewidget)
                {
                    // A widget without widgetRef gives null and is skipped. The string Equals used
                    // below is ordinal and case-sensitive, so a ref with different casing matches
                    // no branch.
                    var widgetRef = widget["widgetRef"]?.ToString();
                    if (widgetRef != null)
                    {
                        // Each ref must match a whole string exactly. Setting a flag twice, for
                        // example when a ref appears in two device groups, has the same effect as
                        // setting it once.
                        if (widgetRef.Equals("com.adobe.captivateprime.lostrip.mylearning"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasMyLearning = true;
                            continue;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.lostrip.myinterest"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasSkillReco = true;
                            continue;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.lostrip.adminreco"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasAdminReco = true;
                            continue;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.lostrip.trending"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasPeerReco = true;
                            continue;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.masthead"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasMastHead = true;
                            continue;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.calendar"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasCalendar = true;
                            continue;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.leaderboard"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasLeaderBoard = true;
                            continue;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.social"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasSocial = true;
                            // For the social widget, HasSocial is set first.
                            // ShouldShowSocialWidget then follows the stored account's
                            // EnableSocialLearning, and stays as it was when no account is stored.
                            var account = DataStore.Instance.getAccountInfoIfExistsSync();
                            if (account == null)
                                continue;
                            ViewModel.ShouldShowSocialWidget = account.EnableSocialLearning;
                            continue;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.lostrip.browsecatalog"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasBrowseCatalog = true;
                            continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dashboard page for HomeScreenImmersiveViewModel. The constructor must register the
        /// converter before InitializeComponent, because the XAML resolves
        /// "UriImageSourceConverter" from application resources while the page is being built.
        /// showSkeleton goes to the view model, which then shows placeholders until the first data
        /// arrives (the drawer and the home-page reset pass true).
        /// </summary>
        public HomeScreenImmersive (bool showSkeleton = false)
        {
            // Assigning by key replaces any converter already stored under that key, so each new
            // page puts its own instance into the application-wide dictionary.
            Application.Current.Resources["UriImageSourceConverter"] = new UriImageSourceConverter();
            InitializeComponent ();
            // The same instance serves as the XAML binding context and as the ReactiveUI
            // ViewModel. The Init methods below register blocks that read ViewModel, and
            // parsePageSetting writes into it, so this assignment must come before them.
            BindingContext = ViewModel = new HomeScreenImmersiveViewModel(showSkeleton);
            // Each Init method registers its own WhenActivated block, and all registered blocks
            // run on each activation. InitMasthead also does one-time list setup right now, during
            // construction.
            InitMasthead();
            InitScrollToFirstCard();
            InitAnnouncementCards();
            InitAppearedFlag();
            // The account's page setting names the widgets that the page loads and shows.
            var account = DataStore.Instance.getAccountInfoIfExistsSync();
            // When no account is stored or PageSetting is empty, parsing is skipped, and
            // AdminWidgetSettingsModel stays as the view model built it.
            if (!string.IsNullOrEmpty(account?.PageSetting))
            {
                parsePageSetting(account.PageSetting);
            }
            // Each list takes the card template that binds its commands through that list.
            masthead_ann.ItemTemplate = new DataTemplate(LoadMastheadAnnouncementTemplate);
            RecentlyVisitedList_rv.ItemTemplate = LoadRecentlyVisitedTemplate();
            RecoInterestList_rc.ItemTemplate = LoadDataTemplate();
            RecoPeerList_rc.ItemTemplate = LoadRecommendationCardTemplate();
            // The admin list builds its cells directly from CreateRecommendationCard, a view
            // factory called once per cell. The other lists receive DataTemplate objects built by
            // their helper methods.
            RecoAdminList_rc.ItemTemplate = new DataTemplate(CreateRecommendationCard);
            browseByCatalog.ItemTemplate = CreateCatalogTemplate();
            LeaderboardList.ItemTemplate = CreateLeaderboardItemTemplate();
            // ft's template builder gets the page as its only parent. Its rows can then find
            // popup_calendar in the page's XAML name scope, and resources through the page's
            // dictionary.
            popup_calendar.ItemTemplate = new DataTemplate(new ft { parentValues = new object[] { this } }.LoadDataTemplate);
            // Runs on each activation. Every binding or subscription passed to DisposeWith(d) ends
            // on deactivation and is created again on the next activation.
            this.WhenActivated (d => {
                this.OneWayBind (ViewModel, vm => vm.cardPositions, v => v.cardpositions.ItemsSource).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.statementList, v => v.cardhistory.ItemsSource).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.tileData, v => v.flowItems.ItemsSource).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.kpiTotalCount, v => v.kpiTotalCount.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.kpiUnreadCount, v => v.kpiUnreadCount.Text).DisposeWith (d);
                // IsItemsLoaded drives the visibility of two frames, and RecommendationData feeds
                // three item lists, so these views stay in step.
                this.OneWayBind (ViewModel, vm => vm.recommendations.IsItemsLoaded, v => v.homeleftframe.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.recommendations.RecommendationData, v => v.taskitem.ItemsSource).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.recommendations.RecommendationData, v => v.searchCollectionView.ItemsSource).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.recommendations.RecommendationData, v => v.taskitem2.ItemsSource).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.recommendations.IsItemsLoaded, v => v.homeructframe.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.courseGoals, v => v.course_goals.ItemsSource).DisposeWith (d);

                this.OneWayBind (ViewModel, vm => vm.SoftSkillsItems, v => v.skillItemOverview.ItemsSource).DisposeWith (d);
                // Attendances supplies the special dates of both calendars, the full one and the
                // mobile month-year one.
                this.OneWayBind (ViewModel, vm => vm.Attendances, v => v.calendar.SpecialDates).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.Attendances, v => v.mobileMonthYearCalendar.SpecialDates).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.barSeries, v => v.stackedBarSeries.ItemsSource).DisposeWith (d);

                // The pairing goes by binding, not by control name. kpiEnrolledCount shows
                // kpiEnrolledCount and is labelled with the completed text; kpiEnrolledCount1
                // shows assignedCount; kpiEnrolledCount12 shows enrolledCount.
                this.OneWayBind (ViewModel, vm => vm.kpiEnrolledCount, v => v.kpiEnrolledCount.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.assignedCount, v => v.kpiEnrolledCount1.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.enrolledCount, v => v.kpiEnrolledCount12.Text).DisposeWith (d);

                // Likewise, the kpiCompletedCount controls show the three incomplete counts. Their
                // labels further down are the incomplete text twice and then the overdue text.
                this.OneWayBind (ViewModel, vm => vm.kpiIncompleteCount, v => v.kpiCompletedCount.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.kpiIncompleteCount1, v => v.kpiCompletedCount1.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.kpiIncompleteCount12, v => v.kpiCompletedCount12.Text).DisposeWith (d);

                this.OneWayBind (ViewModel, vm => vm.kpiPendingApprovalCount, v => v.kpiPendingCount.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.noRecordmessage, v => v.nofoundrecords.Text).DisposeWith (d);
                // The filter value is turned into text and the SortBy_ prefix is removed. For
                // example, a value whose text is SortBy_X is shown as X.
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

                // The localized labels for the six KPI numbers are bound here. Each label name
                // carries its number's name plus Label.
                this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePageCompletedText, v => v.kpiEnrolledCountLabel.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePageAssignedText, v => v.kpiEnrolledCount1Label.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePageEnrolledText, v => v.kpiEnrolledCount12Label.Text).DisposeWith (d);

                this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePageIncompleteText, v => v.kpiCompletedCountLabel.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePageIncompleteText, v => v.kpiCompletedCount1Label.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePageOverdueText, v => v.kpiCompletedCount12Label.Text).DisposeWith (d);

                this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePagePendingApprovalText, v => v.kpiPendingCountLabel.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.HomePageReportedLabel, v => v.kpiTotalCountLabel.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.language.languageLocalization.UnreadMessagesLabel, v => v.kpiUnreadCountLabel.Text).DisposeWith (d);

                // UserEnrollments feeds this list and UserEnrollLstView below. It also drives
                // several empty-state views through count converters.
                this.OneWayBind (ViewModel, vm => vm.UserEnrollments, v => v.RecentActivitiesListView.ItemsSource).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.openAllTasks, v => v.viewAllTasksArea.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.homeScreenFilter.DropdownOptions, v => v.ContentListView.ItemsSource).DisposeWith (d);

                this.OneWayBind (ViewModel, vm => vm.Announcements, v => v.NotificationLstView.ItemsSource).DisposeWith (d);
                // Name, role and picture each appear in two places, on the desktop-style header
                // and its duplicate. The mobile recommendations picture uses its own URL property.
                this.OneWayBind (ViewModel, vm => vm.loggedInUserName, v => v.UserNameLabel.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.loggedInUserRole, v => v.UserTypeLabel.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.loggedInUserName, v => v.UserNameLable.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.loggedInUserRole, v => v.UserTypeLabel1.Text).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.UserImageUrl, v => v.UserImage.Source).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.UserImageUrl, v => v.UserImage1.Source).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.UserImageUrlMobile, v => v.UserImageMobileRecommendations.Source).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.recommendations, v => v.viewAllRecommendations2.RecommendationList).DisposeWith(d);
                this.OneWayBind (ViewModel, vm => vm.recommendations, v => v.ViewRecommendationsMobile.RecommendationList).DisposeWith(d);

                // Settings.CAP2 is read at each activation. The favorites list is bound only when
                // the setting was true at the last activation.
                if (Settings.CAP2) {
                    this.OneWayBind (ViewModel, vm => vm.favoritesItems, v => v.FavoriteLstView.ItemsSource).DisposeWith (d);

                }
                this.OneWayBind (ViewModel, vm => vm.openAllTasks, v => v.viewAllTasksArea1.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.openAllTasks, v => v.statemenrView.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.openAllTasks, v => v.statemenrViewPrimary.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.UserEnrollments, v => v.UserEnrollLstView.ItemsSource).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.recommendationBasedOnSkillTitle, v => v.recommendationText.Text).DisposeWith (d);

                // IsRecommendationLoading drives an overlay, an indicator's visibility and
                // spinning, and the full-page recommendations loading view further down.
                this.OneWayBind (ViewModel, vm => vm.IsRecommendationLoading, v => v.academyLoadingOverlay1.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.IsRecommendationLoading, v => v.ActivityIndicatorRecommendations.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.IsRecommendationLoading, v => v.ActivityIndicatorRecommendations.IsRunning).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.isLoading1, v => v.kpiLoading.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.isLoading1, v => v.kpiLoading1.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.isLoading1, v => v.kpiLoading2.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.IsLoading, v => v.SoftSkillsLoading.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.UserEnrollmentsInProgress, v => v.iProgressLstView.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.UserEnrollments1InProgress, v => v.iProgressLstView1.IsVisible).DisposeWith (d);
                // Count converters turn a collection into visibility. A list shows when it has at
                // least one item, and the empty-state views below show when it has none.
                this.OneWayBind (ViewModel, vm => vm.UserEnrollments, v => v.iRecentActivitiesListView.IsVisible, x => x.Count > 0).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.SoftSkillsItems, v => v.SoftSkillsListView.IsVisible, x => x.Count > 0).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.UserEnrollments1, v => v.iRecentActivitiesListView1.IsVisible, x => x.Count > 0).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.IsAnnouncementLoading, v => v.NotificationProgressBar.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.IsRecommendationLoading, v => v.RecommendationsFullLoading.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.ShowActivities, v => v.taskbutton.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.ShowActivities, v => v.taskbutton1.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.ShowActivities1, v => v.dashboardbutton.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.ShowActivities1, v => v.dashboardbutton1.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.ShowRecentActivity, v => v.recentactivitybutton.IsVisible).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.ShowRecentActivity, v => v.recentactivitybutton1.IsVisible).DisposeWith (d);

                // Count==0: these prompts show only while the matching enrollment collection is
                // empty.
                this.OneWayBind (ViewModel, vm => vm.UserEnrollments, v => v.adddmyinlabel.IsVisible, x => x.Count==0).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.UserEnrollments1, v => v.adddmyinlabel1.IsVisible, x => x.Count==0).DisposeWith (d);

                this.OneWayBind (ViewModel, vm => vm.UserEnrollments, v => v.browsecoursedummytext.IsVisible, x => x.Count==0).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.UserEnrollments, v => v.browsecoursedummybutton.IsVisible, x => x.Count==0).DisposeWith (d);

                // The binding watches UserEnrollments only. SoftSkillsItems is read inside the
                // converter, so a change to the skills alone does not re-evaluate it. Example: 0
                // enrollments and 1 skill shows the label; 0 enrollments and 2 skills hides it.
                this.OneWayBind (ViewModel, vm => vm.UserEnrollments, v => v.addsomesoftskillinlabel.IsVisible, x => x.Count==0 && ViewModel.SoftSkillsItems.Count<2).DisposeWith (d);
                this.ViewRecommendationsMobile.OpenAllView += HandleClick;
                // The next page of recommendations is awaited before OpenSkillReco runs, so the
                // two commands run in that order on every click.
                Observable.FromEventPattern (viewRecommendationBtn, nameof (Button.Clicked)).Subscribe (async _ => {
                    await ViewModel.recommendations.LoadNextPage.Execute ();
                    await ViewModel.OpenSkillReco.Execute ();
                }).DisposeWith (d);
                this.OneWayBind (ViewModel, vm => vm.NoOfDaysLeftforSubscriptionText, v => v.NoOfDaysLeftforSubscriptionText.Text).DisposeWith (d);
                // When this setting is on, three logo views are hidden again on each activation.
                if (Settings.AzureB2CBelviTro)
                {
                    Cloudkarafka.IsVisible = false;
                    MobiLogo.IsVisible = false;
                    MSLogo.IsVisible = false;
                }
            });

            // The chart is built here, after InitializeComponent, so that barchart exists. Its bars
            // are the view model's barSeries, bound to stackedBarSeries above.
            var activitiesBarChartModel = new PlotModel ();
            // The model is attached first. The colours, axes and series below are then set on that
            // same instance.
            barchart.Model = activitiesBarChartModel;
            barchart.BackgroundColor = Color.FromHex (Constants.LINECHARTCOLOR);
            activitiesBarChartModel.TextColor = OxyColors.White;
            activitiesBarChartModel.TitleColor = OxyColors.White;
            // Color.Transparent becomes an OxyColor through the Xamarin.Forms ToOxyColor
            // extension, which hides the plot-area border.
            activitiesBarChartModel.PlotAreaBorderColor = Color.Transparent.ToOxyColor();
            activitiesBarChartModel.IsLegendVisible = true;

            // Values go on the left axis. IntervalLength 200 asks OxyPlot for about one major step
            // per 200 screen units of axis length.
            var valueAxis = new LinearAxis { Position = AxisPosition.Left, FontSize = 12, IntervalLength = 200 };
            activitiesBarChartModel.Axes.Add (valueAxis);

            // Categories run along the bottom axis. The StringFormat text is passed to OxyPlot as
            // given.
            var categoryAxis = new CategoryAxis { Position = AxisPosition.Bottom, FontSize = 12,StringFormat="3"} ;
            activitiesBarChartModel.Axes.Add (categoryAxis);
            // The stacked series field is the chart's only series. Its ItemsSource is bound to
            // barSeries on each activation, so the bars follow that view-model value.
            activitiesBarChartModel.Series.Add (stackedBarSeries);
        }
        /// <summary>
        /// Delegates to the view model; the page adds no logic here.
        /// </summary>
        public void FilterButtonClicked (object sender, EventArgs args)
        {
            ViewModel.filterOptions();
        }

        /// <summary>
        /// Opens the all-recommendations dialog with an empty list. The constructor routes
        /// ViewRecommendationsMobile's OpenAllView event here. RecommendationAllData is cleared
        /// first, then the dialog is taken as the last child of the page's root Grid. The root must
        /// stay a Grid and the dialog its last child; otherwise one of the casts throws
        /// InvalidCastException.
        /// </summary>
        public void HandleClick (object sender, EventArgs args)
        {
            ViewModel.recommendations.RecommendationAllData.Clear ();
            var root = (Grid) Content;
            ((ViewAllRecommendationDialog) root.Children[root.Children.Count - 1]).IsAllRecommendationOpen = true;
        }

        /// <summary>
        /// Clears the filter options.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="args">Arguments.</param>
        public void ClearFilters(object sender, EventArgs args)
        {
            ViewModel.clearFilters();   
        }

        /// <summary>
        /// Backs the ViewModel property with a one-way default of null. Storing the view model here
        /// means each change raises the page's PropertyChanged, which ReactiveUI's bindings and
        /// WhenAnyValue observe.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(
          nameof(ViewModel),
          typeof(HomeScreenImmersiveViewModel),
          typeof(HomeScreenImmersive),
          null,
          BindingMode.OneWay,
          null, null);

        /// <summary>
        /// Builds one masthead cell from three layers: a full-size image, a video overlay and a
        /// Learn More holder. Each layer covers the whole cell through proportional bounds
        /// (0,0,1,1). The first ContentMetaData entry's IsImageVisible and IsVideoVisible decide
        /// whether the image or the overlay shows.
        /// </summary>
        View LoadMastheadAnnouncementTemplate()
        {
        #region 🔹🔹🔹 HOME PAGE MASTHEAD ANNOUNCEMENTS IMPLEMENTATION 🔹🔹🔹
        var mastheadViewHISVM = new AbsoluteLayout
        {
            Padding = new Thickness(0, 0, 0, 20)
        };

        // A tap anywhere in the cell goes to PlayVideo_Tapped. That handler plays the view model's
        // selected masthead item, not the tapped cell's data.
        var tapRecogniser = new TapGestureRecognizer();
        tapRecogniser.Tapped += PlayVideo_Tapped;
        mastheadViewHISVM.GestureRecognizers.Add(tapRecogniser);

   

        //🔸 CACHE IMAGE VIEW
        var contentImage = new CachedImage
        {
            DownsampleToViewSize = true,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Aspect=Aspect.AspectFill
        };
        // Both paths read only the first ContentMetaData entry of the cell's item.
        contentImage.SetBinding(CachedImage.SourceProperty, "ContentMetaData[0].ContentUrl");
        contentImage.SetBinding(VisualElement.IsVisibleProperty, "ContentMetaData[0].IsImageVisible");
        AbsoluteLayout.SetLayoutFlags(contentImage, AbsoluteLayoutFlags.All);
        AbsoluteLayout.SetLayoutBounds(contentImage, new Rectangle(0, 0, 1, 1));
        mastheadViewHISVM.Children.Add(contentImage);



        //🔸 OVERLAY FOR PLAYBACK.
        var thumbnailImage = new CachedImage
        {
            DownsampleToViewSize = true,
            HeightRequest = 120,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Aspect = Aspect.AspectFill
        };
        // Row 0, column 0 puts the thumbnail and the play icon in the same single cell. The icon
        // is added after the thumbnail, so it is drawn over it.
        Grid.SetRow(thumbnailImage, 0);
        Grid.SetColumn(thumbnailImage, 0);
        thumbnailImage.SetBinding(CachedImage.SourceProperty, "ContentMetaData[0].ThumbnailUrl");

        var audio_popup = new CachedImage
        {

            Source = "mobile_audio_play.png",
            HorizontalOptions=LayoutOptions.CenterAndExpand,
            VerticalOptions=LayoutOptions.CenterAndExpand,
            WidthRequest = 30,
            HeightRequest = 30,

        };
        Grid.SetRow(audio_popup, 0);
        Grid.SetColumn(audio_popup, 0);

        var playbackOverlay = new StackLayout
        {
            BackgroundColor = Color.Black,
            HeightRequest =120,
            Children =
            {
               new Grid
               {
                   // A 1×1 star grid whose only cell holds both children. The grid itself is
                   // visible only on iOS and Android.
                   RowDefinitions =
                   {
                       new RowDefinition{Height=new GridLength(1, GridUnitType.Star) }
                   },
                   ColumnDefinitions =
                   {
                       new ColumnDefinition{Width=new GridLength(1, GridUnitType.Star) }
                   },
                   IsVisible = Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android,

                   Children =
                   {
                       thumbnailImage,
                       audio_popup

                   }
               }


            }
        };
        // The black overlay shows only when the first content entry's IsVideoVisible is true.
        playbackOverlay.SetBinding(VisualElement.IsVisibleProperty, "ContentMetaData[0].IsVideoVisible");
        AbsoluteLayout.SetLayoutFlags(playbackOverlay, AbsoluteLayoutFlags.All);
        AbsoluteLayout.SetLayoutBounds(playbackOverlay, new Rectangle(0, 0, 1, 1));
        mastheadViewHISVM.Children.Add(playbackOverlay);

            //🔸 LEARN MORE TEXT
            var learnMore = new Button
            {
                StyleId = "learnMore",
                Margin=new Thickness(0,0,8,8),
                HeightRequest=30,
                VerticalOptions=LayoutOptions.EndAndExpand,
                Text = (string)((IMarkupExtension)new TranslateExtension { Text = "LearnMoreText" }).ProvideValue(null),
                FontSize = 12,
                HorizontalOptions=LayoutOptions.CenterAndExpand,
                TextColor=new Color(0,0,0,1),
                BorderRadius=16,
                BackgroundColor=Color.White,
                BorderColor=Color.White,
                BorderWidth=0.0,
            };
            // The width comes from the application's LearnMoreButtonWidth converter applied to
            // HasActionUrl. The application dictionary's indexer throws when that key is missing,
            // so the failure happens as each cell is built.
            learnMore.SetBinding(VisualElement.WidthRequestProperty, new Binding("HasActionUrl", BindingMode.Default, (IValueConverter)Application.Current.Resources["LearnMoreButtonWidth"]));
            // The command is read from masthead_ann's BindingContext rather than the cell's item,
            // and the cell's item is passed as the parameter.
            learnMore.SetBinding(Button.CommandProperty, new Binding("BindingContext.LearnMoreButton", BindingMode.Default, null, null, null, masthead_ann));
            learnMore.SetBinding(Button.CommandParameterProperty, new Binding("."));

            var learnMoreLayout = new StackLayout
            {
                Margin = new Thickness(16, 0, 0, 0),
                Children = {
                    learnMore
                }
            };
            // The button's holder appears only when the item has an action URL.
            learnMoreLayout.SetBinding(VisualElement.IsVisibleProperty, "HasActionUrl");
            AbsoluteLayout.SetLayoutFlags(learnMoreLayout, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(learnMoreLayout, new Rectangle(0, 0, 1, 1));
            mastheadViewHISVM.Children.Add(learnMoreLayout);

            return mastheadViewHISVM;

            #endregion
        }

        /// <summary>
        /// Registers the masthead bindings and tap wiring for each activation. Then, once during
        /// construction, it sizes and wires the helpful and teams lists and starts the app-version
        /// check in the background.
        /// </summary>
        private void InitMasthead()
        {
            this.WhenActivated(disposable =>
            {
                // ContentUrl becomes an ImageSource through ImageSource's implicit conversion from
                // string.
                this.OneWayBind(ViewModel, vm => vm.MastheadAnnouncementData.Value.ContentMetaData[0].ContentUrl, v => v.BannerData.Source, url => (ImageSource) url)
                    .DisposeWith(disposable);

                // FirstOrDefault combined with == true treats missing data, missing metadata or an
                // empty list as not visible.
                this.OneWayBind(ViewModel, vm => vm.MastheadAnnouncementData.Value, v => v.BannerData.IsVisible, data => data?.ContentMetaData?.FirstOrDefault()?.IsImageVisible == true)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, vm => vm.MastheadAnnouncementData.Value, v => v.PageVideo.IsVisible, data => data?.ContentMetaData?.FirstOrDefault()?.IsVideoVisible == true)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, vm => vm.MastheadAnnouncementData.Value.ContentMetaData[0].ThumbnailUrl, v => v.PageVideo.Source, url => (ImageSource) url)
                    .DisposeWith(disposable);

                // When MastheadHasAction is false, the banner's tap recognizers are removed and
                // its opacity is reset to 1. A true value changes nothing here.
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

                // One recognizer instance is shared by whichever view receives it below. Its
                // handler reads the masthead URL at tap time, not when the recognizer is added.
                var tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += (s, e) =>
                {
                    HookDeepLink.TapHandler(ViewModel.MastheadAnnouncementData.Value.ContentMetaData[0].ContentUrl);
                };

                // Runs on every HasActionUrl change, and only a true value adds the recognizer.
                // For an image masthead it goes on BannerData when HookDeepLink.TapHandler returns
                // 1, and on BannerDataBorder otherwise. For a video masthead it goes on PageVideo
                // in both cases.
                this.WhenAnyValue(x => x.ViewModel.MastheadAnnouncementData.Value.HasActionUrl)
                    .Subscribe(_ =>
                {
                    if (ViewModel.MastheadAnnouncementData.Value.HasActionUrl == true)
                    {
                        if(ViewModel.MastheadAnnouncementData.Value.ContentMetaData?.FirstOrDefault()?.IsImageVisible == true)
                        {
                            // Clearing first keeps BannerData from holding the same recognizer
                            // twice when HasActionUrl becomes true again.
                            BannerData.GestureRecognizers.Clear();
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

            // Runs once, at construction rather than per activation. The helpful list's height is
            // set from the item count it has at this moment.
            AdjustListViewHeights(ListViewHelpful);
            // When there are no teams, the teams list, its update tab and its label are hidden
            // instead of sized.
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

            // A Course row opens CourseDetailsPage. Every other selected item is cast to Workload
            // and opens WorkLoadDetails, so this list may hold only these two types. The selection
            // is not cleared here.
            ListViewHelpful.ItemSelected += (s, e) =>
            {
                if (e.SelectedItem != null)
                {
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

            // Opens the team page and then clears the selection so the same row can be chosen
            // again. Clearing raises ItemSelected once more with null, and the null check ignores
            // that.
            ListViewTeams.ItemSelected += (s, e) =>
            {
                if (e.SelectedItem != null)
                {
                    var selectedItem = (Slots)e.SelectedItem;
                    var openPage = new MyTeamUpdated(selectedItem);
                    _ = Navigation.PushAsync(openPage, true);
                    ListViewTeams.SelectedItem = null;
                    return;
                }
            };

            // SafeFireAndForget starts the version check without awaiting it. Any exception goes
            // to LogException and does not reach the constructor.
            CheckForAppUpdate().SafeFireAndForget(ex => ex.LogException());
        }

        /// <summary>
        /// With more than one page on the stack, Back pops as usual. On the root page, the last
        /// stacked page is removed and the press is reported as handled. Android closes the app
        /// through the CloseApplication service; other platforms still run the base handler but
        /// return true whatever it returns.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (Navigation.NavigationStack.Count > 1)
            {
                return base.OnBackButtonPressed();
            }

            var vToDelete = Navigation.NavigationStack.LastOrDefault();
            if (vToDelete != null)
            {
                Navigation.RemovePage(vToDelete);
            }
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
        /// Sizes a list to fit its rows at 110 units each, up to 10 rows. Example: 3 items give a
        /// height of 330, and 15 items give 1100. The new modifier hides the base member of the
        /// same name, so this version runs only when called through this type.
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

        /// <summary>
        /// Shows the indicator, pushes the page, then hides the indicator on the main thread once
        /// the push task ends. ContinueWith runs whether the push succeeded or failed, so the
        /// indicator never stays on.
        /// </summary>
        private async void VisitAllTeamsClicked(object sender, EventArgs e)
        {
            _ = VisitAllTeamsIndicator.IsVisible = true;
            var visitAllTeams = new TeamsOrMemberTab(1);
            _ = await Navigation.PushAsync(visitAllTeams).ContinueWith((t) => Device.InvokeOnMainThreadAsync(() => { VisitAllTeamsIndicator.IsVisible = false; }));
        }

        /// <summary>
        /// Uses the same indicator pattern as VisitAllTeamsClicked, for the workloads page, which
        /// is built with the argument 1.
        /// </summary>
        private async void ViewAllWorkLoadsClicked(object sender, EventArgs e)
        {
            _ = VisitAllWorkLoadsIndicator.IsVisible = true;
            var visitAllWorkLoadsPage = new HelpfulCourse(1);
            _ = await Navigation.PushAsync(visitAllWorkLoadsPage).ContinueWith((t) => Device.InvokeOnMainThreadAsync(() => { VisitAllWorkLoadsIndicator.IsVisible = false; }));
        }

        /// <summary>
        /// Uses the same indicator pattern again. Here TeamsOrMemberTab is built without an
        /// argument, while the all-teams handler above passes 1.
        /// </summary>
        private async void UpdateMyTeamsTabClicked(object sender, EventArgs e)
        {
            _ = UpdateMyTeamsTabIndicator.IsVisible = true;
            var visitMyTeamsPage = new TeamsOrMemberTab();
            _ = await Navigation.PushAsync(visitMyTeamsPage).ContinueWith((t) => Device.InvokeOnMainThreadAsync(() => { UpdateMyTeamsTabIndicator.IsVisible = false; }));
        }


        /// <summary>
        /// Template for the recently-visited strip. Each cell gets its own NameScope, so its named
        /// views (emptyIcon, LOName and the rest) are registered per cell and do not clash with
        /// other cells or the page. Tapping the card opens the row item through OpenLO; the button
        /// runs HomeRVStartButton. Both commands come from RecentlyVisitedList_rv's BindingContext.
        /// </summary>
        DataTemplate LoadRecentlyVisitedTemplate()
        {
            return new DataTemplate(() =>
            {
                StackLayout subStack = new StackLayout()
                {
                    Margin = new Thickness(16, 0, 0, 0),
                    WidthRequest = 317,
                };
                INameScope nameScope = new NameScope();
                NameScope.SetNameScope(subStack, nameScope);
                MyFrame frame = new MyFrame
                {
                    Margin = new Thickness(16, 0, 0, 0),
                    BackgroundColor = Color.White,
                    HasShadow = true,
                    Padding = 0
                };
                StackLayout separator = new StackLayout();

                // separator
                TapGestureRecognizer openLOGesture = new TapGestureRecognizer();
                // The command comes from the list's BindingContext. The parameter "." is the row
                // item itself.
                openLOGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(path: "BindingContext.OpenLO", source: RecentlyVisitedList_rv));
                openLOGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding(path: "."));
                separator.GestureRecognizers.Add(openLOGesture);

                CachedImage tileImage = new CachedImage()
                {
                    DownsampleToViewSize = true,
                    Aspect = Aspect.AspectFill,
                    HeightRequest = 184
                };
                tileImage.SetBinding(CachedImage.SourceProperty, new Binding(path: "ImageUrl"));
                tileImage.SetBinding(CachedImage.BackgroundColorProperty, new Binding(path: "TileColor"));
                tileImage.SetValue(AbsoluteLayout.LayoutFlagsProperty, AbsoluteLayoutFlags.All);
                tileImage.SetValue(AbsoluteLayout.LayoutBoundsProperty, new Rectangle(0, 0, 1, 1));

                CachedImage emptyIcon = new CachedImage() { StyleId = "emptyIcon", };
                emptyIcon.SetValue(AbsoluteLayout.LayoutFlagsProperty, AbsoluteLayoutFlags.All);
                emptyIcon.SetValue(AbsoluteLayout.LayoutBoundsProperty, new Rectangle(0.5, 0.5, 0.5, 0.5));
                // The icon shows only when EmptyTileIcon is not null. The view itself is passed as
                // the converter parameter.
                emptyIcon.SetBinding(CachedImage.IsVisibleProperty, new Binding(path: "EmptyTileIcon", converter: Application.Current.Resources["IsNotNullConverter"] as IValueConverter, converterParameter: emptyIcon));

                AbsoluteLayout imageContainer = new AbsoluteLayout();
                imageContainer.Children.Add(tileImage);
                imageContainer.Children.Add(emptyIcon);
                emptyIcon.SetBinding(CachedImage.SourceProperty, new Binding(path: "EmptyTileIcon"));

                separator.Children.Add(imageContainer);

                StackLayout verticleStack = new StackLayout()
                {
                    Margin = new Thickness(16, 10, 0, 16)
                };

                // resource
                var loName = new Label
                {
                    StyleId = "LOName",
                    HeightRequest = 42
                }.Apply(x => x.SetBinding(Label.TextProperty, new Binding(path: "Name"))).Apply(x => x.SetDynamicResource(StyleProperty, "labelRegular16")).Apply(x => x.MaxLines = 2).Apply(x => x.HorizontalTextAlignment = TextAlignment.Start).Apply(x => x.LineBreakMode = LineBreakMode.WordWrap).Apply(x => x.TextColor = Color.FromRgba(41, 41, 41, 255)).Apply(x => verticleStack.Children.Add(x));

                //skill with progress
                var skillWithProgress1 = new Label
                {
                    StyleId = "skillWithProgress1",
                }.Apply(x => x.SetBinding(Label.TextProperty, new Binding(path: ".", converter: Application.Current.Resources["LOSkillProgressConverter"] as IValueConverter, converterParameter: x))).Apply(x => x.TextColor = Color.FromRgba(113, 113, 113, 255)).Apply(x => x.FontSize = 14).Apply(x => verticleStack.Children.Add(x));

                // author label
                var authorLabel = new Label
                {
                    StyleId = "authorLabel",
                    HeightRequest = 18
                }.Apply(x => x.SetBinding(Label.TextProperty, new Binding(path: "AuthorNames", converter: Application.Current.Resources["AuthorList"] as IValueConverter, converterParameter: x))).Apply(x => x.MaxLines = 1).Apply(x => x.LineBreakMode = LineBreakMode.TailTruncation).Apply(x => x.TextColor = Color.FromRgba(113, 113, 113, 255)).Apply(x => x.FontSize = 14).Apply(x => verticleStack.Children.Add(x));

                // horizontal stack is used to show the progress and the start button
                StackLayout horizontalStack = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    HeightRequest = 30
                };

                var progressbarStack = new StackLayout()
                {
                    WidthRequest = 190
                };


                // Visibility comes from the NoProgressConverter applied to EnrolledLO, with the
                // label passed as parameter.
                var progressLabel = new Label
                {
                    StyleId = "progressLabel",
                }.Apply(x => x.SetBinding(Label.IsVisibleProperty, new Binding(path: "EnrolledLO", converter: Application.Current.Resources["NoProgressConverter"] as IValueConverter, converterParameter: x))).Apply(x => x.TextColor = Color.FromRgba(120, 120, 120, 255)).Apply(x => x.FontSize = 14).Apply(x => progressbarStack.Children.Add(x));

                // The negative top margin pulls the bar up 5 units, close to the progress text
                // above it.
                ProgressBar p1 = new CustomProgressBar() { VerticalOptions = LayoutOptions.EndAndExpand };
                // Progress reads EnrolledLO.ProgressBar. A row without EnrolledLO leaves the bar
                // at its default progress.
                p1.SetBinding(ProgressBar.ProgressProperty, new Binding(path: "EnrolledLO.ProgressBar"));
                p1.WidthRequest = 190;
                p1.Margin = new Thickness(0, -5, 0, 0);
                progressbarStack.Children.Add(p1);

                horizontalStack.Children.Add(progressbarStack);

                var rvbutton1 = new Button
                {
                    StyleId = "rvbutton1",
                }.Apply(x => x.SetBinding(Button.TextProperty, new Binding(path: "EnrolledLO", converter: Application.Current.Resources["RVButtonName"] as IValueConverter, converterParameter: x))).Apply(x => x.SetBinding(Button.CommandProperty, new Binding(path: "BindingContext.HomeRVStartButton", source: RecentlyVisitedList_rv))).Apply(x => x.SetBinding(Button.CommandParameterProperty, new Binding(path: "."))).Apply(x => x.SetValue(Button.TextColorProperty, Color.White)).Apply(x => x.Margin = new Thickness(10, 0, 20, 0)).Apply(x => x.SetBinding(Button.FontSizeProperty, new Binding(path: "EnrolledLO", converter: Application.Current.Resources["ImmersiveButtonFont"] as IValueConverter, converterParameter: x))).Apply(x => x.HorizontalOptions = LayoutOptions.EndAndExpand).Apply(x => x.BackgroundColor = Color.FromRgb(65, 131, 207)).Apply(x => x.BorderRadius = 16).Apply(x => x.SetBinding(WidthRequestProperty, new Binding(path: "EnrolledLO", converter: Application.Current.Resources["ImmersiveButtonWidth"] as IValueConverter, converterParameter: x))).Apply(x => x.HeightRequest = 30).Apply(x => x.VerticalOptions = LayoutOptions.StartAndExpand).Apply(x => horizontalStack.Children.Add(x));

                verticleStack.Children.Add(horizontalStack);

                separator.Children.Add(verticleStack);
                // Names are registered only after every view exists, and they go into the cell's
                // own scope that was set on subStack.
                nameScope.RegisterName("emptyIcon", emptyIcon);
                nameScope.RegisterName("LOName", loName);
                nameScope.RegisterName("skillWithProgress1", skillWithProgress1);
                nameScope.RegisterName("authorLabel", authorLabel);
                nameScope.RegisterName("progressLabel", progressLabel);
                nameScope.RegisterName("rvbutton1", rvbutton1);
                frame.SetValue(ContentView.ContentProperty, separator);
                subStack.Children.Add(frame);
                return subStack;
            });
        }

        /// <summary>
        /// Each activation starts a background task. After 100 ms it checks for learning objects;
        /// if there are any, it waits 2200 ms more (2.3 s after activation), scrolls the flow list
        /// to the first one and, on platforms other than Android, sends UpdateTabIndicator.
        /// AlertClose runs at once, before any of that delayed work.
        /// </summary>
        private void InitScrollToFirstCard()
        {
            this.WhenActivated(d =>
            {
                Task.Run(async () =>
                {
                    await Task.Delay(100);
                    // This first check reads learningObjectSet directly, so ViewModel and the set
                    // must exist 100 ms after activation.
                    if (!ViewModel.learningObjectSet.IsEmpty)
                    {
                        await Task.Delay(2200);
                        // The set is checked again after the long wait because it may have changed
                        // meanwhile. The scroll goes to whatever item is first at that moment.
                        if (ViewModel?.learningObjectSet?.Any() ?? false)
                            FlowListViewImmer.ScrollTo(ViewModel.learningObjectSet.Cast<object>().First(), ScrollToPosition.MakeVisible, true);

                        if (!Device.RuntimePlatform.Equals(Device.Android))
                            MessagingCenter.Send(this, MessageTypes.UpdateTabIndicator);
                    }
                });
                this.ViewModel.AlertClose();
            });
        }

        /// <summary>
        /// Card template of the interest list. Each row item exposes LO and Reason. Tapping the
        /// card runs OpenRec, the icon runs EnrollLO and the button runs HomeStartButton. All three
        /// come from RecoInterestList_rc's BindingContext with the row item as parameter.
        /// </summary>
        DataTemplate LoadDataTemplate()
        {
            return new DataTemplate(() =>
            {
                StackLayout mainContent = new StackLayout()
                {
                    Margin = new Thickness(16, 0, 0, 0)
                };
                mainContent.WidthRequest = 317.0;

                var tap = new TapGestureRecognizer();
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding
                {
                    Source = RecoInterestList_rc,
                    Path = "BindingContext.OpenRec",
                });
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding
                {
                    Path = "."
                });
                mainContent.GestureRecognizers.Add(tap);

                MyFrame outerFrame = new MyFrame
                {
                    BackgroundColor = Color.White,
                    HasShadow = true,
                    Padding = new Thickness(0),
                    Margin = new Thickness(16, 0, 0, 0)
                };

                StackLayout innmerFrame = new StackLayout();

                CachedImage courseImage = new CachedImage
                {
                    HeightRequest = 184,
                    DownsampleToViewSize = true,
                    Aspect = Aspect.AspectFill
                };
                courseImage.SetBinding(CachedImage.SourceProperty, new Binding("LO.ImageUrl"));
                courseImage.SetBinding(VisualElement.BackgroundColorProperty, new Binding("LO.TileColor"));

                AbsoluteLayout innerLayout = new AbsoluteLayout();
                innerLayout.Children.Add(courseImage, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

                CachedImage emptyIcon = new CachedImage();
                emptyIcon.SetBinding(CachedImage.SourceProperty, "LO.EmptyTileIcon");
                // These converters come from the page's own ResourceDictionary through its
                // indexer, which throws KeyNotFoundException when the key is missing there. The
                // first separator further down reads the application's dictionary instead.
                emptyIcon.SetBinding(CachedImage.IsVisibleProperty, new Binding("LO.EmptyTileIcon", converter: (IValueConverter)Resources["IsNotNullConverter"]));
                AbsoluteLayout.SetLayoutFlags(emptyIcon, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(emptyIcon, new Rectangle(0.5, 0.5, 0.5, 0.5));
                innerLayout.Children.Add(emptyIcon);

                StackLayout ImmerFrameStackLayout = new StackLayout
                {
                    Margin = new Thickness(16, 10, 0, 16)
                };

                StackLayout enrollFrameLayout = new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal };
                Label recoSkillLabel_rc = new Label
                {
                    HeightRequest = 42,
                    WidthRequest = 290,
                    Style = (Style)Application.Current.Resources["labelRegular16"],
                    MaxLines = 2,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    TextColor = Color.FromHex("#292929")
                };
                recoSkillLabel_rc.SetBinding(Label.TextProperty, new Binding("LO.Name"));
                enrollFrameLayout.Children.Add(recoSkillLabel_rc);

                StackLayout EnrollIconLayout = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand };
                // The icon holder uses the negated ActivityIndicatorVisible flag, and the spinner
                // uses the flag itself. So the spinner takes the icon's place while the flag is
                // true.
                EnrollIconLayout.SetBinding(StackLayout.IsVisibleProperty, new Binding("LO.ActivityIndicatorVisible", converter: (IValueConverter)Resources["BooleanNegation"]));

                ActivityIndicator enrollPending = new ActivityIndicator()
                {
                    Margin = new Thickness(0, 0, 20, 0),
                    HeightRequest = 26,
                    WidthRequest = 26,
                    HorizontalOptions = LayoutOptions.EndAndExpand
                };
                enrollPending.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("LO.ActivityIndicatorVisible"));

                enrollPending.SetBinding(ActivityIndicator.IsVisibleProperty, new Binding("LO.ActivityIndicatorVisible"));

                CachedImage recoFeedback_rc = new CachedImage
                {
                    Margin = new Thickness(0, 0, 20, 0),
                    HeightRequest = 26,
                    WidthRequest = 26,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    DownsampleToViewSize = true,
                    Aspect = Aspect.AspectFit
                };

                recoFeedback_rc.SetBinding(CachedImage.SourceProperty, new Binding("LO.LOCardEnrollIcon"));
                // The icon's own visibility comes from EnrollCardIconVisible applied to the whole
                // LO, so it can stay hidden even while the flag is false.
                recoFeedback_rc.SetBinding(CachedImage.IsVisibleProperty, new Binding("LO", converter: (IValueConverter)Resources["EnrollCardIconVisible"]));

                var TapGestureRecognizer1 = new TapGestureRecognizer();
                TapGestureRecognizer1.SetBinding(TapGestureRecognizer.CommandProperty, new Binding
                {
                    Source = RecoInterestList_rc,
                    Path = "BindingContext.EnrollLO",
                });
                TapGestureRecognizer1.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding
                {
                    Path = "."
                });
                // The parameter "." is the row item, not its LO.
                recoFeedback_rc.GestureRecognizers.Add(TapGestureRecognizer1);
                EnrollIconLayout.Children.Add(recoFeedback_rc);
                enrollFrameLayout.Children.Add(EnrollIconLayout);
                enrollFrameLayout.Children.Add(enrollPending);
                ImmerFrameStackLayout.Children.Add(enrollFrameLayout);

                Label recoSkillLabel = new Label();

                recoSkillLabel.SetBinding(Label.TextProperty, new Binding(
                        "LO.LearningObjSkills",
                        converter: (IValueConverter)Resources["RecSkillName"],
                        converterParameter: recoSkillLabel
                    ));

                recoSkillLabel.TextColor = Color.FromRgb(113, 113, 113);
                recoSkillLabel.FontSize = 14;
                recoSkillLabel.MaxLines = 1;
                ImmerFrameStackLayout.Children.Add(recoSkillLabel);

                StackLayout recoLayout = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal
                };

                // The negative margins on this label and on the dots close the gaps around each "
                // · ", so date, authors and duration read as one line.
                Label publishedOnLabel = new Label
                {
                    MinimumWidthRequest = 50,
                    Margin = new Thickness(0, 0, -5, 0)
                };
                publishedOnLabel.SetBinding(Label.TextProperty, new Binding
                {
                    Path = "LO.DatePublished",
                    Converter = (IValueConverter)Resources["DatePublishedConverter"],
                    ConverterParameter = publishedOnLabel
                });
                publishedOnLabel.TextColor = Color.FromRgb(113, 113, 113);
                publishedOnLabel.FontSize = 14;
                publishedOnLabel.MaxLines = 1;
                recoLayout.Children.Add(publishedOnLabel);

                // FontAttributesConverter parses the text "Bold", which gives the same value as
                // FontAttributes.Bold.
                var seperatorLabel = new Label()
                {
                    Text = " · ",
                    FontAttributes = (FontAttributes)new FontAttributesConverter().ConvertFromInvariantString("Bold"),
                    FontSize = 18,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0, -2.5, -5, 0)
                };

                // The first dot shows only when AuthorNames is not null, so no dot follows the
                // date when there are no authors.
                seperatorLabel.SetBinding(Label.IsVisibleProperty, new Binding(
                    "LO.AuthorNames",
                    converter: (IValueConverter)Application.Current.Resources["IsNotNullConverter"]));
                recoLayout.Children.Add(seperatorLabel);

                Label authorLabel_reco = new Label
                {
                    HeightRequest = 18
                };
                authorLabel_reco.SetBinding(Label.TextProperty, new Binding(
                        "LO.AuthorNames",
                        converter: (IValueConverter)Resources["AuthorList"],
                        converterParameter: authorLabel_reco
                    ));
                authorLabel_reco.MaxLines = 1;
                authorLabel_reco.LineBreakMode = LineBreakMode.TailTruncation;
                authorLabel_reco.TextColor = Color.FromRgb(113, 113, 113);
                authorLabel_reco.FontSize = 14;
                recoLayout.Children.Add(authorLabel_reco);

                var seperatorLabel_reco2 = new Label()
                {
                    Text = " · ",
                    FontAttributes = (FontAttributes)new FontAttributesConverter().ConvertFromInvariantString("Bold"),
                    FontSize = 18,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0, -2.5, 0, 0)
                };

                // The second dot's visibility is decided by IsDotVisible, applied to the whole LO.
                seperatorLabel_reco2.SetBinding(Label.IsVisibleProperty, new Binding(
                    "LO",
                    converter: (IValueConverter)Resources["IsDotVisible"]));
                recoLayout.Children.Add(seperatorLabel_reco2);

                Label hoursLabel_reco1 = new Label
                {
                    MinimumWidthRequest = 50,
                    Margin = new Thickness(-5, 0, 20, 0)
                };
                hoursLabel_reco1.SetBinding(Label.TextProperty, new Binding(
                               "LO.Duration",
                               converter: (IValueConverter)Resources["MinutesConverter"]));
                hoursLabel_reco1.TextColor = Color.FromRgb(113, 113, 113);
                hoursLabel_reco1.FontSize = 14;
                hoursLabel_reco1.MaxLines = 1;
                recoLayout.Children.Add(hoursLabel_reco1);
                ImmerFrameStackLayout.Children.Add(recoLayout);

                StackLayout reasonLayout = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(0, -8, 0, 0),
                    HeightRequest = 30
                };

                StackLayout InnerreasonLayout = new StackLayout
                {
                    WidthRequest = 250,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                };

                Label reason = new Label
                {
                    MaxLines = 2,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    TextColor = Color.FromRgb(41, 41, 41),
                    FontSize = 14
                };
                // Reason belongs to the row item, next to LO, not inside it.
                reason.SetBinding(Label.TextProperty, new Binding("Reason", converter: (IValueConverter)Resources["LocalisedReason"]));

                InnerreasonLayout.Children.Add(reason);

                reasonLayout.Children.Add(InnerreasonLayout);

                Button recoButton1 = new Button
                {
                    BackgroundColor = Color.FromRgb(65, 131, 207),
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(10, 0, 20, 0),
                    BorderRadius = 16
                };
                // Text, font size and width all come from converters applied to LO, and each
                // converter receives the button itself as parameter.
                recoButton1.SetBinding(Button.TextProperty, new Binding("LO", converter: (IValueConverter)Resources["RecoButtonName"], converterParameter: recoButton1));
                recoButton1.SetBinding(Button.CommandProperty, new Binding("BindingContext.HomeStartButton", source: RecoInterestList_rc));
                recoButton1.SetBinding(Button.CommandParameterProperty, new Binding("."));
                recoButton1.SetBinding(Button.FontSizeProperty, new Binding("LO", converter: (IValueConverter)Resources["ImmersiveButtonFont"], converterParameter: recoButton1));
                recoButton1.SetBinding(Button.WidthRequestProperty, new Binding("LO", converter: (IValueConverter)Resources["ImmersiveButtonWidth"], converterParameter: recoButton1));
                recoButton1.HeightRequest = 30;
                reasonLayout.Children.Add(recoButton1);

                ImmerFrameStackLayout.Children.Add(reasonLayout);
                innmerFrame.Children.Add(innerLayout);
                innmerFrame.Children.Add(ImmerFrameStackLayout);
                outerFrame.Content = innmerFrame;
                mainContent.Children.Add(outerFrame);

                return mainContent;
            });
        }

        /// <summary>
        /// Builds the template of HomeScreenSkillFlowListView and assigns it; OnAppearing calls
        /// this on every appearance. Rows reach their data through an Item property. The converters
        /// are the page's fields, with string parameters, instead of resource lookups. Enroll,
        /// start and card-tap commands all come from RecoInterestList_rc's BindingContext.
        /// </summary>
        protected void BindDataTemplateViewModels()
        {
            HomeScreenSkillFlowListView.ItemTemplate = new DataTemplate(() => 
            {
                // The container inherits the row's context, so "Item.*" paths resolve against
                // the row item.
                var container = new StackLayout();

                var cont =new AbsoluteLayout();
                var loTileImage = new CachedImage
                {
                    HeightRequest = 184,
                    DownsampleToViewSize = true,
                    Aspect = Aspect.AspectFill,
                };
                // The same IsNotNullConverter instance serves every binding in this template and
                // receives the property name as its parameter.
                loTileImage.SetBinding(CachedImage.SourceProperty, new Binding("Item.ImageUrl", converter: IsNotNullConverter, converterParameter: "ImageUrl"));
                loTileImage.SetBinding(VisualElement.BackgroundColorProperty, new Binding("Item.TileColor", converter: IsNotNullConverter, converterParameter: "TileColor"));
                loTileImage.SetValue(AbsoluteLayout.LayoutFlagsProperty, AbsoluteLayoutFlags.All);
                loTileImage.SetValue(AbsoluteLayout.LayoutBoundsProperty, new Rectangle(0, 0, 1, 1));

                cont.Children.Add(loTileImage);

                var icon = new CachedImage();
                icon.SetValue(AbsoluteLayout.LayoutFlagsProperty, AbsoluteLayoutFlags.All);
                icon.SetValue(AbsoluteLayout.LayoutBoundsProperty, new Rectangle(0.5, 0.5, 0.5, 0.5));
                icon.SetBinding(CachedImage.SourceProperty, new Binding("Item.EmptyTileIcon", converter: IsNotNullConverter, converterParameter: "LearnIcon"));
                icon.SetBinding(VisualElement.IsVisibleProperty, new Binding("Item.EmptyTileIcon", converter: IsNotNullConverter, converterParameter: "LearnIcon"));

                cont.Children.Add(icon);
                
                container.Children.Add(cont);
                //inner container for content space
                var innerContainer = new StackLayout
                {
                    Margin = new Thickness(16,10,0,16),
                    Children =
                    {
                        new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Orientation = StackOrientation.Horizontal,
                            Children =
                            {
                                new Label
                                {
                                    // The application dictionary's indexer throws if the key is
                                    // missing. The as cast only yields null when the entry exists
                                    // but is not a Style.
                                    Style=App.Current.Resources["labelRegular16"] as Style,
                                    HeightRequest = 42,
                                    WidthRequest = 290,
                                    MaxLines=2,
                                    LineBreakMode=LineBreakMode.TailTruncation,
                                    TextColor = Color.FromRgb(41,41,41),
                                }.Bind(Label.TextProperty, "Item.Name"),

                                new StackLayout
                                {
                                    HorizontalOptions=LayoutOptions.FillAndExpand,
                                    Children =
                                    {
                                        new ActivityIndicator
                                        {
                                            Margin = new Thickness(0,0,20,0),
                                            HeightRequest = 26,
                                            WidthRequest = 26,
                                            HorizontalOptions=LayoutOptions.EndAndExpand
                                        }.Bind(ActivityIndicator.IsRunningProperty,"Item.ActivityIndicatorVisible")
                                        .Bind(IsVisibleProperty,"Item.ActivityIndicatorVisible"),
                                        new CachedImage
                                        {
                                            HorizontalOptions = LayoutOptions.EndAndExpand,
                                            Margin = new Thickness(0,0,20,0),
                                            VerticalOptions = LayoutOptions.Start,
                                            HeightRequest = 26,
                                            WidthRequest = 26,
                                            DownsampleToViewSize = true,
                                            Aspect = Aspect.AspectFit
                                        }.Bind(CachedImage.SourceProperty,"Item.LOCardEnrollIcon")
                                        .Bind(IsVisibleProperty,"Item.LO",converter:IsNotNullConverter,converterParameter: "EnrollCardIconVisible")
                                        .Invoke(i=>
                                        {
                                            // The parameter is bound to the icon's context, so it
                                            // follows the row item the cell is bound to.
                                            var enrollTap = new TapGestureRecognizer();
                                            enrollTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                                            enrollTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.EnrollLO",
                                                source: RecoInterestList_rc));
                                            i.GestureRecognizers.Add(enrollTap);
                                        })
                                    }
                                }
                            }
                        },
                        new Label
                        {
                            TextColor = Color.FromRgb(113,113,113),
                            FontSize = 14,
                            MaxLines=1,
                        }.Bind(Label.TextProperty,"Item.LO.LearningObjSkills",
                        converter:SkillConverter,
                        converterParameter:SkillConverter),
                        new StackLayout
                        {
                            HeightRequest =  18,
                            Orientation = StackOrientation.Horizontal,
                            Children =
                            {
                                new Label
                                {
                                    // This label's text is DatePublished2, while its width and
                                    // visibility come from DatePublished through the converter.
                                    FontAttributes=FontAttributes.Bold,
                                    FontSize = 18,
                                    VerticalOptions=LayoutOptions.Center,
                                    Margin = new Thickness(0,-2.5,-5,0)
                                }.Bind(Label.TextProperty,"Item.DatePublished2")
                                .Bind(VisualElement.MinimumWidthRequestProperty,"Item.DatePublished",converter:IsNotNullConverter,converterParameter: "DatePublishedConverter")
                                .Bind(VisualElement.IsVisibleProperty,"Item.DatePublished",converter:IsNotNullConverter,converterParameter: "DatePublishedConverter"),
                                new Label
                                {FontAttributes=FontAttributes.Bold,
                                    FontSize = 18,
                                    Text = " · ",
                                    VerticalOptions=LayoutOptions.Center,
                                    Margin = new Thickness(0,-2.5,-5,0)
                                }.Bind(VisualElement.IsVisibleProperty,"Item.AuthorNames",converter:IsNotNullConverter,converterParameter:"AuthorList"),
                                new Label
                                {
                                    FontSize = 14,
                                    TextColor = Color.FromRgb(113,113,113),
                                    HeightRequest = 18,
                                    MaxLines=1,
                                    Margin = new Thickness(0)
                                }.Bind(Label.TextProperty,"Item.AuthorNames",
                                converter: AuthorConverter,
                                converterParameter: AuthorConverter),
                                new Label
                                {FontAttributes = FontAttributes.Bold,
                                    FontSize = 18,
                                    Text = " · ",
                                    VerticalOptions = LayoutOptions.Center,
                                    Margin = new Thickness(0,-2.5,0,0)
                                }.Bind(VisualElement.IsVisibleProperty,"Item.LO",
                                converter: IsNotNullConverter,converterParameter: "IsDotVisible"),
                                new Label
                                {
                                    FontAttributes = FontAttributes.Bold,
                                    FontSize = 18,
                                    VerticalOptions=LayoutOptions.Center
                                }.Bind(Label.TextProperty,"Item.Duration",converter: MinutesConverter)
                                .Bind(VisualElement.MinimumWidthRequestProperty,"Item.DatePublished",converter:IsNotNullConverter,converterParameter: "MinutesConverter"),

                            }
                        }
                    }
                };
                // The reason text and the start button sit side by side in a 30-high row that is
                // pulled up 8 units. The start button is stored in ContinueButton as each cell is
                // made.
                var innerContainer2 = new StackLayout
                {
                    Orientation=StackOrientation.Horizontal,
                    Margin=new Thickness(0,-8,0,0),
                    HeightRequest=30,
                    Children = {
                        new StackLayout
                        {
                            WidthRequest=250,
                            HorizontalOptions=LayoutOptions.FillAndExpand,
                            VerticalOptions=LayoutOptions.FillAndExpand,
                            Children ={
                                new Label
                                {
                                    FontSize = 14,
                                    TextColor = Color.FromRgb(41,41,41),
                                    MaxLines=2,
                                    LineBreakMode=LineBreakMode.TailTruncation,
                                    VerticalOptions=LayoutOptions.EndAndExpand
                                }
                                .Bind(Label.TextProperty, "Item.Reason",converter:ConcatRecoListConverter,
                                converterParameter:"LocalisedReason")
                                .Bind(VisualElement.IsVisibleProperty, "Item.Reason",converter:IsNotNullConverter),
                            }
                        },
                        new StackLayout
                        {
                            Orientation=StackOrientation.Horizontal,
                            Children={
                                new Button
                                  {
                                    HorizontalOptions = LayoutOptions.EndAndExpand,
                                    VerticalOptions = LayoutOptions.Start,
                                    BackgroundColor = Color.FromRgb(65,131,207),
                                    BorderRadius = 16,
                                    TextColor = Color.White,
                                    Margin = new Thickness(10,0, 20, 0)
                                }.Bind(Button.CommandProperty,"BindingContext.HomeStartButton",
                                        source: RecoInterestList_rc)
                                .Bind(Button.CommandParameterProperty,".")
                                .Bind(Button.TextProperty,"Item.LO",converter:LORecoButtonConverter,converterParameter:"recoButton12")
                                .Bind(Button.FontSizeProperty, "Item.LO",converter:LORecoButtonStringConverter,converterParameter:"ImmersiveButtonFont")
                                .Bind(VisualElement.WidthRequestProperty, "Item.LO",converter:LORecoButtonStringConverter,converterParameter:"ImmersiveButtonWidth")
                                .Assign(out ContinueButton),
                            }
                        }
                    }
                };
                
                innerContainer.Children.Add(innerContainer2);
                container.Children.Add(innerContainer);

                var frame = new MyFrame
                {
                    Content = container,
                    Padding = new Thickness(0),
                    BackgroundColor = Color.White,
                    HasShadow = true,
                    Margin = new Thickness(16, 0, 0, 0),
                };
                
              // The outer holder has a fixed width of 317, so every card in the row is the same
              // width.
              StackLayout contentContainer = new StackLayout
                   {
                       Margin = new Thickness(16, 0, 0, 0),
                       WidthRequest=317,
                       Children = { frame }
                   };
                   // The card inherits the row item as its BindingContext.
                   var openTap = new TapGestureRecognizer();
                   openTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenRec",
                          source: RecoInterestList_rc));
                   openTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                   contentContainer.GestureRecognizers.Add(openTap);

                   return contentContainer;
            });
            
            
        }

        /// <summary>
        /// Card template of the peer list. It builds the same card as LoadDataTemplate but resolves
        /// converters through FindConverter, which tries the page's resources and then the
        /// application's. The card tap uses RecoPeerList_rc's OpenRec, while enroll and start go
        /// through RecoInterestList_rc's BindingContext.
        /// </summary>
        protected DataTemplate LoadRecommendationCardTemplate()
        {
            return new DataTemplate(() =>
            {
                var container = new StackLayout();

                var cont = new AbsoluteLayout();
                var loTileImage = new CachedImage
                {
                    HeightRequest = 184,
                    DownsampleToViewSize = true,
                    Aspect = Aspect.AspectFill,
                };
                loTileImage.SetBinding(CachedImage.SourceProperty, "LO.ImageUrl");
                loTileImage.SetBinding(VisualElement.BackgroundColorProperty, "LO.TileColor");
                loTileImage.SetValue(AbsoluteLayout.LayoutFlagsProperty, AbsoluteLayoutFlags.All);
                loTileImage.SetValue(AbsoluteLayout.LayoutBoundsProperty, new Rectangle(0, 0, 1, 1));

                cont.Children.Add(loTileImage);

                var icon = new CachedImage
                {
                    StyleId = "emptyIcon"
                };
                icon.SetValue(AbsoluteLayout.LayoutFlagsProperty, AbsoluteLayoutFlags.All);
                icon.SetValue(AbsoluteLayout.LayoutBoundsProperty, new Rectangle(0.5, 0.5, 0.5, 0.5));
                icon.SetBinding(CachedImage.SourceProperty, "LO.EmptyTileIcon");
                icon.SetBinding(VisualElement.IsVisibleProperty, "LO.EmptyTileIcon", converter: FindConverter("IsNotNullConverter"));

                cont.Children.Add(icon);

                container.Children.Add(cont);
                //inner container for content space
                var innerContainer = new StackLayout
                {
                    Margin = new Thickness(16, 10, 0, 16),
                    Children =
                    {
                        new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Orientation = StackOrientation.Horizontal,
                            Children =
                            {
                                new Label
                                {
                                    StyleId = "LOName",
                                    Style=App.Current.Resources["labelRegular16"] as Style,
                                    HeightRequest = 42,
                                    WidthRequest = 290,
                                    MaxLines=2,
                                    LineBreakMode=LineBreakMode.TailTruncation,
                                    TextColor = Color.FromRgb(41,41,41),
                                }.Bind(Label.TextProperty, "LO.Name"),

                                new StackLayout
                                {
                                    HorizontalOptions=LayoutOptions.FillAndExpand,
                                    Children =
                                    {
                                        new CachedImage
                                        {
                                            // The holder of this icon is hidden while
                                            // LO.ActivityIndicatorVisible is true, and the spinner
                                            // next to it shows then.
                                            HorizontalOptions = LayoutOptions.EndAndExpand,
                                            Margin = new Thickness(0,0,20,0),
                                            VerticalOptions = LayoutOptions.Start,
                                            HeightRequest = 26,
                                            WidthRequest = 26,
                                            DownsampleToViewSize = true,
                                            Aspect = Aspect.AspectFit
                                        }.Bind(CachedImage.SourceProperty,"LO.LOCardEnrollIcon")
                                        .Bind(IsVisibleProperty,"LO",converter:FindConverter("EnrollCardIconVisible"))
                                        .Invoke(i=>
                                        {
                                            var enrollTap = new TapGestureRecognizer();
                                            enrollTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.EnrollLO",
                                                source: RecoInterestList_rc));
                                            enrollTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                                            i.GestureRecognizers.Add(enrollTap);
                                        })
                                    }
                                }.Bind(IsVisibleProperty,"LO.ActivityIndicatorVisible",converter:FindConverter("BooleanNegation")),
                                new ActivityIndicator
                                {
                                    StyleId = "LoadingenrollPending",
                                    Margin = new Thickness(0,0,20,0),
                                    HeightRequest = 26,
                                    WidthRequest = 26,
                                    HorizontalOptions=LayoutOptions.EndAndExpand
                                }.Bind(ActivityIndicator.IsRunningProperty,"LO.ActivityIndicatorVisible")
                                .Bind(IsVisibleProperty,"LO.ActivityIndicatorVisible"),
                            }
                        },
                        new Label
                        {
                            StyleId = "RecSkillLabel",
                            TextColor = Color.FromRgb(113,113,113),
                            FontSize = 14,
                            MaxLines=1,
                        }.Invoke(label => label.Bind(Label.TextProperty,"LO.LearningObjSkills",
                        converter:FindConverter("RecSkillName"),
                        converterParameter:label)),
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Children =
                            {
                                new Label
                                {
                                    // Through the Invoke lambda, each label passes itself as its
                                    // converter parameter.
                                    StyleId = "DatePublished2",
                                    TextColor = Color.FromRgb(113,113,113),
                                    FontSize = 14,
                                    MaxLines=1,
                                    MinimumWidthRequest = 50,
                                    Margin = new Thickness(0,0,-5,0)
                                }.Invoke(label => label.Bind(Label.TextProperty,"LO.DatePublished",
                                converter: FindConverter("DatePublishedConverter"),
                                converterParameter:label)),
                                new Label
                                {FontAttributes=FontAttributes.Bold,
                                    FontSize = 18,
                                    Text = " · ",
                                    VerticalOptions=LayoutOptions.Center,
                                    Margin = new Thickness(0,-2.5,-5,0)
                                }.Bind(IsVisibleProperty,"LO.AuthorNames",converter:FindConverter("IsNotNullConverter")),
                                new Label
                                {
                                    StyleId = "authorLabel_reco2",
                                    FontSize = 14,
                                    TextColor = Color.FromRgb(113,113,113),
                                    HeightRequest = 18,
                                    MaxLines=1,
                                    LineBreakMode=LineBreakMode.TailTruncation
                                }.Invoke(label => label.Bind(Label.TextProperty,"LO.AuthorNames",
                                converter: FindConverter("AuthorList"),
                                converterParameter: label)),
                                new Label
                                {FontAttributes = FontAttributes.Bold,
                                    FontSize = 18,
                                    Text = " · ",
                                    VerticalOptions = LayoutOptions.Center,
                                    Margin = new Thickness(0,-2.5,0,0)
                                }.Bind(IsVisibleProperty,"LO",
                                converter: FindConverter("IsDotVisible")),
                                new Label
                                {
                                    StyleId = "courseTimeLabel2",
                                    TextColor = Color.FromRgb(113,113,113),
                                    FontSize = 14,
                                    MaxLines=1,
                                    MinimumWidthRequest = 50,
                                    Margin = new Thickness(-5,0,20,0)
                                }.Bind(Label.TextProperty,"LO.Duration",converter: FindConverter("MinutesConverter")),
                            }
                        }
                    }
                };


                var innerContainer2 = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(0, -8, 0, 0),
                    HeightRequest = 30,
                    Children = {
                        new StackLayout
                        {
                            WidthRequest=250,
                            HorizontalOptions=LayoutOptions.FillAndExpand,
                            VerticalOptions=LayoutOptions.FillAndExpand,
                            Children ={
                                new Label
                                {
                                    // Shows the row's Reason through LocalisedReason.
                                    StyleId = "progressLabel",
                                    FontSize = 14,
                                    TextColor = Color.FromRgb(41,41,41),
                                    MaxLines=2,
                                    LineBreakMode=LineBreakMode.TailTruncation,
                                    VerticalOptions=LayoutOptions.EndAndExpand
                                }
                                .Bind(Label.TextProperty, "Reason",converter:FindConverter("LocalisedReason")),
                            }
                        },
                        new Button
                          {
                            StyleId = "recoButton12",
                            HorizontalOptions = LayoutOptions.EndAndExpand,
                            VerticalOptions = LayoutOptions.Start,
                            BackgroundColor = Color.FromRgb(65,131,207),
                            BorderRadius = 16,
                            TextColor = Color.White,
                            HeightRequest = 30,
                            Margin = new Thickness(10,0, 20, 0)
                        }.Bind(Button.CommandProperty,"BindingContext.HomeStartButton",
                                source: RecoInterestList_rc)
                        .Bind(Button.CommandParameterProperty,".")
                        .Invoke(button => button
                            .Bind(Button.TextProperty,"LO",converter:FindConverter("RecoButtonName"),converterParameter:button)
                            .Bind(Button.FontSizeProperty, "LO",converter:FindConverter("ImmersiveButtonFont"),converterParameter:button)
                            .Bind(VisualElement.WidthRequestProperty, "LO",converter:FindConverter("ImmersiveButtonWidth"),converterParameter:button)),
                    }
                };

                innerContainer.Children.Add(innerContainer2);
                container.Children.Add(innerContainer);

                var frame = new MyFrame
                {
                    Content = container,
                    Padding = new Thickness(0),
                    BackgroundColor = Color.White,
                    HasShadow = true,
                    Margin = new Thickness(16, 0, 0, 0),
                };

                StackLayout contentContainer = new StackLayout
                {
                    Margin = new Thickness(16, 0, 0, 0),
                    WidthRequest = 317,
                    Children = { frame }
                };
                var openTap = new TapGestureRecognizer();
                // The card tap uses this list's own BindingContext, unlike the enroll and start
                // bindings above.
                openTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenRec",
                   source: RecoPeerList_rc));
                openTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                contentContainer.GestureRecognizers.Add(openTap);

                return contentContainer;
            });
        }

        /// <summary>
        /// Looks in the page's resources, including merged dictionaries, and then in the
        /// application's. The application indexer throws KeyNotFoundException when neither has the
        /// key. A page entry that is not a converter gives null, with no fallback to the
        /// application.
        /// </summary>
        private IValueConverter FindConverter(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var resource))
                return resource as IValueConverter;
            return Application.Current.Resources[key] as IValueConverter;
        }

        /// <summary>
        /// The converters of the card template in BindDataTemplateViewModels, one instance each.
        /// LORecoButtonStringConverter passes the value on to the application converter whose key is
        /// the binding's parameter.
        /// </summary>
        readonly IsNotNullConverter IsNotNullConverter = new IsNotNullConverter();
        readonly MinutesConverter MinutesConverter = new MinutesConverter();
        readonly IValueConverter SkillConverter = new RecSkillName();
        readonly IValueConverter AuthorConverter = new AuthorList();
        readonly IValueConverter ConcatRecoListConverter = new LocalisedReason();
        readonly IValueConverter LORecoButtonConverter = new RecoButtonName();
        readonly IValueConverter LORecoButtonStringConverter = new ResourceKeyConverter();

        /// <summary>
        /// The start button of the last card built by that template.
        /// </summary>
        Button ContinueButton;

        /// <summary>
        /// The learner's print-agent teams; nothing in the app provides them, so the teams list,
        /// its tab and its label stay hidden.
        /// </summary>
        readonly List<Slots> _printAgentTeams = new List<Slots>();

        /// <summary>
        /// The bars of the activity chart: the view model's counts.
        /// </summary>
        readonly BarSeries stackedBarSeries = new BarSeries { IsStacked = true };

        /// <summary>
        /// White page under the background picture that the view model chose (the masthead image or
        /// the bundled default).
        /// </summary>
        void SetBackgroundColor()
        {
            BackgroundColor = Color.White;
            BackgroundImageSource = ViewModel.BackgroundImagePath;
        }

        /// <summary>
        /// Enables or disables the page's action buttons, e.g. again when the page reappears.
        /// </summary>
        void ButtonEnabled(bool enabled)
        {
            foreach (var button in new[] { immersiveexit, Chat, filteroptions, clearFilters, browsecoursedummybutton, viewRecommendationBtn })
            {
                button.IsEnabled = enabled;
            }
        }

        /// <summary>
        /// The clear-filters button shows only while a type filter is applied.
        /// </summary>
        void FilterDirectories()
        {
            // is_filter_applied is static on the view model, so every page instance sees the same
            // value.
            clearFilters.IsVisible = HomeScreenImmersiveViewModel.is_filter_applied;
        }

        /// <summary>
        /// Asks the server for the oldest supported app version and tells the learner to update when
        /// this app is older.
        /// </summary>
        async Task CheckForAppUpdate()
        {
            // Without the platform service or the API service, the check ends quietly.
            var platform = DependencyService.Get<IPlatformServices>();
            var api = Locator.Current.GetService<IPrimeApiService<INonAuthPrimeApi>>();
            if (platform == null || api == null)
            {
                return;
            }
            // The minimum version comes from INonAuthPrimeApi through its UserInitiated instance.
            var minVersion = await api.UserInitiated.CheckMinSupportedVersion();
            // The versions are compared with string.Compare. Only a negative result, meaning the
            // app's version sorts before the minimum, shows the alert; equal or later versions
            // show nothing.
            if (string.Compare(platform.GetAppVersion(), minVersion) < 0)
            {
                await platform.ShowAlert(Strings.NewUpdateTitle, Strings.NewUpdateMessage, Strings.Ok);
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so IScreenResolutionService must be
        /// registered before the page is created; otherwise construction throws. Each value is the
        /// given pixel count converted to device-independent units and truncated to int.
        /// </summary>
        int pixelWidthTablets = (int)DependencyService.Get<IScreenResolutionService>().DevicePixelToDipConverter(300);
        int pixelWTablets = (int)DependencyService.Get<IScreenResolutionService>().DevicePixelToDipConverter(600);
        int pixelHTablets = (int)DependencyService.Get<IScreenResolutionService>().DevicePixelToDipConverter(2000);

        /// <summary>
        /// The three mobile values below apply when FirstImageAttribute.SelectedCardStatus is true;
        /// the three tablet values above apply otherwise.
        /// </summary>
        int pixelWidthIphone = (int)DependencyService.Get<IScreenResolutionService>().DevicePixelToDipConverter(100);
        int pixelHMobile = (int)DependencyService.Get<IScreenResolutionService>().DevicePixelToDipConverter(200);
        int pixelWMobile = (int)DependencyService.Get<IScreenResolutionService>().DevicePixelToDipConverter(300);

        /// <summary>
        /// On each activation: binds ImmersiveExit if online, resets IsScanQR, watches the
        /// announcement count, sizes acknowledgement images on Android, and sets the sidebar width
        /// from ShowCalender.
        /// </summary>
        private void InitAnnouncementCards()
        {
            this.WhenActivated(
                (CompositeDisposable d) =>
                {
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        // The exit command is bound only when the device is online at activation.
                        // An offline activation leaves immersiveexit unbound until the next
                        // activation.
                        d.Add(this.BindCommand(ViewModel, x => x.ImmersiveExit, x => x.immersiveexit));
                    }
                    ViewModel.IsScanQR = false;

                    // The count stream starts with 0, then emits the collection's Count after each
                    // change, on the main thread. SelectMany keeps an earlier view model's stream
                    // running alongside a later one's.
                    this.WhenAnyValue(x => x.ViewModel).Where(q => q != null && q.Announcements != null)
                    .SelectMany(vm => vm.Announcements.Changed.Select(_ => vm.Announcements.Count)
                    .StartWith(0)).ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(CountChangedHandler);

                    // On Android, each acknowledgement's ImageValue gets sizes chosen by
                    // SelectedCardStatus. When true: width pixelWidthIphone, height pixelHMobile,
                    // picture height pixelWMobile, font size 1, centred text. When false: the
                    // tablet fields, font size 10, start alignment. In both cases the picture
                    // width is set to the chosen height.
                    ViewModel.WhenAnyValue(r => r.Acknowledgement).Subscribe(a =>
                    {
                        if (Device.RuntimePlatform == Device.Android)
                        {

                            double rendererWidth = 0;
                            double rendererHeight = 0;
                            double rendererPictureHeight = 0;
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
                            // A null or empty acknowledgement list is skipped.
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

                    // Two filtered streams: true widens the sidebar to 1000, and false narrows it
                    // to 388.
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
        /// Built once per page instance by the static factory below.
        /// </summary>
        public DataTemplate RecommendationTemplate { get; } = CreateRecommendationTemplate();

        /// <summary>
        /// Builds a card whose views bind to LO's image, colour, empty icon, name, enroll icon,
        /// skills, date, authors and duration, and to the row's Reason. As a static method it
        /// cannot reference the page's lists. Its tap recognizers bind only their parameters,
        /// either the row item or its LO.
        /// </summary>
        private static DataTemplate CreateRecommendationTemplate()
        {
            return new DataTemplate(() =>
            {
                var card = new StackLayout();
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
        /// <summary>
        /// Last position reported by a tap on a progress-ring segment.
        /// </summary>
        Point pt;
        /// <summary>
        /// Read once, when the page is created. ProgressRing_OnSegmentSelected compares deviceModel
        /// against one model string.
        /// </summary>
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
        /// Toggles the side menu. Opening sets the heading and icons, disables the main layout and
        /// chat, hides notifications and enables the side menu. Closing reverses that and resets
        /// the background: the masthead image when the view model reports one,
        /// DefaultBackground.png otherwise.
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
        /// Moves the feedback view to the tapped segment, 16 units to the left of it. When the
        /// orientation service reports true, the view goes 305 units above the tap; otherwise 170
        /// above, except on one device model. Example: a tap at (200, 400) gives (184, 95) in the
        /// first case and (184, 230) in the default case.
        /// </summary>
        private void ProgressRing_OnSegmentSelected(object sender, OxyPlot.SectionEventArgs e)
        {
            pt = e.CurrentPosition;

            if (DependencyService.Get<IDeviceOrientationService>().GetOrientationStatus())
            {
                InnerFeedbackViewBG.TranslationX = pt.X - 16;
                InnerFeedbackViewBG.TranslationY = pt.Y - 305;
            }
            else
            {
                if ((deviceModel == "SM-T560"))
                {
                    // On that model, a tap lower than 250 moves down by half its distance past
                    // 250. Example: y=350 gives x=(250-350)/2=-50, so newY=350+50=400. A tap with
                    // y up to 250 pins the view at Y=110.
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
                    InnerFeedbackViewBG.TranslationX = pt.X - 16;
                    InnerFeedbackViewBG.TranslationY = pt.Y - 170;
                }
            }
        }

        /// <summary>
        /// A second side-menu toggle, with the journeys heading. Besides the shared enable and
        /// disable steps, it toggles SearchMenuItem and the closing panel and hides the search bar
        /// when opening. It does not change IsNavigationIconShown or the notifications.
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

        /// <summary>
        /// Looks in the page's dictionary, then the application's. It returns null instead of
        /// throwing when neither has the key. CreateRecommendationCard casts the result, so a
        /// missing style or converter key becomes null there.
        /// </summary>
        private object FindResource(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
            {
                return value;
            }
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Builds one card of the admin list using FindResource lookups. The card tap opens through
        /// RecoAdminList_rc's OpenRec. The enroll icon and the start button use EnrollLO and
        /// HomeStartButton from RecoInterestList_rc's BindingContext.
        /// </summary>
        private View CreateRecommendationCard()
        {
            // #717171 and #292929 are the greys the other cards set as FromRgb(113,113,113) and
            // FromRgb(41,41,41), since 0x71 is 113 and 0x29 is 41.
            var grayText = Color.FromHex("#717171");
            var darkText = Color.FromHex("#292929");

            var card = new StackLayout
            {
                Margin = new Thickness(16, 0, 0, 0),
                WidthRequest = 317
            };
            var openTap = new TapGestureRecognizer();
            openTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenRec", source: RecoAdminList_rc));
            openTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            card.GestureRecognizers.Add(openTap);

            var frame = new MyFrame
            {
                Margin = new Thickness(16, 0, 0, 0),
                BackgroundColor = Color.White,
                HasShadow = true,
                Padding = new Thickness(0)
            };

            var frameContent = new StackLayout();

            var tile = new AbsoluteLayout();
            var tileImage = new CachedImage
            {
                HeightRequest = 184,
                DownsampleToViewSize = true,
                Aspect = Aspect.AspectFill
            };
            tileImage.SetBinding(CachedImage.SourceProperty, new Binding("LO.ImageUrl"));
            tileImage.SetBinding(VisualElement.BackgroundColorProperty, new Binding("LO.TileColor"));
            AbsoluteLayout.SetLayoutFlags(tileImage, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(tileImage, new Rectangle(0, 0, 1, 1));
            tile.Children.Add(tileImage);

            var emptyIcon = new CachedImage { StyleId = "emptyIcon" };
            AbsoluteLayout.SetLayoutFlags(emptyIcon, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(emptyIcon, new Rectangle(0.5, 0.5, 0.5, 0.5));
            emptyIcon.SetBinding(CachedImage.SourceProperty, new Binding("LO.EmptyTileIcon"));
            // The result is cast directly, so a missing key leaves the binding without a converter
            // instead of throwing.
            emptyIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO.EmptyTileIcon", converter: (IValueConverter)FindResource("IsNotNullConverter")));
            tile.Children.Add(emptyIcon);
            frameContent.Children.Add(tile);

            var details = new StackLayout { Margin = new Thickness(16, 10, 0, 16) };

            var titleRow = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };
            var nameLabel = new Label
            {
                StyleId = "LOName",
                HeightRequest = 42,
                WidthRequest = 290
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("LO.Name"));
            nameLabel.Style = (Style)FindResource("labelRegular16");
            nameLabel.MaxLines = 2;
            nameLabel.LineBreakMode = LineBreakMode.TailTruncation;
            nameLabel.TextColor = darkText;
            titleRow.Children.Add(nameLabel);

            var enrollHolder = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand };
            // The holder hides while LO.ActivityIndicatorVisible is true, and the spinner added
            // after it shows then.
            enrollHolder.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO.ActivityIndicatorVisible", converter: (IValueConverter)FindResource("BooleanNegation")));
            var enrollIcon = new CachedImage
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Margin = new Thickness(0, 0, 20, 0),
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = 26,
                WidthRequest = 26,
                DownsampleToViewSize = true,
                Aspect = Aspect.AspectFit
            };
            enrollIcon.SetBinding(CachedImage.SourceProperty, new Binding("LO.LOCardEnrollIcon"));
            enrollIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO", converter: (IValueConverter)FindResource("EnrollCardIconVisible")));
            var enrollTap = new TapGestureRecognizer();
            enrollTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.EnrollLO", source: RecoInterestList_rc));
            enrollTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            enrollIcon.GestureRecognizers.Add(enrollTap);
            enrollHolder.Children.Add(enrollIcon);
            titleRow.Children.Add(enrollHolder);

            var enrollPending = new ActivityIndicator
            {
                StyleId = "LoadingenrollPending",
                Margin = new Thickness(0, 0, 20, 0),
                HeightRequest = 26,
                WidthRequest = 26,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            enrollPending.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("LO.ActivityIndicatorVisible"));
            enrollPending.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO.ActivityIndicatorVisible"));
            titleRow.Children.Add(enrollPending);
            details.Children.Add(titleRow);

            var skillLabel = new Label { StyleId = "RecSkillLabel3" };
            skillLabel.SetBinding(Label.TextProperty, new Binding("LO.LearningObjSkills", converter: (IValueConverter)FindResource("RecSkillName"), converterParameter: skillLabel));
            skillLabel.TextColor = grayText;
            skillLabel.FontSize = 14;
            skillLabel.MaxLines = 1;
            details.Children.Add(skillLabel);

            var infoRow = new StackLayout { Orientation = StackOrientation.Horizontal };

            var datePublished = new Label { StyleId = "DatePublished3" };
            datePublished.SetBinding(Label.TextProperty, new Binding("LO.DatePublished", converter: (IValueConverter)FindResource("DatePublishedConverter"), converterParameter: datePublished));
            datePublished.TextColor = grayText;
            datePublished.FontSize = 14;
            datePublished.MaxLines = 1;
            datePublished.MinimumWidthRequest = 50;
            datePublished.Margin = new Thickness(0, 0, -5, 0);
            infoRow.Children.Add(datePublished);

            var authorDot = new Label
            {
                Text = " · ",
                FontAttributes = FontAttributes.Bold,
                FontSize = 18,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, -2.5, -5, 0)
            };
            authorDot.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO.AuthorNames", converter: (IValueConverter)FindResource("IsNotNullConverter")));
            infoRow.Children.Add(authorDot);

            var authorLabel = new Label
            {
                StyleId = "authorLabel_reco3",
                HeightRequest = 18
            };
            authorLabel.SetBinding(Label.TextProperty, new Binding("LO.AuthorNames", converter: (IValueConverter)FindResource("AuthorList"), converterParameter: authorLabel));
            authorLabel.MaxLines = 1;
            authorLabel.LineBreakMode = LineBreakMode.TailTruncation;
            authorLabel.TextColor = grayText;
            authorLabel.FontSize = 14;
            infoRow.Children.Add(authorLabel);

            var durationDot = new Label
            {
                Text = " · ",
                FontAttributes = FontAttributes.Bold,
                FontSize = 18,
                VerticalOptions = LayoutOptions.Center
            };
            durationDot.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO", converter: (IValueConverter)FindResource("IsDotVisible")));
            durationDot.Margin = new Thickness(0, -2.5, 0, 0);
            infoRow.Children.Add(durationDot);

            var courseTime = new Label { StyleId = "courseTimeLabel3" };
            courseTime.SetBinding(Label.TextProperty, new Binding("LO.Duration", converter: (IValueConverter)FindResource("MinutesConverter")));
            courseTime.TextColor = grayText;
            courseTime.FontSize = 14;
            courseTime.MaxLines = 1;
            courseTime.MinimumWidthRequest = 50;
            courseTime.Margin = new Thickness(-5, 0, 20, 0);
            infoRow.Children.Add(courseTime);
            details.Children.Add(infoRow);

            var actionRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, -8, 0, 0),
                HeightRequest = 30
            };
            var reasonHolder = new StackLayout
            {
                WidthRequest = 250,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            var reasonLabel = new Label { StyleId = "progressLabel3" };
            reasonLabel.SetBinding(Label.TextProperty, new Binding("Reason", converter: (IValueConverter)FindResource("LocalisedReason")));
            reasonLabel.MaxLines = 2;
            reasonLabel.LineBreakMode = LineBreakMode.TailTruncation;
            reasonLabel.VerticalOptions = LayoutOptions.EndAndExpand;
            reasonLabel.TextColor = darkText;
            reasonLabel.FontSize = 14;
            reasonHolder.Children.Add(reasonLabel);
            actionRow.Children.Add(reasonHolder);

            var startButton = new Button { StyleId = "recoButton13" };
            startButton.SetBinding(Button.TextProperty, new Binding("LO", converter: (IValueConverter)FindResource("RecoButtonName"), converterParameter: startButton));
            startButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.HomeStartButton", source: RecoInterestList_rc));
            startButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            startButton.TextColor = Color.White;
            startButton.Margin = new Thickness(10, 0, 20, 0);
            startButton.SetBinding(Button.FontSizeProperty, new Binding("LO", converter: (IValueConverter)FindResource("ImmersiveButtonFont"), converterParameter: startButton));
            startButton.HorizontalOptions = LayoutOptions.EndAndExpand;
            startButton.VerticalOptions = LayoutOptions.Start;
            // #4183CF is 65, 131, 207 in RGB, the same blue the other cards' buttons use.
            startButton.BackgroundColor = Color.FromHex("#4183CF");
            startButton.SetValue(Button.BorderRadiusProperty, 16);
            startButton.SetBinding(VisualElement.WidthRequestProperty, new Binding("LO", converter: (IValueConverter)FindResource("ImmersiveButtonWidth"), converterParameter: startButton));
            startButton.HeightRequest = 30;
            actionRow.Children.Add(startButton);
            details.Children.Add(actionRow);

            frameContent.Children.Add(details);
            frame.Content = frameContent;
            card.Children.Add(frame);
            return card;
        }

        /// <summary>
        /// The recommendations carousel is shown or hidden before the rows are loaded.
        /// The item template is rebuilt on every appearance, before the base handler runs. Any cell
        /// created after this uses the new factory, and cells made by an earlier factory are not
        /// reused.
        /// </summary>
        protected override void OnAppearing()
        {
            SetBackgroundColor();
            changeViewCommand();
            ButtonEnabled(true);
            FilterDirectories();
            BindDataTemplateViewModels();

            base.OnAppearing();
            // The ListenToCards subscription goes into subscriptions, so it lasts from this
            // appearance until the next disappearance.
            Subscribe(ViewModel.ListenToCards());
            // The view model loads the widgets' data on every appearance, as the classic home does.
            ViewModel.Refresh();
            // The view model itself is the sender, so subscribers registered for
            // HomeScreenImmersiveViewModel senders receive this message.
            MessagingCenter.Send(this.ViewModel, Constants.ChangeBackground);

            if (ViewModel.CarouselViewModel != null)
            {
                // With recommendations present and no type filter, the loader shows and the
                // carousel view model is initialised. Otherwise the carousel is filled from the
                // filter categories.
                if (ViewModel.RecommendationsLO != null && ViewModel.RecommendationsLO.Any() && !HomeScreenImmersiveViewModel.is_filter_applied)
                {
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
                    // zero and any Y is never restored. The one-tick delay queues the scroll on the
                    // main thread after this call returns, so it runs once the page has appeared.
                    Subscribe(Observable.Return(Unit.Default).Delay(TimeSpan.FromTicks(1), RxApp.MainThreadScheduler).Subscribe(_ =>
                    {
                        ContentPageOuter.ScrollToAsync(HomeScreenImmersiveViewModel.xScrollPositionOfSkillsCarousel, HomeScreenImmersiveViewModel.yScrollPositionOfSkillsCarousel, false);
                        //setting zero to avoid scrolling to recommendations page when user navigates back to Home after visiting Detailed LO page.
                        HomeScreenImmersiveViewModel.xScrollPositionOfSkillsCarousel = default(double);
                        HomeScreenImmersiveViewModel.yScrollPositionOfSkillsCarousel = default(double);
                    }));
                }
            }

            // On each appearance, the popular and catalog carousels take their visibility from the
            // view model's flags.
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

        /// <summary>
        /// Holds the subscriptions made in OnAppearing and by the scroll restores.
        /// </summary>
        readonly CompositeDisposable subscriptions = new CompositeDisposable();

        /// <summary>
        /// Keeps a subscription made while the page is shown; it is disposed when the page goes.
        /// </summary>
        void Subscribe(IDisposable subscription)
        {
            subscriptions.Add(subscription);
        }

        protected override void OnDisappearing()
        {
            // CompositeDisposable.Clear disposes every held subscription but keeps the container
            // usable, so the next OnAppearing can add to it again.
            subscriptions.Clear();
            base.OnDisappearing();
        }

        /// <summary>
        /// Shows or hides the page's loading indicator; scrolling hides it again.
        /// </summary>
        bool ShowLoader
        {
            get => Loading.IsVisible;
            set => Loading.IsVisible = value;
        }

        //hide/unhide recommendations
        public void changeViewCommand()
        {
            // Reads the stored HAS_RECOMMENDATIONS property. When the key is absent, the carousel
            // and spacer keep their current visibility. The value must be text that
            // Convert.ToBoolean accepts: true shows both views, while an empty string or false
            // hides both.
            if (Application.Current.Properties.ContainsKey(StringConstants.HAS_RECOMMENDATIONS))
            {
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
        /// Refills the carousel from the filter categories. The list is cleared; each category then
        /// adds the first type whose LoType equals its TypeUID, and a category with no match adds
        /// nothing. One learning-paths entry goes last when any learning paths exist. Example:
        /// categories A and B, with only B among the types, plus some learning paths, give B then
        /// the learning-paths entry. A null list changes nothing.
        /// </summary>
        private void loadCarouselItemsFromFilters()
        {
            if (ViewModel.CarouselViewModel.RecommendationsLO != null)
            {
                ViewModel.CarouselViewModel.RecommendationsLO.Clear();

                //load categories to be displayed
                foreach (var obj in ViewModel.filterCategories)
                {
                    var obj2 = ViewModel.GetTypes().Where(t => t.LoType == obj.TypeUID).FirstOrDefault();
                    if (obj2 != null)
                    {
                        var rec = new Recommendation() { LO = obj2, Type = StringConstants.TYPES };
                        ViewModel.CarouselViewModel.RecommendationsLO.Add(rec);
                    }
                }

                if (ViewModel.GetLearningPaths().Any())
                {
                    var rec = new Recommendation() { LO = ViewModel.LearningPathCategoryobj, Type = StringConstants.LEARNING_PATHS };
                    ViewModel.CarouselViewModel.RecommendationsLO.Add(rec);
                }
            }
        }
        /// <summary>
        /// Runs when the outer layout's BindingContext changes. It schedules the saved carousel
        /// scroll restore one tick later on the main thread and keeps that subscription in
        /// subscriptions.
        /// </summary>
        private void HomePageOuterLayout_BindingContextChanged(object sender, EventArgs e)
        {
            if (ContentPageOuter != null)
            {
                if (HomeScreenImmersiveViewModel.xScrollPositionOfSkillsCarousel != default(double))
                { //If user was in Recommendations section which he had scrolled to already.
                    // Same restore as in OnAppearing, on the main thread; whichever of the two runs
                    // first clears the saved offsets, so the other does nothing.
                    Subscribe(Observable.Return(Unit.Default).Delay(TimeSpan.FromTicks(1), RxApp.MainThreadScheduler).Subscribe(_ =>
                    {
                        ContentPageOuter.ScrollToAsync(HomeScreenImmersiveViewModel.xScrollPositionOfSkillsCarousel, HomeScreenImmersiveViewModel.yScrollPositionOfSkillsCarousel, false);
                        //setting zero to avoid scrolling to recommendations page when user navigates back to Home after visiting Detailed LO page.
                        HomeScreenImmersiveViewModel.xScrollPositionOfSkillsCarousel = default(double);
                        HomeScreenImmersiveViewModel.yScrollPositionOfSkillsCarousel = default(double);
                    }));
                }
            }
        }

        bool hasAppeared;

        private void InitAppearedFlag()
        {
            hasAppeared = false;
            this.WhenActivated(disposebales =>
            {
            });
        }

        /// <summary>
        /// Catalog tile template: an image 77 units high with the catalog name centred over it.
        /// Tapping runs OpenCatalog from browseByCatalog's BindingContext, with the catalog as
        /// parameter.
        /// </summary>
        DataTemplate CreateCatalogTemplate()
        {
            return new DataTemplate(() =>
            {
                var tile = new StackLayout
                {
                    Margin = new Thickness(16, 0, 0, 0),
                    BackgroundColor = Color.White,
                    WidthRequest = 317,
                    HeightRequest = 84
                };

                var tapGesture = new TapGestureRecognizer();
                tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenCatalog", source: browseByCatalog));
                tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                tile.GestureRecognizers.Add(tapGesture);

                var frame = new MyFrame
                {
                    Margin = new Thickness(16, 0, 0, 0),
                    Padding = new Thickness(0),
                    CornerRadius = 6f,
                    BackgroundColor = Color.White,
                    HasShadow = true
                };

                var absolute = new AbsoluteLayout();

                var image = new CachedImage
                {
                    HeightRequest = 77,
                    WidthRequest = 317,
                    Aspect = Aspect.AspectFill
                };
                image.SetBinding(CachedImage.SourceProperty, new Binding(nameof(Catalog.ImageUrl)));
                image.SetBinding(VisualElement.BackgroundColorProperty, new Binding(nameof(Catalog.TileColor), BindingMode.OneWay));
                AbsoluteLayout.SetLayoutFlags(image, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(image, new Rectangle(0, 0, 1, 1));
                absolute.Children.Add(image);

                var textStack = new StackLayout
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                };
                AbsoluteLayout.SetLayoutFlags(textStack, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(textStack, new Rectangle(0, 0, 1, 1));

                var nameLabel = new Label
                {
                    LineBreakMode = LineBreakMode.WordWrap
                };
                nameLabel.SetBinding(Label.TextProperty, new Binding(nameof(Catalog.Name)));
                object style;
                // The style comes from the page's resources, or else the application's. The font
                // size and colour are set after it, and these local values take precedence over
                // the style's.
                if (Resources.TryGetValue("labelRegular16", out style) || Application.Current.Resources.TryGetValue("labelRegular16", out style))
                {
                    nameLabel.Style = (Style)style;
                }
                nameLabel.FontSize = 21;
                // Color(1,1,1,1) is opaque white.
                nameLabel.TextColor = new Color(1, 1, 1, 1);

                textStack.Children.Add(nameLabel);
                absolute.Children.Add(textStack);
                frame.Content = absolute;
                tile.Children.Add(frame);
                return tile;
            });
        }

        /// <summary>
        /// The value lives in ViewModelProperty, not in a field.
        /// </summary>
        public HomeScreenImmersiveViewModel ViewModel
        {
            get => (HomeScreenImmersiveViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
        HomeScreenImmersiveViewModel _ViewModel;
        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // Setting this interface property to any other type throws InvalidCastException.
            set { ViewModel = (HomeScreenImmersiveViewModel)value; }
        }
        #region  [Leaderboard item template]
        /// <summary>
        /// Leaderboard row: rank, user name and a "You" badge in a 280-wide group on the left, and
        /// points in a 50-wide label on the right. The paths use nameof, so renaming a Leaderboard
        /// property keeps its binding in step.
        /// </summary>
        DataTemplate CreateLeaderboardItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var rowLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HeightRequest = 40,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };

                var userLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    WidthRequest = 280
                };

                var rankingLabel = new Label
                {
                    WidthRequest = 16,
                    FontSize = 16,
                    MaxLines = 1,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                rankingLabel.SetBinding(Label.TextProperty, nameof(Leaderboard.Ranking));
                userLayout.Children.Add(rankingLabel);

                var userNameLabel = new Label
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 1,
                    FontSize = 16,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                userNameLabel.SetBinding(Label.TextProperty, nameof(Leaderboard.UserName));
                userLayout.Children.Add(userNameLabel);

                // The translation of the key "You" is resolved through ProvideValue each time a
                // cell is built.
                var currentUserButton = new Button
                {
                    Text = (string)((IMarkupExtension)new TranslateExtension { Text = "You" }).ProvideValue(null),
                    WidthRequest = 40,
                    HeightRequest = 22,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    CornerRadius = 10,
                    TextColor = Color.White,
                    BackgroundColor = Color.Green,
                    FontSize = 14
                };
                // The badge follows IsCurrentUser, so it appears only on the signed-in learner's
                // row. When the badge is hidden it takes no space, so the points label still sits at
                // the right edge on other learners' rows.
                currentUserButton.SetBinding(VisualElement.IsVisibleProperty, nameof(Leaderboard.IsCurrentUser));
                userLayout.Children.Add(currentUserButton);

                rowLayout.Children.Add(userLayout);

                var pointsLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    WidthRequest = 50,
                    Margin = new Thickness(0, 0, 4, 0)
                };
                pointsLabel.SetBinding(Label.TextProperty, nameof(Leaderboard.Points));
                rowLayout.Children.Add(pointsLabel);

                return rowLayout;
            });
        }
        #endregion


        #region Post item layout
        /// <summary>
        /// Template for a post: avatar, author name, update date and text. The dotted paths are
        /// built from nameof, for example CreatedBy.AvatarUrl.
        /// </summary>
        private static DataTemplate CreatePostItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var postLayout = new StackLayout();
                postLayout.SetBinding(BindableObject.BindingContextProperty, ".");

                var authorAvatarImage = new Image();
                authorAvatarImage.SetBinding(Image.SourceProperty, nameof(Post.CreatedBy) + "." + nameof(UserInfo.AvatarUrl));

                var authorNameLabel = new Label();
                authorNameLabel.SetBinding(Label.TextProperty, nameof(Post.CreatedBy) + "." + nameof(UserInfo.Name));

                var dateUpdatedLabel = new Label();
                dateUpdatedLabel.SetBinding(Label.TextProperty, nameof(Post.DateUpdated));

                var postTextLabel = new Label();
                postTextLabel.SetBinding(Label.TextProperty, nameof(Post.Text));

                postLayout.Children.Add(authorAvatarImage);
                postLayout.Children.Add(authorNameLabel);
                postLayout.Children.Add(dateUpdatedLabel);
                postLayout.Children.Add(postTextLabel);
                return postLayout;
            });
        }
        #endregion

        private sealed partial class ft
        {
            /// <summary>
            /// The objects that enclose a row built here (the popup's views, then the page), in the
            /// order FindReference and FindResource search them after the row itself.
            /// </summary>
            internal object[] parentValues = new object[0];

            /// <summary>
            /// Builds one row of the calendar popup: a 40×40 image with rounded corners, name and
            /// description labels, and a "&gt;" marker. The row gets its own name scope holding its
            /// four named views. Its tap runs OpenLO from popup_calendar's BindingContext with the
            /// row item as parameter.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var row = new StackLayout();
                var image = new CachedImage();
                var textStack = new StackLayout();
                var nameLabel = new Label();
                var statusLabel = new Label();
                var arrowLabel = new Label();
                var tap = new TapGestureRecognizer();
                var corners = new CornersTransformation();

                var scope = new NameScope();
                NameScope.SetNameScope(row, scope);
                ((INameScope)scope).RegisterName("popup_LO_Image", image);
                // A view whose StyleId is still null takes the same name it was registered under.
                if (image.StyleId == null)
                {
                    image.StyleId = "popup_LO_Image";
                }
                ((INameScope)scope).RegisterName("popup_LO_Name", nameLabel);
                if (nameLabel.StyleId == null)
                {
                    nameLabel.StyleId = "popup_LO_Name";
                }
                ((INameScope)scope).RegisterName("popop_LO_Status", statusLabel);
                if (statusLabel.StyleId == null)
                {
                    statusLabel.StyleId = "popop_LO_Status";
                }
                ((INameScope)scope).RegisterName("postText", arrowLabel);
                if (arrowLabel.StyleId == null)
                {
                    arrowLabel.StyleId = "postText";
                }

                row.Orientation = StackOrientation.Horizontal;
                row.HeightRequest = 60d;

                // popup_calendar is not in the row's own scope, so the search goes on to the page
                // in parentValues and looks in its XAML name scope. Whatever is found becomes the
                // source of the command binding.
                var calendar = FindReference(row, "popup_calendar");
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenLO", source: calendar));
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                row.GestureRecognizers.Add(tap);

                image.SetBinding(CachedImage.SourceProperty, new Binding("ImageUrl"));
                image.SetBinding(VisualElement.BackgroundColorProperty, new Binding("TileColor"));
                image.WidthRequest = 40d;
                image.HeightRequest = 40d;
                image.DownsampleToViewSize = true;
                image.VerticalOptions = LayoutOptions.Start;
                image.Aspect = Aspect.AspectFit;
                image.Margin = new Thickness(16d, 16d, 0d, 16d);
                // CornersTransformation with AllRounded rounds every corner of the loaded image.
                corners.CornersTransformType = CornerTransformType.AllRounded;
                image.Transformations.Add(corners);
                row.Children.Add(image);

                textStack.Orientation = StackOrientation.Vertical;
                textStack.Margin = new Thickness(4d, 8d, 0d, 0d);
                textStack.WidthRequest = 221d;
                textStack.HorizontalOptions = LayoutOptions.StartAndExpand;
                textStack.VerticalOptions = LayoutOptions.StartAndExpand;

                nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
                nameLabel.MaxLines = 2;
                nameLabel.FontSize = 15d;
                // FindResource returns null for a missing key, and the as cast also gives null for
                // an entry that is not a Style.
                nameLabel.Style = FindResource("labelSemibold16") as Style;
                nameLabel.LineBreakMode = LineBreakMode.TailTruncation;
                nameLabel.TextColor = Color.Black;
                nameLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
                textStack.Children.Add(nameLabel);

                statusLabel.Margin = new Thickness(0d, 2d, 0d, 0d);
                statusLabel.SetBinding(Label.TextProperty, new Binding("Description"));
                statusLabel.TextColor = Color.FromRgb(15, 135, 15);
                statusLabel.MaxLines = 1;
                statusLabel.LineBreakMode = LineBreakMode.TailTruncation;
                statusLabel.FontSize = 14d;
                statusLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
                textStack.Children.Add(statusLabel);
                row.Children.Add(textStack);

                arrowLabel.Text = ">";
                arrowLabel.Style = FindResource("labelSemibold16") as Style;
                arrowLabel.Margin = new Thickness(8d, 0d, 16d, 0d);
                arrowLabel.TextColor = Color.FromRgb(19, 115, 229);
                arrowLabel.FontSize = 15d;
                arrowLabel.VerticalOptions = LayoutOptions.Center;
                arrowLabel.HorizontalOptions = LayoutOptions.EndAndExpand;
                row.Children.Add(arrowLabel);
                return row;
            }

            /// <summary>
            /// Returns the first match by name, checking the row's own scope before each parent's
            /// scope. A candidate that is not a BindableObject, or has no name scope, is skipped.
            /// Returns null when nothing matches.
            /// </summary>
            private object FindReference(BindableObject template, string name)
            {
                foreach (var candidate in new object[] { template }.Concat(parentValues))
                {
                    if (candidate is BindableObject bindable)
                    {
                        var value = NameScope.GetNameScope(bindable)?.FindByName(name);
                        if (value != null)
                        {
                            return value;
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Searches only the parents that are VisualElements, in order, and then the
            /// application's resources; the row itself is not searched. Returns null when no
            /// dictionary has the key.
            /// </summary>
            private object FindResource(string key)
            {
                foreach (var candidate in parentValues)
                {
                    if (candidate is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                    {
                        return value;
                    }
                }
                if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                {
                    return appValue;
                }
                return null;
            }
        }

        #region Templates

        /// <summary>
        /// Grid tile for a LearningObject: its tile colour as background, with a stack of image,
        /// name and description. The paths come from nameof, so they follow renames of
        /// LearningObject's properties.
        /// </summary>
        internal static DataTemplate CreateLearningObjectTemplate()
        {
            return new DataTemplate(() =>
            {
                var tile = new Grid();
                tile.SetBinding(VisualElement.BackgroundColorProperty, nameof(LearningObject.TileColor));

                var image = new CachedImage { Aspect = Aspect.AspectFill };
                image.SetBinding(CachedImage.SourceProperty, nameof(LearningObject.ImageUrl));

                var nameLabel = new Label();
                nameLabel.SetBinding(Label.TextProperty, nameof(LearningObject.Name));

                var descriptionLabel = new Label();
                descriptionLabel.SetBinding(Label.TextProperty, nameof(LearningObject.Description));

                tile.Children.Add(new StackLayout
                {
                    Children = { image, nameLabel, descriptionLabel }
                });

                return tile;
            });
        }

        #endregion
    }
}
