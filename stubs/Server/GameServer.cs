// Stand-in for the game's server and the other web services the game calls (written for this
// project): one minimal API on 127.0.0.1, routes /<host>/<path>, each reply computed from the
// request and the state kept in memory.
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace StandIn.Server
{
    public sealed partial class GameServer : IAsyncDisposable
    {
        readonly WebApplication app;

        /// <summary>The base URL that the game's redirect setting points at.</summary>
        public string Url { get; private set; }

        GameServer(WebApplication app) { this.app = app; }

        /// <summary>Starts the server on a free port of 127.0.0.1.</summary>
        public static async Task<GameServer> StartAsync()
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            // Telemetry GETs carry a whole event (an error's stack trace too) in their query.
            builder.WebHost.ConfigureKestrel(o => { o.Limits.MaxRequestLineSize = 1 << 20; o.Limits.MaxRequestHeadersTotalSize = 1 << 20; });
            var app = builder.Build();
            var server = new GameServer(app);
            server.MapRoutes();
            server.MapServiceRoutes();
            server.MapPolaroidRoutes();
            server.MapOptionsRoutes();
            await app.StartAsync();
            server.Url = app.Urls is System.Collections.Generic.ICollection<string> urls ? System.Linq.Enumerable.First(urls) : null;
            return server;
        }

        /// <summary>The remote config release published on the config host; none (-1) until one is.</summary>
        public int PublishedConfigVersion { get; set; } = -1;

        /// <summary>The game backend's root path, under which the routes of the game server are.</summary>
        const string Backend = "/gamebackend.example/ab-server";

        void MapRoutes()
        {
            app.MapGet("/config.example/wordgame/header.json", () => Results.Json(new { release_version = PublishedConfigVersion, debug_version = PublishedConfigVersion }));
            // The connectivity check: an empty answer means online; the Date header carries the time.
            app.MapGet(Backend + "/ping", () => Results.Text(""));
            app.MapGet("/gamebackend.example/ping", () => Results.Text(""));
            app.MapGet(Backend + "/time", () => Results.Json(new { time = Now.ToString("o", CultureInfo.InvariantCulture) }));
            MapReceiptRoutes();
            VersusServer.Map(app, Backend, GiftCodes);
        }

        public async ValueTask DisposeAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }
}
