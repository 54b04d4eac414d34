/*
 * Plain holder for a video's id, name and list of sources, each with a src string and a size.
 */
using System.Collections.Generic;

namespace CaptivatePrime.Model
{
    public class BCVideoModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public IList<VideoSource> sources { get; set; }
    }

    public class VideoSource
    {
        public string src { get; set; }
        public long size { get; set; }
    }
}
