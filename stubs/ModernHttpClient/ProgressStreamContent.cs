/*
 * Stand-in for the ModernHttpClient package: ProgressStreamContent, an HttpContent that sends a
 * stream in chunks of bufferSize bytes and calls Progress after each chunk with the chunk's size,
 * the bytes sent so far and the bytes expected (-1 when the stream's length is unknown).
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ModernHttpClient
{
    public delegate void ProgressDelegate(long bytes, long totalBytes, long totalBytesExpected);

    public class ProgressStreamContent : HttpContent
    {
        private readonly Stream content;
        private readonly int bufferSize;
        private readonly long startPosition;

        public ProgressStreamContent(Stream stream, int bufferSize)
        {
            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bufferSize));
            }
            content = stream ?? throw new ArgumentNullException(nameof(stream));
            this.bufferSize = bufferSize;
            startPosition = stream.CanSeek ? stream.Position : 0;
        }

        public ProgressDelegate Progress { get; set; }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            return SerializeToStreamAsync(stream, context, CancellationToken.None);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context, CancellationToken cancellationToken)
        {
            // A resent request (a redirect, say) sends the whole stream again.
            if (content.CanSeek)
            {
                content.Position = startPosition;
            }
            long expected;
            if (!TryComputeLength(out expected))
            {
                expected = -1;
            }
            var buffer = new byte[bufferSize];
            long total = 0;
            int read;
            while ((read = await content.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                await stream.WriteAsync(buffer, 0, read, cancellationToken);
                total += read;
                Progress?.Invoke(read, total, expected);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            if (content.CanSeek)
            {
                length = content.Length - startPosition;
                return true;
            }
            length = 0;
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                content.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
