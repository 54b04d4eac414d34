/* Stand-in for FFImageLoading.Work.TaskParameter: the builder that one image load is described with
   (source, retries, down-sampling, transformations) and that runs the load. */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FFImageLoading.Work
{
    public class TaskParameter
    {
        internal enum SourceKind
        {
            Url,
            File,
            CompiledResource
        }

        readonly ImageService service;
        readonly List<ITransformation> transformations = new List<ITransformation>();

        internal TaskParameter(ImageService service, SourceKind kind, string path)
        {
            this.service = service;
            Kind = kind;
            Path = path;
        }

        internal SourceKind Kind { get; }

        /// <summary>The URL, file path or resource name to load.</summary>
        public string Path { get; }

        public int RetryCount { get; private set; }

        public int RetryDelay { get; private set; }

        public int DownSampleWidth { get; private set; }

        public int DownSampleHeight { get; private set; }

        public bool? DownSampleUpscale { get; private set; }

        public IReadOnlyList<ITransformation> Transformations => transformations;

        /// <summary>The memory cache key: the source and the transformations' keys.</summary>
        public string Key => Kind + ":" + Path
            + string.Concat(transformations.Select(t => ";" + t.Key));

        public TaskParameter Retry(int retryCount = 0, int millisecondDelay = 0)
        {
            RetryCount = retryCount;
            RetryDelay = millisecondDelay;
            return this;
        }

        public TaskParameter DownSample(int width = 0, int height = 0, bool? upscale = null)
        {
            DownSampleWidth = width;
            DownSampleHeight = height;
            DownSampleUpscale = upscale;
            return this;
        }

        public TaskParameter Transform(ITransformation transformation)
        {
            transformations.Add(transformation);
            return this;
        }

        /// <summary>
        /// Loads the image and returns a fresh stream over its bytes. No image codec is at hand, so
        /// the bytes are the source's own (a PNG source gives PNG) and are not re-encoded.
        /// </summary>
        public async Task<Stream> AsPNGStreamAsync()
        {
            byte[] bytes = await service.LoadAsync(this).ConfigureAwait(false);
            return new MemoryStream(bytes, false);
        }
    }
}
