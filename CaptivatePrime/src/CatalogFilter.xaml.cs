/*
 * Hosts a Xamarin.Forms page for filtering by catalog, bound to a CatalogFilterPageViewModel. Once
 * a non-null view model is assigned, the page runs its ShowCatalogFilter command on the main
 * thread. Each button click toggles the button's colors and adds or removes the matching catalog
 * Id in CatFilterStates. Appearing refreshes the view model, and disappearing disposes its
 * catalogdisp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using CaptivatePrime.Resources;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.Utils;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CatalogFilter : ContentPage, IViewFor<CatalogFilterPageViewModel>, IActivatable
    {

        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(nameof(ViewModel), typeof(CatalogFilterPageViewModel), typeof(CatalogFilter), default(CatalogFilterPageViewModel), BindingMode.OneWay);

        public CatalogFilterPageViewModel ViewModel
        {
            get { return (CatalogFilterPageViewModel)GetValue(ViewModelProperty); }
            // Also sets the view model as the BindingContext, so the XAML bindings resolve against
            // it.
            set { SetValue(ViewModelProperty, value); BindingContext = ViewModel; }
        }
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (CatalogFilterPageViewModel)value; }
        public CatalogFilter()
        {
            InitializeComponent();
            FilterCatalogTab.Text = Helper.Instance.GetTerminology(Strings.FILTER_BY_CATALOG).ToUpper();

            // WhenAnyValue emits the current value and every later change, so each non-null view
            // model assigned runs ShowCatalogFilter once.
            this.WhenAnyValue(e => e.ViewModel).Where(e => e != null).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e => {
                Observable.Return(Unit.Default).InvokeCommand(ViewModel.ShowCatalogFilter); 
            });

        }
        private void OnButtonClicked(object sender, EventArgs e)
        {
            Button buttonName = (sender as Button);
            CatalogFilterPageViewModel view = ViewModel;
            // The text color itself holds the selection state: white means selected, so a click on
            // a white button deselects it.
            if (buttonName.TextColor == Color.White)
            {
                buttonName.TextColor = Color.Gray;
                buttonName.BackgroundColor = Color.White;
                // Items are matched by Name against the button text; with no match, FirstOrDefault
                // yields the Id type's default value.
                view.CatFilterStates.Remove(view.CatalogFilterItemSource.Where(item => item.Name == buttonName.Text).Select(item => item.Id).FirstOrDefault());
            }
            else
            {
                buttonName.TextColor = Color.White;
                buttonName.BackgroundColor = Color.FromHex("4283d0");
                view.CatFilterStates.Add(view.CatalogFilterItemSource.Where(item => item.Name == buttonName.Text).Select(item => item.Id).FirstOrDefault());
            }
        }
        public void resetFilterPage(Page page, string source)
        {
            ViewModel.resetFilterPage(page, source);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel.Refresh();
            ViewModel.Refresh();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The null-conditional skips disposal when catalogdisp is null.
            ViewModel.catalogdisp?.Dispose();
        }
    }
}
