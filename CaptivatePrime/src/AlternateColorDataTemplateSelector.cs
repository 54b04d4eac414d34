/*
 * Picks one of two row templates from the item's position in the ListView's ItemsSource: odd
 * indexes get UnevenTemplate and even ones get EvenTemplate. Outside a ListView it returns
 * UnevenTemplate.
 */
using Xamarin.Forms;
namespace CaptivatePrime
{
    public class AlternateColorDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate EvenTemplate { get; set; }
        public DataTemplate UnevenTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            var lv = container as ListView;
            if (lv != null)
            {
                // IndexOf returns the first equal item, so duplicate items share one template; for
                // example, index 3 gives UnevenTemplate.
                return ((lv.ItemsSource as System.Collections.IList).IndexOf(item) % 2 != 0) ?
                  UnevenTemplate : EvenTemplate;
            }
         
            return UnevenTemplate;
            
        }
    }
}
