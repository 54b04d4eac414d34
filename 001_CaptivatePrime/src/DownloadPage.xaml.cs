using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using CaptivatePrime.ViewModels;
using FFImageLoading;
using FFImageLoading.Transformations;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DownloadPage : ContentPage, IViewFor<DownloadPageViewModel>, IActivatable
	{
		private ActivityIndicator Loading;
		public DownloadPage()
		{
			InitializeComponent();
			AllCoursesTab.Text = Utils.Helper.Instance.GetTerminology(CaptivatePrime.Resources.Strings.AllCourses).ToUpper();
			Loading = new ActivityIndicator()
			{
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				IsRunning = false
			};
			this.WhenAnyValue(e => e.ViewModel.ErrorHandling).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
			{
				ViewModel.ErrorHandling = false;
				DisplayAlert(CaptivatePrime.Resources.Strings.NoInternetConnection, CaptivatePrime.Resources.Strings.InternetTryAgain, CaptivatePrime.Resources.Strings.Ok);
			});

			this.WhenAnyValue(e => e.ViewModel.RemoveContent).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(async e =>
			{
				var text = await DisplayAlert(CaptivatePrime.Resources.Strings.RemoveAllContent, CaptivatePrime.Resources.Strings.RemoveMessage, CaptivatePrime.Resources.Strings.Yes, CaptivatePrime.Resources.Strings.No);
				ViewModel.RemoveContent = false;
				if(text) Observable.Return(Unit.Default).InvokeCommand(ViewModel.DeleteContent);
			});
			this.WhenAnyValue(e => e.ViewModel.IsLoading).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
			{
				downloadList.IsVisible = !busy;
				parent.Children.Add(Loading);
				Loading.IsRunning = busy;
			});

			this.WhenAnyValue(e => e.ViewModel.IsLoading).Where(e => !e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
			{
				parent.Children.Remove(Loading);
				downloadList.IsVisible = !busy;
			});
		}
		public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(nameof(ViewModel), typeof(DownloadPageViewModel), typeof(DownloadPage), null, BindingMode.OneWay);

		public DownloadPageViewModel ViewModel
		{
			get => (DownloadPageViewModel)GetValue(ViewModelProperty);
			set
			{
				SetValue(ViewModelProperty, value);
				BindingContext = ViewModel;
			}
		}

		object IViewFor.ViewModel {
			get => ViewModel;
			set => ViewModel = (DownloadPageViewModel)value;
		}
	}
}
