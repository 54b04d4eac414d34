using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using CaptivatePrime.Helpers;
using CaptivatePrime.View_Cells;
using CaptivatePrime.ViewModels;
using Microsoft.AppCenter.Analytics;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Button = Xamarin.Forms.Button;
using ViewCell = Xamarin.Forms.ViewCell;

namespace CaptivatePrime
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CatalogPage : CustomBrandingPage, IViewFor<CatalogPageViewModel>
	{
		public CatalogPage()
		{
			AnalyticsHelper.TrackPageAnalytics("Catalog");
			InitializeComponent();

			// The safe area is applied only on iOS phones, which keeps content clear of the notch
			// and home indicator.
			if (Device.RuntimePlatform == Device.iOS && Device.Idiom == TargetIdiom.Phone)
			{
				On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
			}

			this.Loading.IsVisible = false;
			// Uneven rows let each cell size itself to its content instead of using a fixed row
			// height.
			this.catalogList.HasUnevenRows = true;
			catalogList.SeparatorColor = Color.Transparent;
			recommList.SeparatorColor = Color.Transparent;
			catalogList.VerticalScrollBarVisibility = ScrollBarVisibility.Never;
			recommList.VerticalScrollBarVisibility = ScrollBarVisibility.Never;

			// Only one of the two toggle buttons is shown at a time; the visible one is the layout
			// the user can switch to. The page starts with the GridView button visible, which
			// gives the classic layout.
			this.ListView.IsVisible = false;
			this.GridView.IsVisible = true;
			ListGridView();
			this.WhenActivated(d =>
			{
				// Runs on every activation as well as once in the constructor, so one visit can
				// record more than one page view.
				AnalyticsHelper.TrackPageAnalytics("Catalog");
				this.OneWayBind(ViewModel, x => x.ShowClassicLayout, x => x.catalogList.IsVisible).DisposeWith(d);
				// These bindings index GestureRecognizers[0], so the XAML must declare at least
				// one recognizer on each target or the binding throws.
				this.OneWayBind(ViewModel, x => x.SwitchToCatalogTabWithoutNetworkCall, x => x.CatalogTab.GestureRecognizers[0].Command).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.SwitchToRecommendationTabWithoutNetworkCall, x => x.RecommendationTab.GestureRecognizers[0].Command).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.CatalogBarVisible, x => x.parent.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.CatalogBarVisible, x => x.OnlyCatalog.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ShowImmersiveLayout, x => x.filterButton.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ShowingLO, x => x.ListView.Text).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.CatalogFilterCommand, x => x.filterButton.GestureRecognizers[0].Command).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.FilterBarVisible, x => x.filterButton.IsVisible).DisposeWith(d);
				this.BindCommand(ViewModel, x => x.FilterCommand, x => x.filterButton).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.CatalogBarVisible, x => x.CatalogTab1.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ListItemSource, x => x.catalogList.ItemsSource).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.LoSelectedItem, x => x.catalogList.SelectedItem).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.RefreshCommand, x => x.catalogList.RefreshCommand).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.IsRefreshing, x => x.catalogList.IsRefreshing).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ListViewVisible, x => x.catalogList.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.FetchMoreData, x => x.catalogList.LoadMoreCommand).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ListViewVisible, x => x.catalogTile.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.TileColCount, x => x.catalogTile.ColumnCount).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ListItemSource, x => x.catalogTile.FlowItemsSource).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.RefreshCommand, x => x.catalogTile.RefreshCommand).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.IsRefreshing, x => x.catalogTile.CatalogRefreshing).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ItemTappedCommand, x => x.catalogTile.FlowItemTappedCommand).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.FetchMoreTiles, x => x.catalogTile.LoadMoreCommand).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.CatalogBarVisible, x => x.parent.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ListViewVisible, x => x.recommList.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.RecListItemSource, x => x.recommList.ItemsSource).DisposeWith(d);

				// Setting LoSelectedItem to null pushes null back into SelectedItem through the
				// one-way binding. Clearing the selection lets the same row be tapped again.
				this.catalogList.ItemSelected += (s, e) =>
				{
					ListView lst = s as ListView;
					if (lst != null && lst.SelectedItem != null) ViewModel.LoSelectedItem = null;
				};
				
				// Routes list taps to the same ItemTappedCommand the tile grid uses, so both
				// layouts open items the same way.
				this.catalogList.BackRefreshCommand = ReactiveCommand.Create<Model.LearningObject>((item) =>
				{
					ViewModel.ItemTappedCommand.Execute(item);
				});
				
				this.recommList.ItemSelected += (s, e) =>
				{
					ListView lst = s as ListView;
					if (lst != null && lst.SelectedItem != null) ViewModel.LoSelectedItem = null;
				};
				
				// Recommendation tiles also go through ItemTappedCommand, so that command must
				// accept both LearningObject and Recommendation items.
				this.recommTile.FlowItemTappedCommand = ReactiveCommand.Create<Model.Recommendation>((item) =>
				{
					ViewModel.ItemTappedCommand.Execute(item);
				});
			});
		}

		public static readonly BindableProperty ViewModelProperty = BindableProperty.Create("ViewModel", typeof(CatalogPageViewModel), typeof(CatalogPage), null, BindingMode.OneWay);

		public CatalogPageViewModel ViewModel { get; set; }

		private void GridViewClicked(object sender, EventArgs e)
		{	
			this.ListView.IsVisible = true;
			this.GridView.IsVisible = false;
			ListGridView();
		}

		private void ListViewClicked(object sender, EventArgs e)
		{	
			this.ListView.IsVisible = false;
			this.GridView.IsVisible = true;
			ListGridView();
		}

		/// <summary>
		/// Maps the toggle buttons to the layout flag: a visible ListView button means the grid is
		/// showing, so ShowClassicLayout is false. Dereferences ViewModel, so it must already be
		/// set whenever this runs, including the call from the constructor.
		/// </summary>
		private void ListGridView()
		{
			if(this.ListView.IsVisible)
			{
				this.ViewModel.ShowClassicLayout = false;
			}
			else
			{
				this.ViewModel.ShowClassicLayout = true;
			}
		}
	}
}
