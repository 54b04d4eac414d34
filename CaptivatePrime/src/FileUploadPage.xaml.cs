/*
 * Turns the view model's capture request into a .NET event for the host. The constructor watches
 * ViewModel.CaptureMedia. Each time it becomes true, on the main thread, the page clears it and
 * raises CaptureMedia. Setting ViewModel also sets BindingContext, so XAML bindings use the same
 * object.
 */
using CaptivatePrime.ViewModels;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FileUploadPage : ContentPage, IViewFor<FileUploadViewModel>, IActivatable
    {
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create("ViewModel", typeof(FileUploadViewModel), typeof(FileUploadPage), null, BindingMode.TwoWay);


        public FileUploadViewModel ViewModel
        {
            get { return (FileUploadViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                // Reads back through GetValue, so BindingContext receives the value just stored.
                BindingContext = ViewModel;
            }
        }



        public event EventHandler CaptureMedia;


        public FileUploadPage()
        {
            InitializeComponent();
            this.WhenAnyValue(e => e.ViewModel.CaptureMedia).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                // Resetting to false lets a later true trigger again; the Where filter ignores
                // this false.
                ViewModel.CaptureMedia = false;
                // Host code must subscribe to CaptureMedia before any request arrives, since the
                // event is invoked directly.
                CaptureMedia(this, EventArgs.Empty);

            });
        }




        protected override void OnAppearing()
        {
            base.OnAppearing();
        }


        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // A value not of type FileUploadViewModel makes this cast throw InvalidCastException.
            set { ViewModel = (FileUploadViewModel)value; }
        }
    }
}
