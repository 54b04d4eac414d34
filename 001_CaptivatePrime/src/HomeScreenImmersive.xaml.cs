using System;
using CaptivatePrime.Helpers;
using CaptivatePrime.Model.OrgInfo;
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

namespace CaptivatePrime
{
    public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>
    {
        private void PlayVideo_Tapped(object sender, EventArgs e)
        {
            var platform = DependencyService.Get<IPlatformServices>();
            if(ViewModel.SelectedMastHeadItem?.ContentMetaData[0].ContentType == "VIDEO" || ViewModel.SelectedMastHeadItem?.ContentMetaData[0].ContentType == "AUDIO")
            {
                if (ViewModel.SelectedMastHeadItem?.ContentMetaData[0].VideoUrl == null)
                {
                    // Called without awaiting its result, so if it fills VideoUrl later, the URL
                    // checks below can still see null and do nothing on this tap.
                    Helper.Instance.GetVideosForMastheadAnnouncement(ViewModel.SelectedMastHeadItem);
                }
            }

            
            var nav = Locator.CurrentMutable.GetService<INavigationService>();
            // Set before any player or modal opens, so returning to this page does not trigger a
            // refresh.
            ViewModel.shouldNotRefreshOnAppearing = true;
            if (ViewModel.SelectedMastHeadItem?.ContentMetaData[0].ContentType == "VIDEO")
            {
                if (ViewModel.SelectedMastHeadItem?.ContentMetaData[0].VideoUrl != null)
                {

                    // Android plays through the platform service, where the second argument is
                    // true only for audio; other platforms open the URL in a modal web page.
                    if (Device.RuntimePlatform == "Android")
                    {
                        platform?.PlayVideo(ViewModel.SelectedMastHeadItem?.ContentMetaData[0].VideoUrl, false);
                    }
                    else
                    {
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
                        platform?.PlayVideo(ViewModel.SelectedMastHeadItem?.ContentMetaData[0].VideoUrl, true);
                    }
                    else
                    {
                        nav.PushModalAsync(new WKWebPageViewModel(ViewModel.SelectedMastHeadItem?.ContentMetaData[0].VideoUrl));
                    }
                }
            }
        }

        async void ccControls_DateClicked(object sender, System.EventArgs e)
        {
            var date = ((Calendar)sender).SelectedDate;


            // Any open popup is closed first, including when the same date is tapped again.
            resetCalendarPopup();

            // A second tap on the selected date clears the selection to the DateTime default and
            // lists no events, so a third tap selects it again.
            if (selectedDate.Equals(date))
            {
                selectedDate = new DateTime();
                return;
            }

            selectedDate = date;


            ViewModel.AddEventsForSelectedDate(date);

        }

        async void ContentViewTapped(object sender, System.EventArgs e)
        {
            this.resetCalendarPopup();
        }

        /// <summary>
        /// Scrolling closes the event popups and hides the loading indicator.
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
        /// Hides both the event list popup and the empty calendar popup; a popup that is already
        /// hidden is left untouched.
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
        /// Builds a new AdminWidgetSettings each time, so only widgets present in this settings
        /// JSON are flagged and any other flag keeps its default value.
        /// </summary>
        private void parsePageSetting(string ps)
        {
            JObject pageSettings = JObject.Parse(ps);
            // "widgets" is treated as a collection of per-device groups, each holding widget
            // objects; a missing key gives null and the loop below would throw.
            var widgets = pageSettings["widgets"];
            ViewModel.AdminWidgetSettingsModel = new AdminWidgetSettings();
            foreach (var devicewidget in widgets)
            {
                // Each break leaves the inner loop after the first known widgetRef, so later
                // widgets in the same device group are not read; unknown refs are skipped and the
                // scan continues.
                foreach (var widget in devicewidget)
                {
                    var widgetRef = widget["widgetRef"]?.ToString();
                    if (widgetRef != null)
                    {
                        if (widgetRef.Equals("com.adobe.captivateprime.lostrip.mylearning"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasMyLearning = true;
                            break;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.lostrip.myinterest"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasSkillReco = true;
                            break;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.lostrip.adminreco"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasAdminReco = true;
                            break;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.lostrip.trending"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasPeerReco = true;
                            break;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.masthead"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasMastHead = true;
                            break;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.calendar"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasCalendar = true;
                            break;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.leaderboard"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasLeaderBoard = true;
                            break;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.social"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasSocial = true;
                            // The social flag is always set, but whether the widget is shown also
                            // needs the stored account; with no account, ShouldShowSocialWidget is
                            // left unchanged.
                            var account = DataStore.Instance.getAccountInfoIfExistsSync();
                            if (account == null)
                                break;
                            ViewModel.ShouldShowSocialWidget = account.EnableSocialLearning;
                            break;
                        }
                        else if (widgetRef.Equals("com.adobe.captivateprime.lostrip.browsecatalog"))
                        {
                            ViewModel.AdminWidgetSettingsModel.HasBrowseCatalog = true;
                            break;
                        }
                    }
                }
            }
        }
    }
}
