/*
 * The page of LearningObjectOverviewViewModel (learning programs and certifications): it loads the
 * learning object with its courses each time it appears, clears the list's selection so that a
 * course can be opened again, and shows a failed load as the connection alert.
 */
using System;
using System.Reactive.Linq;

using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CaptivatePrime.Resources;
using CaptivatePrime.ViewModels;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LearningObjectOverviewPage : CustomContentPage, IViewFor<LearningObjectOverviewViewModel>
    {
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create(nameof(ViewModel), typeof(LearningObjectOverviewViewModel), typeof(LearningObjectOverviewPage), null, BindingMode.OneWay);

        public LearningObjectOverviewPage()
        {
            InitializeComponent();
            this.WhenAnyValue(x => x.ViewModel.ErrorHandling).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                ViewModel.ErrorHandling = false;
                DisplayAlert(Strings.NoInternetConnection, Strings.InternetTryAgain, Strings.Ok);
            });
        }

        public LearningObjectOverviewViewModel ViewModel
        {
            get { return (LearningObjectOverviewViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                BindingContext = ViewModel;
            }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (LearningObjectOverviewViewModel)value; }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (ViewModel == null)
            {
                return;
            }
            ViewModel.DisableView = false;
            ViewModel.SubLoSelectedItem = null;
            Observable.Return(true).InvokeCommand(ViewModel.GetSubLOs);
        }
    }
}
