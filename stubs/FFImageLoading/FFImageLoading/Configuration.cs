/* Stand-in for FFImageLoading.Config.Configuration: the settings handed to ImageService.Initialize. */
using System.Net.Http;

namespace FFImageLoading.Config
{
    public class Configuration
    {
        /// <summary>Empty the memory cache when a load runs out of memory.</summary>
        public bool ClearMemoryCacheOnOutOfMemory { get; set; }

        /// <summary>The client that LoadUrl downloads with; a shared one when null.</summary>
        public HttpClient HttpClient { get; set; }
    }
}
