using System;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public partial class FilterPage : ContentPage, IViewFor<FilterPageViewModel>
    {
        /// <summary>
        /// Bindable so the ViewModel can be set or bound from XAML; default is null and changes
        /// flow one way, from source to this page.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty =
        BindableProperty.Create("ViewModel", typeof(FilterPageViewModel), typeof(FilterPage), null, BindingMode.OneWay);

        /// <summary>
        /// Static, so the flag is shared by every FilterPage instance for the app's lifetime, not
        /// reset per page.
        /// </summary>
        private static Boolean firstVisit = true;

        private DataTemplate CreateLoadDataTemplate()
        {
            // The factory runs once per realised cell, so each button subscribes its own Clicked
            // handler to this page.
            return new DataTemplate(() =>
            {
                Button button = new Button();
                button.SetBinding(Button.TextProperty, new Binding("Name"));
                button.Style = (Style)Application.Current.Resources["textButton"];
                button.FontSize = 10;
                button.Clicked += OnButtonClicked;
                button.TextColor = Color.FromRgba(255, 255, 255, 255);
                button.BackgroundColor = Color.FromRgba(66, 131, 208, 255);
                button.BorderWidth = 1;
                button.BorderColor = Color.FromRgba(226, 226, 226, 255);
                return new ViewCell { View = button };
            });
        }

        private DataTemplate CreateUnenrolledButtonTemplate()
        {
            // Same layout as the highlighted template, with only text and background colours
            // swapped; keep the two in step.
            return new DataTemplate(() =>
            {
                Button button = new Button();
                button.SetBinding(Button.TextProperty, new Binding("Name"));
                button.Style = (Style)Application.Current.Resources["textButton"];
                button.FontSize = 10;
                button.Clicked += OnButtonClicked;
                button.TextColor = Color.FromRgba(123, 123, 123, 255);
                button.BackgroundColor = Color.FromRgba(255, 255, 255, 255);
                button.BorderWidth = 1;
                button.BorderColor = Color.FromRgba(226, 226, 226, 255);
                return new ViewCell { View = button };
            });
        }
    }
}
