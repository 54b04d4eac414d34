/*
 * Records a voice clip from the microphone into a temporary file, lets the user play it back, and
 * hands the file to the Forms page that opened the recorder. OnCreate first settles the microphone
 * permission, then wires the views, a one-second timer, a MediaRecorder and a MediaPlayer. A
 * single control button moves currentState from Initialized to Recording to Recorded, and after
 * that it toggles playback. The timer tick reads the same state to decide whether to count
 * recorded seconds or show playback progress. Submit stores the file in
 * Helper.Instance.objectStore and flags the page's view model; close, a denied permission or a
 * recorder failure run NotifyNoDataSelected instead.
 */
using System;
using Android.App;
using Android.OS;
using Android.Widget;
using FFImageLoading.Views;
using Java.IO;
using System.Timers;
using Android.Media;
using Android.Graphics.Drawables;
using CaptivatePrime.Resources;
using AndroidX.Core.Content;
using Android;
using AndroidX.Core.App;
using Android.Content.PM;
using Android.Content;
using Xamarin.Forms;
using System.Reactive.Linq;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using Splat;
using Android.Preferences;

namespace CaptivatePrime.Droid
{
    /// <summary>
    /// Because orientation and screen size changes are listed here, Android does not recreate the
    /// activity for them, so the recorder, the timer and currentState survive those changes.
    /// </summary>
    [Activity(Theme = "@android:style/Theme.DeviceDefault.NoActionBar.Fullscreen", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class RecorderActivity : Activity
    {
        /// <summary>
        /// Created in OnCreate, then released and set to null in OnStop, which is why OnStop and
        /// Timer_Elapsed check for null.
        /// </summary>
        MediaRecorder mediaRecorder;
        MediaPlayer mediaPlayer;
        Timer timer;

        ImageView recorderClose;
        ImageViewAsync recorderLogo;
        ImageViewAsync recorderLogoAnimation;
        AnimationDrawable animation;
        TextView recorderTimer;
        ImageView recorderControl;
        TextView recorderLabel;
        ImageView recorderSubmit;

        /// <summary>
        /// The same path is the recorder's output file, the player's data source and the file
        /// handed to the page on submit.
        /// </summary>
        Java.IO.File recordedFile;

        /// <summary>
        /// Starts at Initialized because that is the enum's default value, 0.
        /// </summary>
        RecorderStates currentState;
        /// <summary>
        /// Seconds counted by timer ticks while recording, not read from the file. For example,
        /// after five ticks the timer shows 00:00:05, and playback then shows a total of 00:00:05.
        /// </summary>
        int recordingLength;

        /// <summary>
        /// Passed to RequestPermissions and matched again in OnRequestPermissionsResult.
        /// </summary>
        private static readonly int REQUEST_RECORD_AUDIO_PERMISSION = 200;
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            if (this.CheckSelfPermission(Android.Manifest.Permission.RecordAudio) != Android.Content.PM.Permission.Granted)
            {
                // A shared preference key records that the system permission dialog has been shown
                // at least once. Its value is never read; only its presence matters.
                var isPermissionAskedAlready = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);

                if (!isPermissionAskedAlready.Contains("isAudioPermissionAskedAlready"))
                {
                    var permissionAskEditor = isPermissionAskedAlready.Edit();
                    permissionAskEditor.PutString("isAudioPermissionAskedAlready", "1");
                    // Commit writes the flag synchronously, so it is stored before the permission
                    // dialog appears.
                    permissionAskEditor.Commit();
                    // The request does not block. OnCreate goes on to build the UI, and the answer
                    // arrives later in OnRequestPermissionsResult.
                    ActivityCompat.RequestPermissions(this, new String[] { Android.Manifest.Permission.RecordAudio }, REQUEST_RECORD_AUDIO_PERMISSION);
                }
                else
                {
                    // On a later launch, a true result re-asks through the system dialog.
                    // Otherwise the dialog would not be shown, so the user is offered the app
                    // settings instead.
                    bool isDenyRequestClicked = ActivityCompat.ShouldShowRequestPermissionRationale(this, Android.Manifest.Permission.RecordAudio);
                    if (isDenyRequestClicked)
                    {
                        ActivityCompat.RequestPermissions(this, new String[] { Android.Manifest.Permission.RecordAudio }, REQUEST_RECORD_AUDIO_PERMISSION);
                    }
                    else
                    {
                        // The activity finishes before the alert is awaited. The return below
                        // skips all view and media setup, so on this path the fields stay null.
                        Finish();
                        NotifyNoDataSelected();
                        var shouldOpenSettings = await CaptivatePrime.Droid.AndroidUtils.DisplayAlert(Strings.MicrophonePermissionTitle,
                            Strings.MicrophonePermissionMessage,
                            Strings.OpenSettings,
                            Strings.NotNow);
                        if (shouldOpenSettings)
                        {
                            DependencyService.Get<IPlatformServices>().OpenAppSettings();
                        }
                        return;
                    }
                }
            }
            SetContentView(Resource.Layout.activity_recorder);

            recorderClose = FindViewById<ImageView>(Resource.Id.recorder_close);
            recorderLogo = FindViewById<ImageViewAsync>(Resource.Id.recorder_logo);
            recorderLogoAnimation = FindViewById<ImageViewAsync>(Resource.Id.recorder_logo_animation);
            recorderTimer = FindViewById<TextView>(Resource.Id.recorder_timer);
            recorderControl = FindViewById<ImageView>(Resource.Id.recorder_control);
            recorderLabel = FindViewById<TextView>(Resource.Id.recorder_label);
            recorderSubmit = FindViewById<ImageView>(Resource.Id.recorder_submit);

            recorderLabel.Text = Strings.RecorderStart;

            // The temporary file is created in the default temp directory, and DeleteOnExit asks
            // the Java runtime to remove it when the runtime exits.
            recordedFile = Java.IO.File.CreateTempFile("test", ".mp3");
            recordedFile.DeleteOnExit();

            // The cast needs the layout to give this view an AnimationDrawable.
            animation = (AnimationDrawable)recorderLogoAnimation.Drawable;

            // A System.Timers.Timer ticks on a thread-pool thread, so Timer_Elapsed has to post
            // its UI work to the main thread. The 1000 ms interval makes each tick one second of
            // recordingLength.
            timer = new Timer();
            timer.Interval = 1000;
            timer.Elapsed += Timer_Elapsed;

            mediaRecorder = new MediaRecorder();
            mediaPlayer = new MediaPlayer();

            mediaPlayer.Completion += MediaPlayer_Completion;

            recorderControl.Click += RecorderControl_Click;

            recorderSubmit.Click += RecorderSubmit_Click;

            recorderClose.Click += RecorderCloseClick;
        }
        /// <summary>
        /// Looks at the bottom of the modal stack (index 0) and casts it to NavigationPage. Only
        /// when that page's current page is a CreatePostPage does it remove the CAPTURED_AUDIO key
        /// and set CaptureMedia. For any other page it does nothing.
        /// </summary>
        void NotifyNoDataSelected()
        {
            var navigationStack = Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack[0];
            if (((NavigationPage)navigationStack).CurrentPage.GetType() == typeof(CreatePostPage))
            {
                Helper.Instance.RemoveKeyFromStore(AndroidUtils.CAPTURED_AUDIO);
                (((NavigationPage)navigationStack).CurrentPage as CreatePostPage).ViewModel.CaptureMedia = true;
            }
        }

        /// <summary>
        /// Looks at the top of the modal stack (Count - 1). For ViewPostPage, ViewRepliesPage or
        /// CreatePostPage it stores the file under key and sets CaptureMedia on that page's view
        /// model. If the top page is none of these, nothing is stored.
        /// </summary>
        void UpdateCapturedMediaFile(String key, Java.IO.File capturedfile)
        {
            var navigationService = Locator.CurrentMutable.GetService<INavigationService>();
            int count = Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Count;
            var navigationStack = Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack[count - 1];
            if (((NavigationPage)navigationStack).CurrentPage.GetType() == typeof(ViewPostPage))
            {
                Helper.Instance.objectStore[key] = capturedfile;
                (((NavigationPage)navigationStack).CurrentPage as ViewPostPage).ViewModel.CaptureMedia = true;
            }
            else if (((NavigationPage)navigationStack).CurrentPage.GetType() == typeof(ViewRepliesPage))
            {
                Helper.Instance.objectStore[key] = capturedfile;
                (((NavigationPage)navigationStack).CurrentPage as ViewRepliesPage).ViewModel.CaptureMedia = true;
            }
            else if (((NavigationPage)navigationStack).CurrentPage.GetType() == typeof(CreatePostPage))
            {
                Helper.Instance.objectStore[key] = capturedfile;
                (((NavigationPage)navigationStack).CurrentPage as CreatePostPage).ViewModel.CaptureMedia = true;
            }
        }

        /// <summary>
        /// Called from the catch blocks of RecorderControl_Click, so a recorder or player failure
        /// ends the screen the same way the close button does.
        /// </summary>
        private void AbandonRecording()
        {
            NotifyNoDataSelected();
            Finish();
        }

        private void RecorderCloseClick(object sender, EventArgs e)
        {
            NotifyNoDataSelected();
            Finish();
        }

        /// <summary>
        /// Only an explicit denial of the first result closes the screen. A grant keeps the UI that
        /// OnCreate already built, and an empty result leaves the activity open.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
            if (requestCode == REQUEST_RECORD_AUDIO_PERMISSION && grantResults.Length != 0 && grantResults[0] == Android.Content.PM.Permission.Denied)
            {
                NotifyNoDataSelected();
                Finish();
            }
        }

        /// <summary>
        /// Releasing both media objects and then finishing means that leaving the screen ends the
        /// session, with no later resume. Each field is checked for null because the permission
        /// path in OnCreate returns before they are created.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();
            if (mediaRecorder != null)
            {
                mediaRecorder.Release();
                mediaRecorder = null;
            }
            if (mediaPlayer != null)
            {
                mediaPlayer.Release();
                mediaPlayer = null;
            }
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
            Finish();
        }

        protected override void OnStart()
        {
            base.OnStart();
        }

        /// <summary>
        /// The submit button only becomes visible on the Recording to Recorded step, so the file
        /// handed over has already been stopped and finalized.
        /// </summary>
        private void RecorderSubmit_Click(object sender, EventArgs e)
        {
            UpdateCapturedMediaFile(AndroidUtils.CAPTURED_AUDIO, recordedFile);
            Finish();
        }

        private void RecorderControl_Click(object sender, EventArgs e)
        {
            // The UI switches to its recording look before the recorder is set up. Source, output
            // format, encoder and output file must be set in this order before Prepare and Start,
            // or MediaRecorder throws, which abandons the screen.
            if (currentState == RecorderStates.Initialized)
            {
                currentState = RecorderStates.Recording;
                recorderLogoAnimation.Visibility = Android.Views.ViewStates.Visible;
                recorderLogo.Visibility = Android.Views.ViewStates.Gone;
                animation.Start();
                timer.Start();
                recorderTimer.Visibility = Android.Views.ViewStates.Visible;
                recorderControl.SetImageResource(Resource.Drawable.ic_pause);
                recorderLabel.Text = Strings.RecorderRecording;
                try
                {
                    mediaRecorder.SetAudioSource(AudioSource.Mic);
                    mediaRecorder.SetOutputFormat(OutputFormat.Mpeg4);
                    mediaRecorder.SetAudioEncoder(AudioEncoder.AmrNb);
                    mediaRecorder.SetOutputFile(recordedFile.Path);
                    mediaRecorder.Prepare();
                    mediaRecorder.Start();
                }
                catch (Exception ex)
                {
                    AbandonRecording();
                }
            }
            else if (currentState == RecorderStates.Recording)
            {
                // For example, with recordingLength 5 the text becomes 00:00:00 / 00:00:05. Stop
                // finalizes the file and Reset returns the recorder to idle. The player is then
                // prepared synchronously, so the next tap can start playback at once.
                currentState = RecorderStates.Recorded;
                recorderLogoAnimation.Visibility = Android.Views.ViewStates.Gone;
                recorderLogo.Visibility = Android.Views.ViewStates.Visible;
                animation.Stop();
                timer.Stop();
                recorderTimer.Text = TimeSpan.FromSeconds(0).ToString(@"hh\:mm\:ss") + " / " + TimeSpan.FromSeconds(recordingLength).ToString(@"hh\:mm\:ss");
                recorderControl.SetImageResource(Resource.Drawable.ic_play);
                recorderLabel.Text = Strings.RecorderPlay;
                recorderSubmit.Visibility = Android.Views.ViewStates.Visible;
                try
                {
                    mediaRecorder.Stop();
                    mediaRecorder.Reset();
                    mediaPlayer.SetDataSource(recordedFile.Path);
                    mediaPlayer.Prepare();
                }
                catch (Java.Lang.Exception ex)
                {
                    AbandonRecording();
                }
                catch (Exception ex)
                {
                    AbandonRecording();
                }
            }
            else if (currentState == RecorderStates.Recorded)
            {
                // In the Recorded state the button toggles playback based on IsPlaying. The timer
                // runs only while audio plays, so the shown position updates only then. On an
                // exception the UI falls back to its play state.
                try
                {
                    if (mediaPlayer.IsPlaying)
                    {
                        timer.Stop();
                        mediaPlayer.Pause();
                        recorderControl.SetImageResource(Resource.Drawable.ic_play);
                        recorderLabel.Text = Strings.RecorderPlay;
                    }
                    else
                    {
                        timer.Start();
                        mediaPlayer.Start();
                        recorderControl.SetImageResource(Resource.Drawable.ic_pause);
                        recorderLabel.Text = Strings.RecorderPause;
                    }
                }
                catch (Exception ex)
                {
                    timer.Stop();
                    recorderControl.SetImageResource(Resource.Drawable.ic_play);
                    recorderLabel.Text = Strings.RecorderPlay;
                }
            }
        }

        /// <summary>
        /// When playback ends, the play icon comes back and the timer stops. The shown position
        /// resets to 00:00:00 over the recorded total.
        /// </summary>
        private void MediaPlayer_Completion(object sender, EventArgs e)
        {
            recorderControl.SetImageResource(Resource.Drawable.ic_play);
            recorderLabel.Text = Strings.RecorderPlay;
            timer.Stop();
            recorderTimer.Text = TimeSpan.FromSeconds(0).ToString(@"hh\:mm\:ss") + " / " + TimeSpan.FromSeconds(recordingLength).ToString(@"hh\:mm\:ss");
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Ticks arrive off the UI thread, so the text update is posted to the main thread.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                if (currentState == RecorderStates.Recording)
                {
                    recordingLength++;
                    recorderTimer.Text = TimeSpan.FromSeconds(recordingLength).ToString(@"hh\:mm\:ss");
                }
                else if (currentState == RecorderStates.Recorded && mediaPlayer != null)
                {
                    string currntRecordTimeTxt = "";
                    // CurrentPosition is in milliseconds, and the hh:mm:ss format shows whole
                    // seconds. For example, 2500 ms with recordingLength 5 gives 00:00:02 /
                    // 00:00:05.
                    currntRecordTimeTxt += TimeSpan.FromMilliseconds(mediaPlayer.CurrentPosition).ToString(@"hh\:mm\:ss");
                    currntRecordTimeTxt += " / ";
                    currntRecordTimeTxt += TimeSpan.FromSeconds(recordingLength).ToString(@"hh\:mm\:ss");
                    recorderTimer.Text = currntRecordTimeTxt;
                }
            });
        }

        /// <summary>
        /// The control button moves through these states in order, and there is no path back to
        /// Initialized.
        /// </summary>
        enum RecorderStates
        {
            Initialized,
            Recording,
            Recorded,
        }

    }
}
