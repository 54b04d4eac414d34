/*
 * Page that exposes a LinksPageViewModel as a bindable ViewModel and uses it as the binding
 * context for the link list; row taps clear the list selection afterwards.
 */
using System;
using Xamarin.Forms;

using System.Reactive.Subjects;
using ReactiveUI;
using System.Reactive.Linq;


namespace CaptivatePrime
{
    public partial class LinksPage : CustomContentPage, IViewFor<LinksPageViewModel>
    {
        #region Constructor
        public LinksPage()
        {
            InitializeComponent();
        }
        #endregion


        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create("ViewModel", typeof(LinksPageViewModel), typeof(LinksPage), null, BindingMode.OneWay);


        public LinksPageViewModel ViewModel
        {
            get { return (LinksPageViewModel)GetValue(ViewModelProperty); }
            // SetValue alone leaves BindingContext unchanged; copying the value here is what lets
            // the XAML bindings to Links and LinkSelected resolve.
            set { SetValue(ViewModelProperty, value); BindingContext = ViewModel; }
        }


        #region IViewFor implementation

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // A non-null value of any other type throws InvalidCastException here.
            set { ViewModel = (LinksPageViewModel)value; }
        }

        #endregion

        #region Protected Methods
        /// <summary>
        /// When the event occurs the selectedItem will be made null. Other item will work.
        /// </summary>
        /// <param name="Sender">Sender.</param>
        /// <param name="e">E.</param>
        protected void OnLinkTapped(Object Sender, EventArgs e)
        {
            // Relies on the tapped cell's Parent being the ListView itself.
            ListView lis = (Sender as ViewCell).Parent as ListView;
            // Clearing the selection removes the row highlight, so tapping the same row again
            // counts as a new selection.
            lis.SelectedItem = null;
        }
        #endregion
    }
}
