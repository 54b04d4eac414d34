/*
 * Rows of the home screen's mixed item list that carry no data of their own: the block that
 * holds the recommendation carousel and the loading row shown at the end while a page loads.
 */
namespace CaptivatePrime.Model
{
    public class RecommendationContainer
    {
    }

    public class LoadingPlaceholder
    {
    }
}
