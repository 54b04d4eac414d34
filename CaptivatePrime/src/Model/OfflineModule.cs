/*
 * A plain data record for one downloadable content item used offline: its ids, URLs, size, content
 * type and zip or box flags. It raises no change events and does no validation.
 */
namespace CaptivatePrime.Model
{
    public class OfflineModule
    {
        public string LoResourceId { get; set; }
        public string InternalResourceId { get; set; }
        public string ResourceId { get; set; }
        public string ContentUrl { get; set; }
        public string DownloadUrl { get; set; }
        public long ContentSize { get; set; }
        public string ContentType { get; set; }
        public bool IsZip { get; set; }
        public bool IsBoxContent { get; set; }
        public string Location { get; set; }
        public string ContentStructureInfo { get; set; }
    }
}
