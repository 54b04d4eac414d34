using System;
using Xamarin.Forms;
using CaptivatePrime.ViewModels;
using System.Collections.Generic;
using ReactiveUI;
using System.Linq;
using CaptivatePrime.Repository.Base;
using System.Reactive.Linq;
using System.Collections;
using CaptivatePrime.Views;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;
using CaptivatePrime.CustomRenderers;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using FFImageLoading.Forms;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LearnerPage : CustomBrandingPage, IViewFor<LearnerPageViewModel>, IActivatable
    {
       
        /// <summary>
        /// Called with an object argument so it can serve as a command target; the argument is
        /// turned into a string with ToString, so a null url throws before any navigation starts.
        /// </summary>
        public async void PresentExtensionPage(object url)
        {
            await this.ViewModel.HScreen.PresentExtension(url.ToString());
        }

        /// <summary>
        /// Unlike PresentExtensionPage, this navigates inside the two-tab view model instead of
        /// presenting from the home screen, so the extension opens as a tab navigation and not as a
        /// presented page.
        /// </summary>
        public async void SetupExtensionPageNavigation(object url)
        {
            await this.ViewModel.HScreen.twoTabsViewModel.NavigateExtension(url.ToString());
        }

        /// <summary>
        /// The argument must be a LearningObject, because the direct cast throws
        /// InvalidCastException for any other type. A null argument passes through as a null LO.
        /// </summary>
        public async void PresentLCPPage(object obj)
        {
            await this.ViewModel.HScreen.PresentLCPPage(new { LO = (LearningObject)obj});
        }
        /// <summary>
        /// The third argument is passed as true and the second as null. The filter must be a
        /// LabelListViewModel or the cast throws.
        /// </summary>
        public async void PresentLabels(object filter)
        {
            await this.ViewModel.HScreen.PresentLabels(new { LabelViewModel = (LabelListViewModel)filter }, null, true);
        }
       
       
        /// <summary>
        /// The argument is cast to IEnumerable&lt;LearningObject&gt;, so any list or array of
        /// learning objects works, but a single object does not.
        /// </summary>
        public async void openViewMoreLOs(object obj)
        {
            await this.ViewModel.HScreen.OpenViewMoreLOs(new { LOs = (IEnumerable<LearningObject>)obj });
        }


        /// <summary>
        /// The argument is ignored. It exists only so the method matches the object-parameter shape
        /// used by the other handlers.
        /// </summary>
        public async void PresentTranscript(object obj)
        {
            await this.ViewModel.HScreen.PresentTranscript();
        }


        /// <summary>
        /// The history type is sent on as a string, so an enum or string argument both work, while
        /// null throws on ToString.
        /// </summary>
        public async void PresentHistory(object histType)
        {
            await this.ViewModel.HScreen.PresentHistory(histType.ToString());
        }

        /// <summary>
        /// The filter must be a boxed KeyValuePair&lt;string, List&lt;LearningObject&gt;&gt; or a
        /// nullable of it. The group key becomes the page title, and the list is passed as
        /// LabelViewModel. A null filter throws when Value is read, and so does an argument of any
        /// other type.
        /// </summary>
        public async void openGroupedViewLOs(object filter)
        {
            await this.ViewModel.HScreen.twoTabsViewModel.NavigateToLOListWithImage(
                    new 
                    { 
                        VMTitle = (String)((KeyValuePair<string, System.Collections.Generic.List<LearningObject>>?)filter).Value.Key, 
                        LOFilterType = LearningObjectsFilterType.All,
                        LabelViewModel = ((KeyValuePair<string, System.Collections.Generic.List<LearningObject>>?)filter).Value.Value

                    }
            );
        }

        /// <summary>
        /// LabelViewModel is passed as a typed null so the anonymous object still carries that
        /// property for the pop-up.
        /// </summary>
        public async void openLOPopUp(object obj)
        {
            await this.ViewModel.HScreen.PresentLOPopUp(new { LO = (LearningObject)obj, LabelViewModel = (LabelListViewModel)null });
        }
        /// <summary>
        /// The argument must be a List&lt;Skill&gt;, because an IEnumerable of another concrete
        /// type fails the cast.
        /// </summary>
        public async void OpenPopUpForMyArea(object skillsList)
        {
            await this.ViewModel.HScreen.PresentMyAreaSkillPopUp(new { skillsList = (List<Skill>)skillsList });
        }

        /// <summary>
        /// Page resources are checked first, so a page-level entry overrides an application-level
        /// one with the same key. A key missing from both throws from the application dictionary
        /// indexer, and a value of the wrong type throws InvalidCastException.
        /// </summary>
        private T LookupResource<T>(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
            {
                return (T)value;
            }
            return (T)Application.Current.Resources[key];
        }

        /// <summary>
        /// This runs the XAML translate markup extension from code. ProvideValue is given a null
        /// service provider, so the extension has to work without one.
        /// </summary>
        private static string Translate(string key)
        {
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }

        /// <summary>
        /// Builds in code the tile used for every learning object. The header image has an overlay
        /// on top of it. Below the header sit a job-aid action bar and a course details bar, and
        /// the LoType converters decide which of the two is visible.
        /// </summary>
        private DataTemplate CreateLearningObjectTileTemplate()
        {
            return new DataTemplate(() =>
            {
                // Each tile gets its own name scope, so names such as "progressControl" can repeat
                // across tiles without clashing.
                INameScope nameScope = new NameScope();
                // The "tile" lookup is done once for each created tile. Commands and IsOnline are
                // bound through its BindingContext, because an item's own context is the learning
                // object and not the page view model.
                var tile = this.FindByName<Element>("tile");
                var lightGrey = Color.FromRgb(137, 137, 137);
                var darkGrey = Color.FromRgb(86, 86, 86);

                // Tile image area
                var tileImage = new ImageGradient
                {
                    HeightRequest = 184,
                    WidthRequest = 375,
                    Aspect = Aspect.AspectFill
                };
                tileImage.SetBinding(CachedImage.SourceProperty, "ImageUrl");
                tileImage.SetBinding(VisualElement.BackgroundColorProperty, "TileColor");
                AbsoluteLayout.SetLayoutFlags(tileImage, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(tileImage, new Rectangle(0, 0, 1, 1));

                var emptyIcon = new CachedImage { StyleId = "emptyIcon" };
                nameScope.RegisterName("emptyIcon", emptyIcon);
                AbsoluteLayout.SetLayoutFlags(emptyIcon, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(emptyIcon, new Rectangle(0.5, 0.5, 0.5, 0.5));
                emptyIcon.SetBinding(CachedImage.SourceProperty, "EmptyTileIcon");
                // The icon passes itself as the converter parameter.
                emptyIcon.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("EmptyTileIcon", converter: LookupResource<IValueConverter>("IsNotNullConverter"), converterParameter: emptyIcon));

                // The negative margins cancel the header padding and vertical margin so the image
                // reaches the tile edges. On a phone, for example, the padding is 8 on every side
                // and the margin is 8 above and below, giving -8 and -16.
                var imageLayout = new AbsoluteLayout
                {
                    HeightRequest = 184,
                    WidthRequest = 375,
                    Margin = new Thickness(-8, -16, -8, -16)
                };
                AbsoluteLayout.SetLayoutFlags(imageLayout, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(imageLayout, new Rectangle(0, 0, 1, 1));
                imageLayout.Children.Add(tileImage);
                imageLayout.Children.Add(emptyIcon);

                var effectivenessLabel = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    HeightRequest = 24,
                    WidthRequest = 32,
                    Style = LookupResource<Style>("labelRegular16"),
                    BackgroundColor = Color.Black,
                    Opacity = 0.5,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    Margin = new Thickness(0, 9, 9, 0)
                };
                // The box is fixed at 32 by 24, so the converted score must stay short enough to
                // fit.
                effectivenessLabel.SetBinding(Label.TextProperty,
                    new Binding("EffectivenessIndex", converter: LookupResource<IValueConverter>("EffectiveIndexConverter")));
                effectivenessLabel.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("LoType", converter: LookupResource<IValueConverter>("ShouldShowEffectivenessIndex")));

                var nameLabel = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 4,
                    Style = LookupResource<Style>("labelRegular16"),
                    FontSize = 21,
                    TextColor = Color.White
                };
                nameLabel.SetBinding(Label.TextProperty, "Name");

                var typeLabel = new Label
                {
                    LineBreakMode = LineBreakMode.WordWrap,
                    Style = LookupResource<Style>("labelRegular16"),
                    FontSize = 14,
                    TextColor = Color.White,
                    Margin = new Thickness(0, 0, 9, 12)
                };
                typeLabel.SetBinding(Label.TextProperty,
                    new Binding("LoType", converter: LookupResource<IValueConverter>("LearningObjTypeConverter")));
                typeLabel.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("LoType", converter: LookupResource<IValueConverter>("IsNotJobAid")));

                var jobAidTypeLabel = new Label
                {
                    FontSize = 14,
                    TextColor = Color.White,
                    Margin = new Thickness(0, 0, 0, 12)
                };
                // The job aid image value is put into the translated "JobAidType" format string,
                // so the translation has to contain a {0} placeholder.
                jobAidTypeLabel.SetBinding(Label.TextProperty,
                    new Binding("JobAidImage", stringFormat: Translate("JobAidType")));
                jobAidTypeLabel.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("LoType", converter: LookupResource<IValueConverter>("IsJobAid")));

                var titleLayout = new StackLayout { VerticalOptions = LayoutOptions.EndAndExpand };
                titleLayout.Children.Add(nameLabel);
                titleLayout.Children.Add(typeLabel);
                titleLayout.Children.Add(jobAidTypeLabel);

                var overlayLayout = new StackLayout { Margin = new Thickness(16, 0, 0, 0) };
                AbsoluteLayout.SetLayoutFlags(overlayLayout, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(overlayLayout, new Rectangle(0, 0, 1, 1));
                overlayLayout.Children.Add(effectivenessLabel);
                overlayLayout.Children.Add(titleLayout);

                var headerLayout = new AbsoluteLayout
                {
                    Margin = new Thickness(0, 8),
                    Padding = new OnIdiom<Thickness> { Phone = new Thickness(8), Tablet = new Thickness(16, 8, 16, 8) }
                };
                headerLayout.Children.Add(imageLayout);
                headerLayout.Children.Add(overlayLayout);

                // Job aid actions
                var addRemoveTap = new TapGestureRecognizer();
                addRemoveTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.JobAidAddRemove", source: tile));
                // The parameter "." sends the tile's own learning object to the page-level
                // command.
                addRemoveTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");

                var jobAidIcon = new Image
                {
                    HeightRequest = 14,
                    WidthRequest = 14,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(14, 0)
                };
                jobAidIcon.SetBinding(Image.SourceProperty, "JobAidIcon");

                var jobAidIconLabel = new Label
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    TextColor = darkGrey,
                    FontSize = 14
                };
                jobAidIconLabel.SetBinding(Label.TextProperty,
                    new Binding("JobAidIcon", converter: LookupResource<IValueConverter>("JobAidIconLabel")));

                var addRemoveLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 0
                };
                // Add and remove are hidden while offline, but download visibility depends only on
                // the item.
                addRemoveLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.IsOnline", source: tile));
                addRemoveLayout.GestureRecognizers.Add(addRemoveTap);
                addRemoveLayout.Children.Add(jobAidIcon);
                addRemoveLayout.Children.Add(jobAidIconLabel);

                var downloadTap = new TapGestureRecognizer();
                downloadTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.JobAidDownload", source: tile));
                downloadTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");

                var separator = new BoxView
                {
                    HeightRequest = 30,
                    WidthRequest = 1,
                    BackgroundColor = Color.FromRgb(188, 188, 188),
                    VerticalOptions = LayoutOptions.Center
                };

                var downloadIcon = new Image
                {
                    HeightRequest = 20,
                    WidthRequest = 20,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(10, 0)
                };
                downloadIcon.SetBinding(Image.SourceProperty, "DownloadIcon");

                var downloadLabel = new Label
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    TextColor = darkGrey,
                    FontSize = 14,
                    Margin = new Thickness(0)
                };
                downloadLabel.SetBinding(Label.TextProperty,
                    new Binding("DownloadIcon", converter: LookupResource<IValueConverter>("DownloadText")));

                var downloadLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(5.5)
                };
                downloadLayout.SetBinding(VisualElement.IsVisibleProperty, "DownloadIconVisible");
                downloadLayout.GestureRecognizers.Add(downloadTap);
                downloadLayout.Children.Add(separator);
                downloadLayout.Children.Add(downloadIcon);
                downloadLayout.Children.Add(downloadLabel);

                var progressControl = new CircularProgressControl
                {
                    StyleId = "progressControl",
                    WidthRequest = 35,
                    HeightRequest = 35
                };
                nameScope.RegisterName("progressControl", progressControl);
                // The same progress value drives both the ring and the percentage text, so the two
                // stay in step.
                progressControl.SetBinding(CircularProgressControl.ProgressProperty, "DownloadPercentageProgress");
                AbsoluteLayout.SetLayoutFlags(progressControl, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(progressControl, new Rectangle(0, 0, 1, 1));

                var downloadPercentLabel = new Label
                {
                    Style = LookupResource<Style>("labelSemibold16"),
                    TextColor = Color.FromRgb(50, 50, 50),
                    FontSize = 11,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                };
                // The converter output is put into the translated "Downloading" format, so that
                // string needs a {0} placeholder.
                downloadPercentLabel.SetBinding(Label.TextProperty,
                    new Binding("DownloadPercentageProgress",
                        converter: LookupResource<IValueConverter>("DownloadPercentString"),
                        stringFormat: Translate("Downloading")));
                AbsoluteLayout.SetLayoutFlags(downloadPercentLabel, AbsoluteLayoutFlags.PositionProportional);
                // A width and height of -1 let the label size itself, and it is centred over the
                // ring.
                AbsoluteLayout.SetLayoutBounds(downloadPercentLabel, new Rectangle(0.5, 0.5, -1, -1));

                var downloadIndicatorLayout = new AbsoluteLayout();
                downloadIndicatorLayout.SetBinding(VisualElement.IsVisibleProperty, "DownloadIndicatorVisible");
                downloadIndicatorLayout.Children.Add(progressControl);
                downloadIndicatorLayout.Children.Add(downloadPercentLabel);

                var jobAidBar = new StackLayout
                {
                    BackgroundColor = Color.FromRgb(232, 232, 232),
                    HeightRequest = 40,
                    Orientation = StackOrientation.Horizontal
                };
                jobAidBar.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("LoType", converter: LookupResource<IValueConverter>("IsJobAid")));
                jobAidBar.Children.Add(addRemoveLayout);
                jobAidBar.Children.Add(downloadLayout);
                jobAidBar.Children.Add(downloadIndicatorLayout);

                // Course details bar
                var completionLabel = new Label
                {
                    StyleId = "CourseCompletionDetails",
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    TextColor = lightGrey,
                    Margin = new Thickness(16, 0)
                };
                nameScope.RegisterName("CourseCompletionDetails", completionLabel);
                completionLabel.SetBinding(Label.FormattedTextProperty,
                    new Binding(".", converter: LookupResource<IValueConverter>("TileViewCompletionDetails")));
                // The completion details and the skills line never show together. With an
                // enrolment the completion line shows, and without one the skills line shows.
                completionLabel.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("EnrolledLO", converter: LookupResource<IValueConverter>("IsNotNullConverter")));

                var skillLabel = new Label
                {
                    StyleId = "skillLabel",
                    Margin = new Thickness(16, 0),
                    LineBreakMode = LineBreakMode.TailTruncation,
                    TextColor = lightGrey,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                nameScope.RegisterName("skillLabel", skillLabel);
                // The label passes itself as the converter parameter.
                skillLabel.SetBinding(Label.TextProperty,
                    new Binding("LearningObjSkills",
                        converter: LookupResource<IValueConverter>("SkillName"),
                        converterParameter: skillLabel,
                        stringFormat: Translate("SkillsWithColonAndArg")));
                skillLabel.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("EnrolledLO", converter: LookupResource<IValueConverter>("IsNullConverter")));

                var detailsBar = new StackLayout
                {
                    BackgroundColor = Color.FromRgb(239, 239, 239),
                    HeightRequest = 40,
                    WidthRequest = 375
                };
                detailsBar.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("LoType", converter: LookupResource<IValueConverter>("IsNotJobAid")));
                detailsBar.Children.Add(completionLabel);
                detailsBar.Children.Add(skillLabel);

                var content = new StackLayout
                {
                    Spacing = 0,
                    BackgroundColor = Color.White
                };
                content.Children.Add(headerLayout);
                content.Children.Add(jobAidBar);
                content.Children.Add(detailsBar);

                var frame = new Frame
                {
                    BorderColor = Color.FromRgb(177, 177, 177),
                    Padding = new Thickness(1),
                    CornerRadius = 0,
                    Margin = new Thickness(0, 10, 0, 0),
                    BackgroundColor = Color.White,
                    HasShadow = false,
                    Content = content
                };
                // The name scope is attached to the root frame so that lookups by name from inside
                // the tile resolve to this tile's own elements.
                NameScope.SetNameScope(frame, nameScope);
                return frame;
            });
        }

    }
}
