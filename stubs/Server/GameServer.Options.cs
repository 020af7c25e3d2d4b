// Stand-in for the news host, the newsletter list and the game server's gift codes and upsell mail
// (written for this project). An upsell mail is logged (stderr, unless GAME_QUIET is set) with the
// link that the link service made for it (UpsellLink, which the host sets). The news file is YAML:
// "code:", the checksum of the text from "news:" on, which the host works out with the game's own
// reader (NewsCode), then "news:", the cards held, newest first. Setting (environment variable,
// read at start): GAME_SERVER_NEWS, a JSON list of more news cards. The "?sig=" of the game
// server's requests is not checked.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    public sealed partial class GameServer
    {
        const string HeldNews = "[{\"id\": 1, \"elements\": [{\"text\": \"Welcome! Spell words to grow your bears.\"}]}," +
            " {\"id\": 2, \"elements\": [{\"centeredText\": \"Chapter 2\"}, {\"text\": \"The Mountain Top waits for you.\"}], \"reward\": {\"coins\": 50}}]";

        /// <summary>The news cards: {id, elements: [{text | centeredText | button, url}], reward: {coins}}.</summary>
        public JsonArray News { get; } = new JsonArray(((JsonArray)JsonNode.Parse(HeldNews))
            .Concat((JsonArray)JsonNode.Parse(Setting("GAME_SERVER_NEWS") ?? "[]")).Select(c => c.DeepClone()).ToArray());

        /// <summary>The checksum of the news text, as the game computes it; the host sets it.</summary>
        public Func<string, string> NewsCode { get; set; }

        /// <summary>The gift codes held, each {coins, bears: {name: level}, chapter}; VersusServer answers their claim.</summary>
        public ConcurrentDictionary<string, JsonObject> GiftCodes { get; } = new ConcurrentDictionary<string, JsonObject>
        {
            ["BEARHUG"] = (JsonObject)JsonNode.Parse("{\"coins\": 200, \"bears\": {\"Star Bear\": 2}, \"chapter\": 1}"),
        };

        /// <summary>The newsletter sign-ups received ({email, source}).</summary>
        public ConcurrentQueue<JsonElement> NewsletterSignups { get; } = new ConcurrentQueue<JsonElement>();

        /// <summary>The link service's link for an upsell link's data; the host sets it.</summary>
        public Func<Dictionary<string, object>, string> UpsellLink { get; set; }

        /// <summary>The upsell mails sent (to, text).</summary>
        public ConcurrentQueue<(string to, string text)> UpsellMails { get; } = new ConcurrentQueue<(string, string)>();

        void MapOptionsRoutes()
        {
            app.MapGet("/news.example/{game}/news_version2.bytes", () =>
            {
                var cards = News.OrderByDescending(c => (int)c["id"]).Select(c => c.ToJsonString());
                var text = "news: [" + string.Join(", ", cards) + "]\n";
                return Results.Text("code: " + NewsCode?.Invoke(text) + "\n" + text);
            });
            app.MapPost("/kvs.newsletter.example/kvs/newsletter", async (HttpContext ctx) =>
            {
                var entry = (await JsonDocument.ParseAsync(ctx.Request.Body)).RootElement.Clone();
                if (!entry.TryGetProperty("email", out _)) return Results.BadRequest();
                NewsletterSignups.Enqueue(entry);
                return Results.Text("");
            });
            app.MapPost(Backend + "/upsell", async (HttpContext ctx) =>
            {
                var mail = (await JsonDocument.ParseAsync(ctx.Request.Body)).RootElement;
                if (!mail.TryGetProperty("to", out var to) || !mail.TryGetProperty("progress", out var progress)) return Results.BadRequest();
                var link = UpsellLink(new Dictionary<string, object> { ["progress"] = progress.GetString(), ["email"] = to.GetString(), ["$one_time_use"] = "true" });
                var text = "Your bears are waiting! Open this link on your phone or tablet to get the full game with your progress: " + link;
                UpsellMails.Enqueue((to.GetString(), text));
                if (Setting("GAME_QUIET") == null) Console.Error.WriteLine("[Server] mail to " + to.GetString() + ": " + text);
                return Results.Text("");
            });
        }
    }
}
