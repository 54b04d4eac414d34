/*
 * Holds an audio view model for a page with no navigation bar. The view model is stored in a
 * bindable property and copied into the page's BindingContext. ReactiveUI reaches it through both
 * the typed and untyped IViewFor members.
 */
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.ViewModels;

namespace CaptivatePrime
{
    [XamlCompilation (XamlCompilationOptions.Compile)]    
    public partial class FullScreenAudio : ContentPage, IViewFor<FullScreenAudioViewModel>, IActivatable
    {

        public FullScreenAudio ()
        {
            InitializeComponent ();
        }

        /// <summary>
        /// The setter stores the value first and then reads it back into BindingContext, so page
        /// bindings resolve against this view model.
        /// </summary>
        public FullScreenAudioViewModel ViewModel
        {
            get { return (FullScreenAudioViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); BindingContext = ViewModel; }
        }
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create("ViewModel", typeof(FullScreenAudioViewModel), typeof(FullScreenAudio), null, BindingMode.OneWay);

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // A value of any other type throws InvalidCastException, while null passes through the
            // cast.
            set { ViewModel = (FullScreenAudioViewModel)value; }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
