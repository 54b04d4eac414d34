/*
 * View-model-first navigation: a view model is handed in, the view registered for its type (the
 * IViewFor<T> pages of an assembly) is made and bound to it, and the page goes onto the navigation
 * of the drawer's detail page, or of the main page when there is no drawer. Pages asked for as
 * "cached" are made once per view model type and arguments and reused afterwards. Every change of
 * the page stack runs on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading.Tasks;

using ReactiveUI;
using Splat;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public class NavigationService : INavigationService
    {
        /// <summary>
        /// Keyed by the exact view model type, because InstantiateView looks up
        /// viewModel.GetType(); a derived view model needs its own entry, and a type with none
        /// makes that lookup throw KeyNotFoundException.
        /// </summary>
        readonly Dictionary<Type, Type> views = new Dictionary<Type, Type>();
        /// <summary>
        /// The key is the view model type's full name followed by each argument after a "|". For
        /// type T with "abc", 2 and false it is T's full name plus "|abc|2|False", and a null
        /// argument leaves an empty segment.
        /// </summary>
        readonly Dictionary<string, Page> cachedPages = new Dictionary<string, Page>();

        /// <summary>
        /// Emits as soon as a pop is asked for, before the pop is queued for the main thread, so
        /// listeners hear of it even when there turns out to be nothing to pop.
        /// </summary>
        public Subject<Unit> CancelSubscrption { get; } = new Subject<Unit>();

        public NavigationService()
        {
            // The pages kept belong to the signed-in session: a sign-out forgets them.
            MessagingCenter.Subscribe<string>(this, "UserSignOut", _ => cachedPages.Clear());
        }

        INavigation Navigation
        {
            get
            {
                var master = getMasterController();
                // The drawer's detail navigation is used only when the drawer is the main page
                // itself. When a NavigationPage wraps the drawer, that outer page's navigation is
                // used. This is read on every access, so a Detail swapped by SwitchDetailPage
                // takes effect at once.
                return master != null && !(Application.Current.MainPage is NavigationPage) ? master.Detail.Navigation : Application.Current.MainPage.Navigation;
            }
        }

        public void RegisterViewModels(Assembly asm)
        {
            // Only concrete Page types are scanned. When two pages are views for one view model,
            // the first met in GetTypes order is kept, because the ContainsKey check skips later
            // ones.
            foreach (var type in asm.GetTypes().Where(t => !t.IsAbstract && typeof(Page).IsAssignableFrom(t)))
            {
                // Only the first IViewFor<> interface found on the page counts.
                var viewFor = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IViewFor<>));
                var viewModelType = viewFor?.GetGenericArguments()[0];
                if (viewModelType != null && typeof(BaseViewModel).IsAssignableFrom(viewModelType) && !views.ContainsKey(viewModelType))
                {
                    Register(viewModelType, type);
                }
            }
        }

        public void Register(Type viewModelType, Type viewType)
        {
            // Overwrites any earlier entry, including one made by RegisterViewModels.
            views[viewModelType] = viewType;
        }

        public IViewFor InstantiateView(BaseViewModel viewModel)
        {
            // The page type needs a public parameterless constructor.
            var view = (IViewFor)Activator.CreateInstance(views[viewModel.GetType()]);
            view.ViewModel = viewModel;
            ((BindableObject)view).BindingContext = viewModel;
            return view;
        }

        static T CreateViewModel<T>() where T : BaseViewModel
        {
            // A view model registered in Splat's locator wins. Otherwise the parameterless
            // constructor is used, so a type with neither throws.
            return Locator.Current.GetService<T>() ?? Activator.CreateInstance<T>();
        }

        public void PopAsync(bool animated = true)
        {
            CancelSubscrption.OnNext(Unit.Default);
            Device.BeginInvokeOnMainThread(async () => await Navigation.PopAsync(animated));
        }

        public void PopModalAsync()
        {
            CancelSubscrption.OnNext(Unit.Default);
            Device.BeginInvokeOnMainThread(async () => await Navigation.PopModalAsync());
        }

        public void PopToRootAsync(bool animate)
        {
            CancelSubscrption.OnNext(Unit.Default);
            Device.BeginInvokeOnMainThread(async () => await Navigation.PopToRootAsync(animate));
        }

        /// <summary>
        /// The page of a view model made with these arguments, made on the first call and taken
        /// out of the stack before it is shown again.
        /// </summary>
        Page CachedPage(Type viewModelType, params object[] arguments)
        {
            var key = viewModelType.FullName + "|" + string.Join("|", arguments);
            if (!cachedPages.TryGetValue(key, out var page))
            {
                // A null argument array makes Activator use the parameterless constructor;
                // otherwise it picks a constructor matching the argument values.
                var viewModel = (BaseViewModel)Activator.CreateInstance(viewModelType, arguments.Length == 0 ? null : arguments);
                page = (Page)InstantiateView(viewModel);
                cachedPages[key] = page;
            }
            else if (Navigation.NavigationStack.Contains(page) && Navigation.NavigationStack.Last() != page)
            {
                // A cached page already deeper in the stack is taken out so the coming push does
                // not put it there twice. A page already on top stays, and callers skip the push
                // by comparing it with GetCurrentPage.
                Navigation.RemovePage(page);
            }
            return page;
        }

        public void PushCachedPageAsync(Type viewModelType, string loid = null, int loIindex = 0, bool isPartOfLO = false)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // All four values go into the key, so the same type with another loid, index or
                // flag gets its own page and view model.
                var page = CachedPage(viewModelType, loid, loIindex, isPartOfLO);
                if (GetCurrentPage() != page) await Navigation.PushAsync(page);
            });
        }

        /// <summary>
        /// A page of the tab bar: the stack goes back to its root and the page is shown on it.
        /// </summary>
        public void PushCachedTopPageAsync(Type viewModelType, string loid = null, int loIindex = 0, bool isPartOfLO = false)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Without a loid the page is keyed by type alone, and loIindex and isPartOfLO are
                // ignored.
                var page = loid == null ? CachedPage(viewModelType) : CachedPage(viewModelType, loid, loIindex, isPartOfLO);
                if (GetCurrentPage() == page) return;
                // Popping to the root first leaves the stack as the root plus this page. When the
                // page already is the root, nothing is pushed.
                await Navigation.PopToRootAsync(false);
                if (Navigation.NavigationStack.FirstOrDefault() != page) await Navigation.PushAsync(page, false);
            });
        }

        public void PushCachedModalAsync(Type viewModelType, string source)
        {
            // Keyed by type and source only.
            Device.BeginInvokeOnMainThread(async () => await Navigation.PushModalAsync(CachedPage(viewModelType, source)));
        }

        public void PushAsync(BaseViewModel viewModel)
        {
            Device.BeginInvokeOnMainThread(async () => await Navigation.PushAsync((Page)InstantiateView(viewModel)));
        }

        public Task PushAsyncTemp(BaseViewModel viewModel)
        {
            // Unlike PushAsync, the returned task completes after the push, so callers can await
            // it.
            return Device.InvokeOnMainThreadAsync(() => Navigation.PushAsync((Page)InstantiateView(viewModel)));
        }

        public void PushAsync<T>(Action<T> initialize = null) where T : BaseViewModel
        {
            var viewModel = CreateViewModel<T>();
            // initialize runs on the calling thread before the page exists, so the view sees the
            // set values when it binds.
            initialize?.Invoke(viewModel);
            PushAsync(viewModel);
        }

        public void PushModalAsync<T>(Action<T> initialize = null) where T : BaseViewModel
        {
            var viewModel = CreateViewModel<T>();
            initialize?.Invoke(viewModel);
            PushModalAsync(viewModel);
        }

        public void PushModalAsync(BaseViewModel viewModel)
        {
            Device.BeginInvokeOnMainThread(async () => await Navigation.PushModalAsync((Page)InstantiateView(viewModel)));
        }

        public void SwitchDetailPage<T>(Action<T> initialize = null) where T : BaseViewModel
        {
            var viewModel = CreateViewModel<T>();
            initialize?.Invoke(viewModel);
            SwitchDetailPage(viewModel);
        }

        public void SwitchDetailPage(BaseViewModel viewModel)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var master = getMasterController();
                // Needs a drawer, since master is used without a null check. Each switch builds a
                // new page inside a new navigation page, so the previous detail stack is dropped.
                master.Detail = new BrandingNavigationPage((Page)InstantiateView(viewModel));
                master.IsPresented = false;
            });
        }

        public void InsertPageBefore(Page page, Page before)
        {
            // Runs on the caller's thread, unlike the pushes and pops, so callers must already be
            // on the main thread.
            Navigation.InsertPageBefore(page, before);
        }

        public void RemovePage(Page page)
        {
            Navigation.RemovePage(page);
        }

        public Page GetCurrentPage()
        {
            // Null when the stack is empty.
            return Navigation.NavigationStack.LastOrDefault();
        }

        public Page GetCurrentModalPage()
        {
            return Navigation.ModalStack.LastOrDefault();
        }

        public List<Page> GetNavStack()
        {
            // A copy, so later navigation does not change the returned list.
            return Navigation.NavigationStack.ToList();
        }

        public List<Page> GetModalStack()
        {
            return Navigation.ModalStack.ToList();
        }

        public MasterDetailPage getMasterController()
        {
            var main = Application.Current.MainPage;
            // Checks the main page, then the root of a main NavigationPage; any other arrangement
            // gives null.
            return main as MasterDetailPage ?? (main as NavigationPage)?.RootPage as MasterDetailPage;
        }

        public void SetGestureEnabled(bool value)
        {
            var master = getMasterController();
            // Does nothing when there is no drawer.
            if (master != null) master.IsGestureEnabled = value;
        }
    }
}
