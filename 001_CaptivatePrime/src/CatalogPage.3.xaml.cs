using CaptivatePrime.Helpers;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Model;
using FFImageLoading;
using FFImageLoading.Cache;
using FFImageLoading.Config;
using FFImageLoading.Forms;
using FFImageLoading.Svg.Forms;
using FFImageLoading.Transformations;
using ReactiveUI;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;

namespace CaptivatePrime
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CatalogPage : CustomBrandingPage, IViewFor<CatalogPageViewModel>
	{
		/// <summary>
		/// Each binding has a Source accessor that returns the view model itself, so the binding
		/// path starts at the page's view model rather than at a nested object.
		/// </summary>
		private static object RecSelectedItemSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		/// <summary>
		/// Getters return a tuple whose IsNotNull flag is false when the view model is null. This
		/// lets a caller tell "no source" apart from a genuine null or default value, for example a
		/// false ListViewVisible.
		/// </summary>
		private static (Recommendation Value, bool IsNotNull) GetRecSelectedItem(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? ((obj.RecSelectedItem), true) : default((Recommendation Value, bool IsNotNull));
		}

		/// <summary>
		/// Setters silently do nothing when the view model is null, so a write that arrives before
		/// or after a view model is attached is dropped rather than throwing.
		/// </summary>
		private static void SetRecSelectedItem(CatalogPageViewModel a, Recommendation value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.RecSelectedItem = value;
			}
		}

		private static object RefreshCommandSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (ReactiveCommand<Unit, Unit> Value, bool IsNotNull) GetRefreshCommand(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? ((obj.RefreshCommand), true) : default((ReactiveCommand<Unit, Unit> Value, bool IsNotNull));
		}

		private static void SetRefreshCommand(CatalogPageViewModel a, ReactiveCommand<Unit, Unit> value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.RefreshCommand = value;
			}
		}

		/// <summary>
		/// IsRefreshing has a getter but no setter, so this binding only flows from the view model
		/// to the view. A refresh started by the view is never pushed back into IsRefreshing here.
		/// </summary>
		private static object IsRefreshingSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (bool Value, bool IsNotNull) GetIsRefreshing(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? (obj.IsRefreshing, true) : default((bool Value, bool IsNotNull));
		}

		private static object FetchMoreRecoSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (ReactiveCommand<Recommendation, ReactiveList<Recommendation>> Value, bool IsNotNull) GetFetchMoreReco(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? ((obj.FetchMoreReco), true) : default((ReactiveCommand<Recommendation, ReactiveList<Recommendation>> Value, bool IsNotNull));
		}

		private static void SetFetchMoreReco(CatalogPageViewModel a, ReactiveCommand<Recommendation, ReactiveList<Recommendation>> value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.FetchMoreReco = value;
			}
		}

		private static object ListViewVisibleSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (bool Value, bool IsNotNull) GetListViewVisible(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? (obj.ListViewVisible, true) : default((bool Value, bool IsNotNull));
		}

		private static void SetListViewVisible(CatalogPageViewModel a, bool value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.ListViewVisible = value;
			}
		}

		private static object TileColCountSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		/// <summary>
		/// TileColCount is also read-only. With no view model the tuple carries 0 columns with
		/// IsNotNull false, so a caller should check the flag before using the count.
		/// </summary>
		private static (int Value, bool IsNotNull) GetTileColCount(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? (obj.TileColCount, true) : default((int Value, bool IsNotNull));
		}

		private static object RecListItemSourceSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (ReactiveList<Recommendation> Value, bool IsNotNull) GetRecListItemSource(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? ((obj.RecListItemSource), true) : default((ReactiveList<Recommendation> Value, bool IsNotNull));
		}

		private static void SetRecListItemSource(CatalogPageViewModel a, ReactiveList<Recommendation> value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.RecListItemSource = value;
			}
		}

		private static object TileRefreshCommandSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		/// <summary>
		/// The tile refresh getter and setter go to the same RefreshCommand as the list binding.
		/// Assigning through either one replaces the command for both the list and the tile views.
		/// </summary>
		private static (ReactiveCommand<Unit, Unit> Value, bool IsNotNull) GetTileRefreshCommand(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? ((obj.RefreshCommand), true) : default((ReactiveCommand<Unit, Unit> Value, bool IsNotNull));
		}

		private static void SetTileRefreshCommand(CatalogPageViewModel a, ReactiveCommand<Unit, Unit> value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.RefreshCommand = value;
			}
		}

		private static object TileIsRefreshingSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		/// <summary>
		/// This reads the same IsRefreshing value as the list binding, so the list and tile refresh
		/// indicators always show the same state.
		/// </summary>
		private static (bool Value, bool IsNotNull) GetTileIsRefreshing(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? (obj.IsRefreshing, true) : default((bool Value, bool IsNotNull));
		}

		private static object RecItemTappedCommandSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (ReactiveCommand<Recommendation, Unit> Value, bool IsNotNull) GetRecItemTappedCommand(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? ((obj.RecItemTappedCommand), true) : default((ReactiveCommand<Recommendation, Unit> Value, bool IsNotNull));
		}

		private static void SetRecItemTappedCommand(CatalogPageViewModel a, ReactiveCommand<Recommendation, Unit> value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.RecItemTappedCommand = value;
			}
		}

		/// <summary>
		/// The tiles have their own paging command, separate from FetchMoreReco. The two views can
		/// therefore load more recommendations independently, and replacing one command leaves the
		/// other in place.
		/// </summary>
		private static object FetchMoreRecoTilesSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (ReactiveCommand<Recommendation, ReactiveList<Recommendation>> Value, bool IsNotNull) GetFetchMoreRecoTiles(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? ((obj.FetchMoreRecoTiles), true) : default((ReactiveCommand<Recommendation, ReactiveList<Recommendation>> Value, bool IsNotNull));
		}

		private static void SetFetchMoreRecoTiles(CatalogPageViewModel a, ReactiveCommand<Recommendation, ReactiveList<Recommendation>> value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.FetchMoreRecoTiles = value;
			}
		}

		private static object ViewModelSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private sealed partial class BindingScope
		{
			/// <summary>
			/// parentValues holds one value per level of the binding path, and root is the page
			/// that owns the bindings.
			/// </summary>
			internal object[] parentValues;
			internal CatalogPage root;
		}
	}
}
