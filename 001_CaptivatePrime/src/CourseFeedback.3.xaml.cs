using CaptivatePrime.ViewModels;
using FFImageLoading.Forms;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Slider = Xamarin.Forms.Slider;

namespace CaptivatePrime
{
	public partial class CourseFeedback : CustomContentPage, IViewFor<CourseFeedbackViewModel>
	{
		/// <summary>
		/// Plain auto-property that never reads or writes ViewModelProperty, so values set through
		/// that bindable property do not reach it.
		/// </summary>
		public CourseFeedbackViewModel ViewModel { get; set; }
		/// <summary>
		/// Registered two-way with a null default.
		/// </summary>
		public static readonly BindableProperty ViewModelProperty =
			BindableProperty.Create(nameof(ViewModel), typeof(CourseFeedbackViewModel), typeof(CourseFeedback), null, BindingMode.TwoWay, null);
	}
}
