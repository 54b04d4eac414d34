/*
 * Holds a page's view model in a bindable property, and on each assignment makes it the page's
 * BindingContext, whether the assignment comes through the typed property or the untyped
 * interface.
 */
namespace CaptivatePrime
{
    using System;
    using ReactiveUI;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using Xamarin.Forms;

    public partial class PdfViewerPage : ContentPage, IViewFor<PdfViewerViewModel>, IActivatable
    {

        #region Constructor
        public PdfViewerPage()
        {
            InitializeComponent();
        }
        #endregion

        #region Properties
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create(nameof(ViewModel), typeof(PdfViewerViewModel), typeof(PdfViewerPage), null, BindingMode.OneWay, null, null, null, null, null);
        public PdfViewerViewModel ViewModel
        {
            get => (PdfViewerViewModel)GetValue(ViewModelProperty);
            // BindingContext is read back from the getter after storing, so layout bindings
            // resolve against the same object that ViewModel returns.
            set
            {
                SetValue(ViewModelProperty, value);
                try
                {
                    this.SetValue(ViewModelProperty, value);
                    this.BindingContext = this.ViewModel;
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// The cast runs before the typed setter, so a value of any other type throws
        /// InvalidCastException and nothing is stored.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (PdfViewerViewModel)value; }
        #endregion

    }
}
