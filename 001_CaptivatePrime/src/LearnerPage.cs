using FFImageLoading.Svg.Forms;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.Helpers;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.ViewModels;
using CaptivatePrime.CustomControls;
using ReactiveUI;
using Splat;
using XamForms.Controls;
using System.Reactive.Subjects;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LearnerPage : CustomBrandingPage, IViewFor<LearnerPageViewModel>
    {
        public LearnerPage ()
		{
            InitializeComponent ();
            var list = this.FindByName<StandardFlowListView> ("list");
            // Only LearningObject items react to a tap. Online, any item opens; offline, only
            // items whose DownloadStatus is "Downloaded" open, and other taps do nothing.
            list.FlowItemTappedCommand = ReactiveCommand.Create<object> ((o) => {
                var les = o as LearningObject;
                if (les == null) {
                    return;
                }

                if (this.ViewModel.IsOnline) {
                    _ = this.ViewModel.Navigate (les);
                    return;
                }

                if (les.DownloadStatus == "Downloaded") {
                    _ = this.ViewModel.Navigate (les);
                }
            });

            this.WhenActivated (d => {
                // Bind the header
                this.OneWayBind (this.ViewModel, x => x.HeaderViewModel, x => x.HeaderView.ViewModel).DisposeWith (d);
                this.OneWayBind (this.ViewModel, x => x.PresenterModel.Heading1, x => x.TitleLayout.LeftTopLabel).DisposeWith (d);
                this.OneWayBind (this.ViewModel, x => x.PresenterModel.Heading2, x => x.TitleLayout.RightTopLabel).DisposeWith (d);

                this.EmptyImage.Source = this.ViewModel.EmptyImageIcon;
                this.EmptyTitle.Text = this.ViewModel.EmptyImageTitle;
                // iOS gets a separate filter icon asset.
                this.LearnerFilterIcon.Source = Device.RuntimePlatform == Device.iOS ? "filter_dark.svg" : "filter.svg";
                this.LearnerFilterIcon.SetBinding (TappedImageControl.TextParameterProperty, LearningLang.Filter);

                // Assigning a new FlowColumnTemplate rebuilds the cells from LoadDataTemplate.
                _ = this.WhenAnyObservable (x => x.ViewModel.PerformDataTemplateLoad)
                    .ObserveOn (RxApp.MainThreadScheduler)
                    .Subscribe ((_) => {
                        list.FlowColumnTemplate = this.LoadDataTemplate ();
                    });

                _ = this.WhenAnyObservable (x => x.ViewModel.DataTemplateReload)
                    .ObserveOn (RxApp.MainThreadScheduler)
                    .Subscribe ((_) => {
                        list.FlowColumnTemplate = this.LoadDataTemplate ();
                        // After a reload, RefreshRelevantItem is also called so existing rows pick
                        // up the new template.
                        list.RefreshRelevantItem ();
                    });

                MessageBus.Current.Listen<AppAction> ()
                          .ObserveOn (RxApp.MainThreadScheduler)
                          .Subscribe (n => {
                              switch (n.Kind) {
                              case ActionKind.Seek:
                                  // Only horizontal seeks move the list: right goes forward,
                                  // otherwise backward. Vertical seeks and other action kinds are
                                  // ignored.
                                  if (n.IsHorizontal) {
                                      if (n.OnRight) {
                                          list.Forward ();
                                      } else {
                                          list.Backward ();
                                      }
                                  }
                                  break;
                              }
                          }).DisposeWith (d);

                // Skip(1) drops the value current at subscription, because the empty image was
                // already set directly above.
                this.ViewModel.WhenAnyValue (x => x.EmptyImageIcon).Skip (1)
                              .Subscribe (x => {
                                  this.EmptyImage.Source = x;
                              }).DisposeWith (d);

                // Skip(1) for the same reason: the empty title was assigned directly before this
                // subscription.
                this.ViewModel.WhenAnyValue (x => x.EmptyImageTitle).Skip (1)
                              .Subscribe (x => {
                                  this.EmptyTitle.Text = x;
                              }).DisposeWith (d);

                // Skip(1) means only later changes of LearningObjects toggle the empty state, not
                // the value present at activation.
                this.ViewModel.WhenAnyValue (x => x.LearningObjects).Skip (1)
                              .Subscribe (x => {
                                  // An empty collection shows the empty image and title; any item
                                  // hides both.
                                  if (!x.Any ()) {
                                      this.EmptyImage.IsVisible = true;
                                      this.EmptyTitle.IsVisible = true;
                                  } else {
                                      this.EmptyImage.IsVisible = false;
                                      this.EmptyTitle.IsVisible = false;
                                  }
                              }).DisposeWith (d);

                // A new Subject replaces the view model's ScrollToTop on every activation. Its
                // subscription is disposed with the activation, so pushes made before activation
                // or after deactivation do not scroll.
                this.ViewModel.ScrollToTop = new Subject<bool> ();
                this.ViewModel.ScrollToTop.Subscribe (a => {
                    scrollToFirstItem ();
                }).DisposeWith (d);
            });
        }

        void scrollToFirstItem ()
        {
            // Jumps to the top without animation; the returned task is not awaited.
            this.BottomView.ScrollToAsync (0, 0, false);
        }

        DataTemplate LoadDataTemplate ()
        {
            // The factory runs once per cell, so each row gets its own controls and handlers.
            return new DataTemplate (() => {
                var cell = new ViewCell ();
                // Star widths .2, 1, .2 and .2 total 1.6, so the name column gets 1/1.6 = 62.5% of
                // the row and each icon column gets 12.5%.
                var grid = new Grid {
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(.2, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(.2, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(.2, GridUnitType.Star) },
                    },
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.White,
                };

                var jobaidImg = new Image {
                    StyleId = "jobaidImg",
                    WidthRequest = 40,
                    HeightRequest = 40,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness (0, 16, 0, 16),
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                // The image control itself is passed as the converter parameter, and the binding
                // path "." hands the whole item to JobAidImageConverter.
                jobaidImg.SetBinding (Image.SourceProperty,
                                  new Binding {
                                      Path = ".",
                                      Converter = (IValueConverter)Application.Current.Resources ["JobAidImageConverter"],
                                      ConverterParameter = jobaidImg
                                  });
                grid.Children.Add (jobaidImg, 0, 0);

                var label = new Label {
                    Style = (Style)Application.Current.Resources ["labelSemibold16"],
                    TextColor = Color.FromHex ("#323232"),
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Margin = new Thickness (5, 16, 0, 16),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };

                label.SetBinding (Label.TextProperty, "Name");
                grid.Children.Add (label, 1, 0);

                var jobAidIcon = new Button {
                    BackgroundColor = Color.Transparent,
                    WidthRequest = 40,
                    HeightRequest = 40,
                    Margin = new Thickness (0, 16, 0, 16)
                };
                jobAidIcon.SetBinding (Button.ImageProperty, "JobAidIcon");
                // A cell's BindingContext is its item, so the command is reached through the
                // list's BindingContext, the page's view model. The item goes in as the parameter.
                jobAidIcon.SetBinding (Button.CommandProperty, new Binding {
                    Path = "BindingContext.JobAidAddRemove",
                    Source = this.FindByName<StandardFlowListView> ("list")
                });
                jobAidIcon.SetBinding (Button.CommandParameterProperty, ".");
                jobAidIcon.HorizontalOptions = LayoutOptions.FillAndExpand;
                // The add/remove button shows only while the view model reports being online.
                jobAidIcon.SetBinding (Button.IsVisibleProperty, new Binding {
                    Path = "BindingContext.IsOnline",
                    Source = this.FindByName<StandardFlowListView> ("list")
                });

                grid.Children.Add (jobAidIcon, 2, 0);

                var DownloadIcon = new Button {
                    BackgroundColor = Color.Transparent,
                    WidthRequest = 40,
                    HeightRequest = 40,
                    Margin = new Thickness (0, 16, 0, 16)
                };
                DownloadIcon.SetBinding (Button.ImageProperty, "DownloadIcon");
                DownloadIcon.SetBinding (Button.CommandProperty, new Binding {
                    Path = "BindingContext.JobAidDownload",
                    Source = this.FindByName<StandardFlowListView> ("list")
                });
                DownloadIcon.SetBinding (Button.CommandParameterProperty, ".");
                // The download button is hidden while DownloadIndicatorVisible is true. The
                // progress layout in the same column 3 is shown only then, so exactly one of the
                // two is visible.
                DownloadIcon.SetBinding (Button.IsVisibleProperty,
                    new Binding ("DownloadIndicatorVisible", converter: (Application.Current.Resources ["BooleanNegation"] as BooleanNegationConverter)));

                DownloadIcon.HorizontalOptions = LayoutOptions.FillAndExpand;
                grid.Children.Add (DownloadIcon, 3, 0);

                var layout = new AbsoluteLayout {
                    Margin = new Thickness (0, 16, 0, 16),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };

                // This is the opposite visibility of DownloadIcon, which shares this grid cell.
                layout.SetBinding (Button.IsVisibleProperty,
                    new Binding ("DownloadIndicatorVisible"));
                var progressControl = new CircularProgressControl {
                    StyleId = "progressControl",
                    WidthRequest = 50,
                    HeightRequest = 50
                };
                progressControl.SetBinding (CircularProgressControl.ProgressProperty, "DownloadPercentageProgress");

                // The ring fills the whole AbsoluteLayout: bounds (0,0,1,1) with all values
                // proportional.
                AbsoluteLayout.SetLayoutFlags (progressControl, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds (progressControl, new Rectangle (0, 0, 1, 1));

                var lblPercentage = new Label {
                    Style = (Style)Application.Current.Resources ["labelSemibold16"],
                    TextColor = Color.FromHex ("#323232"),
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                };

                var text = new TranslateExtension () { Text = "Downloading" };
                lblPercentage.FontSize = 12;
                // The translated "Downloading" text is the format string applied to
                // DownloadPercentString's output of DownloadPercentageProgress.
                lblPercentage.SetBinding (Label.TextProperty, new Binding ("DownloadPercentageProgress",
                    converter: (Application.Current.Resources ["DownloadPercentString"] as DownloadPercentStringConverter)
                    , stringFormat: text.ProvideValue (new ServiceProvider ()) as string));

                AbsoluteLayout.SetLayoutFlags (lblPercentage, AbsoluteLayoutFlags.PositionProportional);
                // The percentage label is centered over the ring at proportional position (.5,.5)
                // with its natural size.
                AbsoluteLayout.SetLayoutBounds (lblPercentage, new Rectangle (.5, .5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                layout.Children.Add (progressControl);
                layout.Children.Add (lblPercentage);

                grid.Children.Add (layout, 3, 0);

                cell.View = grid;
                // Taps are also routed to OnViewCellTapped in addition to FlowItemTappedCommand.
                cell.Tapped += this.OnViewCellTapped;
                return cell;
            });
        }
    }
}
