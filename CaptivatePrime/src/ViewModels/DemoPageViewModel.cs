/*
 * The view model of DemoPage: the announcements view model under the name that page gives it.
 */
using CaptivatePrime.Model;

namespace CaptivatePrime.ViewModels
{
    public class DemoPageViewModel : AnnouncementPageViewModel
    {
        public DemoPageViewModel(PushNotificationData notification, string source) : base(notification, source)
        {
        }
    }
}
