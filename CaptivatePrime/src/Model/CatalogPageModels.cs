/*
 * What the catalogue page shows besides learning objects: the rows of its filter panel (a filter
 * and its values), a recommendation card with the learner's decision on it, and the image a
 * learning object's card carries once its picture is loaded.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime.Model
{
    /// <summary>
    /// One row of the filter panel: a name, its values, and whether they drop down to be picked.
    /// </summary>
    public class CatalogFilters
    {
        public string DisplayName { get; set; }
        public bool DropDown { get; set; }
        public Color BackGroundColor { get; set; } = Color.White;
        public List<CatalogFilterValues> Values { get; set; } = new List<CatalogFilterValues>();
    }

    public class CatalogFilterValues : ReactiveObject
    {
        private bool _isSelected;

        public string Id { get; set; }
        public string Name { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }
    }

    /// <summary>
    /// The learner's answer to a recommendation: not yet given, liked, or turned down.
    /// </summary>
    public enum Decision
    {
        Pending,
        Accepted,
        Rejected
    }

    /// <summary>
    /// A recommendation as a card: its learning object, the decision on it and the group (the
    /// learning object's type) it is listed under.
    /// </summary>
    public class CatalogRecommendation : ReactiveObject
    {
        private Decision _decision = Decision.Pending;

        public CatalogRecommendation(Recommendation source)
        {
            Source = source;
            Type = new RecommendationGroup(source.LO?.LoType.ToString());
        }

        /// <summary>
        /// What a card's remove and like actions do; the catalogue page sets them.
        /// </summary>
        public static System.Action<CatalogRecommendation> RemoveItem { get; set; }
        public static System.Action<CatalogRecommendation> FavoriteItem { get; set; }

        public Recommendation Source { get; }
        public LearningObject LO => Source.LO;
        public IList<string> Reason => Source.Reason;
        public RecommendationGroup Type { get; }

        public Decision Decision
        {
            get => _decision;
            set => this.RaiseAndSetIfChanged(ref _decision, value);
        }
    }

    public class RecommendationGroup
    {
        public RecommendationGroup(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// The loaded picture of a learning object's card, kept beside the object.
    /// </summary>
    public static class LearningObjectImages
    {
        private static readonly ConditionalWeakTable<LearningObject, ImageSource> images = new ConditionalWeakTable<LearningObject, ImageSource>();

        extension(LearningObject lo)
        {
            public ImageSource Image
            {
                get => images.TryGetValue(lo, out var image) ? image : null;
                set => images.AddOrUpdate(lo, value);
            }
        }
    }
}
