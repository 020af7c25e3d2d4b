// Stand-in for the game server's versus routes (written for this project): nicknames (each one
// player's; one with a banned word refused as offensive), challenges, responses, leaderboards and
// the challenger's reward claim, and the gift code claim (a held code once for each player),
// computed from the requests and the state kept. Settings, read at each request: GAME_SERVER_DIR, a
// folder where the state outlives one run (versus.json; unset, it stays in memory);
// GAME_CHALLENGE_SECONDS, how long a challenge runs from its post (default a day). The ?sig= suffix
// is not checked.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    public sealed class VersusServer
    {
        public const string StateFolderSetting = "GAME_SERVER_DIR";
        public const string ChallengeSecondsSetting = "GAME_CHALLENGE_SECONDS";
        const int PageSize = 10;

        public class Entry { public string Player { get; set; } public int Score { get; set; } public string Madlib { get; set; } public string BearSkin { get; set; } }

        public class Challenge
        {
            public string Id { get; set; }
            public string EventId { get; set; }
            public int Seed { get; set; }
            public string MadlibClass { get; set; }
            public string Link { get; set; }
            public DateTime Posted { get; set; }
            public bool IsRewarded { get; set; }
            /// <summary>The challenger's entry first, then the responses in the order they came.</summary>
            public List<Entry> Entries { get; set; } = new List<Entry>();
        }

        public class State
        {
            public Dictionary<string, string> Nicks { get; set; } = new Dictionary<string, string>();
            public List<Challenge> Challenges { get; set; } = new List<Challenge>();
            /// <summary>The gift codes each player has redeemed.</summary>
            public Dictionary<string, List<string>> Redeemed { get; set; } = new Dictionary<string, List<string>>();
        }

        readonly State memory = new State();
        /// <summary>The state of the request being answered: the folder's, read at each request, else the one in memory.</summary>
        State state;

        static DateTime EndOf(Challenge c)
        {
            return c.Posted.AddSeconds(int.TryParse(Environment.GetEnvironmentVariable(ChallengeSecondsSetting), out int seconds) ? seconds : 86400);
        }

        static bool IsLive(Challenge c) { return EndOf(c) > DateTime.UtcNow; }

        /// <summary>UTC without a zone, as the client parses it into a time it compares with UtcNow.</summary>
        static string Time(DateTime t) { return t.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }

        string Nick(string player) { return player != null && state.Nicks.TryGetValue(player, out var n) ? n : null; }

        Challenge Find(string id) { return state.Challenges.FirstOrDefault(c => c.Id == id); }

        /// <summary>Entries by score, best first; a responder who ties ranks above the challenger.</summary>
        static List<Entry> Ranked(Challenge c) { return c.Entries.OrderByDescending(e => e.Score).ThenBy(e => e == c.Entries[0] ? 1 : 0).ToList(); }

        object EntryJson(Entry e) { return new { responding_player_id = e.Player, nick = Nick(e.Player), score = e.Score.ToString(CultureInfo.InvariantCulture), madlib = e.Madlib, bear_skin = e.BearSkin }; }

        object Page(Challenge c, int offset) { return c.Entries.Skip(offset).Take(PageSize).Select(EntryJson).ToArray(); }

        static async Task<JsonElement> Body(HttpRequest req) { return (await JsonDocument.ParseAsync(req.Body)).RootElement.Clone(); }

        static string Str(JsonElement j, string name) { return j.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null; }

        static int Int(JsonElement j, string name) { return j.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0; }

        /// <summary>Maps the versus routes and the claim of the gift codes held under the game server's root.</summary>
        public static void Map(WebApplication app, string root, IDictionary<string, JsonObject> giftCodes)
        {
            var v = new VersusServer();
            app.MapPost(root + "/player", async (HttpRequest r) => { var b = await Body(r); return v.Locked(() => v.SetNick(Str(b, "player_id"), Str(b, "nick"))); });
            app.MapGet(root + "/challenge/active_for_player/{uid}", (string uid) => v.Locked(() => v.ActiveFor(uid)));
            app.MapGet(root + "/challenge/history/{uid}", (string uid) => v.Locked(() => Results.Json(new
            {
                challenges = v.state.Challenges.Where(c => c.Entries[0].Player == uid).Select(c => c.Id).Reverse().ToArray(),
                responses = v.state.Challenges.Where(c => c.Entries.Skip(1).Any(e => e.Player == uid)).Select(c => c.Id).Reverse().ToArray()
            })));
            app.MapPost(root + "/challenges", async (HttpRequest r) => { var b = await Body(r); return v.Locked(() => v.Summaries(b)); });
            app.MapPost(root + "/challenge", async (HttpRequest r) => { var b = await Body(r); return v.Locked(() => v.Post(b)); });
            app.MapPost(root + "/challenge/update", async (HttpRequest r) => { var b = await Body(r); return v.Locked(() => v.Update(b, (c, e) => { e.Madlib = Str(b, "madlib"); e.BearSkin = Str(b, "bear_skin"); c.MadlibClass = Str(b, "madlib_class"); }, true)); });
            app.MapPost(root + "/challenge/link", async (HttpRequest r) => { var b = await Body(r); return v.Locked(() => v.Update(b, (c, e) => c.Link = Str(b, "link"), true)); });
            app.MapPost(root + "/challenge/response/update", async (HttpRequest r) => { var b = await Body(r); return v.Locked(() => v.Update(b, (c, e) => { e.Madlib = Str(b, "madlib"); e.BearSkin = Str(b, "bear_skin"); }, false)); });
            app.MapGet(root + "/challenge/{id}", (string id) => v.Locked(() => v.Details(id)));
            app.MapGet(root + "/challenge/responses/{id}/{offset:int}", (string id, int offset) => v.Locked(() => v.Find(id) is Challenge c ? Results.Json(v.Page(c, offset)) : Results.NotFound()));
            app.MapGet(root + "/challenge/playable/{id}/{uid}", (string id, string uid) => v.Locked(() =>
            {
                var why = WhyNotPlayable(v.Find(id), uid);
                return Results.Json(new { success = why == null, reason = why ?? "" });
            }));
            app.MapGet(root + "/challenge/random/{uid}", (string uid) => v.Locked(() =>
            {
                var open = v.state.Challenges.Where(c => IsLive(c) && c.Entries.All(e => e.Player != uid)).ToList();
                return Results.Json(new { challenge_id = open.Count == 0 ? null : open[Random.Shared.Next(open.Count)].Id });
            }));
            app.MapPost(root + "/challenge/response", async (HttpRequest r) => { var b = await Body(r); return v.Locked(() => v.Respond(b)); });
            app.MapPost(root + "/challenge/leaderboard", async (HttpRequest r) => { var b = await Body(r); return v.Locked(() => v.Leaderboard(b)); });
            app.MapPost(root + "/challenge/claim_rewards", async (HttpRequest r) => { var b = await Body(r); return v.Locked(() => v.Claim(b)); });
            app.MapPost(root + "/gifting/claim", async (HttpRequest r) => { var b = await Body(r); return v.Locked(() => v.Redeem(giftCodes, Str(b, "code"), Str(b, "player_id"))); });
        }

        IResult Locked(Func<IResult> handle)
        {
            lock (memory)
            {
                var dir = Environment.GetEnvironmentVariable(StateFolderSetting);
                var file = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "versus.json");
                state = file == null ? memory : File.Exists(file) ? JsonSerializer.Deserialize<State>(File.ReadAllText(file)) : new State();
                var result = handle();
                if (file != null) File.WriteAllText(file, JsonSerializer.Serialize(state));
                return result;
            }
        }

        /// <summary>Words that no nickname may hold.</summary>
        static readonly List<string> BannedWords = new List<string> { "idiot", "stupid", "loser" };

        /// <summary>A name another player holds is refused, as is one with a banned word (the answer says offensive).</summary>
        IResult SetNick(string player, string nick)
        {
            if (BannedWords.Any(w => nick.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) return Results.Text("nick already exists (offensive)");
            if (state.Nicks.Any(n => n.Key != player && string.Equals(n.Value, nick, StringComparison.OrdinalIgnoreCase))) return Results.Text("nick already exists");
            state.Nicks[player] = nick;
            return Results.Text("");
        }

        IResult ActiveFor(string uid)
        {
            var own = state.Challenges.Where(c => c.Entries[0].Player == uid).ToList();
            var live = own.LastOrDefault(IsLive);
            return Results.Json(new
            {
                active = live != null,
                challenge_id = live?.Id,
                end_time = live == null ? null : Time(EndOf(live)),
                is_reward_available = own.Any(c => !IsLive(c) && !c.IsRewarded)
            });
        }

        IResult Summaries(JsonElement b)
        {
            var player = Str(b, "wrt_player_id");
            var result = new Dictionary<string, object>();
            foreach (var id in b.GetProperty("challenges").EnumerateArray().Select(i => i.GetString()))
            {
                var c = Find(id);
                if (c == null) continue;
                var ranked = Ranked(c);
                var ours = ranked.FirstOrDefault(e => e.Player == player);
                result[id] = new
                {
                    challenging_player_id = c.Entries[0].Player,
                    challenging_player_nic = Nick(c.Entries[0].Player),
                    response_count = c.Entries.Count,
                    wrt_player_score = ours?.Score ?? 0,
                    wrt_player_pos = ours == null ? ranked.Count : ranked.IndexOf(ours),
                    end_time = Time(EndOf(c)),
                    is_rewarded = c.IsRewarded
                };
            }
            return Results.Json(result);
        }

        IResult Post(JsonElement b)
        {
            var c = new Challenge
            {
                Id = (state.Challenges.Count + 1).ToString(CultureInfo.InvariantCulture),
                EventId = Str(b, "event_id"),
                Seed = Int(b, "seed"),
                Posted = DateTime.UtcNow
            };
            c.Entries.Add(new Entry { Player = Str(b, "player_id"), Score = Int(b, "score") });
            state.Challenges.Add(c);
            return Results.Json(new { challenge_id = c.Id });
        }

        /// <summary>Changes a challenge and the entry of its challenger, or of the responder the body names.</summary>
        IResult Update(JsonElement b, Action<Challenge, Entry> change, bool isChallenger)
        {
            var c = Find(Str(b, "challenge_id"));
            var e = c == null ? null : isChallenger ? c.Entries[0] : c.Entries.Skip(1).FirstOrDefault(x => x.Player == Str(b, "responding_player_id"));
            if (e == null) return Results.NotFound();
            change(c, e);
            return Results.Text("");
        }

        IResult Details(string id)
        {
            var c = Find(id);
            if (c == null) return Results.NotFound();
            var challenger = c.Entries[0];
            return Results.Json(new
            {
                event_id = c.EventId,
                score = challenger.Score.ToString(CultureInfo.InvariantCulture),
                seed = c.Seed.ToString(CultureInfo.InvariantCulture),
                is_rewarded = c.IsRewarded ? "1" : "0",
                madlib = challenger.Madlib,
                madlib_class = c.MadlibClass,
                bear_skin = challenger.BearSkin,
                player_id = challenger.Player,
                player_nick = Nick(challenger.Player),
                player_rank = Ranked(c).IndexOf(challenger),
                challenge_response_count = c.Entries.Count,
                end_time = Time(EndOf(c)),
                link = c.Link,
                responses = Page(c, 0)
            });
        }

        /// <summary>Null when the player may respond; the client shows the reason after "because".</summary>
        static string WhyNotPlayable(Challenge c, string uid)
        {
            if (c == null) return "it does not exist";
            if (!IsLive(c)) return "it has ended";
            if (c.Entries.Skip(1).Any(e => e.Player == uid)) return "you have already responded to it";
            return null;
        }

        IResult Respond(JsonElement b)
        {
            var c = Find(Str(b, "challenge_id"));
            var player = Str(b, "responding_player_id");
            var why = c != null && c.Entries[0].Player == player ? "it is your own" : WhyNotPlayable(c, player);
            if (why != null) return Results.BadRequest(why);
            c.Entries.Add(new Entry { Player = player, Score = Int(b, "score") });
            return Results.Text("");
        }

        IResult Leaderboard(JsonElement b)
        {
            var c = Find(Str(b, "challenge_id"));
            if (c == null) return Results.NotFound();
            var ranked = Ranked(c);
            int rank = ranked.FindIndex(e => e.Player == Str(b, "player_id"));
            if (rank < 0) rank = ranked.Count;
            // The player's neighbours start one rank above the player.
            int start = rank - 1;
            object Row(Entry e) { return new { nick = Nick(e.Player), id = e.Player, score = e.Score }; }
            return Results.Json(new
            {
                leaders = ranked.Take(3).Select(Row).ToArray(),
                neighbours_start_rank = start,
                neighbours = ranked.Skip(Math.Max(0, start)).Take(rank < ranked.Count ? rank + 2 - Math.Max(0, start) : 0).Select(Row).ToArray(),
                board_size = ranked.Count
            });
        }

        /// <summary>The challenger's reward: once the challenge has ended, once.</summary>
        IResult Claim(JsonElement b)
        {
            var c = Find(Str(b, "challenge_id"));
            if (c == null || c.Entries[0].Player != Str(b, "player_id")) return Results.NotFound();
            if (IsLive(c)) return Results.BadRequest("the challenge has not ended");
            if (c.IsRewarded) return Results.BadRequest("already claimed");
            c.IsRewarded = true;
            return Results.Text("");
        }

        /// <summary>A held code's gifts ({coins, bears: {name: level}, chapter}), once for each player.</summary>
        IResult Redeem(IDictionary<string, JsonObject> codes, string code, string player)
        {
            if (!codes.TryGetValue(code, out var gifts)) return Results.Text("unknown code", statusCode: 404);
            var redeemed = state.Redeemed.TryGetValue(player, out var r) ? r : state.Redeemed[player] = new List<string>();
            if (redeemed.Contains(code)) return Results.Text("already redeemed", statusCode: 409);
            redeemed.Add(code);
            return Results.Json(gifts);
        }
    }
}
