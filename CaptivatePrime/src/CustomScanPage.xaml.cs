/*
 * Scans a QR code with a ZXing view and turns the result into server calls. The scan handler
 * accepts two formats. An attendance code carries loId, resourceId and sessionEndTime; the user's
 * enrollment is fetched from the API and checked before PostQRData runs. A URL on the server host
 * containing /qrCodeAction is posted through PostLOQRData. Parsed ids are kept in fields that the
 * commands read when they run, a shared Helper flag stops a second result page from being pushed,
 * and _codeScanned keeps scans from overlapping until one has been handled.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using CaptivatePrime.ViewModels;
using Newtonsoft.Json.Linq;
using Refit;
using ReactiveUI;
using Xamarin.Forms;
using CaptivatePrime.Utils;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;
using System.IO;
using Microsoft.AppCenter.Analytics;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using System.Linq;
using System.Net.Http;
using CaptivatePrime.Model;
using Splat;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;


namespace CaptivatePrime
{
    /// <summary>
    /// The whole layout is built in code in the constructor, and IViewFor lets a
    /// CustomScanPageViewModel be attached through ViewModel.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class CustomScanPage : CustomContentPage, IViewFor<CustomScanPageViewModel>
    {
        ZXingScannerView zxing;
        ZXingDefaultOverlay overlay;
        /// <summary>
        /// Set on the first scan result and cleared when its handling ends, so results the scanner
        /// reports in the meantime are dropped.
        /// </summary>
        bool _codeScanned;
        readonly INavigationService _navService;
        /// <summary>
        /// loid and loresourceid are filled from whichever QR format was scanned and are passed to
        /// the pushed QRScannedPageViewModel.
        /// </summary>
        string loid;
        string loresourceid;
        string sessiontime;
        LearningObject lo;
        /// <summary>
        /// Its result is only whether the POST returned a success status code.
        /// </summary>
        public ReactiveCommand<string, bool> PostQRData { get; protected set; }
        /// <summary>
        /// Its result is the raw HttpResponseMessage, which the subscriber casts back to read the
        /// status and body.
        /// </summary>
        public ReactiveCommand<string, object> PostLOQRData { get; protected set; }
        /// <summary>
        /// Filled from the matched resource's dates. If that lookup fails it keeps its previous
        /// value, which starts out empty.
        /// </summary>
        string duration = string.Empty;
        /// <summary>
        /// courseId, instanceId and moduleId are set while the attendance code is parsed and are
        /// read by PostQRData when it executes, so they must be set before the command runs.
        /// </summary>
        string courseId ="";
        string instanceId="";
        string moduleId="";
        /// <summary>
        /// Both services are resolved from the Splat locator when the page is created, so they must
        /// be registered before the page is built.
        /// </summary>
        IPrimeApiService<IAuthPrimeApi> dataService = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
        IJsonApiConverter convertService = Locator.CurrentMutable.GetService<IJsonApiConverter>();

        public CustomScanPage()
        {
			NavigationPage.SetHasNavigationBar(this, true);
            NavigationPage.SetHasBackButton(this, true);
            _navService = Locator.CurrentMutable.GetService<INavigationService>();
            zxing = new ZXingScannerView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                AutomationId = "zxingScannerView"
            };
            // ZXing may raise results off the UI thread, so the handling is marshalled to the main
            // thread, where alerts and navigation are done.
            zxing.OnScanResult += (result) =>
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (_codeScanned) return;
                _codeScanned = true;
                // Stopping analysis together with the flag keeps further frames from being decoded
                // while this result is handled.
                zxing.IsAnalyzing = false;

                Regex sessionId = new Regex(@"loId=([a-zA-Z0-9:_]*)&resourceId=([a-zA-Z0-9:_]*)&sessionEndTime=([a-zA-Z0-9:_.-]*)");
                // The text must contain the pattern exactly once. Zero matches or repeated
                // segments fall through to the URL check and then to the invalid-code alert.
                if (result != null && Regex.Matches(result.Text, @"loId=([a-zA-Z0-9:_]*)&resourceId=([a-zA-Z0-9:_]*)&sessionEndTime=([a-zA-Z0-9:_.-]*)").Count == 1)
                {
                    var match = sessionId.Match(result.Text);
                    loid = match.Groups[1].Value;
                    loresourceid = match.Groups[2].Value;
                    sessiontime = match.Groups[3].Value;
                    bool isLoResourceIdContainsErrors = false;
                    // resourceId must be two parts around one colon, and the part after it must be
                    // four underscore-separated pieces. For example "x:1_2_3_4" gives courseId
                    // "1", instanceId "2" and moduleId "3", and the fourth piece is not used.
                    var loResourceIdParts = loresourceid.Split(':');
                    if (loResourceIdParts.Length != 2)
                        isLoResourceIdContainsErrors = true;
                    else
                    {
                        var loResourceIdPartsAfterColon = loResourceIdParts[1].Split('_');
                        if (loResourceIdPartsAfterColon.Length != 4)
                            isLoResourceIdContainsErrors = true;
                        else
                        {
                            courseId = loResourceIdPartsAfterColon[0];
                            instanceId = loResourceIdPartsAfterColon[1];
                            moduleId = loResourceIdPartsAfterColon[2];
                        }
                    }
                    if (isLoResourceIdContainsErrors)
                    {
                        await DisplayAlert(Strings.ErrorMessage, Strings.ValidQRCode, Strings.Ok);
                        // The flag is cleared before popping, because this early return skips the
                        // reset at the end of the handler.
                        _codeScanned = false;
                        _navService.PopAsync(true);
                        return;
                    }
                    try
                    {
                        // A failed fetch or conversion is swallowed. The enrollment check below
                        // then decides what is shown.
                        var stringContent = await dataService.UserInitiated.GetLearningObject(loid, Authorize.Instance.getAuthForHeader());
                        lo = await convertService.Convert<LearningObject>(stringContent);
                    }
                    catch (System.Exception)
                    { }
                    // Posting happens only when the learning object has an enrollment. Otherwise
                    // the enroll message is shown and the page pops.
                    if (lo != null && lo.EnrolledLO != null)
                    {
                        // A waitlisted enrollment only gets an alert. Nothing is posted and the
                        // page stays open.
                        if (lo.EnrolledLO.State == "WAITING")
                        {
                            await DisplayAlert(Strings.AuthorMessage, Strings.WaitlistedMessage, Strings.Ok);
                        }
                        else
                        {
                            try
                            {
                                // The resource whose Id equals the scanned resourceId is looked up
                                // among the enrolled instance's LOResources, and its first
                                // Resources entry supplies the dates. Any null along the way
                                // throws into the empty catch, and duration is left unchanged.
                                var learningObjectResource = lo.EnrolledLO.EnrolledLOInstance.LOResources.Where(y => y.Id == loresourceid);
                                var resource = learningObjectResource?.ToList()?.FirstOrDefault()?.Resources?.FirstOrDefault();
                                var date = resource.CompletionDeadline - resource.DateStart;
                                duration = SecondsToIso8061duration(date.TotalSeconds);
                            }
                            catch (System.Exception) { }

                            // Three statements are built, started, completed with result.completed
                            // true, and suspended with the computed duration, and each one is
                            // stamped with the scanned sessionEndTime.
                            var postdata = new Dictionary<string, dynamic>[]
                            {
                                new Dictionary<string, dynamic>() {
                                    { "verb", new Dictionary<string, string>() {
                                            { "id", "started" }
                                        }
                                    },
                                    { "timestamp", sessiontime },
                                },
                                new Dictionary<string, dynamic>() {
                                    { "verb", new Dictionary<string, string>() {
                                            { "id", "completed" }
                                        }
                                    },
                                    { "timestamp", sessiontime },
                                    { "result", new Dictionary<string, bool>() {
                                            { "completed", true }
                                        }
                                    }
                                },
                                new Dictionary<string, dynamic>() {
                                    { "verb", new Dictionary<string, string>() {
                                            { "id", "suspended" }
                                        }
                                    },
                                    { "timestamp", sessiontime },
                                    { "result", new Dictionary<string, string>() {
                                             { "duration", duration }
                                        }
                                    },
                                }
                            };
                            // Executes PostQRData once with an empty string, and its bool result
                            // is delivered to the subscription below.
                            Observable.Return("").InvokeCommand(PostQRData);
                            // The subscription tracks the action, then pushes the attendance
                            // result page on success or shows a generic error and pops on failure.
                            PostQRData.Subscribe(async res =>
                            {
                                DependencyService.Get<IPlatformServices>().trackAction("ModuleCompleted", "fromQRCode");
                                if (res)
                                {
                                    // The Helper flag is shared state outside this page. It is set
                                    // before pushing so that a second result cannot push another
                                    // page while one is showing.
                                    if (Helper.Instance.QRScannedPageIsActive == false)
                                    {
                                        Helper.Instance.QRScannedPageIsActive = true;
                                        _navService.PushAsync(new QRScannedPageViewModel(loid, loresourceid,"attendance"));
                                    }
                                }
                                else
                                {
                                    await DisplayAlert(Strings.ErrorMessage, Strings.SomethingErrorMessage, Strings.Ok);
                                    _navService.PopAsync(true);
                                }
                            });

                        }
                    }
                    else
                    {
                        await DisplayAlert(Strings.AuthorMessage, Helper.Instance.GetTerminology(Strings.CRCourseEnrollMessage), Strings.Ok);
                        _navService.PopAsync(true);
                    }
                }
                else if (result != null && result.Text.Contains(Paths.getBLServerHostName() + "/qrCodeAction"))
                {
                    // The full scanned URL goes to PostLOQRData, which strips the host part before
                    // posting.
                    Observable.Return(result.Text).InvokeCommand(PostLOQRData);
                    // Ids are taken from the path segments after "course" and "courseInstance".
                    // For ".../course/123/courseInstance/456" loid becomes "course:123" and
                    // loresourceid becomes "course:123_456".
                    string[] strArray = result.Text.Split('/');
                    int index = Array.IndexOf(strArray, "course");
                    if (index != -1)
                    {
                        loid = "course:" + strArray[index + 1];
                    }
                    int index1 = Array.IndexOf(strArray, "courseInstance");
                    if (index1 != -1)
                    {
                        loresourceid = loid + "_" + strArray[index1 + 1];
                    }
                    // EnrollmentAndCompletion is tested before Enrollment because
                    // "s_qp_val=Enrollment" is a prefix of it and Contains would match both. Any
                    // other or missing value keeps "completed".
                    string qrCodeType = "completed";
                    if (result.Text.Contains("s_qp_val=EnrollmentAndCompletion"))
                    {
                        qrCodeType = "completed";
                    }
                    else if (result.Text.Contains("s_qp_val=Enrollment"))
                    {
                        qrCodeType = "enrollment";
                    }
                    else if (result.Text.Contains("s_qp_val=Completion"))
                    {
                        qrCodeType = "completed";
                    }
                    PostLOQRData.Subscribe(async res =>
                    {
                        DependencyService.Get<IPlatformServices>().trackAction("ModuleCompleted", "fromQRCode");
                        // The result page receives the literal text "null" as its resource id for
                        // this format.
                        loresourceid = "null";
                        var response = res as HttpResponseMessage;
                        if (response.IsSuccessStatusCode)
                        {
                            if (Helper.Instance.QRScannedPageIsActive == false)
                            {
                                Helper.Instance.QRScannedPageIsActive = true;
                                _navService.PushAsync(new QRScannedPageViewModel(loid, loresourceid, qrCodeType));
                            }
                            return;
                        }
                        // On a non-success status the body is read and parsed as JSON. If a
                        // userMsg field is present it is shown, and otherwise, or if parsing
                        // fails, a generic error is shown.
                        string postResponse = new StreamReader(await response.Content.ReadAsStreamAsync()).ReadToEnd();
                        try
                        {
                            var data = JObject.Parse(postResponse);
                            if (data.ContainsKey("userMsg"))
                            {
                                await DisplayAlert(Strings.ErrorMessage, (data.SelectToken("$.userMsg").ToString()), Strings.Ok);
                            }
                            else await DisplayAlert(Strings.ErrorMessage, Strings.SomethingErrorMessage, Strings.Ok);
                        }
                        catch (System.Exception ex)
                        {
                            await DisplayAlert(Strings.ErrorMessage, Strings.SomethingErrorMessage, Strings.Ok);
                        }
                    });
                    // ReactiveUI sends unobserved command exceptions to its default handler, which
                    // rethrows them. This empty subscription swallows failures of the LO post
                    // instead.
                    PostLOQRData.ThrownExceptions.Subscribe(ex => { });
                }
                else
                {
                    await DisplayAlert(Strings.ErrorMessage, Strings.ValidQRCode, Strings.Ok);
                    _navService.PopAsync(true);
                }
                // Reached after every branch except the bad-resourceId return, so the next scan
                // can be processed once this one is finished.
                _codeScanned = false;
            });
            overlay = new ZXingDefaultOverlay
            {
                TopText = "Hold your phone up to the barcode",
                BottomText = "Scanning will happen automatically",
                ShowFlashButton = zxing.HasTorch,
                AutomationId = "zxingDefaultOverlay",
            };
            overlay.FlashButtonClicked += (sender, e) =>
            {
                zxing.IsTorchOn = !zxing.IsTorchOn;
            };
            // The three rows are weighted 2:6:2, giving 20% each to the header and the offline
            // message and 60% to the scanner.
            var grid = new Grid
            {
                RowDefinitions = {
                    new RowDefinition { Height = new GridLength(2, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(6, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(2, GridUnitType.Star) },
                },
                ColumnDefinitions = {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                BackgroundColor = Color.White
            };
            // The title and the description label added below both go into this horizontal stack
            // in row 0.
            var stackPanel = new StackLayout { Orientation = StackOrientation.Horizontal };
            {
                var img = new StackLayout
                {
                    Orientation = StackOrientation.Vertical
                };{
                    var title = new Label
                    {
                        Text = Strings.ScanQR,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        FontSize = 26,
                        Margin = new Thickness(12, 12 , 0 , 0)
                    };
                    img.Children.Add(title);
                };
                stackPanel.BackgroundColor = Color.White;
                stackPanel.Children.Add(img);
            };
            //Header
            grid.BackgroundColor = Color.White;
            grid.Children.Add(stackPanel, 0, 0);
            {
                var messageLabel = new Label
                {
                    Text = Strings.QRDescription,
                    HorizontalTextAlignment = TextAlignment.Start,
                    Margin = new Thickness(12, 12 , 12 , 0),
                    FontSize = 16,
                };
                stackPanel.Children.Add(messageLabel);
            }
            grid.Children.Add(zxing, 0, 1);
            // Network state is checked only once, when the page is built, so the red offline
            // notice in row 2 does not update later.
            if (!DependencyService.Get<IPlatformServices>().CheckNetworkConnection())
            {
                var messageLabel = new Label
                {
                    Text = Strings.OfflineQRMessage,
                    HorizontalTextAlignment = TextAlignment.Start,
                    Margin = new Thickness(12, 12 , 12 , 0),
                    FontSize = 16,
                    TextColor = Color.Red,
                };
                grid.Children.Add(messageLabel, 0, 2);
            };
            Content = grid;
            // The commands are created after the scan handler is attached. That handler only runs
            // once scanning starts in OnAppearing, so both commands exist by then.
            PostQRData = ReactiveCommand.CreateFromTask<string, bool>(async postdata =>
            {
                var response = await Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.PostQRData(Authorize.Instance.getAccountId(), courseId, instanceId, moduleId, postdata, Authorize.Instance.getAuthForHeader());
                return response.IsSuccessStatusCode;
            });
            PostLOQRData = ReactiveCommand.CreateFromTask<string, object>(async url =>
            {
                // The first host-length-plus-one characters are removed, so a URL that starts with
                // the host and a slash is passed on as the path after that slash.
                return await Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.PostLOQRData(url.Substring(Paths.getBLServerHostName().Length + 1), string.Empty, Authorize.Instance.getAuthForHeader());
            });
        }
        protected override void OnAppearing()
        {
            try{
            base.OnAppearing();
            // Scanning restarts and the guard is cleared each time the page appears, and any
            // exception during this setup is swallowed.
            zxing.IsScanning = true;
            _codeScanned = false;
            // Toggling the Content client visibility so android xamarin.forms bug about ZXing is fixed upon entry. 
            var tempContent = Content;
            Content = null;
            Content = tempContent;
            }catch(Exception e){

            };
        }
        protected override void OnDisappearing()
        {
            // Stopping scanning here is what OnAppearing undoes when the page returns.
            zxing.IsScanning = false;
            base.OnDisappearing();
        }
        /// <summary>
        /// Splits seconds into whole hours, whole minutes and fractional seconds through
        /// milliseconds. For example 3725.5 gives 3725500 ms, h 1, remainder 125500, m 2 and s 5.5,
        /// so the result is "PT1H2M5.5S". The numbers are concatenated with the current culture's
        /// default double formatting.
        /// </summary>
        public string SecondsToIso8061duration(double seconds)
        {
            double milliseconds = seconds * 1000;
            double h = Math.Floor(milliseconds / 3600000);
            double m = Math.Floor((milliseconds % 3600000) / 60000);
            double s = (((milliseconds % 3600000) % 60000) / 1000);
            string HMS = "PT" + h + "H" + m + "M" + s + "S";
            return HMS;
        }

        #region IViewFor
        /// <summary>
        /// OneWayToSource means values set on the page flow out to a binding source and are not
        /// pulled in from one.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty =
                   BindableProperty.Create(nameof(ViewModel), typeof(CustomScanPageViewModel), typeof(CustomScanPage), null, BindingMode.OneWayToSource);
        public CustomScanPageViewModel ViewModel
        {
            get { return (CustomScanPageViewModel)GetValue(ViewModelProperty); }
            // The assigned view model also becomes the BindingContext, so XAML-style bindings
            // resolve against it.
            set
            {
                SetValue(ViewModelProperty, value);
                BindingContext = value;
            }
        }
        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // The untyped IViewFor setter casts, so assigning anything other than a
            // CustomScanPageViewModel throws InvalidCastException. Null passes through.
            set { ViewModel = (CustomScanPageViewModel)value; }
        }
        #endregion
    }
}
