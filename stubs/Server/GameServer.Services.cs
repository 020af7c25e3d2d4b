// Stand-in for the web services around the game server (written for this project): the app's
// minimum version, the server's clock, the A/B test manifest, the files of a published remote
// config release, the telemetry collector and the gist upload of error logs. Settings
// (environment variables, read at start): GAME_SERVER_MIN_VERSION, GAME_SERVER_CLOCK_OFFSET
// (hours the server's clock is ahead), GAME_SERVER_AB_TESTS (a JSON list of tests),
// GAME_SERVER_CONFIG_DIR and GAME_SERVER_CONFIG_VERSION (the published release's folder and version).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    public sealed partial class GameServer
    {
        static string Setting(string name) { return Environment.GetEnvironmentVariable(name); }

        /// <summary>The lowest app version that may still play.</summary>
        public string MinVersion { get; set; } = Setting("GAME_SERVER_MIN_VERSION") ?? "1.0.0";

        /// <summary>How far the server's clock (the Date header and /time) is ahead of this machine's.</summary>
        public TimeSpan ClockOffset { get; set; } = TimeSpan.FromHours(double.Parse(Setting("GAME_SERVER_CLOCK_OFFSET") ?? "0", System.Globalization.CultureInfo.InvariantCulture));
        DateTime Now { get { return DateTime.UtcNow + ClockOffset; } }

        /// <summary>The A/B tests of the manifest: {id, version, min_install_version, groups: [{group, p}]}.</summary>
        public JsonArray AbTests { get; } = (JsonArray)JsonNode.Parse(Setting("GAME_SERVER_AB_TESTS") ?? "[]");

        /// <summary>The folder holding the files of the published config release.</summary>
        public string ConfigReleaseFolder { get; set; } = Setting("GAME_SERVER_CONFIG_DIR");

        /// <summary>Each telemetry event received, as the JSON object the client sent.</summary>
        public ConcurrentQueue<JsonElement> Telemetry { get; } = new ConcurrentQueue<JsonElement>();

        /// <summary>The gists posted, by id: their description and the content of each file.</summary>
        public ConcurrentDictionary<string, JsonElement> Gists { get; } = new ConcurrentDictionary<string, JsonElement>();

        void MapServiceRoutes()
        {
            if (int.TryParse(Setting("GAME_SERVER_CONFIG_VERSION"), out var version)) PublishedConfigVersion = version;
            app.Use((ctx, next) =>
            {
                ctx.Response.OnStarting(() => { ctx.Response.Headers.Date = Now.ToString("r"); return Task.CompletedTask; });
                return next();
            });
            app.MapGet("/config.example/info_android.json", () => Results.Json(new JsonObject { ["MinVersion"] = MinVersion }));
            app.MapGet("/config.example/wordgame/ab_manifest.json", () => Results.Json(new JsonObject { ["check_interval"] = 86400, ["tests"] = AbTests.DeepClone() }));
            app.MapGet("/config.example/wordgame/release/{file}", (string file) =>
            {
                var path = ConfigReleaseFolder == null ? null : Path.Combine(ConfigReleaseFolder, Path.GetFileName(file));
                return path != null && File.Exists(path) ? Results.Text(File.ReadAllText(path)) : Results.NotFound();
            });
            app.MapGet("/phantasm.telemetry.example/a/{appId}", (HttpContext ctx) =>
            {
                var data = ctx.Request.QueryString.Value.TrimStart('?').Replace('-', '+').Replace('_', '/');
                Telemetry.Enqueue(JsonDocument.Parse(Convert.FromBase64String(data)).RootElement.Clone());
                return Results.Text("");
            });
            app.MapPost("/api.github.com/gists", async (HttpContext ctx) =>
            {
                var gist = (await JsonDocument.ParseAsync(ctx.Request.Body)).RootElement.Clone();
                var id = Guid.NewGuid().ToString("N");
                Gists[id] = gist;
                return Results.Json(new { id, html_url = "https://gist.github.com/" + id }, statusCode: 201);
            });
        }
    }
}
