/*
 * Small types behind the immersive home page's bindings: the recommendation pager and carousel
 * rows, the masthead announcement in view, the sizes of the announcement cards, the type filter,
 * the page's texts and the contexts of its code-built cards.
 */
using System.Collections.Generic;
using System.Reactive;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime.ViewModels
{
    /// <summary>
    /// The skill-based recommendations shown on the page, and all of them page by page for the full
    /// list.
    /// </summary>
    public class RecommendationsPager : ReactiveObject
    {
        bool _isItemsLoaded;

        public ReactiveList<Recommendation> RecommendationData { get; set; }

        public ReactiveList<Recommendation> RecommendationAllData { get; } = new ReactiveList<Recommendation>();

        public bool IsItemsLoaded { get => _isItemsLoaded; set => this.RaiseAndSetIfChanged(ref _isItemsLoaded, value); }

        public ReactiveCommand<Unit, Unit> LoadNextPage { get; set; }
    }

    /// <summary>
    /// The rows of the recommendations carousel.
    /// </summary>
    public class RecommendationCarouselViewModel
    {
        public ReactiveList<Recommendation> RecommendationsLO { get; } = new ReactiveList<Recommendation>();
    }

    /// <summary>
    /// The masthead announcement the banner shows.
    /// </summary>
    public class MastheadSelection : ReactiveObject
    {
        MastheadAnnouncementData _value;

        public MastheadAnnouncementData Value { get => _value; set => this.RaiseAndSetIfChanged(ref _value, value); }
    }

    /// <summary>
    /// SelectedCardStatus: the cards take phone sizes.
    /// </summary>
    public class ImageAttribute
    {
        public bool SelectedCardStatus { get; set; }
    }

    /// <summary>
    /// An announcement with the sizes its card is drawn at.
    /// </summary>
    public class AnnouncementCard
    {
        public AnnouncementCard(Announcement announcement)
        {
            Announcement = announcement;
        }

        public Announcement Announcement { get; }

        public CardImageValue ImageValue { get; } = new CardImageValue();
    }

    public class CardImageValue
    {
        public double Internalheight { get; set; }
        public double InternalWidth { get; set; }
        public double Internalpheight { get; set; }
        public double Internalpwidth { get; set; }
        public double InternalFontSize { get; set; }
        public TextAlignment InternalFontAlignment { get; set; }
    }

    /// <summary>
    /// The orders of the page's lists, shown without the "SortBy_" prefix.
    /// </summary>
    public enum HomeSortMode
    {
        SortBy_RecentlyAdded,
        SortBy_Relevance
    }

    /// <summary>
    /// My learning comes newest enrolment first, recommendations in the server's order; the
    /// dropdown holds the applied type filter.
    /// </summary>
    public class HomeScreenFilter
    {
        public HomeSortMode RecentActivityOrderTarget { get; } = HomeSortMode.SortBy_RecentlyAdded;

        public HomeSortMode SortModeRecommendations { get; } = HomeSortMode.SortBy_Relevance;

        public IList<FilterCategory> DropdownOptions { get; set; }
    }

    /// <summary>
    /// One learning-object type the home rows are filtered by.
    /// </summary>
    public class FilterCategory
    {
        public LearningObjectType TypeUID { get; set; }
    }

    public class HomeScreenLanguage
    {
        public HomeScreenTexts languageLocalization { get; } = new HomeScreenTexts();
    }

    /// <summary>
    /// The page's labels, from the string table.
    /// </summary>
    public class HomeScreenTexts
    {
        public string SortByTitle => Strings.SortByTitle;
        public string SortByTasks => Strings.SortByTasks;
        public string SortByType => Strings.SortByType;
        public string SortByStartDate => Strings.SortByStartDate;
        public string SortByRecentlyAdded => Strings.SortByRecentlyAdded;
        public string SortByDueDate => Strings.DueDateButton;
        public string FilterCourses => Strings.Filter;
        public string ClearFilterText => Strings.ClearFilterText;
        public string HomePageCompletedText => Strings.Completed;
        public string HomePageAssignedText => Strings.HomePageAssignedText;
        public string HomePageEnrolledText => Strings.Enrolled;
        public string HomePageIncompleteText => Strings.HomePageIncompleteText;
        public string HomePageOverdueText => Strings.Overdue;
        public string HomePagePendingApprovalText => Strings.PendingApprovalButton;
        public string HomePageReportedLabel => Strings.HomePageReportedLabel;
        public string UnreadMessagesLabel => Strings.Unread;
    }
}
