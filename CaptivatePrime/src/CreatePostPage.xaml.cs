/*
 * Turns three true/false request flags on CreatePostViewModel into page events. Each WhenAnyValue
 * pipeline lets only true values through, moves to the main thread, clears the flag and then
 * raises the matching event. A request therefore fires once, until the view model sets the flag
 * true again.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using System.Reactive.Disposables;

namespace CaptivatePrime
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CreatePostPage : ContentPage, IViewFor<CreatePostViewModel>, IActivatable
	{
		
		public static readonly BindableProperty ViewModelProperty =
			BindableProperty.Create(nameof(ViewModel), typeof(CreatePostViewModel), typeof(CreatePostPage), null, BindingMode.OneWay);

		public CreatePostViewModel ViewModel
		{
			get { return (CreatePostViewModel)GetValue(ViewModelProperty); }
			// SetValue runs first so that the getter already returns the new view model when it is
			// copied into BindingContext for XAML bindings.
			set { SetValue(ViewModelProperty, value); BindingContext = ViewModel; }
		}

		object IViewFor.ViewModel
		{
			get { return ViewModel; }
			set { ViewModel = (CreatePostViewModel)value; }
		}

		public event EventHandler CaptureMedia;
        public event EventHandler ShowSearchResult;
        public event EventHandler UpdateSelectedBoard;
		public CreatePostPage()
		{
			InitializeComponent();
            // The path goes through ViewModel, so replacing the view model also emits, and a new
            // one whose flag is already true fires at once.
            this.WhenAnyValue(e => e.ViewModel.CaptureMedia)
               .Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler)
               .Subscribe(busy =>
               {
				   // Clearing the flag before invoking sends a false value, which the filter
				   // drops, so a handler that sets the flag true again is seen as a new request.
				   ViewModel.CaptureMedia = false;
                   CaptureMedia.Invoke(this, EventArgs.Empty);
               });

            this.WhenAnyValue(e => e.ViewModel.ShowSearchResult)
               .Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler)
               .Subscribe(busy =>
               {
				   ViewModel.ShowSearchResult = false;
                   ShowSearchResult.Invoke(this, EventArgs.Empty);
               });

            this.WhenAnyValue(e => e.ViewModel.UpdateSelectedBoard)
               .Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler)
               .Subscribe(busy =>
               {
				   ViewModel.UpdateSelectedBoard = false;
                   UpdateSelectedBoard.Invoke(this, EventArgs.Empty);
               });
		}


		protected override void OnAppearing()
		{
			base.OnAppearing();
		}
	}
}
