/*
 * Stand-in for the ModernHttpClient package: NativeMessageHandler, which on the phone sends
 * requests through the platform's HTTP stack. Here it is the .NET handler, set up like the
 * native ones: compressed responses are unpacked and cookies are kept.
 */
using System.Net;
using System.Net.Http;

namespace ModernHttpClient
{
    public class NativeMessageHandler : HttpClientHandler
    {
        public NativeMessageHandler()
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            UseCookies = true;
        }
    }
}
