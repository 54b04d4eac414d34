using System;
using System.Reactive.Linq;
using Akavache;
using CaptivatePrime.Models;
using CaptivatePrime.Resources;
using CaptivatePrime.Services.Cache;
using CaptivatePrime.Services.CareerCenter;
using CaptivatePrime.Services.CatchupService;
using CaptivatePrime.Services.Login;
using CaptivatePrime.Services.NotesService;
using CaptivatePrime.Services.ProfilePage;
using CaptivatePrime.Services.UserPreferences;
using CaptivatePrime.Services.UserService;
using CaptivatePrime.ServicesAndroid.NotesService;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Views;
using FFImageLoading.Forms;
using Microsoft.AppCenter.Crashes;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProfilePage : CustomContentPage, IViewFor<ProfilePageViewModel>
    {
        public ProfilePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// async void: exceptions escaping the try would be unobservable, so every failure is sent
        /// to App Center instead.
        /// </summary>
        protected async override void PreInit()
        {
            base.PreInit();
            try
            {
                // The resolved service is cast straight to the view model type; if the
                // registration returns another type the cast throws and is only tracked, leaving
                // ViewModel unset for Init.
                ViewModel = (ProfilePageViewModel)IoC.Resolve<IProfilePageService>();
                BindingContext = ViewModel;

            }
            catch (Exception ex)
            {
                Crashes.Track(ex);
            }
        }

        protected override void AttachUiEvents()
        {
            base.AttachUiEvents();
            ProfileLogout.Clicked += OnClick;
            BadgesUnread.Clicked += CareerBadgesClicked;
            BadgesConnect.Clicked += NavigateToCareerBadgePage;
            CareerPlaylist.Clicked += CareerPlaylistTapped;
            // The certificate link is a non-button view, so taps are caught through an added
            // gesture recognizer.
            var eventHandler = new EventHandler(CertifcateURLTapped);
            FFTapGestureRecognizer objTap = new FFTapGestureRecognizer();
            objTap.Tapped += eventHandler;
            CertificateUrl.GestureRecognizers.Add(objTap);
            careerCompetenciesReport.Clicked += CareerCompetenciesTapped;
            DownloadCareerPlaylist.Tapped += DownloadCareerPlaylistTapped;
            ShowCareerPlaylist.Tapped += ShowCareerPlaylistTapped;
        }

        protected async override void Init()
        {
            base.Init();
            try
            {
                // Logout replaces the whole MainPage with a fresh login navigation page,
                // discarding the current navigation stack.
                ViewModel.GoBackCommand = new Command(async () =>
                {
                    var service = IoC.Resolve<ILoginService>();
                    await service.Logout();
                    Xamarin.Forms.Application.Current.MainPage = new TransparentNavigationPage(IoC.Resolve<LoginPage>(), false);
                });

                // Keeps the challenge section's visibility in step with HasChallenge, including
                // its initial value.
                this.WhenAnyValue(x => x.ViewModel.HasChallenge).Subscribe((value) =>
                {
                    if (value)
                    {
                        TopChallengeCareer.IsVisible = true;
                    }
                    else
                    {
                        TopChallengeCareer.IsVisible = false;
                    }
                });

                var catchUpService = IoC.Resolve<ICatchupService>();
                // Path progress and combined score must be loaded before InitialLoad, which runs
                // last and relies on them; a failure in either awaited call skips InitialLoad
                // entirely.
                ViewModel._pathProgress = await catchUpService.ReadCatchUpCompletion(IoC.Resolve<IUserPreferencesService>().UserProfile.userId);
                var userService = IoC.Resolve<IUserService>();
                ViewModel.CombinedScore = await userService.GetCombinedScore();
                ViewModel.InitialLoad();

            }

            catch (Exception ex)
            {
                Crashes.Track(ex);
            }
        }

        /// <summary>
        /// Resolves a localized string outside XAML by invoking the same markup extension the XAML
        /// uses; the null service provider means it must not depend on a target object or property.
        /// </summary>
        static string Translate(string key)
        {
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }

        /// <summary>
        /// Page-level resources take precedence over application-level ones; if neither defines the
        /// key, the application dictionary indexer throws rather than returning null.
        /// </summary>
        object GetResource(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
            {
                return value;
            }
            return Xamarin.Forms.Application.Current.Resources[key];
        }

        /// <summary>
        /// Builds each badge row in code; the factory runs once per realized cell, so every control
        /// and recognizer here is created per row, not shared.
        /// </summary>
        DataTemplate LoadDataTemplate()
        {
            return new DataTemplate(() =>
            {
                ViewCell viewCell = new ViewCell();
                StackLayout mainStack = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new Thickness(12, 0, 12, 0) };

                // DownsampleToViewSize decodes the image at the 80x80 request size instead of full
                // resolution, which keeps memory down in a long list.
                CachedImage imageUrl = new CachedImage
                {
                    DownsampleToViewSize = true,
                    HeightRequest = 80,
                    WidthRequest = 80,
                    Aspect = Aspect.AspectFit,
                    Margin = new Thickness(0, 16, 0, 16),
                    VerticalOptions = LayoutOptions.Start
                };
                // Binds through the nested Badges object of the row item, so each item is expected
                // to expose Badges.ImageUrl.
                imageUrl.SetBinding(CachedImage.SourceProperty, new Binding("Badges.ImageUrl"));

                mainStack.Children.Add(imageUrl);
                StackLayout stackLayout = new StackLayout { Orientation = StackOrientation.Vertical, Margin = new Thickness(8, 16, 0, 16), HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
                StackLayout mainStacklay = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new OnIdiom<Thickness> { Phone = new Thickness(0, 0, 0, 0), Tablet = new Thickness(0, 0, 8, 0) } };
                Label nametitle = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 3,
                    HorizontalOptions = LayoutOptions.FillAndExpand,

                    Margin = new OnIdiom<Thickness> { Phone = new Thickness(0, 0, 0, 0), Tablet = new Thickness(0, 0, 16, 0) },
                    WidthRequest = new OnIdiom<double> { Phone = 250, Tablet = 500 }
                };
                nametitle.SetBinding(Label.TextProperty, new Binding("Badges.Name"));
                mainStacklay.Children.Add(nametitle);
                StackLayout innerstack = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    WidthRequest = 120,
                    HeightRequest = 30,
                    Padding = new Thickness(0, 0, 0, 15)
                };

                TapGestureRecognizer pdfTap = new TapGestureRecognizer();
                // The command lives on the list's BindingContext, not on the row item, so the
                // binding is sourced from badgeList; the row item itself is passed as the
                // parameter.
                pdfTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.downloadUserBadge", source: badgeList));
                pdfTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                Span pdfSpan = new Span() { Text = Translate("PDF"), FontSize = new OnIdiom<double> { Phone = 12, Tablet = 13 } };
                pdfSpan.SetBinding(Span.TextColorProperty, new Binding("TextColor"));
                pdfSpan.GestureRecognizers.Add(pdfTap);

                TapGestureRecognizer badgeTap = new TapGestureRecognizer();
                // Same pattern as the PDF link: command from the list's context, the row item as
                // the parameter.
                badgeTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.downloadbadge", source: badgeList));
                badgeTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                Span badgeSpan = new Span() { Text = Translate("BADGE"), FontSize = new OnIdiom<double> { Phone = 12, Tablet = 13 } };
                badgeSpan.SetBinding(Span.TextColorProperty, new Binding("TextColor"));
                badgeSpan.GestureRecognizers.Add(badgeTap);

                Label labelBadge = new Label()
                {
                    HorizontalTextAlignment = (TextAlignment)new TextAlignmentConverter().ConvertFromInvariantString("End"),
                    FormattedText = new FormattedString
                    {
                        Spans = {
                        pdfSpan,
                        new Span() { Text = " | ", TextColor= Color.Black, FontSize = 14 },
                        badgeSpan,
                        }
                    }
                }; innerstack.Children.Add(labelBadge);
                mainStacklay.Children.Add(innerstack);
                stackLayout.Children.Add(mainStacklay);
                Label status = new Label
                {
                    TextColor = new Color(118d / 255d, 118d / 255d, 118d / 255d),
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                // The converter turns DateAchieved into text, which is then placed into the
                // localized "Status" format string.
                status.SetBinding(Label.TextProperty, new Binding("DateAchieved", converter: (IValueConverter)GetResource("BadgeStatus"), stringFormat: Translate("Status")));
                stackLayout.Children.Add(status);
                Label badgetitle = new Label
                {
                    TextColor = new Color(118d / 255d, 118d / 255d, 118d / 255d),
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                // Binds the whole row item, since the completion converter needs more than one
                // property.
                badgetitle.SetBinding(Label.TextProperty, new Binding(".", converter: (IValueConverter)GetResource("BadgeCompletion")));
                stackLayout.Children.Add(badgetitle);
                mainStack.Children.Add(stackLayout);
                viewCell.View = mainStack;
                return viewCell;
            });


        }

    }
}
