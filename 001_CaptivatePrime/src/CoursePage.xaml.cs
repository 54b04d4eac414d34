/*
 * Holds the page's one-way bindable view model property and a timed reset of the showingErrorMsg
 * flag.
 */
using CaptivatePrime.Models;
using CaptivatePrime.Models.Modules;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using CaptivatePrime.ViewModels;
using FFImageLoading.Forms;
using Microsoft.AppCenter.Analytics;
using ModernHttpClient;
using PanCardView;
using ReactiveUI;
using Refit;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace CaptivatePrime {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CoursePage : CustomContentPage, IViewFor<CoursePageViewModel>, IActivatable {
		/// <summary>
		/// Defaults to null until a view model is assigned or bound.
		/// </summary>
		public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(nameof(ViewModel), typeof(CoursePageViewModel), typeof(CoursePage), null, BindingMode.OneWay);

		/// <summary>
		/// Callers cannot await this async void method; the flag stays set for at least 800 ms.
		/// </summary>
		async void ResetErrorMessageFlagAfterDelay() {
			await Task.Delay(800);
			// The flag is cleared on a thread-pool thread, and nothing waits for it.
			Task.Run(() => showingErrorMsg = false);
		}

	}
}
