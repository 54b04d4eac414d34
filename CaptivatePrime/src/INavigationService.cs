/*
 * Declares the navigation contract that view models use to move between Xamarin.Forms pages. Views
 * are matched to view model types, either by scanning an assembly or by registering one pair at a
 * time, and InstantiateView builds the view for a given view model. Pages can be pushed or popped
 * on the normal or modal stack, swapped into the detail area of a master-detail page, or inserted
 * and removed directly. The current pages and both stacks can also be read back.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading.Tasks;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public interface INavigationService
    {
        Subject<Unit> CancelSubscrption { get; }

        void RegisterViewModels(Assembly asm);

        void Register(Type viewModelType, Type viewType);

        IViewFor InstantiateView(BaseViewModel viewModel);

        void PopAsync(bool animated = true);

        void PopModalAsync();

        void PushCachedPageAsync(Type viewModelType,
           string loid = null,
           int loIindex = 0,
           bool isPartOfLO = false);

        void PushCachedTopPageAsync(Type viewModelType,
           string loid = null,
           int loIindex = 0,
           bool isPartOfLO = false);

        void PushAsync(BaseViewModel viewModel);

        /// <summary>
        /// Unlike PushAsync, this returns a Task, so a caller can await the push.
        /// </summary>
        Task PushAsyncTemp(BaseViewModel viewModel);

        void PushAsync<T>(Action<T> initialize = null) where T : BaseViewModel;

        void PushCachedModalAsync(Type viewModelType, string source);

        void PushModalAsync<T>(Action<T> initialize = null) where T : BaseViewModel;

        void PushModalAsync(BaseViewModel viewModel);

        void PopToRootAsync(bool animate);
        void SwitchDetailPage<T>(Action<T> initialize = null) where T : BaseViewModel;
        void SwitchDetailPage(BaseViewModel viewModel);

        void InsertPageBefore(Page page, Page before);
        void RemovePage(Page page);

        Page GetCurrentPage();

        Page GetCurrentModalPage();

        List<Page> GetNavStack();

        List<Page> GetModalStack();

        MasterDetailPage getMasterController();

        void SetGestureEnabled(bool value);
    }
}
