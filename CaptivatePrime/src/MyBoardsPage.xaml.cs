/*
 * Turns one-shot flags on MyBoardsViewModel into page events and reloads the post lists when the
 * page reappears. The constructor watches four view-model flags. Each time one turns true, it
 * resets the flag and raises the matching event on the main thread. RefreshPage reloads both
 * lists, running the commands directly on Android and raising RefreshPosts elsewhere.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.Utils;

namespace CaptivatePrime
{
    public partial class MyBoardsPage : CustomBrandingPage, IViewFor<MyBoardsViewModel>
    {
        public event EventHandler ShowMyPosts;
        public event EventHandler ShowAllPosts;
        public event EventHandler ShowEmptyMessage;
        public event EventHandler RefreshPosts;
        public event EventHandler StopRefreshingAnimation;
        public MyBoardsPage()
        {
            InitializeComponent();
            // Where drops false values, so resetting the flag inside the handler does not fire it
            // again. The reset also lets the next true produce a fresh change notification.
            this.WhenAnyValue(e => e.ViewModel.ShowMyPosts).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe((busy) =>
            {
                ViewModel.ShowMyPosts = false;
                ShowMyPosts(this, EventArgs.Empty);
            });
            this.WhenAnyValue(e => e.ViewModel.ShowAllPosts).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe((busy) =>
            {
                ViewModel.ShowAllPosts = false;
                ShowAllPosts(this, EventArgs.Empty);
            });
            this.WhenAnyValue(e => e.ViewModel.ShowEmptyMessage).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe((busy) =>
            {
                this.ViewModel.ShowEmptyMessage = false;
                this.ShowEmptyMessage(this, EventArgs.Empty);
            });
            // The flag is cleared on every platform, but the event is raised only on iOS.
            this.WhenAnyValue(e => e.ViewModel.StopRefreshAnimating).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe((busy) =>
             {
                 ViewModel.StopRefreshAnimating = false;
                 if (Device.OS == TargetPlatform.iOS)
                 {
                     StopRefreshingAnimation(this, EventArgs.Empty);
                 }
             });
        }

        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create(nameof(ViewModel), typeof(MyBoardsViewModel), typeof(MyBoardsPage), default(MyBoardsViewModel), BindingMode.OneWay, null, null, null, null, null);

        /// <summary>
        /// Setting this also makes the view model the BindingContext, so the XAML bindings resolve
        /// against it.
        /// </summary>
        public MyBoardsViewModel ViewModel
        {
            get { return (MyBoardsViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                try
                {
                    SetValue(ViewModelProperty, value);
                    this.BindingContext = ViewModel;
                }
                catch (Exception)
                {
                    return;
                }
            }
        }
        /// <summary>
        /// Assigning anything other than a MyBoardsViewModel throws InvalidCastException.
        /// </summary>
        object IViewFor.ViewModel { get { return ViewModel; } set { ViewModel = (MyBoardsViewModel)value; } }

        public void RefreshPage()
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                // Both commands start on thread-pool tasks that are not awaited, so RefreshPage
                // returns before either load finishes. The tasks share Helper's token, so
                // cancelling it can stop a task that has not yet started.
                Task.Run(() =>
                {
                    Observable.Return(System.Reactive.Unit.Default).InvokeCommand(ViewModel.GetMyPosts);
                }, Helper.Instance.TokenSource.Token);

                Task.Run(() =>
                {
                    Observable.Return(System.Reactive.Unit.Default).InvokeCommand(ViewModel.GetAllPosts);
                }, Helper.Instance.TokenSource.Token);
            }
            else
            {
                RefreshPosts(this, EventArgs.Empty);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // BoardPageLoaded works as a one-shot request: clearing it after the refresh makes
            // later appearances skip the reload until it is set again.
            if (Helper.Instance.BoardPageLoaded)
            {
                RefreshPage();
                Helper.Instance.BoardPageLoaded = false;
            }
            if (Device.RuntimePlatform == Device.Android)
            {
                // This runs on every appearance on Android.
                MessagingCenter.Send<string>("", "SetActionBar");
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
    }
}
