/*
 * The base of every view model: the navigation service from Splat's locator, the network state
 * (kept up to date from the connectivity plugin), the error and busy flags that pages watch, the
 * back command, the social-learning flag of the account and the collection check run after a list
 * has been replaced by a longer copy.
 */
using System;
using System.Collections.Generic;
using System.Reactive;

using CaptivatePrime.Utils;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using ReactiveUI;
using Splat;

namespace CaptivatePrime
{
    public class BaseViewModel : ReactiveObject
    {
        // Weak references, so that the connectivity event does not keep old view models alive.
        static readonly List<WeakReference<BaseViewModel>> live = new List<WeakReference<BaseViewModel>>();

        INavigationService navService;
        bool isOnline;
        bool errorHandling;
        bool isBusy;
        ReactiveCommand<Unit, Unit> backButton;

        static BaseViewModel()
        {
            CrossConnectivity.Current.ConnectivityChanged += OnConnectivityChanged;
        }

        public BaseViewModel()
        {
            isOnline = CrossConnectivity.Current.IsConnected;
            lock (live)
            {
                live.Add(new WeakReference<BaseViewModel>(this));
            }
            // Pops the page; view models whose back does more set their own command.
            backButton = ReactiveCommand.Create(() => _navService.PopAsync(true));
        }

        /// <summary>
        /// Looked up when first used, so that a view model made before the service is registered
        /// (the app's own, made with App.xaml) still finds it.
        /// </summary>
        protected INavigationService _navService
        {
            get { return navService ?? (navService = Locator.Current.GetService<INavigationService>()); }
            set { navService = value; }
        }

        public bool IsOnline
        {
            get { return isOnline; }
            private set { this.RaiseAndSetIfChanged(ref isOnline, value); }
        }

        /// <summary>
        /// Set when a load fails; the page shows the connection alert and clears it.
        /// </summary>
        public bool ErrorHandling
        {
            get { return errorHandling; }
            set { this.RaiseAndSetIfChanged(ref errorHandling, value); }
        }

        public bool IsBusy
        {
            get { return isBusy; }
            set { this.RaiseAndSetIfChanged(ref isBusy, value); }
        }

        public ReactiveCommand<Unit, Unit> BackButton
        {
            get { return backButton; }
            protected set { this.RaiseAndSetIfChanged(ref backButton, value); }
        }

        /// <summary>
        /// Whether the account has social learning on, as last read from the account info.
        /// </summary>
        public bool IsSocialEnabled
        {
            get { return Helper.Instance.isSocialEnabled(); }
        }

        /// <summary>
        /// Cleared when a list is loaded from its first page; see checkGCNeeded.
        /// </summary>
        public bool IsGCNeeded { get; set; }

        /// <summary>
        /// Called after a list was replaced by a longer copy. The first call after a first-page
        /// load only marks that copies are piling up; every further call collects the old copies.
        /// </summary>
        protected void checkGCNeeded()
        {
            if (IsGCNeeded)
            {
                GC.Collect();
            }
            else
            {
                IsGCNeeded = true;
            }
        }

        /// <summary>
        /// Loads again what the page shows; view models with data of their own override it. The
        /// base reads the network state again.
        /// </summary>
        public virtual void Refresh()
        {
            IsOnline = CrossConnectivity.Current.IsConnected;
        }

        static void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            var alive = new List<BaseViewModel>();
            lock (live)
            {
                live.RemoveAll(r => !r.TryGetTarget(out _));
                foreach (var r in live)
                {
                    if (r.TryGetTarget(out var vm))
                    {
                        alive.Add(vm);
                    }
                }
            }
            foreach (var vm in alive)
            {
                vm.IsOnline = e.IsConnected;
            }
        }
    }
}
