/*
 * Template selectors and small controls that the pages' XAML and code name: each selector checks
 * the item's type or state when the row is shown and returns one of its template properties, so
 * those properties must be set before the list renders. HyperlinkLabel.GetText turns [text](link)
 * markup into plain text and records where each link text starts.
 */
using Xamarin.Forms;
using CaptivatePrime.Model;
using Xamarin.Forms.Xaml;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace CaptivatePrime
{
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
}
