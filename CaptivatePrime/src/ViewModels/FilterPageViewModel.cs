/*
 * Holds the state of a filter panel used by the learner, catalog and search pages, and turns the
 * user's choices into a query-string fragment for the current page. ShowFilterPage snapshots the
 * current selections and fills in a default sort and learner states for the calling source. It
 * then starts the skill and tag fetches, whose responses rebuild SkillListItemSource and
 * TagListItemSource. ApplyCommand builds the fragment with createFilterParameter, sends it through
 * SendFilterParam and takes a new snapshot, while CancelCommand restores the last snapshot and
 * sends an empty fragment. resetFilterPage applies the same defaults without opening the panel and
 * pushes the current fragment to a given page. ShowFilterPage has to run before CancelCommand,
 * because the snapshot lists start out null and copying a null list throws.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using CaptivatePrime.Utils;
using CaptivatePrime.Model;
using System.Linq;
using ReactiveUI;
using Splat;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using CaptivatePrime.Views;
using CaptivatePrime.Resources;

namespace CaptivatePrime.ViewModels
{
    public class FilterPageViewModel : BaseViewModel
    {
        List<string> _loStates, _learnerState, CurLOStates, CurLearnerState, CurrentSkillStates, CurrentTagStates;
        string _sort, CurrentSort;
        /// <summary>
        /// _is loading
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _isLoading;
        private readonly SerialDisposable _skillListSubscription = new SerialDisposable(), _tagListSubscription = new SerialDisposable();
        /// <summary>
        /// Gets a value indicating whether this instance is loading.
        /// </summary>
        /// <value><c>true</c> if this instance is loading; otherwise, <c>false</c>.</value>
        public bool IsLoading => _isLoading.Value;
        /// <summary>
        /// Selected learning object types; when this is empty, createFilterParameter sends a
        /// default set of types. Only reassigning the list raises a change notification, because
        /// RaiseAndSetIfChanged compares references and calls such as Add bypass the setter.
        /// </summary>
        public List<string> LOStates
        {
            get => _loStates;
            set => this.RaiseAndSetIfChanged(ref _loStates, value);
        }
        /// <summary>
        /// Selected learner states, sent one pair per entry. ShowFilterPage and resetFilterPage
        /// append the learner defaults in place, which raises no change notification.
        /// </summary>
        public List<string> LearnerState
        {
            get => _learnerState;
            set => this.RaiseAndSetIfChanged(ref _learnerState, value);
        }

        /// <summary>
        /// Sort key sent as sort=. Null means no choice has been made yet, and only then do
        /// ShowFilterPage and resetFilterPage apply the source's default.
        /// </summary>
        public string Sort
        {
            get => _sort;
            set => this.RaiseAndSetIfChanged(ref _sort, value);
        }

        /// <summary>
        /// populateSkillList replaces this whole list rather than editing it, so bindings see a
        /// property change each time a skill response arrives.
        /// </summary>
        private ReactiveList<SkillsTags> _skillListItemSource = new ReactiveList<SkillsTags>();
        public ReactiveList<SkillsTags> SkillListItemSource
        {
            get => _skillListItemSource;
            set => this.RaiseAndSetIfChanged(ref _skillListItemSource, value);
        }
        private ReactiveList<SkillsTags> _tagListItemSource = new ReactiveList<SkillsTags>();
        public ReactiveList<SkillsTags> TagListItemSource
        {
            get => _tagListItemSource;
            set => this.RaiseAndSetIfChanged(ref _tagListItemSource, value);
        }
        private SkillsTags _skillLoSelectedItem;
        public SkillsTags SkillLoSelectedItem 
        {
            get => _skillLoSelectedItem;
            set => this.RaiseAndSetIfChanged(ref _skillLoSelectedItem, value);
        }
        private SkillsTags _tagLoSelectedItem;
        public SkillsTags TagLoSelectedItem 
        {
            get => _tagLoSelectedItem;
            set => this.RaiseAndSetIfChanged(ref _tagLoSelectedItem, value);
        }
        private string _skillNum;
        public string SkillNum
        {
            get => _skillNum;
            set => this.RaiseAndSetIfChanged(ref _skillNum, value);
        }
        private string _tagNum;
        public string TagNum
        {
            get => _tagNum;
            set => this.RaiseAndSetIfChanged(ref _tagNum, value);
        }
        List<string> _skillStates, _tagStates;
        /// <summary>
        /// Skill names the user has picked. populateSkillList marks an entry selected when its name
        /// is in this list, and createFilterParameter sends one skillName pair per entry.
        /// </summary>
        public List<string> SkillStates
        {
            get => _skillStates;
            set => this.RaiseAndSetIfChanged(ref _skillStates, value);
        }
        /// <summary>
        /// Tag names the user has picked, used by populateTagsList and createFilterParameter in the
        /// same way as SkillStates.
        /// </summary>
        public List<string> TagStates
        {
            get => _tagStates;
            set => this.RaiseAndSetIfChanged(ref _tagStates, value);
        }
        private bool _expandButtonVisible;
        public bool ExpandButtonVisible
        {
            get => _expandButtonVisible;
            set => this.RaiseAndSetIfChanged(ref _expandButtonVisible, value);
        }
        private bool _isLearner;
        /// <summary>
        /// ShowFilterPage sets IsLearner and IsNotLearner as opposites, based on whether the source
        /// is LearnerFilter.
        /// </summary>
        public bool IsLearner
        {
            get => _isLearner;
            set => this.RaiseAndSetIfChanged(ref _isLearner, value);
        }
        private bool _isNotLearner;
        public bool IsNotLearner
        {
            get => _isNotLearner;
            set => this.RaiseAndSetIfChanged(ref _isNotLearner, value);
        }

        /// <summary>
        /// _filter Show
        /// </summary>
        private bool _filterShow;
        /// <summary>
        /// Gets or sets a value indicating whether the filter panel is shown.
        /// </summary>
        /// <value><c>true</c> if the filter panel is shown; otherwise, <c>false</c>.</value>
        public bool FilterShow
        {
            get => _filterShow;
            set => this.RaiseAndSetIfChanged(ref _filterShow, value);
        }
        private string _parent;
        /// <summary>
        /// Source name the panel was last opened or reset for. It picks the skill key and the
        /// default type and learner-state filters, and it must be non-null whenever
        /// createFilterParameter runs with an empty LearnerState.
        /// </summary>
        public string Parent
        {
            get => _parent;
            set => this.RaiseAndSetIfChanged(ref _parent, value);
        }

        /// <summary>
        /// Setting this fires the WhenAnyValue pipeline in the constructor, which rebuilds the
        /// skill list from Names.
        /// </summary>
        private SkillsTagsAPIResponse _skillsResponse;
        public SkillsTagsAPIResponse SkillsResponse
        {
          get => _skillsResponse;
          set => this.RaiseAndSetIfChanged(ref _skillsResponse, value);
        }
        private SkillsTagsAPIResponse _tagsResponse;
        public SkillsTagsAPIResponse TagsResponse
        {
          get => _tagsResponse;
          set => this.RaiseAndSetIfChanged(ref _tagsResponse, value);
        }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; protected set; }
        public ReactiveCommand<Unit, Unit> ApplyCommand { get; protected set; }
        public ReactiveCommand<Unit, IEnumerable<LearningObject>> FetchList { get; protected set; }
        public ReactiveCommand<Unit, SkillsTagsAPIResponse> GetSkillList { get; protected set; }
        public ReactiveCommand<Unit, SkillsTagsAPIResponse> GetTagList { get; protected set; }
        public ReactiveCommand<Page, Unit> ResetSource { get; protected set; }
        public ReactiveCommand<Unit, Unit> ShowFilterPage { get; protected set; }
        public ReactiveCommand<Unit, Unit> ExpandButton {
          get;
          protected set;
        }
        public ReactiveCommand<Unit, Unit> CollapseButton {
          get;
          protected set;
        }
        public FilterPageViewModel (string Source)
        {
            // These locals, not the fields with the same names, hold the snapshot. The
            // ShowFilterPage, ApplyCommand and CancelCommand lambdas capture and share them, and
            // they stay null until ShowFilterPage runs.
            List<string> CurLOStates = null, CurLearnerState = null, CurrentSkillStates = null, CurrentTagStates = null;
            string CurrentSort = "";
            ExpandButtonVisible = true;
            LOStates = new List<string>();
            LearnerState = new List<string>();
            SkillStates = new List<string>();
            TagStates = new List<string>();
            // With a LearnerFilter parent the fetch reads the user's skills under the key
            // userSkills; any other parent reads all skills under allSkills. Parent is read when
            // the command executes, so ShowFilterPage sets it before invoking the command.
            GetSkillList = ReactiveCommand.CreateFromTask(async () => {
              if (Parent == "LearnerFilter") {
                return await DataStore.Instance.GetObjectAndUpdate<SkillsTagsAPIResponse>("userSkills", FetchFunctions.GetUserSkillList);
              }
              return await DataStore.Instance.GetObjectAndUpdate<SkillsTagsAPIResponse>("allSkills", FetchFunctions.GetAllSkillList);
            });
            GetTagList = ReactiveCommand.CreateFromTask(async () => {
              return  await DataStore.Instance.GetObjectAndUpdate<SkillsTagsAPIResponse>("tags", FetchFunctions.GetAllTagList);
            });

            // Rebuilds the skill list whenever SkillsResponse or its Names changes. A null
            // response is filtered out, and a null Names list leaves the current items in place.
            this.WhenAnyValue(e => e.SkillsResponse, e => e.SkillsResponse.Names)
                .Where(x => x.Item1 != null)
                .Subscribe(x =>
                {
                    if (x.Item1.Names != null)
                    {
                        populateSkillList(x.Item1.Names.ToList());
                    }
                });
            this.WhenAnyValue(e => e.TagsResponse, e => e.TagsResponse.Names)
                .Where(x => x.Item1 != null)
                .Subscribe(x =>
                {
                    if (x.Item1.Names != null)
                    {
                        populateTagsList(x.Item1.Names.ToList());
                    }
                });

            ShowFilterPage = ReactiveCommand.CreateFromTask(async () =>
            {
                    // Copies are taken so that edits made while the panel is open do not change
                    // what CancelCommand restores.
                    CurLOStates = new List<string>(LOStates);
                    CurLearnerState = new List<string>(LearnerState);
                    CurrentSort = Sort;
                    CurrentSkillStates = new List<string>(SkillStates);
                    CurrentTagStates = new List<string>(TagStates);

                    Parent = Source;
                    // Defaults apply only while Sort is still null, which in practice means the
                    // first open. LearnerFilter gets dueDate plus enrolled and started,
                    // CatalogFilter gets -date, and any other source keeps a null sort.
                    if (Sort == null)
                    {
                        if (Source.Equals("LearnerFilter"))
                        {
                              Sort = "dueDate";
                              LearnerState.Add("enrolled");
                              LearnerState.Add("started");
                        }
                        else if (Source.Equals("CatalogFilter"))
                        {
                            Sort = "-date";
                        }
                    }

                    if (Source.Equals("LearnerFilter"))
                    {
                        IsNotLearner = false;
                        IsLearner = true;
                    }
                    else
                    {
                        IsNotLearner = true;
                        IsLearner = false;
                    }
                    // Both labels are reset to a zero count on every open; the skills label is
                    // looked up through the terminology helper and upper-cased.
                    SkillNum = Helper.Instance.GetTerminology(Strings.FilterSkills).ToUpper() + " (0)";
                    TagNum = Strings.FilterTags + " (0)";

                    // The command starts before the result subscription is attached. Its response
                    // is also stored in SkillsResponse, whose pipeline rebuilds the list a second
                    // time.
                    Observable.Return(Unit.Default).InvokeCommand(GetSkillList);
                    // Each open replaces the previous subscription, so a fetch is handled once.
                    _skillListSubscription.Disposable = GetSkillList.Where(x => x != null).Subscribe(x =>
                    {
                        SkillsResponse = x;
                        if (x.Names != null)
                        {
                            populateSkillList(x.Names.ToList());
                        }
                    });

                    Observable.Return(Unit.Default).InvokeCommand(GetTagList);
                    _tagListSubscription.Disposable = GetTagList.Subscribe(y =>
                    {
                        TagsResponse = y;
                        if (y.Names != null)
                        {
                            populateTagsList(y.Names.ToList());
                        }
                    });

                    // The panel is shown once the fetches have started, not once they have
                    // finished; IsLoading tracks their completion.
                    FilterShow = true;
            });

            // Sends the built fragment with isfilterapplied and popModal set to true, then closes
            // the panel.
            ApplyCommand = ReactiveCommand.Create(() =>
            {
                string FilterParam = createFilterParameter();
                SendFilterParam(_navService.GetCurrentPage(),FilterParam,typeof(FilterPageViewModel),true,true);
                // The snapshot is taken after sending, so a later cancel falls back to these
                // applied choices.
                CurLOStates = new List<string>(LOStates);
                CurLearnerState = new List<string>(LearnerState);
                CurrentSort = Sort;
                CurrentSkillStates = new List<string>(SkillStates);
                CurrentTagStates = new List<string>(TagStates);
                FilterShow = false;
            });
            // Restores the last snapshot, then sends an empty fragment with isfilterapplied false,
            // so the page is told that no new filter was chosen.
            CancelCommand = ReactiveCommand.Create(() =>
            {
                LOStates = new List<string>(CurLOStates);
                LearnerState = new List<string>(CurLearnerState);
                Sort = CurrentSort;
                SkillStates = new List<string>(CurrentSkillStates);
                TagStates = new List<string>(CurrentTagStates);
                SendFilterParam(_navService.GetCurrentPage(), "",typeof(FilterPageViewModel),false, true,false);
                FilterShow = false;
            });

            // Pushes the current fragment to the given page without popping a modal and with
            // resetSource set to true; only SearchPage receives that flag.
            ResetSource = ReactiveCommand.CreateFromTask(async (Page p) =>
            {
                string FilterParam = createFilterParameter();
                SendFilterParam(p,FilterParam,typeof(FilterPageViewModel), false, false, true);
                await Task.Run(()=> Unit.Default);
                return Unit.Default;
            });

            // A failure in either fetch sets ErrorHandling.
            Observable.Merge(GetSkillList.ThrownExceptions, GetTagList.ThrownExceptions).Subscribe(ex =>
            {
                ErrorHandling = true;
            });

            // IsLoading is true while either fetch is still running.
            Observable.CombineLatest(GetSkillList.IsExecuting, GetTagList.IsExecuting, (a, b) => a || b).ToProperty(this, x => x.IsLoading, out _isLoading);
        }

        /// <summary>
        /// Dispatches on the runtime page type. CatalogPage receives neither isfilterapplied nor
        /// resetSource, LearnerPage receives no resetSource, SearchPage receives no
        /// isfilterapplied, and any other page type is ignored.
        /// </summary>
        public void SendFilterParam(Page p,string filterParam, Type viewType, bool isfilterapplied = false, bool popModal = true, bool resetSource = false)
        {
            if (p is LearnerPage _learnerPage)
            {
                _learnerPage.refreshPage(filterParam, viewType,isfilterapplied,popModal);
            }
            else if (p is CatalogPage _catalogPage)
            {
                _catalogPage.refreshPage(filterParam, viewType, popModal);
            }
            else if (p is SearchPage _searchPage)
            {
                _searchPage.refreshPage(filterParam, viewType,popModal,resetSource);
            }
        }

        /// <summary>
        /// Builds a fresh list with duplicates removed and a selection flag taken from SkillStates.
        /// For example, skills A, B, A with SkillStates B gives two entries: A unselected and B
        /// selected.
        /// </summary>
        public void populateSkillList(List<string> skills)
        {
            ReactiveList<SkillsTags> dummyList = new ReactiveList<SkillsTags>();
            if (skills != null)
            {
                // All is used only as a loop here: the lambda always returns true, so every
                // element is visited.
                skills.Distinct().All(item =>
                {
                    dummyList.Add(new SkillsTags(item, SkillStates.Contains(item)));
                    return true;
                });
            }
            SkillListItemSource = dummyList;
            dummyList = null;

        }
        /// <summary>
        /// Works like populateSkillList, except that duplicate tag names are kept as separate
        /// entries.
        /// </summary>
        public void populateTagsList(List<string> tags)
        {
            int i = 0;
            ReactiveList<SkillsTags> dummyList = new ReactiveList<SkillsTags>();
            if (tags != null)
            {
                tags.All(item =>
                {
                    dummyList.Add(new SkillsTags(item, TagStates.Contains(item)));
                    i++;
                    return true;
                });
            }
            TagListItemSource = dummyList;
            dummyList = null;

        }
        /// <summary>
        /// Every pair starts with an ampersand, so the result can be appended to an existing query.
        /// For example, with Parent LearnerFilter, Sort dueDate, no types, states enrolled and
        /// started, and skill C#, the result is
        /// &amp;sort=dueDate&amp;filter.loTypes=course,learningProgram,certification&amp;filter.learnerState=enrolled&amp;filter.learnerState=started&amp;filter.skillName=C%23.
        /// </summary>
        public string createFilterParameter()
        {
            string filterParameter = string.Empty;
            if (Sort != null)
            {
                filterParameter += "&sort=" + Sort;
            }

            // With no types selected, the default set is sent, and jobAid is added for every
            // parent except LearnerFilter. Each selected type otherwise becomes its own loTypes
            // pair.
            if (LOStates.Count == 0)
            {
                filterParameter += "&filter.loTypes=course,learningProgram,certification";
                if (Parent != "LearnerFilter")
                {
                    filterParameter += ",jobAid";
                }
            }
            else
            {
                LOStates.All(item =>
                {
                    filterParameter += "&filter.loTypes=" + item;
                    return true;
                });
            }

            // Parent is read only when LearnerState is empty, thanks to short-circuiting. An empty
            // list under LearnerFilter sends enrolled, started and completed; under any other
            // parent, an empty list adds nothing.
            if (LearnerState.Count == 0 && Parent.Equals("LearnerFilter"))
            {
                filterParameter += "&filter.learnerState=enrolled,started,completed";
            }
            else
            {
                LearnerState.All(item =>
                {
                    filterParameter += "&filter.learnerState=" + item;
                    return true;
                });
            }

            SkillStates.All(item =>
            {
                // Names are URL encoded.
                filterParameter += "&filter.skillName=" + Uri.EscapeDataString(item);
                return true;
            });
            TagStates.All(item =>
            {
                filterParameter += "&filter.tagName=" + Uri.EscapeDataString(item);
                return true;
            });
            return filterParameter;
        }
        
        /// <summary>
        /// Applies the same first-time defaults as ShowFilterPage without taking a snapshot,
        /// fetching, or opening the panel, then sends the current fragment to the page through
        /// ResetSource.
        /// </summary>
        public void resetFilterPage(Page page, string source)
        {
            Parent = source;
            if (Sort == null)
            {

                    if (source.Equals("LearnerFilter"))
                    {
                      Sort = "dueDate";
                      LearnerState.Add("enrolled");
                      LearnerState.Add("started");
                    }
                    else if (source.Equals("CatalogFilter"))
                    {
                        Sort = "-date";
                    }
            }
            Observable.Return(page).InvokeCommand(ResetSource);
        }

        /// <summary>
        /// Updates ItemSource in place so that it ends up holding the same items as x, keeping the
        /// existing instance rather than assigning a new one. The lock is taken on the target list,
        /// and any exception is caught and discarded, which can leave the list partly updated.
        /// </summary>
        void PopulateUpdatedData(ReactiveList<SkillsTags> x, ReactiveList<SkillsTags> ItemSource)
        {
            lock (ItemSource)
            {
                try
                {
                    if (ItemSource.Count == 0)
                    {
                        ItemSource.AddRange(x);
                        return;
                    }
                    var i = ItemSource.Count;
                    // Growing case: with 2 existing items and 5 new ones, j is 3, so indices 0 and
                    // 1 are overwritten and x[2] to x[4] are appended.
                    if (i < x.Count)
                    {
                        var j = (x.Count) - i;
                        for (int k = 0; k < x.Count - j; k++)
                        {
                            ItemSource[k] = x[k];
                        }
                        for (int k = 0; k < j; k++)
                        {
                            ItemSource.Add(x[i + k]);
                        }
                    }
                    else
                    {
                        // Shrinking or equal case: with 5 existing items and 3 new ones,
                        // RemoveRange(3, 2) drops the tail and indices 0 to 2 are then
                        // overwritten.
                        ItemSource.RemoveRange(x.Count, (ItemSource.Count) - x.Count);
                        for (int k = 0; k < x.Count; k++)
                        {
                            ItemSource[k] = x[k];
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Reopening through ShowFilterPage takes a new snapshot and refetches skills and tags;
        /// nothing happens while offline.
        /// </summary>
        public override void Refresh() 
        {
      			if (IsOnline) {
                Observable.Return(Unit.Default).InvokeCommand(ShowFilterPage);
      			}
        }
    }
}
