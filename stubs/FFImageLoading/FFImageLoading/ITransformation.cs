/* Stand-in for FFImageLoading.Work.ITransformation: a transformation is known by a key of its parameters. */
namespace FFImageLoading.Work
{
    public interface ITransformation
    {
        /// <summary>Names the transformation and its parameters; part of a cache key.</summary>
        string Key { get; }
    }
}
