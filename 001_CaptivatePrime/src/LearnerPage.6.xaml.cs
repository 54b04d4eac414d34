using System;
using System.Reactive.Linq;
using CaptivatePrime.Helpers;
using CaptivatePrime.Loggers;
using CaptivatePrime.Model;
using CaptivatePrime.Resx;
using CaptivatePrime.Services._Storage;
using CaptivatePrime.ViewModels;
using FFImageLoading;
using FFImageLoading.Transformations;
using Plugin.Connectivity;
using ReactiveUI;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LearnerPage : CustomBrandingPage, IViewFor<LearnerPageViewModel>, IActivatable
    {
        #region Public Methods

        protected async override void OnAppearing()
        {
            // Re-entry is blocked because OnAppearing is async void: a second appearance during
            // the awaited load would run InitializeData twice. If IsBusy is true, base.OnAppearing
            // is skipped too.
            if (isAppearing || ViewModel.IsBusy)
                return;
            isAppearing = true;
            base.OnAppearing();

            SetUpEvents();
            // Each appearance subscribes again with the same subscriber and message.
            MessagingCenter.Subscribe<object, bool>(this, "UpdateUi", (o, b) => ViewModel.LoadUi());

            if (NeedInitialFetch)
            {
                HideTabs(true);
                await ViewModel.InitializeData();
                LogBreadcrumb();
                // Cleared only after a completed load, so a failed first fetch is retried on the
                // next appearance.
                NeedInitialFetch = false;
                HideTabs(false);
            }
            else
            {
                if (ArePageContentsDifferent())
                {
                    HideTabs(true);
                    await ViewModel.InitializeData();
                    LogBreadcrumb();
                    HideTabs(false);
                }
            }

            // Only reset after the awaits, so the guard covers the whole load; an exception from
            // InitializeData leaves it set and blocks later appearances.
            isAppearing = false;
        }

        private void LogBreadcrumb()
        {
            // The trail is cleared first, so the dashboard always becomes the first breadcrumb
            // after each load.
            BreadcrumbLoggerModel.ClearHistory();
            BreadcrumbLoggerModel.AddHistory(new Model.Breadcrumb
            {
                ActivityName = TextResources.Dashboard_Title,
                ActivityLogType = ActivityLogType.PageLaunched,
                SelectedLanguage = Settings.SelectedLanguage,
                SubscriberGuid = Settings.SubscriberGUId,
                CourseName = string.Empty,
                RegisterId = Settings.RegisterId
            });
        }

        private bool ArePageContentsDifferent()
        {
            // Contents count as unchanged when the label shows either the default prompt or the
            // saved reminder note; any other text triggers a reload.
            return !(string.Equals(LandingPageLearningReminderText.Text, TextResources.Dashboard_LaunchALearningReminder) ||
                 string.Equals(LandingPageLearningReminderText.Text, Settings.ReminderNote));
        }

        #endregion Public Methods

        #region Private Methods

        void SetUpEvents()
        {
            if (NotificationSettingsTapGestureRecogniser == null)
                NotificationSettingsTapGestureRecogniser = new TapGestureRecognizer();

            if (AchievementsTapGestureRecogniser == null)
                AchievementsTapGestureRecogniser = new TapGestureRecognizer();

            if (SkillsMatrixTapGestureRecogniser == null)
                SkillsMatrixTapGestureRecogniser = new TapGestureRecognizer();

            // A command is only assigned when none is set, so repeated appearances keep the first
            // command.
            if (NotificationSettingsTapGestureRecogniser != null && NotificationSettingsTapGestureRecogniser.Command == null)
                NotificationSettingsTapGestureRecogniser.Command = new Command(async () => await ViewModel.PushToNotificationsListPage());

            if (AchievementsTapGestureRecogniser != null && AchievementsTapGestureRecogniser.Command == null)
                AchievementsTapGestureRecogniser.Command = new Command(async () => await ViewModel.PushToAchievementsListPage());

            if (SkillsMatrixTapGestureRecogniser != null && SkillsMatrixTapGestureRecogniser.Command == null)
                SkillsMatrixTapGestureRecogniser.Command = new Command(async () => await ViewModel.PushToSkillsMatrixPage());
        }

        #endregion Private Methods
    }
}
