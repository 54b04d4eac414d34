/*
 * The page of CourseInstanceViewModel: the instances of a learning object to choose from. The
 * list's selection goes to the view model, which opens the course or overview page of the picked
 * instance; a failed load shows the connection alert.
 */
using System;
using System.Reactive.Linq;

using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CaptivatePrime.ViewModels;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CourseInstancePage : ContentPage, IViewFor<CourseInstanceViewModel>
    {
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create(nameof(ViewModel), typeof(CourseInstanceViewModel), typeof(CourseInstancePage), null, BindingMode.OneWay);

        public CourseInstancePage()
        {
            InitializeComponent();

            this.WhenAnyValue(e => e.ViewModel.ErrorHandling).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                ViewModel.ErrorHandling = false;
                DisplayAlert(CaptivatePrime.Resources.Strings.NoInternetConnection, CaptivatePrime.Resources.Strings.InternetTryAgain, CaptivatePrime.Resources.Strings.Ok);
            });
        }

        public CourseInstanceViewModel ViewModel
        {
            get { return (CourseInstanceViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                BindingContext = ViewModel;
            }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (CourseInstanceViewModel)value; }
        }
    }
}
