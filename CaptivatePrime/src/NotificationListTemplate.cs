/*
 * Chooses the read or unread template for each notification by its Read flag, and falls back to
 * the unread template for a null item.
 */
using Xamarin.Forms;
using CaptivatePrime.Model;

namespace CaptivatePrime
{
    public class NotificationListTemplate : DataTemplateSelector
    {
        public DataTemplate ReadNotificationsTemplate
        {
            get;
            set;
        }

        public DataTemplate UnReadNotificationsTemplate
        {
            get;
            set;
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Non-null items must be PushNotificationData, or the cast throws.
            if (item == null)
                return UnReadNotificationsTemplate;
            else if (((PushNotificationData)item).Read)
                return ReadNotificationsTemplate;
            else
                return UnReadNotificationsTemplate; 
        }
    }
}
