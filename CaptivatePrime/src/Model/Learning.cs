/*
 * The learner page's saved state, kept in the local cache between visits: the item its tile view
 * was scrolled to.
 */
namespace CaptivatePrime.Model
{
    public class Learning
    {
        public LearningObject LastScrolledItem { get; set; }
    }
}
