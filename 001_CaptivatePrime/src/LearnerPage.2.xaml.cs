using System;
using System.Reactive;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Model;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace CaptivatePrime
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class LearnerPage : CustomBrandingPage, IViewFor<LearnerPageViewModel> 
	{

		/// <summary>
		/// This is a plain auto-property, and the static accessors below take whatever instance it
		/// holds when they are called, including null.
		/// </summary>
		public LearnerPageViewModel ViewModel { get; set; }

		/// <summary>
		/// The default binding mode is TwoWay, so a Binding on this property without an explicit
		/// mode also writes changes back to its source.
		/// </summary>
		public static readonly BindableProperty ViewModelProperty =
			BindableProperty.Create(nameof(ViewModel), typeof(LearnerPageViewModel), typeof(LearnerPage), null, BindingMode.TwoWay);


		#region Binding Accessors
		/// <summary>
		/// Each getter returns a pair whose second element is true only when a view model is
		/// present. With a null view model it returns the type's default and false, so a caller can
		/// tell "no view model yet" apart from a real null, false or zero.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<Unit, Unit> command, bool value)> switchToLearnerTabWithoutNetworkCallGet =
			(vm) =>
			{
				return vm != null ? (vm.SwitchToLearnerTabWithoutNetworkCall, true) : (null, false);
			};
		/// <summary>
		/// Each setter does nothing when the view model is null, so a write that arrives before
		/// ViewModel is assigned is dropped rather than throwing.
		/// </summary>
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<Unit, Unit>> switchToLearnerTabWithoutNetworkCallSet =
			(vm, val) =>
			{
				if (vm != null) vm.SwitchToLearnerTabWithoutNetworkCall = val;
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<Unit, Unit> command, bool value)> switchToJobAidsTabWithoutNetworkCallGet =
			(vm) =>
			{
				return vm != null ? (vm.SwitchToJobAidsTabWithoutNetworkCall, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<Unit, Unit>> switchToJobAidsTabWithoutNetworkCallSet =
			(vm, val) =>
			{
				if (vm != null) vm.SwitchToJobAidsTabWithoutNetworkCall = val;
			};
		/// <summary>
		/// LearningBarVisible is reached through several getter/setter pairs (the g/h, i and j
		/// variants). All of them read and write the same view-model property, so a change through
		/// one is seen by the others.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> learningBarVisiblegGet =
			(vm) =>
			{
				return vm != null ? (vm.LearningBarVisible, true) : (false, false);
			};
		private static readonly Action<LearnerPageViewModel, bool> learningBarVisibleSet =
			(vm, val) =>
			{
				if (vm != null) vm.LearningBarVisible = val;
			};
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> learningBarVisiblehGet =
			(vm) =>
			{
				return vm != null ? (vm.LearningBarVisible, true) : (false, false);
			};
		private static readonly Action<LearnerPageViewModel, bool> learningBarVisibleSeth =
			(vm, val) =>
			{
				if (vm != null) vm.LearningBarVisible = val;
			};
		/// <summary>
		/// For a string value, a null first element is returned both when the view model is missing
		/// and when ShowingLO itself is null. Only the second element tells these cases apart.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (string value, bool valid)> showingLOGet =
			(vm) =>
			{
				return vm != null ? (vm.ShowingLO, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, string> showingLOSet =
			(vm, val) =>
			{
				if (vm != null) vm.ShowingLO = val;
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<Unit, Unit> command, bool value)> catalogFilterCommandGet =
		   (vm) =>
		   {
			   return vm != null ? (vm.CatalogFilterCommand, true) : (null, false);
		   };
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<Unit, Unit>> catalogFilterCommandSet =
			(vm, val) =>
			{
				if (vm != null) vm.CatalogFilterCommand = val;
			};
		/// <summary>
		/// FilterBarVisible has only a getter here, so the view reads it but never writes it
		/// through these accessors.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> filterBarVisibleGet =
			(vm) =>
			{
				return vm != null ? (vm.FilterBarVisible, true) : (false, false);
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<Unit, Unit> command, bool value)> filterCommandGet =
			(vm) =>
			{
				return vm != null ? (vm.FilterCommand, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<Unit, Unit>> filterCommandSet =
			(vm, val) =>
			{
				if (vm != null) vm.FilterCommand = val;
			};
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> learningBarVisibleiGet =
			(vm) =>
			{
				return vm != null ? (vm.LearningBarVisible, true) : (false, false);
			};
		private static readonly Action<LearnerPageViewModel, bool> learningBarVisibleiSet =
			(vm, val) =>
			{
				if (vm != null) vm.LearningBarVisible = val;
			};
		/// <summary>
		/// ListViewVisible is also reached through several pairs (plain, e and j). These all target
		/// one property that decides between list and tile layouts.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> listViewVisibleGet =
			(vm) =>
			{
				return vm != null ? (vm.ListViewVisible, true) : (false, false);
			};
		private static readonly Action<LearnerPageViewModel, bool> listViewVisibleSet =
			(vm, val) =>
			{
				if (vm != null) vm.ListViewVisible = val;
			};
		private static readonly Func<LearnerPageViewModel, (LearningObject value, bool valid)> loSelectedItemGet =
			(vm) =>
			{
				return vm != null ? (vm.LoSelectedItem, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, LearningObject> loSelectedItemSet =
			(vm, val) =>
			{
				if (vm != null) vm.LoSelectedItem = val;
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveList<LearningObject> value, bool valid)> listItemSourceGet =
			(vm) =>
			{
				return vm != null ? (vm.ListItemSource, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveList<LearningObject>> listItemSourceSet =
			(vm, val) =>
			{
				if (vm != null) vm.ListItemSource = val;
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<Unit, Unit> command, bool value)> refreshCommandGet =
			(vm) =>
			{
				return vm != null ? (vm.RefreshCommand, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<Unit, Unit>> refreshCommandSet =
			(vm, val) =>
			{
				if (vm != null) vm.RefreshCommand = val;
			};
		/// <summary>
		/// IsRefreshing has only getters (this one and the np variant). The view reads the refresh
		/// state but never clears it through these accessors.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> isRefreshingPagenGet =
			(vm) =>
			{
				return vm != null ? (vm.IsRefreshing, true) : (false, false);
			};
		/// <summary>
		/// FetchMoreData takes a LearningObject and produces a ReactiveList, unlike the Unit
		/// commands. The argument is the item that triggered the load.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<LearningObject, ReactiveList<LearningObject>> command, bool value)> fetchMoreDataGet =
			(vm) =>
			{
				return vm != null ? (vm.FetchMoreData, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<LearningObject, ReactiveList<LearningObject>>> fetchMoreDataSet =
			(vm, val) =>
			{
				if (vm != null) vm.FetchMoreData = val;
			};
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> listViewVisibleeGet =
			(vm) =>
			{
				return vm != null ? (vm.ListViewVisible, true) : (false, false);
			};
		private static readonly Action<LearnerPageViewModel, bool> listViewVisibleeSet =
			(vm, val) =>
			{
				if (vm != null) vm.ListViewVisible = val;
			};
		/// <summary>
		/// On a null view model the column count falls back to 0 with the flag false. Check the
		/// flag before using the count as a tile layout size.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (int value, bool valid)> tileColCountGet =
			(vm) =>
			{
				return vm != null ? (vm.TileColCount, true) : (0, false);
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveList<LearningObject> value, bool valid)> listItemSourceiGet =
			(vm) =>
			{
				return vm != null ? (vm.ListItemSource, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveList<LearningObject>> listItemSourceiSet =
			(vm, val) =>
			{
				if (vm != null) vm.ListItemSource = val;
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<Unit, Unit> command, bool value)> refreshCommandiGet =
			(vm) =>
			{
				return vm != null ? (vm.RefreshCommand, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<Unit, Unit>> refreshCommandiSet =
			(vm, val) =>
			{
				if (vm != null) vm.RefreshCommand = val;
			};
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> isRefreshingPagenpGet =
			(vm) =>
			{
				return vm != null ? (vm.IsRefreshing, true) : (false, false);
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<LearningObject, Unit> command, bool value)> itemTappedCommandGet =
			(vm) =>
			{
				return vm != null ? (vm.ItemTappedCommand, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<LearningObject, Unit>> itemTappedCommandSet =
			(vm, val) =>
			{
				if (vm != null) vm.ItemTappedCommand = val;
			};
		/// <summary>
		/// FetchMoreTiles has the same input and output types as FetchMoreData. It is kept separate
		/// from that list-layout command.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<LearningObject, ReactiveList<LearningObject>> command, bool value)> fetchMoreTilesGet =
			(vm) =>
			{
				return vm != null ? (vm.FetchMoreTiles, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<LearningObject, ReactiveList<LearningObject>>> fetchMoreTilesSet =
			(vm, val) =>
			{
				if (vm != null) vm.FetchMoreTiles = val;
			};
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> learningBarVisiblejGet =
			(vm) =>
			{
				return vm != null ? (vm.LearningBarVisible, true) : (false, false);
			};
		private static readonly Action<LearnerPageViewModel, bool> learningBarVisiblejSet =
			(vm, val) =>
			{
				if (vm != null) vm.LearningBarVisible = val;
			};
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> listViewVisiblejGet =
			(vm) =>
			{
				return vm != null ? (vm.ListViewVisible, true) : (false, false);
			};
		private static readonly Action<LearnerPageViewModel, bool> listViewVisiblejSet =
			(vm, val) =>
			{
				if (vm != null) vm.ListViewVisible = val;
			};
		private static readonly Func<LearnerPageViewModel, (LearningObject value, bool valid)> loSelectedItemjGet =
			(vm) =>
			{
				return vm != null ? (vm.LoSelectedItem, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, LearningObject> loSelectedItemjSet =
			(vm, val) =>
			{
				if (vm != null) vm.LoSelectedItem = val;
			};
		/// <summary>
		/// Job aids use JobAidItemSource, while the course list and tile accessors use
		/// ListItemSource. Swapping them would show the wrong tab's items.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (ReactiveList<LearningObject> value, bool valid)> jobAidListItemSourceGet =
			(vm) =>
			{
				return vm != null ? (vm.JobAidItemSource, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveList<LearningObject>> jobAidListItemSourceSet =
			(vm, val) =>
			{
				if (vm != null) vm.JobAidItemSource = val;
			};
		/// <summary>
		/// This RefreshCommand getter has no matching setter, unlike the plain and i variants. All
		/// three reach the same command.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<Unit, Unit> command, bool value)> refreshCommandjGet =
			(vm) =>
			{
				return vm != null ? (vm.RefreshCommand, true) : (null, false);
			};
		#endregion
	}
}
