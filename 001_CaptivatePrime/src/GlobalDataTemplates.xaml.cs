/*
 * Builds, in code, one shared resource dictionary of list row templates, each registered under a
 * string key by the constructor. Most entries come from factory methods. The notification and
 * alternate-colour selectors instead read back templates already in the dictionary, so the order
 * of registration matters. Learning-object cells hook a tap handler that clears the owning list's
 * selection.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GlobalDataTemplates: ResourceDictionary
    {
        /// <summary>
        /// The read and unread templates are added before "notificationsTemplate", and the even and
        /// uneven ones before the alternate-colour selector, because those selectors look them up
        /// by key; adding the selectors first would make the lookups fail during construction.
        /// </summary>
        public GlobalDataTemplates()
        {
            // Merges the Styles dictionary's resources into this one, so keys defined there also
            // resolve here.
            this.MergedWith = typeof(Styles);
            this.Add("LearningObjectTemplate", GetLearningObjectTemplate());
            this.Add("CourseInstanceListTemplate", GetCourseInstanceListTemplate());
            this.Add("subLearningObjectListTemplate", GetSubLearningObjectListTemplate());
            this.Add("preReqTemplate", GetPreReqTemplate());
            this.Add("accountListTemplate", GetAccountListTemplate());
            this.Add("hamburgerListTemplate", GetHamburgerListTemplate());
            this.Add("hamburgerTextListTemplate", GetHamburgerTextListTemplate());
            this.Add("settingListTemplate", GetSettingListTemplate());
            this.Add("skillListTemplate", GetSkillListTemplate());
            this.Add("recentListTemplate", GetrecentListTemplate());
            this.Add("readNotificationsTemplate", GetRecentNotificationReadTemplate());
            this.Add("unreadNotificationsTemplate", GetRecentNotificationUnreadTemplate());
            this.Add("notificationsTemplate", GetNotificationListTemplate());
            this.Add("resourceListTemplate", GetResourceListTemplate());
            this.Add("downloadListTemplate", GetDownloadListTemplate());
            this.Add("RecommendationTemplate", GetRecommendationTemplate());
            this.Add("HomeScreenListTemplate", GetHomeScreenListTemplate());
            this.Add("evenTemplate", GetEvenTemplate());
            this.Add("unevenTemplate", GetUnevenTemplate());
            this.Add("alternateColorDataTemplateSelector", GetAlternateColorDataTemplateSelector());
        }
        /// <summary>
        /// Expects the sender to be a ViewCell whose parent is the ListView; setting SelectedItem
        /// to null stops the tapped row from staying selected.
        /// </summary>
        protected void OnViewCellTapped(object Sender, EventArgs e)
        {
            if (Sender != null && (Sender as ViewCell).Parent != null)
            {
                ((Sender as ViewCell).Parent as ListView).SelectedItem = null;
            }
        }
        private DataTemplate GetLearningObjectTemplate()
        {
            // The factory runs once for each cell the list creates, so every new cell subscribes
            // its own Tapped handler.
            return new DataTemplate(() =>
            {
                var cell = new SimpleFastCell();
                cell.Tapped += OnViewCellTapped;
                return cell;
            });
        }
        /// <summary>
        /// Builds the selector from the read and unread templates that the constructor has already
        /// registered.
        /// </summary>
        private NotificationListTemplate GetNotificationListTemplate()
        {
            return new NotificationListTemplate
            {
                ReadNotificationsTemplate = (DataTemplate)this["readNotificationsTemplate"],
                UnReadNotificationsTemplate = (DataTemplate)this["unreadNotificationsTemplate"]
            };
        }
        /// <summary>
        /// Pairs the even and uneven templates, which are already registered, into the selector
        /// that alternates row colours.
        /// </summary>
        private AlternateColorDataTemplateSelector GetAlternateColorDataTemplateSelector()
        {
            return new AlternateColorDataTemplateSelector
            {
                EvenTemplate = (DataTemplate)this["evenTemplate"],
                UnevenTemplate = (DataTemplate)this["unevenTemplate"]
            };
        }
    }
}
