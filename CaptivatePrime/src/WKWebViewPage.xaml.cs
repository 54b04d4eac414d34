/*
 * Shows a page whose XAML bindings resolve against a WKWebPageViewModel. The view model is stored
 * in a bindable property and copied into BindingContext whenever it is set. The IViewFor path lets
 * ReactiveUI assign the view model through the same setter.
 */
using System;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    public partial class WKWebViewPage : ContentPage, IViewFor<WKWebPageViewModel>, IActivatable
    {
        /// <summary>
        /// No default value is given, so the getter returns null until a view model is assigned.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(
               propertyName: "ViewModel",
               returnType: typeof(WKWebPageViewModel),
               declaringType: typeof(WKWebViewPage),
               defaultBindingMode: BindingMode.OneWay);

        public WKWebViewPage()
        {
            InitializeComponent();
        }

        public WKWebPageViewModel ViewModel
        {
            get { return (WKWebPageViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                try
                {
                    this.SetValue(ViewModelProperty, value);
                    // Reads back through the getter, so BindingContext always matches the stored
                    // property value.
                    this.BindingContext = ViewModel;
                }
                catch(Exception ef)
                {

                }
            }
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // A non-null value of another type throws InvalidCastException here, while null passes
            // through the cast.
            set => ViewModel = (WKWebPageViewModel)value;
        }
    }
}
