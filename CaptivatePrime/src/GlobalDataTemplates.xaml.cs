/*
 * Builds, in code, one shared resource dictionary of list row templates, each registered under a
 * string key by the constructor. Most entries come from factory methods. The notification and
 * alternate-colour selectors instead read back templates already in the dictionary, so the order
 * of registration matters. Learning-object cells hook a tap handler that clears the owning list's
 * selection.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;

namespace CaptivatePrime
{
    [XamlFilePath("GlobalResources/GlobalDataTemplates.xaml")]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GlobalDataTemplates: ResourceDictionary
    {
        /// <summary>
        /// The read and unread templates are added before "notificationsTemplate", and the even and
        /// uneven ones before the alternate-colour selector, because those selectors look them up
        /// by key; adding the selectors first would make the lookups fail during construction.
        /// </summary>
        public GlobalDataTemplates()
        {
            // Merges the Styles dictionary's resources into this one, so keys defined there also
            // resolve here.
            this.MergedWith = typeof(Styles);
            this.Add("LearningObjectTemplate", GetLearningObjectTemplate());
            this.Add("CourseInstanceListTemplate", GetCourseInstanceListTemplate());
            this.Add("subLearningObjectListTemplate", GetSubLearningObjectListTemplate());
            this.Add("preReqTemplate", GetPreReqTemplate());
            this.Add("accountListTemplate", GetAccountListTemplate());
            this.Add("hamburgerListTemplate", GetHamburgerListTemplate());
            this.Add("hamburgerTextListTemplate", GetHamburgerTextListTemplate());
            this.Add("settingListTemplate", GetSettingListTemplate());
            this.Add("skillListTemplate", GetSkillListTemplate());
            this.Add("recentListTemplate", GetrecentListTemplate());
            this.Add("readNotificationsTemplate", GetRecentNotificationReadTemplate());
            this.Add("unreadNotificationsTemplate", GetRecentNotificationUnreadTemplate());
            this.Add("notificationsTemplate", GetNotificationListTemplate());
            this.Add("resourceListTemplate", GetResourceListTemplate());
            this.Add("downloadListTemplate", GetDownloadListTemplate());
            this.Add("RecommendationTemplate", GetRecommendationTemplate());
            this.Add("HomeScreenListTemplate", GetHomeScreenListTemplate());
            this.Add("evenTemplate", GetEvenTemplate());
            this.Add("unevenTemplate", GetUnevenTemplate());
            this.Add("alternateColorDataTemplateSelector", GetAlternateColorDataTemplateSelector());
        }
        /// <summary>
        /// Expects the sender to be a ViewCell whose parent is the ListView; setting SelectedItem
        /// to null stops the tapped row from staying selected.
        /// </summary>
        protected void OnViewCellTapped(object Sender, EventArgs e)
        {
            if (Sender != null && (Sender as ViewCell).Parent != null)
            {
                ((Sender as ViewCell).Parent as ListView).SelectedItem = null;
            }
        }
        private DataTemplate GetLearningObjectTemplate()
        {
            // The factory runs once for each cell the list creates, so every new cell subscribes
            // its own Tapped handler.
            return new DataTemplate(() =>
            {
                var cell = new SimpleFastCell();
                cell.Tapped += OnViewCellTapped;
                return cell;
            });
        }
        /// <summary>
        /// Builds the selector from the read and unread templates that the constructor has already
        /// registered.
        /// </summary>
        private NotificationListTemplate GetNotificationListTemplate()
        {
            return new NotificationListTemplate
            {
                ReadNotificationsTemplate = (DataTemplate)this["readNotificationsTemplate"],
                UnReadNotificationsTemplate = (DataTemplate)this["unreadNotificationsTemplate"]
            };
        }
        /// <summary>
        /// Pairs the even and uneven templates, which are already registered, into the selector
        /// that alternates row colours.
        /// </summary>
        private AlternateColorDataTemplateSelector GetAlternateColorDataTemplateSelector()
        {
            return new AlternateColorDataTemplateSelector
            {
                EvenTemplate = (DataTemplate)this["evenTemplate"],
                UnevenTemplate = (DataTemplate)this["unevenTemplate"]
            };
        }

        // The factories below wrap the cell builders further down; each list cell they make is new.
        private DataTemplate GetCourseInstanceListTemplate()
        {
            return new DataTemplate(CreateCourseInstanceCell);
        }

        private DataTemplate GetSubLearningObjectListTemplate()
        {
            return new DataTemplate(new bc { root = this }.LoadDataTemplate);
        }

        private DataTemplate GetPreReqTemplate()
        {
            return CreateLearningObjectTemplate();
        }

        private DataTemplate GetAccountListTemplate()
        {
            return CreateAccountTemplate();
        }

        private DataTemplate GetHamburgerListTemplate()
        {
            return new DataTemplate(LoadBadgeMenuItemTemplate);
        }

        private DataTemplate GetHamburgerTextListTemplate()
        {
            return new DataTemplate(LoadTextMenuItemTemplate);
        }

        private DataTemplate GetSettingListTemplate()
        {
            return new DataTemplate(LoadMenuItemTemplate);
        }

        private DataTemplate GetSkillListTemplate()
        {
            return new DataTemplate(new SkillCellTemplate { root = this }.LoadDataTemplate);
        }

        private DataTemplate GetrecentListTemplate()
        {
            return new DataTemplate(new TitleCellTemplate { root = this }.LoadDataTemplate);
        }

        private DataTemplate GetRecentNotificationReadTemplate()
        {
            return new DataTemplate(new AnnouncementCellTemplate { root = this }.LoadDataTemplate);
        }

        private DataTemplate GetRecentNotificationUnreadTemplate()
        {
            return new DataTemplate(new NotificationTemplate { root = this }.LoadDataTemplate);
        }

        private DataTemplate GetResourceListTemplate()
        {
            return new DataTemplate(new NameTemplate { root = this }.LoadDataTemplate);
        }

        private DataTemplate GetDownloadListTemplate()
        {
            return new DataTemplate(CreateOfflineCourseCell);
        }

        private DataTemplate GetRecommendationTemplate()
        {
            return new DataTemplate(CreateRecommendationCell);
        }

        private DataTemplate GetHomeScreenListTemplate()
        {
            return CreateHomeFastCellTemplate();
        }

        private DataTemplate GetEvenTemplate()
        {
            return CreateAnnouncementTemplate();
        }

        private DataTemplate GetUnevenTemplate()
        {
            return CreateAlternateAnnouncementTemplate();
        }

        private ViewCell CreateCourseInstanceCell()
        {
            // A new cell and a new Tapped subscription are made on every call, so rows never share
            // views.
            var cell = new ViewCell();
            cell.Tapped += OnViewCellTapped;

            var rowLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };

            var thumbnail = new Image
            {
                WidthRequest = 40d,
                HeightRequest = 40d,
                VerticalOptions = LayoutOptions.Start,
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(0d, 8d, 0d, 0d)
            };
            thumbnail.SetBinding(Image.SourceProperty, new Binding("Imageurl"));
            // The bound background fills any part of the 40 by 40 box that AspectFit leaves empty
            // around the image.
            thumbnail.SetBinding(VisualElement.BackgroundColorProperty, new Binding("TileColor"));
            rowLayout.Children.Add(thumbnail);

            var detailsLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(10d, 8d, 0d, 0d)
            };

            var nameLabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap,
                FontSize = 18d,
                TextColor = Color.FromHex("#0F0F0F"),
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            detailsLayout.Children.Add(nameLabel);

            var instanceTypeLabel = new Label
            {
                TextColor = Color.FromHex("#898989"),
                FontSize = 16d
            };
            instanceTypeLabel.SetBinding(Label.TextProperty, new Binding("InstanceType"));
            detailsLayout.Children.Add(instanceTypeLabel);

            object dueDateConverter;
            // The converter is looked up in this dictionary first, then in the application's
            // resources. Application.Current is checked because it is null when no app exists. If
            // neither has the key, dueDateConverter stays null, so the deadline binds unconverted.
            if (!TryGetValue("DueDateConverter", out dueDateConverter) && Application.Current != null)
            {
                Application.Current.Resources.TryGetValue("DueDateConverter", out dueDateConverter);
            }

            var deadlineLabel = new Label
            {
                TextColor = Color.FromHex("#898989"),
                FontSize = 16d
            };
            deadlineLabel.SetBinding(Label.TextProperty, new Binding("CompletionDeadline", converter: dueDateConverter as IValueConverter));
            detailsLayout.Children.Add(deadlineLabel);

            rowLayout.Children.Add(detailsLayout);

            var arrowImage = new Image
            {
                Source = ImageSource.FromFile("upArrow.png"),
                WidthRequest = 15d,
                HeightRequest = 24d,
                Rotation = 90d,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            rowLayout.Children.Add(arrowImage);

            cell.View = rowLayout;
            return cell;
        }

        private sealed partial class bc
        {
            internal GlobalDataTemplates root;

            internal object LoadDataTemplate()
            {
                var img = new CachedImage();
                var lblSubLoName = new Label();
                var lblSubLoType = new Label();
                var lblLoTime = new Label();
                var typeTimeLayout = new StackLayout();
                var lblLoSkill = new Label();
                var prgLoProgress = new CustomProgressBar();
                var contentLayout = new StackLayout();
                var horizontalLayout = new StackLayout();
                var cell = new ViewCell();

                // Each cell gets its own name scope, so every row registers "subLOName" without
                // clashing with the other rows.
                var nameScope = new NameScope();
                NameScope.SetNameScope(cell, nameScope);
                ((INameScope)nameScope).RegisterName("subLOName", lblSubLoName);
                // Sets StyleId only when it is still unset, so a value already assigned is kept.
                if (lblSubLoName.StyleId == null)
                    lblSubLoName.StyleId = "subLOName";

                // Every row uses the handler on the root page.
                cell.Tapped += root.OnViewCellTapped;

                horizontalLayout.Orientation = StackOrientation.Horizontal;
                horizontalLayout.Margin = new Thickness(16, 0, 16, 0);

                img.SetBinding(CachedImage.SourceProperty, "ImageUrl");
                // The image is decoded at its 40x40 view size, not at full resolution.
                img.DownsampleToViewSize = true;
                img.SetBinding(VisualElement.BackgroundColorProperty, "TileColor");
                img.WidthRequest = 40;
                img.HeightRequest = 40;
                img.VerticalOptions = LayoutOptions.Start;
                img.Aspect = Aspect.AspectFit;
                img.Margin = new Thickness(0, 16, 0, 16);
                horizontalLayout.Children.Add(img);

                contentLayout.Orientation = StackOrientation.Vertical;
                contentLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
                contentLayout.Margin = new Thickness(10, 16, 0, 16);

                // The converter gets the label itself as its parameter, so it can act on that
                // label and not just on the text.
                lblSubLoName.SetBinding(Label.TextProperty, new Binding("Name",
                    converter: (IValueConverter)FindResource("NoLabelConverter"),
                    converterParameter: lblSubLoName));
                lblSubLoName.TextColor = Color.FromRgb(55, 55, 55);
                lblSubLoName.Style = (Style)FindResource("labelSemibold16");
                contentLayout.Children.Add(lblSubLoName);

                typeTimeLayout.Orientation = StackOrientation.Horizontal;

                lblSubLoType.SetBinding(Label.TextProperty, new Binding("LoType",
                    converter: (IValueConverter)FindResource("LearningObjTypeConverter")));
                lblSubLoType.TextColor = Color.FromRgb(101, 101, 101);
                lblSubLoType.FontSize = 14;
                // FontSize was set locally just above, and a local value outranks the style's
                // setter, so this label stays at 14.
                lblSubLoType.Style = (Style)FindResource("labelSemibold16");
                typeTimeLayout.Children.Add(lblSubLoType);

                lblLoTime.SetBinding(Label.TextProperty, new Binding("LOTime",
                    converter: (IValueConverter)FindResource("timeConverter")));
                lblLoTime.Style = (Style)FindResource("labelSemibold16");
                lblLoTime.FontSize = 14;
                lblLoTime.HorizontalOptions = LayoutOptions.EndAndExpand;
                lblLoTime.VerticalOptions = LayoutOptions.StartAndExpand;
                typeTimeLayout.Children.Add(lblLoTime);
                contentLayout.Children.Add(typeTimeLayout);

                lblLoSkill.SetBinding(Label.TextProperty, "Skill");
                lblLoSkill.LineBreakMode = LineBreakMode.TailTruncation;
                lblLoSkill.TextColor = Color.FromRgb(101, 101, 101);
                lblLoSkill.FontSize = 14;
                contentLayout.Children.Add(lblLoSkill);

                // This binding goes through EnrolledLO, so a row without it shows the default
                // progress.
                prgLoProgress.SetBinding(ProgressBar.ProgressProperty, "EnrolledLO.ProgressBar");
                prgLoProgress.HorizontalOptions = LayoutOptions.FillAndExpand;
                contentLayout.Children.Add(prgLoProgress);

                horizontalLayout.Children.Add(contentLayout);
                cell.View = horizontalLayout;
                return cell;
            }

            /// <summary>
            /// Looks in the root's own resources first, then the application's. If neither has the
            /// key, it returns null, so a missing converter or style is dropped without any error.
            /// </summary>
            private object FindResource(string key)
            {
                object value;
                if (root.TryGetValue(key, out value))
                    return value;
                if (Application.Current != null)
                    Application.Current.Resources.TryGetValue(key, out value);
                return value;
            }
        }

        /// <summary>
        /// Each cell is a horizontal row inset 16 on each side. It holds a 40x40 picture with 16
        /// above and below, so a row is at least 40+16+16 = 72 high, beside a name-and-type stack
        /// that fills the remaining width.
        /// </summary>
        DataTemplate CreateLearningObjectTemplate()
        {
            // The factory runs once for every cell the list creates, so each cell gets its own
            // views and its own handler subscription.
            return new DataTemplate(() =>
            {
                var cell = new ViewCell();
                cell.Tapped += OnViewCellTapped;

                var row = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(16, 0, 16, 0)
                };

                var image = new CachedImage
                {
                    DownsampleToViewSize = true,
                    WidthRequest = 40,
                    HeightRequest = 40,
                    VerticalOptions = LayoutOptions.Start,
                    Aspect = Aspect.AspectFit,
                    Margin = new Thickness(0, 16, 0, 16)
                };
                // Binding paths resolve against the cell's BindingContext, so the same views show
                // whichever item the cell is reused for.
                image.SetBinding(CachedImage.SourceProperty, "ImageUrl");
                image.SetBinding(VisualElement.BackgroundColorProperty, "TileColor");
                row.Children.Add(image);

                var details = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };

                var nameLabel = new Label();
                nameLabel.SetBinding(Label.TextProperty, "Name");
                // A missing key makes FindResource return null; the cast still succeeds and the
                // label just keeps the default style.
                nameLabel.Style = (Style)FindResource("labelSemibold16");
                nameLabel.TextColor = Color.FromRgb(50, 50, 50);
                details.Children.Add(nameLabel);

                var typeLabel = new Label();
                // LoType is shown through LearningObjTypeConverter; if that key is found nowhere,
                // the binding runs without a converter.
                typeLabel.SetBinding(Label.TextProperty, new Binding("LoType", converter: (IValueConverter)FindResource("LearningObjTypeConverter")));
                typeLabel.Style = (Style)FindResource("labelSemibold16");
                typeLabel.TextColor = Color.FromRgb(138, 138, 138);
                // A locally set FontSize overrides the style's size, so the type line is 14 while
                // the name keeps the style's size.
                typeLabel.FontSize = 14;
                details.Children.Add(typeLabel);

                row.Children.Add(details);
                cell.View = row;
                return cell;
            });
        }

        /// <summary>
        /// A vertical container with 8 above and below holds the row and then a 1-high divider
        /// across the full width. Only the row is inset 16 at the sides, so the divider runs edge
        /// to edge.
        /// </summary>
        DataTemplate CreateAccountTemplate()
        {
            return new DataTemplate(() =>
            {
                var cell = new ViewCell();
                cell.Tapped += OnViewCellTapped;

                var container = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Margin = new Thickness(0, 8, 0, 8)
                };

                var row = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(16, 0, 16, 0)
                };

                var logo = new CachedImage
                {
                    DownsampleToViewSize = true,
                    WidthRequest = 40,
                    HeightRequest = 40,
                    Margin = new Thickness(0, 14, 0, 15),
                    Aspect = Aspect.AspectFit
                };
                logo.SetBinding(CachedImage.SourceProperty, "LogoUrl");
                row.Children.Add(logo);

                var subDomainLabel = new Label
                {
                    TextColor = Color.FromRgb(15, 15, 15),
                    Margin = new Thickness(15, 0, 0, 0),
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    FontSize = 18
                };
                subDomainLabel.SetBinding(Label.TextProperty, "SubDomain");
                row.Children.Add(subDomainLabel);

                // The bundled up arrow is rotated 90 degrees clockwise to point right. Rotation
                // does not change layout, so it still occupies 15 wide by 24 high, and
                // EndAndExpand pushes it to the row's far end.
                var arrow = new CachedImage
                {
                    Source = ImageSource.FromFile("upArrow.png"),
                    DownsampleToViewSize = true,
                    WidthRequest = 15,
                    HeightRequest = 24,
                    Rotation = 90,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    Opacity = 0.3
                };
                row.Children.Add(arrow);

                container.Children.Add(row);

                var separator = new BoxView
                {
                    HeightRequest = 1,
                    BackgroundColor = Color.FromRgb(226, 226, 226)
                };
                container.Children.Add(separator);

                cell.View = container;
                return cell;
            });
        }

        /// <summary>
        /// Shared by every template and parsed once. A style applied later does not override these,
        /// because local values take precedence over style setters.
        /// </summary>
        static readonly Color MenuTextColor = Color.FromHex ("#0F0F0F");
        static readonly Color SeparatorColor = Color.FromHex ("#E2E2E2");

        /// <summary>
        /// Binding paths resolve against each cell's BindingContext, so items need Icon, Menu,
        /// BadgeVisible, BgColor, Badge and BadgeColor properties.
        /// </summary>
        internal object LoadBadgeMenuItemTemplate ()
        {
            var cell = new ViewCell ();
            cell.Tapped += OnViewCellTapped;

            var container = new StackLayout {
                Orientation = StackOrientation.Vertical
            };

            var row = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness (16, 13, 16, 7)
            };

            var icon = new CachedImage {
                DownsampleToViewSize = true,
                WidthRequest = 20,
                HeightRequest = 20,
                HorizontalOptions = LayoutOptions.Start
            };
            icon.SetBinding (CachedImage.SourceProperty, new Binding ("Icon"));
            row.Children.Add (icon);

            var label = new Label {
                Margin = new Thickness (10, 0, 0, 0),
                TextColor = MenuTextColor
            };
            // For example, a Menu of "Settings" yields the AutomationId
            // "$hamburger_menu_Settings".
            label.SetBinding (AutomationBinding.AutomationIdProperty, new Binding ("Menu", stringFormat: "$hamburger_menu_{0}"));
            label.SetBinding (Label.TextProperty, new Binding ("Menu"));
            // If GetStyle finds nothing, it returns null and the label keeps the default look.
            label.Style = GetStyle ("labelRegular18");
            row.Children.Add (label);

            // Hiding this AbsoluteLayout hides both the background and the count together.
            var badge = new AbsoluteLayout ();
            badge.SetBinding (VisualElement.IsVisibleProperty, new Binding ("BadgeVisible"));

            // The Button serves only as a rounded square. Its border and fill share BgColor, so
            // the border does not show as a separate edge.
            var badgeBackground = new Button {
                BorderRadius = 3,
                BorderWidth = 1,
                WidthRequest = 20,
                HeightRequest = 20
            };
            badgeBackground.SetBinding (Button.BorderColorProperty, new Binding ("BgColor"));
            badgeBackground.SetBinding (VisualElement.BackgroundColorProperty, new Binding ("BgColor"));
            AbsoluteLayout.SetLayoutFlags (badgeBackground, AbsoluteLayoutFlags.All);
            // With AbsoluteLayoutFlags.All, the bounds (0, 0, 1, 1) stretch the background over
            // the whole badge.
            AbsoluteLayout.SetLayoutBounds (badgeBackground, new Rectangle (0, 0, 1, 1));
            badge.Children.Add (badgeBackground);

            var badgeLabel = new Label {
                BackgroundColor = Color.Transparent,
                FontSize = 14
            };
            badgeLabel.SetBinding (Label.TextProperty, new Binding ("Badge"));
            badgeLabel.SetBinding (Label.TextColorProperty, new Binding ("BadgeColor"));
            AbsoluteLayout.SetLayoutFlags (badgeLabel, AbsoluteLayoutFlags.PositionProportional);
            // Proportional position 0.5 centres the auto-sized count: x = (badgeWidth -
            // labelWidth) * 0.5.
            AbsoluteLayout.SetLayoutBounds (badgeLabel, new Rectangle (0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            badge.Children.Add (badgeLabel);

            row.Children.Add (badge);
            row.Children.Add (CreateArrow ());
            container.Children.Add (row);

            // EndAndExpand keeps the divider at the bottom of the cell.
            container.Children.Add (new BoxView {
                HeightRequest = 1,
                BackgroundColor = SeparatorColor,
                VerticalOptions = LayoutOptions.EndAndExpand
            });

            cell.View = container;
            return cell;
        }

        internal object LoadTextMenuItemTemplate ()
        {
            var cell = new ViewCell ();
            cell.Tapped += OnViewCellTapped;

            var container = new StackLayout {
                Orientation = StackOrientation.Vertical
            };

            var label = new Label {
                Margin = new Thickness (16, 13, 16, 7),
                TextColor = MenuTextColor
            };
            // The path "." binds the item itself, so a string item "Help" shows as "Help" with the
            // id "$hamburger_menu_Help".
            label.SetBinding (AutomationBinding.AutomationIdProperty, new Binding (".", stringFormat: "$hamburger_menu_{0}"));
            label.SetBinding (Label.TextProperty, new Binding ("."));
            label.Style = GetStyle ("labelRegular18");
            container.Children.Add (label);

            container.Children.Add (new BoxView {
                HeightRequest = 1,
                BackgroundColor = SeparatorColor
            });

            cell.View = container;
            return cell;
        }

        internal object LoadMenuItemTemplate ()
        {
            var cell = new ViewCell ();
            cell.Tapped += OnViewCellTapped;

            var container = new StackLayout {
                Orientation = StackOrientation.Vertical
            };

            var row = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness (16, 13, 16, 7)
            };

            var label = new Label {
                Margin = new Thickness (10, 0, 0, 0),
                TextColor = MenuTextColor
            };
            label.SetBinding (Label.TextProperty, new Binding ("Menu"));
            label.Style = GetStyle ("labelRegular18");
            row.Children.Add (label);

            row.Children.Add (CreateArrow ());
            container.Children.Add (row);

            cell.View = container;
            return cell;
        }

        /// <summary>
        /// A new image is made on every call, because one view cannot sit in two parent layouts. A
        /// rotation of 90 turns the up arrow to point right.
        /// </summary>
        static CachedImage CreateArrow ()
        {
            return new CachedImage {
                Source = (ImageSource)new FFImageLoading.Forms.ImageSourceConverter ().ConvertFromInvariantString ("upArrow.png"),
                DownsampleToViewSize = true,
                Rotation = 90,
                WidthRequest = 15,
                HeightRequest = 24,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
        }

        /// <summary>
        /// Keys in this dictionary win over application resources. A missing key, or a value that
        /// is not a Style, gives null. The null checks allow a lookup when no Application exists.
        /// </summary>
        Style GetStyle (string key)
        {
            object value;
            if (TryGetValue (key, out value))
                return value as Style;
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue (key, out value))
                return value as Style;
            return null;
        }

        /// <summary>
        /// Looks in this dictionary first, so a local entry with the same key wins over an
        /// application-level one. It returns null when neither holds the key, and the label then
        /// keeps its default look. A value under the key that is not a Style makes the cast throw
        /// InvalidCastException.
        /// </summary>
        private Style FindStyle(string key)
        {
            if (TryGetValue(key, out var value))
                return (Style)value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return (Style)value;
            return null;
        }

        private sealed partial class SkillCellTemplate
        {
            internal GlobalDataTemplates root;

            internal object LoadDataTemplate()
            {
                var icon = new CachedImage();
                var label = new Label();
                var layout = new StackLayout();
                var cell = new ViewCell();
                // Every cell built here reports taps to the same shared handler, so root must
                // already be set or this line throws NullReferenceException.
                cell.Tapped += root.OnViewCellTapped;
                layout.Orientation = StackOrientation.Horizontal;
                layout.Margin = new Thickness(12, 0, 12, 0);
                // Every skill row shows the same fixed image, whatever the bound item is.
                icon.Source = (ImageSource)new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString("skills.png");
                // Decodes the bitmap at the 16 by 16 view size instead of its full resolution.
                icon.DownsampleToViewSize = true;
                icon.HeightRequest = 16;
                icon.WidthRequest = 16;
                icon.VerticalOptions = LayoutOptions.CenterAndExpand;
                icon.Margin = new Thickness(0, 6, 0, 6);
                layout.Children.Add(icon);
                // The path "." binds to the list item itself, so the row shows the item's string
                // form.
                label.SetBinding(Label.TextProperty, ".");
                label.Margin = new Thickness(12, 6, 0, 6);
                label.VerticalOptions = LayoutOptions.CenterAndExpand;
                label.LineBreakMode = LineBreakMode.TailTruncation;
                layout.Children.Add(label);
                cell.View = layout;
                return cell;
            }
        }

        private sealed class TitleCellTemplate
        {
            internal object[] parentValues;
            internal GlobalDataTemplates root;

            internal object LoadDataTemplate()
            {
                var label = new Label();
                var cell = new ViewCell();
                cell.Tapped += root.OnViewCellTapped;
                label.SetBinding(Label.TextProperty, ".");
                label.Margin = new Thickness(0, 0, 0, 16);
                // The font size given by this style is what the title rows use, since no explicit
                // size is set afterwards.
                label.Style = root.FindStyle("labelSemibold16");
                cell.View = label;
                return cell;
            }
        }

        private sealed class AnnouncementCellTemplate
        {
            internal object[] parentValues;
            internal GlobalDataTemplates root;

            internal object LoadDataTemplate()
            {
                var icon = new CachedImage();
                var messageLabel = new HtmlLabel();
                var messageLayout = new StackLayout();
                var dateLabel = new Label();
                var dateLayout = new StackLayout();
                var backgroundLayout = new StackLayout();
                var outerLayout = new StackLayout();
                var cell = new ViewCell();
                cell.Tapped += root.OnViewCellTapped;
                outerLayout.Orientation = StackOrientation.Vertical;
                backgroundLayout.BackgroundColor = Color.FromHex("#F7F7F7");
                messageLayout.Orientation = StackOrientation.Horizontal;
                messageLayout.Margin = new Thickness(0, 15, 0, 0);
                messageLayout.HorizontalOptions = LayoutOptions.Start;
                messageLayout.VerticalOptions = LayoutOptions.Start;
                // Icon, Message and DateCreated are read by name from each item, so items lacking
                // these properties leave the matching views empty.
                icon.SetBinding(CachedImage.SourceProperty, "Icon");
                icon.DownsampleToViewSize = true;
                icon.WidthRequest = 20;
                icon.HeightRequest = 30;
                icon.Margin = new Thickness(20, 0, 15, 0);
                icon.VerticalOptions = LayoutOptions.Start;
                messageLayout.Children.Add(icon);
                messageLabel.LineBreakMode = LineBreakMode.TailTruncation;
                messageLabel.SetBinding(Label.TextProperty, "Message");
                messageLabel.TextColor = Color.FromHex("#747474");
                // The FontSize set two lines below overrides any size this style supplies, because
                // an explicit value beats a style setter.
                messageLabel.Style = root.FindStyle("labelRegular16");
                // Long messages stop at four lines, and the tail truncation adds the ellipsis.
                messageLabel.MaxLines = 4;
                messageLabel.FontSize = new OnPlatform<double> { iOS = 18, Android = 16 };
                messageLayout.Children.Add(messageLabel);
                backgroundLayout.Children.Add(messageLayout);
                dateLayout.Orientation = StackOrientation.Horizontal;
                dateLayout.VerticalOptions = LayoutOptions.StartAndExpand;
                dateLabel.SetBinding(Label.TextProperty, "DateCreated");
                dateLabel.FontSize = 14;
                dateLabel.TextColor = Color.FromHex("#747474");
                // The icon takes 20 + 20 + 15 = 55 units from the left edge, so this 60 left
                // margin starts the date just past the start of the message text.
                dateLabel.Margin = new Thickness(60, 0, 0, 15);
                dateLayout.Children.Add(dateLabel);
                backgroundLayout.Children.Add(dateLayout);
                outerLayout.Children.Add(backgroundLayout);
                cell.View = outerLayout;
                return cell;
            }
        }

        private sealed partial class ItemCellTemplate
        {
            internal object[] parentValues;
            internal GlobalDataTemplates root;
        }

        private sealed partial class NotificationTemplate
        {
            internal GlobalDataTemplates root;

            internal object LoadDataTemplate()
            {
                var cell = new ViewCell();
                // Throws NullReferenceException here if root was never assigned.
                cell.Tapped += root.OnViewCellTapped;

                var outerLayout = new StackLayout
                {
                    Orientation = StackOrientation.Vertical
                };

                var background = new StackLayout
                {
                    BackgroundColor = Color.FromRgb(227, 227, 227)
                };

                var messageRow = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(0, 15, 0, 0),
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start
                };

                // The icon column spans a 20 left margin, a 20 width and a 15 right margin, 55
                // units in all. The date's 60-unit left margin below pushes it past this column so
                // it starts under the message.
                var icon = new CachedImage
                {
                    DownsampleToViewSize = true,
                    WidthRequest = 20,
                    HeightRequest = 30,
                    Margin = new Thickness(20, 0, 15, 0),
                    VerticalOptions = LayoutOptions.Start
                };
                icon.SetBinding(CachedImage.SourceProperty, "Icon");
                messageRow.Children.Add(icon);

                var message = new HtmlLabel
                {
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                message.SetBinding(Label.TextProperty, "Message");
                message.TextColor = Color.FromRgb(86, 86, 86);

                object style;
                // Looks in this dictionary first, then in the application resources; if neither
                // holds the key, style stays null and the label gets no style.
                if (!root.TryGetValue("labelSemibold16", out style) && Application.Current != null)
                    Application.Current.Resources.TryGetValue("labelSemibold16", out style);
                message.Style = (Style)style;

                // Set after Style so these explicit values take precedence over any matching
                // setters in the style.
                message.MaxLines = 4;
                // Writes the base Label.FontSizeProperty, not HtmlLabel's own FontSize, which
                // keeps its 14.0 default.
                message.SetValue(Label.FontSizeProperty, (double)new OnPlatform<double> { iOS = 18, Android = 16 });
                messageRow.Children.Add(message);
                background.Children.Add(messageRow);

                var dateRow = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.StartAndExpand
                };

                var dateCreated = new Label();
                dateCreated.SetBinding(Label.TextProperty, "DateCreated");
                dateCreated.FontSize = 14;
                dateCreated.TextColor = Color.FromRgb(86, 86, 86);
                dateCreated.Margin = new Thickness(60, 0, 0, 15);
                dateRow.Children.Add(dateCreated);
                background.Children.Add(dateRow);

                outerLayout.Children.Add(background);
                cell.View = outerLayout;
                return cell;
            }
        }

        private sealed class NameTemplate
        {
            internal object[] parentValues;
            /// <summary>
            /// Back-reference that supplies the shared tap handler; it must be set before
            /// LoadDataTemplate.
            /// </summary>
            internal GlobalDataTemplates root;

            internal object LoadDataTemplate()
            {
                var cell = new ViewCell();
                cell.Tapped += root.OnViewCellTapped;

                var name = new Label();
                name.SetBinding(Label.TextProperty, "Name");
                name.TextColor = Color.FromRgb(75, 142, 214);
                name.LineBreakMode = LineBreakMode.TailTruncation;

                cell.View = name;
                return cell;
            }
        }

        private sealed partial class ItemTemplate
        {
            internal object[] parentValues;
            internal GlobalDataTemplates root;
        }

        async void OnOfflineCourseCellTapped(object sender, EventArgs e)
        {
            // The cast assumes the sender is a ViewCell, which holds for cells built by
            // CreateOfflineCourseCell because that method wires this handler.
            await Helper.Instance.NavigateToPage(((LearningObject)((ViewCell)sender).BindingContext).Id);
        }

        ViewCell CreateOfflineCourseCell()
        {
            var cell = new ViewCell();
            var nameScope = new NameScope();
            // Each cell gets its own scope, so every created cell can register the same name
            // without clashing.
            NameScope.SetNameScope(cell, nameScope);
            cell.Tapped += OnOfflineCourseCellTapped;

            var row = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };

            var nameLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                Margin = new Thickness(16, 8, 0, 8),
                FontSize = 18,
                WidthRequest = 240
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            row.Children.Add(nameLabel);

            var downloadIndicator = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Margin = new Thickness(0, 8, 16, 8)
            };
            downloadIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("DownloadIndicatorVisible"));

            var progressControl = new CircularProgressControl
            {
                WidthRequest = 50,
                HeightRequest = 50
            };
            ((INameScope)nameScope).RegisterName("progressControl", progressControl);
            // StyleId is filled in only when it has no value yet, which keeps any identifier set
            // earlier.
            if (progressControl.StyleId == null)
                progressControl.StyleId = "progressControl";
            progressControl.SetBinding(CircularProgressControl.ProgressProperty, new Binding("DownloadPercentageProgress"));
            AbsoluteLayout.SetLayoutFlags(progressControl, AbsoluteLayoutFlags.All);
            // Proportional bounds of 0,0,1,1 make the ring fill the whole indicator, while the
            // label below is centred over it at its natural size.
            AbsoluteLayout.SetLayoutBounds(progressControl, new Rectangle(0, 0, 1, 1));
            downloadIndicator.Children.Add(progressControl);

            var percentLabel = new Label();
            var downloadingFormat = (string)((IMarkupExtension)new CaptivatePrime.Resources.TranslateExtension { Text = "Downloading" }).ProvideValue(null);
            // The converter's result is then inserted into the translated Downloading format
            // string, so the label text comes from both.
            percentLabel.SetBinding(Label.TextProperty, new Binding("DownloadPercentageProgress",
                converter: (IValueConverter)FindResource("DownloadPercentString"),
                stringFormat: downloadingFormat));
            percentLabel.Style = (Style)FindResource("labelSemibold16");
            // These locally set values take precedence over the matching setters in the style
            // assigned above.
            percentLabel.TextColor = Color.FromHex("#323232");
            percentLabel.FontSize = 14;
            AbsoluteLayout.SetLayoutFlags(percentLabel, AbsoluteLayoutFlags.PositionProportional);
            AbsoluteLayout.SetLayoutBounds(percentLabel, new Rectangle(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            downloadIndicator.Children.Add(percentLabel);

            row.Children.Add(downloadIndicator);

            var sizeLabel = new Label
            {
                Margin = new Thickness(0, 8, 16, 8),
                FontSize = 18,
                TextColor = Color.FromHex("#898989"),
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            sizeLabel.SetBinding(Label.TextProperty, new Binding("LOSize",
                converter: (IValueConverter)FindResource("SizeConverter")));
            sizeLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsAvailableOffline"));
            row.Children.Add(sizeLabel);

            cell.View = row;
            return cell;
        }

        /// <summary>
        /// Builds one row by hand: picture, then name with score, then type and reason.
        /// </summary>
        private ViewCell CreateRecommendationCell()
        {
            var cell = new ViewCell();
            var nameScope = new NameScope();
            // Gives the cell its own name scope so that each row created from this template
            // registers "userImage" separately and the names don't clash.
            NameScope.SetNameScope(cell, nameScope);
            cell.Tapped += OnViewCellTapped;

            var rowLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.White
            };

            var userImage = new CachedImage
            {
                WidthRequest = 40d,
                HeightRequest = 40d,
                VerticalOptions = LayoutOptions.Start,
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(0d, 16d, 0d, 16d)
            };
            ((INameScope)nameScope).RegisterName("userImage", userImage);
            // StyleId is filled from the registered name only when nothing has set it already.
            if (userImage.StyleId == null)
            {
                userImage.StyleId = "userImage";
            }
            // The image source and tile colour both bind to the row's LO object, so the tile
            // colour fills any area the picture doesn't cover.
            userImage.SetBinding(CachedImage.SourceProperty, "LO.ImageUrl");
            userImage.SetBinding(VisualElement.BackgroundColorProperty, "LO.TileColor");
            rowLayout.Children.Add(userImage);

            var detailsLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(10d, 16d, 0d, 16d)
            };

            var titleLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var nameLabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap
            };
            nameLabel.SetBinding(Label.TextProperty, "LO.Name");
            nameLabel.Style = (Style)FindResource("labelSemibold16");
            nameLabel.TextColor = Color.FromHex("#373737");
            // The fixed width keeps long names wrapping before they reach the score badge on the
            // right.
            nameLabel.WidthRequest = 262d;
            titleLayout.Children.Add(nameLabel);

            var effectivenessLabel = new Label();
            effectivenessLabel.SetBinding(Label.TextProperty,
                new Binding("LO.EffectivenessIndex", converter: (IValueConverter)FindResource("EffectiveIndexConverter")));
            effectivenessLabel.HorizontalTextAlignment = TextAlignment.Center;
            effectivenessLabel.VerticalTextAlignment = TextAlignment.Center;
            effectivenessLabel.HeightRequest = 24d;
            effectivenessLabel.WidthRequest = 32d;
            effectivenessLabel.Style = (Style)FindResource("labelSemibold16");
            effectivenessLabel.BackgroundColor = Color.FromHex("#E2E2E2");
            effectivenessLabel.TextColor = Color.FromHex("#898989");
            effectivenessLabel.HorizontalOptions = LayoutOptions.EndAndExpand;
            effectivenessLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
            // Visibility is bound to the item type, not the score, so the converter decides which
            // types show a score; the score itself passes through its own converter.
            effectivenessLabel.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("LO.LoType", converter: (IValueConverter)FindResource("ShouldShowEffectivenessIndex")));
            titleLayout.Children.Add(effectivenessLabel);

            detailsLayout.Children.Add(titleLayout);

            var infoLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var typeLabel = new Label();
            typeLabel.SetBinding(Label.TextProperty,
                new Binding("LO.LoType", converter: (IValueConverter)FindResource("LearningObjTypeConverter"), stringFormat: "{0} ."));
            typeLabel.TextColor = Color.FromHex("#656565");
            typeLabel.FontSize = 14d;
            infoLayout.Children.Add(typeLabel);

            var reasonLabel = new Label();
            reasonLabel.SetBinding(Label.TextProperty,
                new Binding("Reason", converter: (IValueConverter)FindResource("LocalisedReason")));
            reasonLabel.TextColor = Color.FromHex("#656565");
            reasonLabel.FontSize = 14d;
            infoLayout.Children.Add(reasonLabel);

            detailsLayout.Children.Add(infoLayout);
            rowLayout.Children.Add(detailsLayout);

            cell.View = rowLayout;
            return cell;
        }

        /// <summary>
        /// Looks the key up in this dictionary first, then in the application's resources, and
        /// returns null if neither has it. A null here makes the style casts yield null, and a
        /// missing converter leaves the binding with no converter.
        /// </summary>
        private object FindResource(string key)
        {
            object value;
            if (TryGetValue(key, out value))
            {
                return value;
            }
            if (Application.Current != null && Application.Current.Resources != null
                && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }

        internal DataTemplate CreateHomeFastCellTemplate()
        {
            // The lambda runs once per created cell, so each HomeFastCell gets its own Tapped
            // subscription to OnViewCellTapped.
            return new DataTemplate(() =>
            {
                var cell = new HomeFastCell();
                cell.Tapped += OnViewCellTapped;
                return cell;
            });
        }

        internal DataTemplate CreateAnnouncementTemplate()
        {
            // The two announcement templates differ only in grey shade (235 here, 242 in the
            // alternate), so rows can alternate between them.
            return new DataTemplate(() => BuildAnnouncementCell(Color.FromRgb(235, 235, 235)));
        }

        internal DataTemplate CreateAlternateAnnouncementTemplate()
        {
            return new DataTemplate(() => BuildAnnouncementCell(Color.FromRgb(242, 242, 242)));
        }

        private ViewCell BuildAnnouncementCell(Color backgroundColor)
        {
            var layout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 10, 20, 10),
                Spacing = 15,
                BackgroundColor = backgroundColor
            };

            var icon = new Image
            {
                HeightRequest = 45,
                WidthRequest = 40
            };
            // Binding paths are resolved against the row's item, so the item must expose
            // Announcement with Icon and Description.
            icon.SetBinding(Image.SourceProperty, "Announcement.Icon");
            layout.Children.Add(icon);

            var description = new HtmlLabel();
            description.SetBinding(Label.TextProperty, "Announcement.Description");
            // The style is looked up in this dictionary each time a cell is built, so the
            // labelRegular16 key must be available then.
            description.Style = (Style)this["labelRegular16"];
            description.TextColor = Color.Black;
            description.LineBreakMode = LineBreakMode.TailTruncation;
            // Two lines with tail truncation fit inside the fixed 50-unit height requested below.
            description.MaxLines = 2;
            description.VerticalTextAlignment = TextAlignment.Center;
            description.HeightRequest = 50;
            layout.Children.Add(description);

            return new ViewCell { View = layout };
        }
    }
}
