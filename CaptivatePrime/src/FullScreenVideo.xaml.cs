/*
 * Holds a video view model for a page with no navigation bar. Assigning the view model stores it
 * in a bindable property and makes it the page's BindingContext. ReactiveUI sets it through the
 * untyped IViewFor member, which casts to the typed one.
 */
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.ViewModels;

namespace CaptivatePrime
{
    [XamlCompilation (XamlCompilationOptions.Compile)]    
    public partial class FullScreenVideo : ContentPage, IViewFor<FullScreenVideoViewModel>, IActivatable
    {

        public FullScreenVideo ()
        {
            InitializeComponent ();
        }

        public FullScreenVideoViewModel ViewModel
        {
            get { return (FullScreenVideoViewModel)GetValue(ViewModelProperty); }
            // Reading the value back after SetValue keeps BindingContext the same as the stored
            // view model.
            set { SetValue(ViewModelProperty, value); BindingContext = ViewModel; }
        }
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create("ViewModel", typeof(FullScreenVideoViewModel), typeof(FullScreenVideo), null, BindingMode.OneWay);

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // Non-null values of another type fail the cast with InvalidCastException.
            set { ViewModel = (FullScreenVideoViewModel)value; }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
