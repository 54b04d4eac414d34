/*
 * The immersive home page's full list of recommendations: a "view all" button, and, once opened,
 * every recommendation loaded so far with a button that closes the list again.
 */
using System;
using CaptivatePrime.Resources;
using CaptivatePrime.ViewModels;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public class ViewAllRecommendationDialog : ContentView
    {
        /// <summary>
        /// When the pager changes, the list shows its RecommendationAllData; a null pager gives a
        /// null ItemsSource, which empties the list.
        /// </summary>
        public static readonly BindableProperty RecommendationListProperty = BindableProperty.Create(
            nameof(RecommendationList), typeof(RecommendationsPager), typeof(ViewAllRecommendationDialog), null,
            propertyChanged: (b, o, n) => ((ViewAllRecommendationDialog)b).list.ItemsSource = ((RecommendationsPager)n)?.RecommendationAllData);

        /// <summary>
        /// The changed callback runs only when the value actually changes, so the false default
        /// never fires it; that is why openView also starts with IsVisible false.
        /// </summary>
        public static readonly BindableProperty IsAllRecommendationOpenProperty = BindableProperty.Create(
            nameof(IsAllRecommendationOpen), typeof(bool), typeof(ViewAllRecommendationDialog), false,
            propertyChanged: (b, o, n) => ((ViewAllRecommendationDialog)b).openView.IsVisible = (bool)n);

        readonly ListView list = new ListView();
        readonly StackLayout openView = new StackLayout { IsVisible = false, BackgroundColor = Color.White };

        /// <summary>
        /// Raised when the learner asks for the whole list.
        /// </summary>
        public event EventHandler OpenAllView;

        public ViewAllRecommendationDialog()
        {
            var viewAll = new Button { Text = Strings.Recommendations };
            // The button only raises OpenAllView and never opens anything itself, so a handler
            // must set IsAllRecommendationOpen to true for the list to appear.
            viewAll.Clicked += (s, e) => OpenAllView?.Invoke(this, EventArgs.Empty);
            var close = new Button { Text = Strings.Back };
            // Setting the property to false hides openView through its changed callback.
            close.Clicked += (s, e) => IsAllRecommendationOpen = false;
            list.ItemTemplate = new DataTemplate(typeof(TextCell));
            // Each row shows the LO.Name path of its item.
            list.ItemTemplate.SetBinding(TextCell.TextProperty, "LO.Name");
            openView.Children.Add(close);
            openView.Children.Add(list);
            // The view-all button stays above openView whether or not the list is open.
            Content = new StackLayout { Children = { viewAll, openView } };
        }

        public RecommendationsPager RecommendationList
        {
            get => (RecommendationsPager)GetValue(RecommendationListProperty);
            set => SetValue(RecommendationListProperty, value);
        }

        public bool IsAllRecommendationOpen
        {
            get => (bool)GetValue(IsAllRecommendationOpenProperty);
            set => SetValue(IsAllRecommendationOpenProperty, value);
        }
    }
}
