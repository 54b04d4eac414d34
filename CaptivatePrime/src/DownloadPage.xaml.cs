/*
 * Shows a list of learning objects and drives its UI from three view-model flags. Tapping a row
 * navigates by the item's id. The error and removal flags raise dialogs on the main thread, and
 * the page then resets each flag to false, so a later true fires again. Confirming removal invokes
 * the delete command. The loading flag swaps the list for a spinner. The view model lives in a
 * bindable property that also becomes the binding context.
 */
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
		/// <summary>
		/// Built once in the constructor, then put into the parent layout only while loading and
		/// taken out again when loading ends.
		/// </summary>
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
			// A row opens its item; offline, NavigateToPage reads the downloaded copy.
			downloadList.ItemTapped += (s, e) =>
			{
				// Clearing the selection leaves no row shown as selected after the tap.
				downloadList.SelectedItem = null;
				if (e.Item is Model.LearningObject lo)
				{
					_ = Utils.Helper.Instance.NavigateToPage(lo.Id);
				}
			};
			this.WhenAnyValue(e => e.ViewModel.ErrorHandling).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
			{
				ViewModel.ErrorHandling = false;
				DisplayAlert(CaptivatePrime.Resources.Strings.NoInternetConnection, CaptivatePrime.Resources.Strings.InternetTryAgain, CaptivatePrime.Resources.Strings.Ok);
			});

			this.WhenAnyValue(e => e.ViewModel.RemoveContent).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(async e =>
			{
				var text = await DisplayAlert(CaptivatePrime.Resources.Strings.RemoveAllContent, CaptivatePrime.Resources.Strings.RemoveMessage, CaptivatePrime.Resources.Strings.Yes, CaptivatePrime.Resources.Strings.No);
				// The flag is reset only after the dialog closes, whatever the answer was.
				ViewModel.RemoveContent = false;
				if(text) Observable.Return(Unit.Default).InvokeCommand(ViewModel.DeleteContent);
			});
			// One subscription for both states, so that busy and done are shown in the order they came.
			this.WhenAnyValue(e => e.ViewModel.IsLoading).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
			{
				downloadList.IsVisible = !busy;
				if (!busy)
				{
					parent.Children.Remove(Loading);
				}
				else if (Loading.Parent == null)
				{
					// The Parent check stops the spinner from being added twice when busy is
					// reported true again while it is already shown.
					parent.Children.Add(Loading);
				}
				Loading.IsRunning = busy;
			});
		}
		public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(nameof(ViewModel), typeof(DownloadPageViewModel), typeof(DownloadPage), null, BindingMode.OneWay);

		public DownloadPageViewModel ViewModel
		{
			get => (DownloadPageViewModel)GetValue(ViewModelProperty);
			set
			{
				SetValue(ViewModelProperty, value);
				// The binding context follows the view model, so XAML bindings resolve against the
				// newly set object.
				BindingContext = ViewModel;
			}
		}

		object IViewFor.ViewModel {
			get => ViewModel;
			// The cast throws if a non-null value of another type is assigned.
			set => ViewModel = (DownloadPageViewModel)value;
		}
	}
}
