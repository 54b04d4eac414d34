/* Stand-in for FFImageLoading.ImageService: starts image loads from a URL, a file or a resource
   compiled into the app, and keeps the loaded bytes in a memory cache until it is invalidated. */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using FFImageLoading.Config;
using FFImageLoading.Work;

namespace FFImageLoading
{
    public class ImageService
    {
        static readonly Lazy<ImageService> instance = new Lazy<ImageService>(() => new ImageService());
        static readonly HttpClient sharedClient = new HttpClient();
        static readonly string[] extensions = { "", ".png", ".jpg", ".jpeg", ".gif", ".svg" };

        /// <summary>
        /// Holds raw bytes with no size limit and nothing on disk, unlike FFImageLoading, which
        /// keeps decoded images in a bounded memory cache and downloads in a disk cache.
        /// </summary>
        readonly ConcurrentDictionary<string, byte[]> memoryCache = new ConcurrentDictionary<string, byte[]>();
        Configuration config = new Configuration();

        public static ImageService Instance => instance.Value;

        public void Initialize(Configuration configuration)
        {
            config = configuration ?? new Configuration();
        }

        /// <summary>Drops every image that the memory cache holds.</summary>
        public void InvalidateMemoryCache()
        {
            memoryCache.Clear();
        }

        public TaskParameter LoadUrl(string url)
        {
            return new TaskParameter(this, TaskParameter.SourceKind.Url, url);
        }

        public TaskParameter LoadFile(string filepath)
        {
            return new TaskParameter(this, TaskParameter.SourceKind.File, filepath);
        }

        public TaskParameter LoadCompiledResource(string resourceName)
        {
            return new TaskParameter(this, TaskParameter.SourceKind.CompiledResource, resourceName);
        }

        /// <summary>Returns the source's bytes from the memory cache, or reads them, retrying as asked.</summary>
        internal async Task<byte[]> LoadAsync(TaskParameter parameters)
        {
            if (memoryCache.TryGetValue(parameters.Key, out var cached))
            {
                return cached;
            }
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    var bytes = await ReadSourceAsync(parameters.Kind, parameters.Path).ConfigureAwait(false);
                    memoryCache[parameters.Key] = bytes;
                    return bytes;
                }
                catch (Exception ex)
                {
                    if (ex is OutOfMemoryException && config.ClearMemoryCacheOnOutOfMemory)
                    {
                        memoryCache.Clear();
                    }
                    if (attempt >= parameters.RetryCount)
                    {
                        throw;
                    }
                }
                await Task.Delay(Math.Max(0, parameters.RetryDelay)).ConfigureAwait(false);
            }
        }

        async Task<byte[]> ReadSourceAsync(TaskParameter.SourceKind kind, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("No image source was given.");
            }
            switch (kind)
            {
                case TaskParameter.SourceKind.Url:
                    return await (config.HttpClient ?? sharedClient).GetByteArrayAsync(path).ConfigureAwait(false);
                case TaskParameter.SourceKind.File:
                    return await File.ReadAllBytesAsync(path).ConfigureAwait(false);
                default:
                    return await ReadCompiledResourceAsync(path).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A compiled resource is looked for as a file beside the app (also under Resources/drawable
        /// and Resources), then as a manifest resource of a loaded assembly, with or without an
        /// image extension.
        /// </summary>
        static async Task<byte[]> ReadCompiledResourceAsync(string name)
        {
            // The name is looked for among files and manifest resources, unlike FFImageLoading on
            // Android, which looks it up among the app's Android drawable resources.
            string baseDir = AppContext.BaseDirectory;
            string[] dirs =
            {
                baseDir, Path.Combine(baseDir, "Resources", "drawable"), Path.Combine(baseDir, "Resources")
            };
            foreach (var dir in dirs)
            {
                foreach (var ext in extensions)
                {
                    string file = Path.Combine(dir, name + ext);
                    if (File.Exists(file))
                    {
                        return await File.ReadAllBytesAsync(file).ConfigureAwait(false);
                    }
                }
            }
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                foreach (var ext in extensions)
                {
                    string wanted = name + ext;
                    string match = assembly.GetManifestResourceNames().FirstOrDefault(r =>
                        r.Equals(wanted, StringComparison.OrdinalIgnoreCase)
                        || r.EndsWith("." + wanted, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        using (var stream = assembly.GetManifestResourceStream(match))
                        using (var copy = new MemoryStream())
                        {
                            await stream.CopyToAsync(copy).ConfigureAwait(false);
                            return copy.ToArray();
                        }
                    }
                }
            }
            throw new FileNotFoundException("No compiled resource named " + name + " was found.", name);
        }
    }
}
