/*
 * Picks a list cell template per item: unread items and null get the recommendation template, and
 * read items get the recently visited template.
 */
using Xamarin.Forms;
using CaptivatePrime.Model;


namespace CaptivatePrime
{
    public class ImmersiveRecommendationSelector : DataTemplateSelector
    {
        public DataTemplate HomeRecentlyVisitedTemplate
        {
            get;
            set;
        }

        public DataTemplate HomeRecommendationTemplate
        {
            get;
            set;
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Non-null items are cast to PushNotificationData, so any other type throws
            // InvalidCastException.
            if (item == null)
                return HomeRecommendationTemplate;
            else if (!((PushNotificationData)item).Read)
                return HomeRecommendationTemplate;
            else
                return HomeRecentlyVisitedTemplate;
        }
    }
}
