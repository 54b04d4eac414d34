/*
 * What OfflineDataHandler answers for a request of the player: how it was answered (a stream, a
 * string, nothing to answer, an unknown or a failed lookup), the body and its mime type.
 */
using System.IO;

namespace CaptivatePrime.Droid
{
    public class OfflineResponse
    {
        public enum ResponseType
        {
            /// <summary>Nothing to answer here: the web view loads the address itself.</summary>
            None,
            /// <summary>The body is a file of the saved content, in Data.</summary>
            RawDataStream,
            /// <summary>The body is a saved server answer, in DataStr.</summary>
            String,
            /// <summary>The address is saved, but what it points to is missing.</summary>
            Unknown,
            /// <summary>The saved answer could not be read.</summary>
            Failure
        }

        public OfflineResponse(ResponseType response, string mimeType)
        {
            Response = response;
            MimeType = mimeType;
        }

        public ResponseType Response { get; }

        public string MimeType { get; }

        public Stream Data { get; set; }

        public string DataStr { get; set; }
    }
}
