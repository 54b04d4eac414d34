/*
 * Holds an image view model for a page with no navigation bar. The view model lives in a bindable
 * property, and the page's BindingContext is set from it. ReactiveUI can read and assign it
 * through the untyped IViewFor member.
 */
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.ViewModels;
using FFImageLoading.Forms;

namespace CaptivatePrime
{
    [XamlCompilation (XamlCompilationOptions.Compile)]    
    public partial class FullScreenImage : ContentPage, IViewFor<FullScreenImageViewModel>, IActivatable
    {

        public FullScreenImage ()
        {
            InitializeComponent ();
        }

        public FullScreenImageViewModel ViewModel
        {
            get { return (FullScreenImageViewModel)GetValue(ViewModelProperty); }
            // BindingContext is assigned from the getter after SetValue, so it always matches the
            // stored property value.
            set { SetValue(ViewModelProperty, value); BindingContext = ViewModel; }
        }
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create("ViewModel", typeof(FullScreenImageViewModel), typeof(FullScreenImage), null, BindingMode.OneWay);

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // The cast throws InvalidCastException for a value of any other type; null is accepted
            // and clears the view model.
            set { ViewModel = (FullScreenImageViewModel)value; }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
