/* Stand-in for FFImageLoading.Transformations.CornersTransformation and CornerTransformType: rounds
   or cuts an image's corners; its key names the corner type. */
using FFImageLoading.Work;

namespace FFImageLoading.Transformations
{
    public enum CornerTransformType
    {
        AllRounded,
        AllCut
    }

    public class CornersTransformation : ITransformation
    {
        public CornerTransformType CornersTransformType { get; set; }

        public string Key => "CornersTransformation,type=" + CornersTransformType;
    }
}
