/*
 * Builds reusable list cells, chooses a template for each list item, and adds small label and
 * frame subclasses. Each DataTemplate factory builds a new cell every time the list asks for one,
 * so tap handlers and bindings are attached per cell. Each selector checks the item's type or
 * state when the row is shown and returns one of its template properties, so those properties must
 * be set before the list renders. HyperlinkLabel.GetText turns [text](link) markup into plain text
 * and records where each link text starts.
 */
using Xamarin.Forms;
using CaptivatePrime.Model;
using Xamarin.Forms.Xaml;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace CaptivatePrime
{
    public partial class GlobalDataTemplates : ResourceDictionary
    {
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

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class SkillTagsTemplateSelector : DataTemplateSelector
    {
        public DataTemplate BlueTemplate { get; set; }
        public DataTemplate WhiteTemplate { get; set; }
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Any item that is not a SkillsTags is read as a Catalog, and a false Status selects
            // WhiteTemplate.
            bool status=false;
            if (item is SkillsTags)
            {
                status = (item as SkillsTags).Status;
            }
            else
            {
                status = (item as Catalog).Status;
            }
            return (!status) ? WhiteTemplate: BlueTemplate;
        }
    }

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class LOGridViewTemplateSelector : DataTemplateSelector
    {
        public DataTemplate LearningObjectTemplate { get; set; }
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Every item gets the same template, whatever its type or state.
            return LearningObjectTemplate;
        }
    }

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class LOGridTabletViewTemplateSelector : DataTemplateSelector
    {
        public DataTemplate LearningObjectTemplate { get; set; }
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            return LearningObjectTemplate;
        }
    }

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class LearnerPageDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate JobAidsTemplate { get; set; }
        public DataTemplate LearningObjectTemplate { get; set; }
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Only items whose LoType is jobAid get JobAidsTemplate, and all other types share
            // LearningObjectTemplate.
            if((item as LearningObject).LoType.Equals(LearningObjectType.jobAid))
            {
                return JobAidsTemplate;
            }
            return LearningObjectTemplate;
        }
    }

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class SearchPageDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SearchEnrolledTemplate { get; set; }
        public DataTemplate SearchNonEnrolledTemplate { get; set; }
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Enrollment is inferred only from ProgressPercent being present, so an item at 0
            // percent still counts as enrolled.
            if((item as SearchObject).ProgressPercent != null)
            {
                return SearchEnrolledTemplate;
            }
            return SearchNonEnrolledTemplate;
        }
    }

    public class MyFrame : Frame
    {

    }

    public class HyperlinkLabel : Label
    {
        public static readonly BindableProperty RawTextProperty = BindableProperty.Create("RawText", typeof(string), typeof(HyperlinkLabel), default(string));

        public string RawText
        {
            get { return (string)GetValue(RawTextProperty); }
            set { SetValue(RawTextProperty, value); }
        }
        /// <summary>
        /// Returns null with an empty list when RawText is null, and otherwise returns the stripped
        /// text with one entry per replaced link.
        /// </summary>
        public string GetText(out List<HyperlinkLabelLink> links)
        {
            links = new List<HyperlinkLabelLink>();

            if (RawText == null) return null;

            // The label may hold any characters except a closing bracket, and the link may not
            // contain whitespace, a caret or a closing parenthesis.
            string pattern = @"\[([^]]*)\]\(([^\s^\)]*)\)";

            MatchCollection mc = Regex.Matches(RawText, pattern, RegexOptions.IgnoreCase);

            var trimmedStr = RawText;

            for (int i = 0; i < mc.Count; i++)
            {
                string matchRawStr = mc[i].Groups[0].Value;
                string matchStr = mc[i].Groups[1].Value;
                string matchLink = mc[i].Groups[2].Value;

                // Matches come from the original RawText but are located in the partly stripped
                // copy, so each Start is an index into the text after earlier replacements. For
                // "See [docs](u) and [faq](v)", docs starts at 4, and faq starts at 13 in "See
                // docs and [faq](v)", matching its place in the returned string.
                int startPos = trimmedStr.IndexOf(matchRawStr);

                // A match not found in the working copy is skipped and gets no link entry.
                if (startPos > -1)
                {
                    trimmedStr = trimmedStr.Substring(0, startPos) + matchStr + trimmedStr.Substring(startPos + matchRawStr.Length);
                    links.Add(new HyperlinkLabelLink(matchStr, matchLink, startPos));
                }
            }

            return trimmedStr;
        }
    }

    /// <summary>
    /// Holds one link found by GetText, and its values are fixed when it is created. Start plus the
    /// length of Text gives the span of the link text in the returned string.
    /// </summary>
    public class HyperlinkLabelLink
    {
        internal HyperlinkLabelLink(string text, string link, int start)
        {
            this.Text = text;
            this.Link = link;
            this.Start = start;
        }

        public string Text { get; }

        public string Link { get; }

        public int Start { get; }
    }

    public class HtmlLabel : Label
    {

    }
}
