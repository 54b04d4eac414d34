using CaptivatePrime.Helpers;
using CaptivatePrime.ViewModels;
using FFImageLoading.Forms;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>
    {
        /// <summary>
        /// The item template is rebuilt on every appearance, before the base handler runs. Any cell
        /// created after this uses the new factory, and cells made by an earlier factory are not
        /// reused.
        /// </summary>
        protected override void OnAppearing()
        {
            BindDataTemplateViewModels();
            base.OnAppearing();
        }

        protected void BindDataTemplateViewModels()
        {
            HomeScreenSkillFlowListView.ItemTemplate = new DataTemplate(() => 
            {
                var container = new StackLayout();

                // Setting a context here stops this container and its children from inheriting the
                // cell's context, so "Item.*" paths resolve against this new object.
                container.BindingContext = new EnrolledLOViewModel();

                var cont =new AbsoluteLayout();
                var loTileImage = new CachedImage
                {
                    HeightRequest = 184,
                    DownsampleToViewSize = true,
                    Aspect = Aspect.AspectFill,
                };
                loTileImage.SetBinding(CachedImage.SourceProperty, new Binding("Item.ImageUrl", converter: IsNotNullConverter, converterParameter: "ImageUrl"));
                loTileImage.SetBinding(VisualElement.BackgroundColorProperty, new Binding("Item.TileColor", converter: IsNotNullConverter, converterParameter: "TileColor"));
                // Proportional bounds (0, 0, 1, 1) with flag All make the image fill the whole
                // AbsoluteLayout, so the placeholder icon can sit on top of it.
                loTileImage.SetValue(AbsoluteLayout.LayoutFlagsProperty, AbsoluteLayoutFlags.All);
                loTileImage.SetValue(AbsoluteLayout.LayoutBoundsProperty, new Rectangle(0, 0, 1, 1));

                cont.Children.Add(loTileImage);

                // The icon is added after the tile image, so it is drawn on top of it. It shows
                // only when its visibility converter allows it.
                var icon = new CachedImage();
                icon.SetValue(AbsoluteLayout.LayoutFlagsProperty, AbsoluteLayoutFlags.All);
                // With flag All these bounds centre the icon at half the tile's width and height.
                // For a tile 184 high, the icon is 92 high and starts 46 from the top.
                icon.SetValue(AbsoluteLayout.LayoutBoundsProperty, new Rectangle(0.5, 0.5, 0.5, 0.5));
                icon.SetBinding(CachedImage.SourceProperty, new Binding("Item.EmptyTileIcon", converter: IsNotNullConverter, converterParameter: "LearnIcon"));
                icon.SetBinding(VisualElement.IsVisibleProperty, new Binding("Item.EmptyTileIcon", converter: IsNotNullConverter, converterParameter: "LearnIcon"));

                cont.Children.Add(icon);
                
                container.Children.Add(cont);
                //inner container for content space
                var innerContainer = new StackLayout
                {
                    Margin = new Thickness(16,10,0,16),
                    Children =
                    {
                        new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Orientation = StackOrientation.Horizontal,
                            Children =
                            {
                                new Label
                                {
                                    // The shared style is read from application resources each
                                    // time a card is built. A missing key gives null here, and the
                                    // label then falls back to default styling.
                                    Style=App.Current.Resources["labelRegular16"] as Style,
                                    HeightRequest = 42,
                                    WidthRequest = 290,
                                    MaxLines=2,
                                    LineBreakMode=LineBreakMode.TailTruncation,
                                    TextColor = Color.FromRgb(41,41,41),
                                }.Bind(Label.TextProperty, "Item.Name"),

                                new StackLayout
                                {
                                    HorizontalOptions=LayoutOptions.FillAndExpand,
                                    Children =
                                    {
                                        new ActivityIndicator
                                        {
                                            Margin = new Thickness(0,0,20,0),
                                            HeightRequest = 26,
                                            WidthRequest = 26,
                                            HorizontalOptions=LayoutOptions.EndAndExpand
                                        }.Bind(ActivityIndicator.IsRunningProperty,"Item.ActivityIndicatorVisible")
                                        .Bind(IsVisibleProperty,"Item.ActivityIndicatorVisible"),
                                        new CachedImage
                                        {
                                            HorizontalOptions = LayoutOptions.EndAndExpand,
                                            Margin = new Thickness(0,0,20,0),
                                            VerticalOptions = LayoutOptions.Start,
                                            HeightRequest = 26,
                                            WidthRequest = 26,
                                            DownsampleToViewSize = true,
                                            Aspect = Aspect.AspectFit
                                        }.Bind(CachedImage.SourceProperty,"Item.LOCardEnrollIcon")
                                        .Bind(IsVisibleProperty,"Item.LO",converter:IsNotNullConverter,converterParameter: "EnrollCardIconVisible")
                                        .Invoke(i=>
                                        {
                                            // The parameter here is the BindingContext read once
                                            // when the icon is created, before the cell is bound
                                            // to an item. It is not a binding, so it does not
                                            // update when the cell's context changes.
                                            var enrollTap = new TapGestureRecognizer
                                            {
                                                CommandParameter = i.BindingContext
                                            };
                                            // The command comes from the list's own BindingContext
                                            // through RecoInterestList_rc, not from the card. A
                                            // command on the list view model can then serve every
                                            // card, and the card tells it which one was tapped.
                                            enrollTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.EnrollLO",
                                                source: RecoInterestList_rc));
                                            i.GestureRecognizers.Add(enrollTap);
                                        })
                                    }
                                }
                            }
                        },
                        new Label
                        {
                            TextColor = Color.FromRgb(113,113,113),
                            FontSize = 14,
                            MaxLines=1,
                        }.Bind(Label.TextProperty,"Item.LO.LearningObjSkills",
                        converter:SkillConverter,
                        converterParameter:SkillConverter),
                        new StackLayout
                        {
                            HeightRequest =  18,
                            Orientation = StackOrientation.Horizontal,
                            Children =
                            {
                                new Label
                                {
                                    FontAttributes=FontAttributes.Bold,
                                    FontSize = 18,
                                    VerticalOptions=LayoutOptions.Center,
                                    Margin = new Thickness(0,-2.5,-5,0)
                                }.Bind(Label.TextProperty,"Item.DatePublished2")
                                .Bind(VisualElement.MinimumWidthRequestProperty,"Item.DatePublished",converter:IsNotNullConverter,converterParameter: "DatePublishedConverter")
                                .Bind(VisualElement.IsVisibleProperty,"Item.DatePublished",converter:IsNotNullConverter,converterParameter: "DatePublishedConverter"),
                                new Label
                                {FontAttributes=FontAttributes.Bold,
                                    FontSize = 18,
                                    Text = " · ",
                                    VerticalOptions=LayoutOptions.Center,
                                    Margin = new Thickness(0,-2.5,-5,0)
                                }.Bind(VisualElement.IsVisibleProperty,"Item.AuthorNames",converter:IsNotNullConverter,converterParameter:"AuthorList"),
                                new Label
                                {
                                    FontSize = 14,
                                    TextColor = Color.FromRgb(113,113,113),
                                    HeightRequest = 18,
                                    MaxLines=1,
                                    Margin = new Thickness(0)
                                }.Bind(Label.TextProperty,"Item.AuthorNames",
                                converter: AuthorConverter,
                                converterParameter: AuthorConverter),
                                new Label
                                {FontAttributes = FontAttributes.Bold,
                                    FontSize = 18,
                                    Text = " · ",
                                    VerticalOptions = LayoutOptions.Center,
                                    Margin = new Thickness(0,-2.5,0,0)
                                }.Bind(VisualElement.IsVisibleProperty,"Item.LO",
                                converter: IsNotNullConverter,converterParameter: "IsDotVisible"),
                                new Label
                                {
                                    FontAttributes = FontAttributes.Bold,
                                    FontSize = 18,
                                    VerticalOptions=LayoutOptions.Center
                                }.Bind(Label.TextProperty,"Item.Duration",converter: MinutesConverter)
                                .Bind(VisualElement.MinimumWidthRequestProperty,"Item.DatePublished",converter:IsNotNullConverter,converterParameter: "MinutesConverter"),

                            }
                        }
                    }
                };
                var innerContainer2 = new StackLayout
                {
                    Orientation=StackOrientation.Horizontal,
                    Margin=new Thickness(0,-8,0,0),
                    HeightRequest=30,
                    Children = {
                        new StackLayout
                        {
                            // With a 250 request, the reason text and the button share the roughly
                            // 317-wide card, and FillAndExpand lets the reason column take the
                            // space the button leaves.
                            WidthRequest=250,
                            HorizontalOptions=LayoutOptions.FillAndExpand,
                            VerticalOptions=LayoutOptions.FillAndExpand,
                            Children ={
                                new Label
                                {
                                    FontSize = 14,
                                    TextColor = Color.FromRgb(41,41,41),
                                    MaxLines=2,
                                    LineBreakMode=LineBreakMode.TailTruncation,
                                    VerticalOptions=LayoutOptions.EndAndExpand
                                }
                                .Bind(Label.TextProperty, "Item.Reason",converter:ConcatRecoListConverter,
                                converterParameter:"LocalisedReason")
                                .Bind(VisualElement.IsVisibleProperty, "Item.Reason",converter:IsNotNullConverter,converterParameter:ConverterParameter),
                            }
                        },
                        new StackLayout
                        {
                            Orientation=StackOrientation.Horizontal,
                            Children={
                                new Button
                                  {
                                    HorizontalOptions = LayoutOptions.EndAndExpand,
                                    VerticalOptions = LayoutOptions.Start,
                                    BackgroundColor = Color.FromRgb(65,131,207),
                                    BorderRadius = 16,
                                    TextColor = Color.White,
                                    Margin = new Thickness(10,0, 20, 0)
                                }.Bind(Button.CommandProperty,"BindingContext.HomeStartButton",
                                        source: RecoInterestList_rc)
                                .Bind(Button.CommandParameterProperty,".")
                                .Bind(Button.TextProperty,"Item.LO",converter:LORecoButtonConverter,converterParameter:"recoButton12")
                                .Bind(Button.FontSizeProperty, "Item.LO",converter:LORecoButtonStringConverter,converterParameter:"ImmersiveButtonFont")
                                .Bind(VisualElement.WidthRequestProperty, "Item.LO",converter:LORecoButtonStringConverter,converterParameter:"ImmersiveButtonWidth")
                                .Assign(out ContinueButton),
                            }
                        }
                    }
                };
                
                innerContainer.Children.Add(innerContainer2);
                container.Children.Add(innerContainer);

                var frame = new MyFrame
                {
                    Content = container,
                    Padding = new Thickness(0),
                    BackgroundColor = Color.White,
                    HasShadow = true,
                    Margin = new Thickness(16, 0, 0, 0),
                };
                
                // This view model replaces the frame's inherited context, so bindings inside the
                // frame no longer see the context of the outer container.
                frame.BindingContext = new

                    RecodsViewModel();

              // The outer 16 margin plus the frame's own 16 margin indent each card by 32 from the
              // previous one. The card itself is 317 wide.
              StackLayout contentContainer = new StackLayout
                   {
                       Margin = new Thickness(16, 0, 0, 0),
                       WidthRequest=317,
                       Children = { frame }
                   };
                   // The card's BindingContext is bound to the list element itself, not to the row
                   // item. Relative paths below this point resolve against the list.
                   contentContainer.SetBinding(StackLayout.BindingContextProperty, new Binding(".",
                          source: RecoInterestList_rc));
                   var openTap = new TapGestureRecognizer();
                   // Tapping anywhere on the card that isn't a button or the enrol icon runs
                   // OpenRec. The item itself is passed as the parameter.
                   openTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenRec",
                          source: RecoInterestList_rc));
                   openTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                   contentContainer.GestureRecognizers.Add(openTap);

                   return contentContainer;
            });
            
            
        }

        /// <summary>
        /// Builds the card template for lists whose items expose the course as "LO" and the reason
        /// as "Reason". The template in BindDataTemplateViewModels reads the same data through
        /// "Item.*" paths. Both layouts are kept in step by hand, so a size or margin changed in
        /// one card also has to be changed in the other.
        /// </summary>
        protected DataTemplate LoadDataTemplate()
        {
            return new DataTemplate(() =>
            {
                var container = new StackLayout();

                var cont = new AbsoluteLayout();
                var loTileImage = new CachedImage
                {
                    HeightRequest = 184,
                    DownsampleToViewSize = true,
                    Aspect = Aspect.AspectFill,
                };
                loTileImage.SetBinding(CachedImage.SourceProperty, "LO.ImageUrl");
                loTileImage.SetBinding(VisualElement.BackgroundColorProperty, "LO.TileColor");
                loTileImage.SetValue(AbsoluteLayout.LayoutFlagsProperty, AbsoluteLayoutFlags.All);
                loTileImage.SetValue(AbsoluteLayout.LayoutBoundsProperty, new Rectangle(0, 0, 1, 1));

                cont.Children.Add(loTileImage);

                var icon = new CachedImage
                {
                    StyleId = "emptyIcon"
                };
                icon.SetValue(AbsoluteLayout.LayoutFlagsProperty, AbsoluteLayoutFlags.All);
                icon.SetValue(AbsoluteLayout.LayoutBoundsProperty, new Rectangle(0.5, 0.5, 0.5, 0.5));
                icon.SetBinding(CachedImage.SourceProperty, "LO.EmptyTileIcon");
                // The visibility converter hides the placeholder when EmptyTileIcon has no value,
                // so the tile image or colour shows instead.
                icon.SetBinding(VisualElement.IsVisibleProperty, "LO.EmptyTileIcon", converter: FindConverter("IsNotNullConverter"));

                cont.Children.Add(icon);

                container.Children.Add(cont);
                //inner container for content space
                var innerContainer = new StackLayout
                {
                    Margin = new Thickness(16, 10, 0, 16),
                    Children =
                    {
                        new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Orientation = StackOrientation.Horizontal,
                            Children =
                            {
                                new Label
                                {
                                    StyleId = "LOName",
                                    Style=App.Current.Resources["labelRegular16"] as Style,
                                    HeightRequest = 42,
                                    WidthRequest = 290,
                                    MaxLines=2,
                                    LineBreakMode=LineBreakMode.TailTruncation,
                                    TextColor = Color.FromRgb(41,41,41),
                                }.Bind(Label.TextProperty, "LO.Name"),

                                new StackLayout
                                {
                                    HorizontalOptions=LayoutOptions.FillAndExpand,
                                    Children =
                                    {
                                        new CachedImage
                                        {
                                            HorizontalOptions = LayoutOptions.EndAndExpand,
                                            Margin = new Thickness(0,0,20,0),
                                            VerticalOptions = LayoutOptions.Start,
                                            HeightRequest = 26,
                                            WidthRequest = 26,
                                            DownsampleToViewSize = true,
                                            Aspect = Aspect.AspectFit
                                        }.Bind(CachedImage.SourceProperty,"LO.LOCardEnrollIcon")
                                        .Bind(IsVisibleProperty,"LO",converter:FindConverter("EnrollCardIconVisible"))
                                        .Invoke(i=>
                                        {
                                            var enrollTap = new TapGestureRecognizer();
                                            enrollTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.EnrollLO",
                                                source: RecoInterestList_rc));
                                            // Binding the parameter to "." makes it follow the
                                            // cell's current context. The enrol command therefore
                                            // gets the item that the cell shows after recycling,
                                            // not the item it showed when it was built.
                                            enrollTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                                            i.GestureRecognizers.Add(enrollTap);
                                        })
                                    }
                                }.Bind(IsVisibleProperty,"LO.ActivityIndicatorVisible",converter:FindConverter("BooleanNegation")),
                                new ActivityIndicator
                                {
                                    StyleId = "LoadingenrollPending",
                                    Margin = new Thickness(0,0,20,0),
                                    HeightRequest = 26,
                                    WidthRequest = 26,
                                    HorizontalOptions=LayoutOptions.EndAndExpand
                                }.Bind(ActivityIndicator.IsRunningProperty,"LO.ActivityIndicatorVisible")
                                .Bind(IsVisibleProperty,"LO.ActivityIndicatorVisible"),
                            }
                        },
                        new Label
                        {
                            StyleId = "RecSkillLabel",
                            TextColor = Color.FromRgb(113,113,113),
                            FontSize = 14,
                            MaxLines=1,
                        }.Invoke(label => label.Bind(Label.TextProperty,"LO.LearningObjSkills",
                        converter:FindConverter("RecSkillName"),
                        converterParameter:label)),
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Children =
                            {
                                new Label
                                {
                                    StyleId = "DatePublished2",
                                    TextColor = Color.FromRgb(113,113,113),
                                    FontSize = 14,
                                    MaxLines=1,
                                    MinimumWidthRequest = 50,
                                    Margin = new Thickness(0,0,-5,0)
                                }.Invoke(label => label.Bind(Label.TextProperty,"LO.DatePublished",
                                converter: FindConverter("DatePublishedConverter"),
                                converterParameter:label)),
                                new Label
                                {FontAttributes=FontAttributes.Bold,
                                    FontSize = 18,
                                    Text = " · ",
                                    VerticalOptions=LayoutOptions.Center,
                                    Margin = new Thickness(0,-2.5,-5,0)
                                }.Bind(IsVisibleProperty,"LO.AuthorNames",converter:FindConverter("IsNotNullConverter")),
                                new Label
                                {
                                    StyleId = "authorLabel_reco2",
                                    FontSize = 14,
                                    TextColor = Color.FromRgb(113,113,113),
                                    HeightRequest = 18,
                                    MaxLines=1,
                                    LineBreakMode=LineBreakMode.TailTruncation
                                }.Invoke(label => label.Bind(Label.TextProperty,"LO.AuthorNames",
                                converter: FindConverter("AuthorList"),
                                converterParameter: label)),
                                new Label
                                {FontAttributes = FontAttributes.Bold,
                                    FontSize = 18,
                                    Text = " · ",
                                    VerticalOptions = LayoutOptions.Center,
                                    Margin = new Thickness(0,-2.5,0,0)
                                }.Bind(IsVisibleProperty,"LO",
                                converter: FindConverter("IsDotVisible")),
                                new Label
                                {
                                    StyleId = "courseTimeLabel2",
                                    TextColor = Color.FromRgb(113,113,113),
                                    FontSize = 14,
                                    MaxLines=1,
                                    MinimumWidthRequest = 50,
                                    Margin = new Thickness(-5,0,20,0)
                                }.Bind(Label.TextProperty,"LO.Duration",converter: FindConverter("MinutesConverter")),
                            }
                        }
                    }
                };


                var innerContainer2 = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(0, -8, 0, 0),
                    HeightRequest = 30,
                    Children = {
                        new StackLayout
                        {
                            WidthRequest=250,
                            HorizontalOptions=LayoutOptions.FillAndExpand,
                            VerticalOptions=LayoutOptions.FillAndExpand,
                            Children ={
                                new Label
                                {
                                    StyleId = "progressLabel",
                                    FontSize = 14,
                                    TextColor = Color.FromRgb(41,41,41),
                                    MaxLines=2,
                                    LineBreakMode=LineBreakMode.TailTruncation,
                                    VerticalOptions=LayoutOptions.EndAndExpand
                                }
                                .Bind(Label.TextProperty, "Reason",converter:FindConverter("LocalisedReason")),
                            }
                        },
                        new Button
                          {
                            StyleId = "recoButton12",
                            HorizontalOptions = LayoutOptions.EndAndExpand,
                            VerticalOptions = LayoutOptions.Start,
                            BackgroundColor = Color.FromRgb(65,131,207),
                            BorderRadius = 16,
                            TextColor = Color.White,
                            HeightRequest = 30,
                            Margin = new Thickness(10,0, 20, 0)
                        }.Bind(Button.CommandProperty,"BindingContext.HomeStartButton",
                                source: RecoInterestList_rc)
                        .Bind(Button.CommandParameterProperty,".")
                        .Invoke(button => button
                            .Bind(Button.TextProperty,"LO",converter:FindConverter("RecoButtonName"),converterParameter:button)
                            .Bind(Button.FontSizeProperty, "LO",converter:FindConverter("ImmersiveButtonFont"),converterParameter:button)
                            .Bind(VisualElement.WidthRequestProperty, "LO",converter:FindConverter("ImmersiveButtonWidth"),converterParameter:button)),
                    }
                };

                innerContainer.Children.Add(innerContainer2);
                container.Children.Add(innerContainer);

                var frame = new MyFrame
                {
                    Content = container,
                    Padding = new Thickness(0),
                    BackgroundColor = Color.White,
                    HasShadow = true,
                    Margin = new Thickness(16, 0, 0, 0),
                };

                StackLayout contentContainer = new StackLayout
                {
                    Margin = new Thickness(16, 0, 0, 0),
                    WidthRequest = 317,
                    Children = { frame }
                };
                var openTap = new TapGestureRecognizer();
                // The open command here is taken from RecoPeerList_rc, while the enrol and start
                // commands in this template still bind through RecoInterestList_rc. Changing
                // either source changes which view model receives those taps.
                openTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenRec",
                   source: RecoPeerList_rc));
                openTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                contentContainer.GestureRecognizers.Add(openTap);

                return contentContainer;
            });
        }

        /// <summary>
        /// Looks the converter up in this page's resources first, then in the application's. A key
        /// found on the page hides an application entry with the same key. If the found resource is
        /// not an IValueConverter, the "as" cast returns null. If neither dictionary has the key,
        /// the application indexer throws KeyNotFoundException.
        /// </summary>
        private IValueConverter FindConverter(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var resource))
                return resource as IValueConverter;
            return Application.Current.Resources[key] as IValueConverter;
        }
	}
}
