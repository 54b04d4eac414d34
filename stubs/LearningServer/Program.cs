/*
 * Stand-in of the learning-management server that the app talks to: an ASP.NET Core server on
 * 127.0.0.1 only, answering the app's API (sign-in, user and account, learning objects) from the
 * data file beside it (data.json), with changes kept in memory. Run it with
 * `dotnet run --project stubs/LearningServer [PORT | --port PORT] [--data FILE]` (port 0 or none:
 * a free one); tests start it in-process with LearningServerHost.Start(port, dataFile).
 */
using System;
using System.IO;
using System.Linq;
using System.Net;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LearningServer
{
    /// <summary>
    /// A running server: its base URL (http://127.0.0.1:PORT), its state, and Stop.
    /// </summary>
    public sealed class LearningServerHost : IDisposable
    {
        readonly WebApplication app;
        bool stopped;

        public string BaseUrl { get; }

        public int Port => new Uri(BaseUrl).Port;

        public LearningState State { get; }

        LearningServerHost(WebApplication app, LearningState state, string baseUrl)
        {
            this.app = app;
            State = state;
            BaseUrl = baseUrl;
        }

        /// <summary>
        /// Starts a server on 127.0.0.1 (port 0: a free one) with the data file (default: data.json
        /// beside the assembly) and returns once it listens.
        /// </summary>
        public static LearningServerHost Start(int port = 0, string dataFile = null)
        {
            var state = new LearningState(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.UseKestrel(o =>
            {
                o.Listen(IPAddress.Loopback, port);
                o.Listen(IPAddress.Loopback, 0, secure => secure.UseHttps(Video.Certificate()));
            });
            var app = builder.Build();
            app.Use((c, next) => Rewrite.Run(c, state, next));
            app.UseRouting();
            SignIn.Map(app, state);
            AppStart.Map(app, state);
            LearningObjects.Map(app, state);
            Catalog.Map(app, state);
            Submission.Map(app, state);
            SocialSearch.Map(app, state);
            Posting.Map(app, state);
            Social.Map(app, state);
            Push.Map(app, state);
            Offline.Map(app, state);
            Qr.Map(app, state);
            Home.Map(app, state);
            Course.Map(app, state);
            Video.Map(app, state);
            app.MapFallback((HttpContext c) =>
            {
                Console.Error.WriteLine("LearningServer: not served: " + c.Request.Method + " " + c.Request.Path + c.Request.QueryString);
                return Web.Error(c, 404, "NOT_FOUND", "Not served: " + c.Request.Method + " " + c.Request.Path);
            });
            app.StartAsync().GetAwaiter().GetResult();
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First(a => a.StartsWith("http:"));
            return new LearningServerHost(app, state, "http://127.0.0.1:" + new Uri(address).Port);
        }

        /// <summary>
        /// Blocks until the server is stopped: by Stop, Ctrl+C or SIGTERM.
        /// </summary>
        public void WaitForShutdown()
        {
            app.WaitForShutdown();
        }

        public void Stop()
        {
            if (stopped) return;
            stopped = true;
            app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
        }

        public void Dispose()
        {
            Stop();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 0;
            string dataFile = null;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--data" && i + 1 < args.Length) dataFile = args[++i];
                else if (int.TryParse(args[i], out var number)) port = number;
            }
            using var host = LearningServerHost.Start(port, dataFile);
            Console.WriteLine("Listening on " + host.BaseUrl);
            host.WaitForShutdown();
            return 0;
        }
    }
}
