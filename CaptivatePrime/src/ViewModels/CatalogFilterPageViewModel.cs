/*
 * The catalogue filter of the Catalog, Learner and Search pages (the CatalogFilter modal): it lists
 * the account's catalogues (every page of FetchFunctions.GetCatalogFilters), marks the ones chosen
 * (CatFilterStates, ids), and on Apply hands "&filter.catalogIds=id1,id2" to the page below. The
 * choice is kept in the view model, which the cached modal reuses on the next visit; Cancel puts
 * back the choice in force when the list was shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime.ViewModels
{
    public class CatalogFilterPageViewModel : BaseViewModel
    {
        const string CatalogsKey = "catalogFilters";

        ReactiveList<Catalog> _catalogFilterItemSource = new ReactiveList<Catalog>();
        List<string> _catFilterStates = new List<string>();
        List<string> _committedStates = new List<string>();
        string _parent;

        /// <summary>
        /// The catalogues shown, each a copy whose Status says whether it is chosen.
        /// </summary>
        public ReactiveList<Catalog> CatalogFilterItemSource
        {
            get => _catalogFilterItemSource;
            set => this.RaiseAndSetIfChanged(ref _catalogFilterItemSource, value);
        }

        /// <summary>
        /// Ids of the chosen catalogues; the page adds and removes ids as buttons are toggled.
        /// </summary>
        public List<string> CatFilterStates
        {
            get => _catFilterStates;
            set => this.RaiseAndSetIfChanged(ref _catFilterStates, value);
        }

        /// <summary>
        /// The source the modal was opened for: CatalogCatalogFilter, LearnerCatalogFilter or
        /// SearchCatalogFilter.
        /// </summary>
        public string Parent
        {
            get => _parent;
            set => this.RaiseAndSetIfChanged(ref _parent, value);
        }

        /// <summary>
        /// The running catalogue load; the page disposes it when it disappears, so a late answer is
        /// dropped.
        /// </summary>
        public IDisposable catalogdisp;

        public ReactiveCommand<Unit, Unit> ShowCatalogFilter { get; protected set; }
        public ReactiveCommand<Unit, Unit> ApplyCommand { get; protected set; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; protected set; }

        public CatalogFilterPageViewModel(string source)
        {
            Parent = source;

            ShowCatalogFilter = ReactiveCommand.Create(() =>
            {
                // What is chosen now is what Cancel goes back to.
                _committedStates = new List<string>(CatFilterStates);
                catalogdisp?.Dispose();
                catalogdisp = Observable.StartAsync(LoadCatalogs)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(list =>
                    {
                        if (list != null)
                        {
                            CatalogFilterItemSource = list;
                        }
                    }, ex => ErrorHandling = true);
            });

            ApplyCommand = ReactiveCommand.Create(() =>
            {
                _committedStates = new List<string>(CatFilterStates);
                SendFilterParam(_navService.GetCurrentPage(), CreateFilterParameter(), true, true, false);
            });

            CancelCommand = ReactiveCommand.Create(() =>
            {
                // The page below gets the filter it already has, so it keeps its list, and the
                // buttons are redrawn with the earlier choice.
                CatFilterStates = new List<string>(_committedStates);
                CatalogFilterItemSource = MarkChosen(CatalogFilterItemSource);
                SendFilterParam(_navService.GetCurrentPage(), CreateFilterParameter(), false, true, false);
            });
        }

        /// <summary>
        /// Sends the current choice to the page without closing the modal, so that page reloads
        /// with it; a fresh view model (as H.ResetFilterPages makes) thereby clears the filter.
        /// </summary>
        public void resetFilterPage(Page page, string source)
        {
            Parent = source;
            SendFilterParam(page, CreateFilterParameter(), false, false, true);
        }

        /// <summary>
        /// Lists the catalogues again while online; offline the list shown stays.
        /// </summary>
        public override void Refresh()
        {
            if (IsOnline)
            {
                Observable.Return(Unit.Default).InvokeCommand(ShowCatalogFilter);
            }
        }

        /// <summary>
        /// Every page of the catalogue list, as copies marked with the current choice. Null when
        /// the first page could not be read.
        /// </summary>
        async Task<ReactiveList<Catalog>> LoadCatalogs()
        {
            var tokenSource = Helper.Instance.TokenSource;
            var first = await DataStore.Instance.GetPaginatedObjectAndUpdate<Catalog>(CatalogsKey, string.Empty,
                FetchFunctions.GetCatalogFilters, tokenSource, null, false);
            if (first?.Data == null)
            {
                return null;
            }
            var all = new List<Catalog>(first.Data);
            int page = 1;
            while (first.Next != null)
            {
                string next = first.Next;
                var more = await DataStore.Instance.getNextData(first, CatalogsKey + "_" + page, tokenSource, false);
                if (more == null || more.IsEmpty)
                {
                    break;
                }
                all.AddRange(more);
                page++;
                if (first.Next == next)
                {
                    break;
                }
            }
            return MarkChosen(all);
        }

        /// <summary>
        /// Copies of the catalogues, one per id, with Status true for the chosen ones. Name is set
        /// before Id, as Catalog's tile colour needs.
        /// </summary>
        ReactiveList<Catalog> MarkChosen(IEnumerable<Catalog> catalogs)
        {
            var list = new ReactiveList<Catalog>();
            foreach (var c in catalogs.Where(c => c?.Id != null).GroupBy(c => c.Id).Select(g => g.First()))
            {
                list.Add(new Catalog
                {
                    Name = c.Name ?? string.Empty,
                    ImageUrl = c.ImageUrl,
                    IsListable = c.IsListable,
                    IsInternallySearchable = c.IsInternallySearchable,
                    Status = CatFilterStates.Contains(c.Id),
                    Id = c.Id
                });
            }
            return list;
        }

        /// <summary>
        /// "&amp;filter.catalogIds=a,b" for the chosen ids, or "" when none is chosen.
        /// </summary>
        string CreateFilterParameter()
        {
            var ids = CatFilterStates.Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            return ids.Count == 0 ? string.Empty : "&filter.catalogIds=" + string.Join(",", ids);
        }

        /// <summary>
        /// Hands the filter to the Learner, Catalog or Search page; any other page is left alone.
        /// </summary>
        void SendFilterParam(Page p, string filterParam, bool isfilterapplied, bool popModal, bool resetSource)
        {
            var viewType = typeof(CatalogFilterPageViewModel);
            if (p is LearnerPage learnerPage)
            {
                learnerPage.refreshPage(filterParam, viewType, isfilterapplied, popModal);
            }
            else if (p is CatalogPage catalogPage)
            {
                catalogPage.refreshPage(filterParam, viewType, popModal);
            }
            else if (p is SearchPage searchPage)
            {
                searchPage.refreshPage(filterParam, viewType, popModal, resetSource);
            }
            else if (popModal)
            {
                _navService.PopModalAsync();
            }
        }
    }
}
