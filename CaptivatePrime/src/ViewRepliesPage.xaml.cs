/*
 * Turns boolean flags on ViewRepliesViewModel into page events. WhenAnyValue subscriptions watch
 * each flag; when one becomes true, the handler runs on the main thread, resets the flags it
 * consumed and raises the matching event. ShowComment acts as the second half of two pairs, one
 * with ShowCommentReplies and one with ShowEmptyMessage, and an event fires only when both halves
 * are true. A non-null view model triggers GetComment and GetCommentReplies in the background, and
 * RefreshPage repeats them on Android or raises RefreshReplies elsewhere.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq.Expressions;
using System.Reactive.Linq;
using CaptivatePrime.Utils;
using ReactiveUI;
using Xamarin.Forms;
using System.Threading.Tasks;
namespace CaptivatePrime
{
    public partial class ViewRepliesPage : ContentPage, IViewFor<ViewRepliesViewModel>, IViewFor, IActivatable
    {
        public ViewRepliesPage()
        {
            InitializeComponent();

            // The subscription only sees values once ViewModel is non-null. Setting the flag back
            // to false lets the view model raise it again as a new change.
            this.WhenAnyValue(e => e.ViewModel.UpdateReplyCount).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                ViewModel.UpdateReplyCount = false;
                UpdateReplyCount.Invoke(this,EventArgs.Empty);
            });

            // Paired with the ShowComment handler below: whichever of the two flags turns true
            // last finds both set, clears both and raises ShowCommentReplies. If
            // ShowCommentReplies arrives first while ShowComment is false, nothing happens until
            // ShowComment follows.
            this.WhenAnyValue(e => e.ViewModel.ShowCommentReplies).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                if(ViewModel.ShowComment && ViewModel.ShowCommentReplies)
                {
                    ViewModel.ShowComment = false;
                    ViewModel.ShowCommentReplies = false;
                    ShowCommentReplies.Invoke(this, EventArgs.Empty);
                }
            });

            // Needs no ShowComment partner and raises the same ShowCommentReplies event as the
            // paired case.
            this.WhenAnyValue(e => e.ViewModel.ShowMoreReplies).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                ViewModel.ShowMoreReplies = false;
                ShowCommentReplies.Invoke(this, EventArgs.Empty);
            });

            // The replies pair wins over the empty-message pair. When all three flags are true,
            // ShowEmptyMessage is left set and does not fire.
            this.WhenAnyValue(e => e.ViewModel.ShowComment).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                if (ViewModel.ShowComment && ViewModel.ShowCommentReplies)
                {
                    ViewModel.ShowComment = false;
                    ViewModel.ShowCommentReplies = false;
                    ShowCommentReplies.Invoke(this, EventArgs.Empty);
                }
                else if (ViewModel.ShowComment && ViewModel.ShowEmptyMessage)
                {
                    ViewModel.ShowComment = false;
                    ViewModel.ShowEmptyMessage = false;
                    ShowEmptyMessage.Invoke(this, EventArgs.Empty);
                }
            });

            this.WhenAnyValue(e => e.ViewModel.CaptureMedia).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                ViewModel.CaptureMedia = false;
                CaptureMedia.Invoke(this, EventArgs.Empty);
            });

            // The other half of the ShowComment and ShowEmptyMessage pair, for when the
            // empty-message flag is the one set last.
            this.WhenAnyValue(e => e.ViewModel.ShowEmptyMessage).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                if (ViewModel.ShowComment && ViewModel.ShowEmptyMessage)
                {
                    ViewModel.ShowComment = false;
                    ViewModel.ShowEmptyMessage = false;
                    ShowEmptyMessage.Invoke(this, EventArgs.Empty);
                }
            });

            // GetComment and GetCommentReplies are started as independent tasks, so their results
            // can arrive in either order. Cancelling the shared token stops only tasks not yet
            // running.
            this.WhenAnyValue(e => e.ViewModel).Where(e => e != null).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                Task.Run(() =>
                {
                    // InvokeCommand runs the command once for the single Unit and skips it when
                    // the command cannot execute.
                    Observable.Return(System.Reactive.Unit.Default).InvokeCommand(ViewModel.GetComment);
                }, Helper.Instance.TokenSource.Token);
                Task.Run(() =>
                {
                    Observable.Return(System.Reactive.Unit.Default).InvokeCommand(ViewModel.GetCommentReplies);
                }, Helper.Instance.TokenSource.Token);
            });
        }
        /// <summary>
        /// Two-way bindable property with a null default.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create("ViewModel", typeof(ViewRepliesViewModel), typeof(ViewRepliesPage),null, BindingMode.TwoWay,null,null,null,null);
        public ViewRepliesViewModel ViewModel
        {
            get
            {
                return (ViewRepliesViewModel)GetValue(ViewModelProperty);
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
        /// Android reloads replies and the comment directly on background tasks. Any other platform
        /// hands the reload to RefreshReplies listeners.
        /// </summary>
        public void RefreshPage()
        {
            if (Device.RuntimePlatform == "Android")
            {
                Task.Run(() =>
                {
                    Observable.Return(System.Reactive.Unit.Default).InvokeCommand(ViewModel.GetCommentReplies);
                }, Helper.Instance.TokenSource.Token);
                Task.Run(() =>
                {
                    Observable.Return(System.Reactive.Unit.Default).InvokeCommand(ViewModel.GetComment);
                }, Helper.Instance.TokenSource.Token);
            }
            else
            {
                RefreshReplies.Invoke(this, EventArgs.Empty);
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
                // The cast lets null through and throws for an object that is not a
                // ViewRepliesViewModel.
                ViewModel = (ViewRepliesViewModel)value;
            }
        }
        public event EventHandler ShowCommentReplies;
        public event EventHandler ShowEmptyMessage;
        public event EventHandler CaptureMedia;
        /// <summary>
        /// Raised only from RefreshPage, on platforms other than Android.
        /// </summary>
        public event EventHandler RefreshReplies;
        public event EventHandler UpdateReplyCount;
    }
}
