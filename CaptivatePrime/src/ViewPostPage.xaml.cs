/*
 * Turns boolean flags on ViewPostViewModel into page events. Each flag is watched with
 * WhenAnyValue, and when it turns true the handler runs on the main thread, clears the flag or
 * flags and raises the matching event for a listener. ShowPost is paired with ShowPostComments and
 * with ShowEmptyMessage, so those events fire only once both flags of a pair are true, whichever
 * is set last. A non-null view model starts the post and comment commands on background tasks, and
 * RefreshPage reruns them or raises RefreshComments, depending on the platform.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    public partial class ViewPostPage : ContentPage, IViewFor<ViewPostViewModel>, IViewFor, IActivatable
    {
        public ViewPostPage()
        {
            InitializeComponent();

            // Because the expression goes through ViewModel, nothing is observed until a view
            // model is set. Clearing the flag before raising the event means a later assignment of
            // true is a real change that WhenAnyValue reports again.
            this.WhenAnyValue(e => e.ViewModel.UpdateCommentCount).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                ViewModel.UpdateCommentCount = false;
                UpdateCommentCount.Invoke(this , EventArgs.Empty);
            });

            // Together with the ShowPost handler below, this checks the same pair, so the flag set
            // second triggers the event. For example, if ShowPost is set first, this handler later
            // finds both flags true, clears them and raises ShowPostComments.
            this.WhenAnyValue(e => e.ViewModel.ShowPostComments).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                if (ViewModel.ShowPost && ViewModel.ShowPostComments)
                {
                    ViewModel.ShowPost = false;
                    ViewModel.ShowPostComments = false;
                    ShowPostComments.Invoke(this, EventArgs.Empty);
                }
            });

            // The comments pair is checked first. If ShowPostComments and ShowEmptyMessage are
            // both true, only ShowPostComments is raised, and ShowEmptyMessage stays true.
            this.WhenAnyValue(e => e.ViewModel.ShowPost).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                if (ViewModel.ShowPost && ViewModel.ShowPostComments)
                {
                    ViewModel.ShowPost = false;
                    ViewModel.ShowPostComments = false;
                    ShowPostComments.Invoke(this, EventArgs.Empty);
                }
                else if (ViewModel.ShowPost && ViewModel.ShowEmptyMessage)
                {
                    ViewModel.ShowPost = false;
                    ViewModel.ShowEmptyMessage = false;
                    ShowEmptyMessage.Invoke(this, EventArgs.Empty);
                }
            });

            // Not paired with ShowPost; it reuses the ShowPostComments event instead of having its
            // own.
            this.WhenAnyValue(e => e.ViewModel.ShowMoreComments).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                ViewModel.ShowMoreComments = false;
                ShowPostComments.Invoke(this, EventArgs.Empty);
            });

            this.WhenAnyValue(e => e.ViewModel.CaptureMedia).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                ViewModel.CaptureMedia = false;
                CaptureMedia.Invoke(this, EventArgs.Empty);
            });

            this.WhenAnyValue(e => e.ViewModel.ShowEmptyMessage).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                if (ViewModel.ShowPost && ViewModel.ShowEmptyMessage)
                {
                    ViewModel.ShowPost = false;
                    ViewModel.ShowEmptyMessage = false;
                    ShowEmptyMessage.Invoke(this, EventArgs.Empty);
                }
            });

            // Runs each time a non-null view model is assigned. GetPost and GetPostComments start
            // on separate tasks, so they may overlap and finish in either order. The shared token
            // only cancels tasks that have not yet started.
            this.WhenAnyValue(e => e.ViewModel).Where(e => e != null).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                Task.Run(() =>
                {
                    // Observable.Return emits a single Unit, so InvokeCommand executes the command
                    // at most once and skips it if the command cannot execute at that moment.
                    Observable.Return(System.Reactive.Unit.Default).InvokeCommand(ViewModel.GetPost);
                }, Helper.Instance.TokenSource.Token);
                Task.Run(() =>
                {
                    Observable.Return(System.Reactive.Unit.Default).InvokeCommand(ViewModel.GetPostComments);
                }, Helper.Instance.TokenSource.Token);
            });

        }

        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create("ViewModel", typeof(ViewPostViewModel), typeof(ViewPostPage),null, BindingMode.TwoWay,null,null,null,null);

        public event EventHandler ShowPostComments;
        public event EventHandler ShowEmptyMessage;
        public event EventHandler CaptureMedia;
        /// <summary>
        /// Raised only by RefreshPage on platforms other than Android.
        /// </summary>
        public event EventHandler RefreshComments;
        public event EventHandler UpdateCommentCount;
        
        public ViewPostViewModel ViewModel
        {
            get
            {
                return (ViewPostViewModel)GetValue(ViewModelProperty);
            }
            set
            {
                SetValue(ViewModelProperty, value);
                try
                {
                    SetValue(ViewModelProperty, value);
                    BindingContext = ViewModel;
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// On Android the page reloads comments and the post itself on two background tasks;
        /// starting comments first does not make them finish first. On other platforms reloading is
        /// left to the RefreshComments handler.
        /// </summary>
        public void RefreshPage()
        {
            if (Device.RuntimePlatform == "Android")
            {
                Task.Run(() =>
                {
                    Observable.Return(System.Reactive.Unit.Default).InvokeCommand(ViewModel.GetPostComments);
                }, Helper.Instance.TokenSource.Token);
                Task.Run(() =>
                {
                    Observable.Return(System.Reactive.Unit.Default).InvokeCommand(ViewModel.GetPost);
                }, Helper.Instance.TokenSource.Token);
            }
            else
            {
                RefreshComments.Invoke(this, EventArgs.Empty);
            }
        }

        object IViewFor.ViewModel
        {
            get
            {
                return ViewModel;
            }
            set
            {
                // A null value passes the cast unchanged; any other type throws
                // InvalidCastException.
                ViewModel = (ViewPostViewModel)value;
            }
        }
    }
}
