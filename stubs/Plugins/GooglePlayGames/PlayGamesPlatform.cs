// Sign-in stand-in for the Google Play Games SDK (written for this project): PlayGamesPlatform with a local user that always signs in, and the account's saved games, best scores and achievements kept as files in its cloud folder (StandIn.Plugins.AccountCloud).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GooglePlayGames.BasicApi;
using GooglePlayGames.BasicApi.SavedGame;
using StandIn.Plugins;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using UnityEngine.StandIn;

namespace GooglePlayGames
{
    public class PlayGamesPlatform : ISocialPlatform
    {
        static PlayGamesPlatform s_instance;

        // A new process starts signed out.
        static PlayGamesPlatform() { Frame.Cleared += () => { if (s_instance != null) s_instance.user.authenticated = false; }; }

        /// <summary>The account's best score on each leaderboard.</summary>
        public static Dictionary<string, long> Scores { get { return Read<long>("scores.json"); } }

        static Dictionary<string, T> Read<T>(string file)
        {
            var path = Path.Combine(AccountCloud.Folder("playgames"), file);
            return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, T>>(File.ReadAllText(path)) : new Dictionary<string, T>();
        }

        /// <summary>Keeps the higher of the kept and the given value.</summary>
        static void KeepBest<T>(string file, string id, T value) where T : IComparable<T>
        {
            var all = Read<T>(file);
            if (all.TryGetValue(id, out var kept) && kept.CompareTo(value) >= 0) return;
            all[id] = value;
            File.WriteAllText(Path.Combine(AccountCloud.Folder("playgames"), file), JsonSerializer.Serialize(all));
        }

        internal PlayGamesClientConfiguration configuration;
        readonly PlayGamesLocalUser user = new PlayGamesLocalUser();
        readonly FileSavedGameClient savedGameClient;

        PlayGamesPlatform(PlayGamesClientConfiguration configuration)
        {
            this.configuration = configuration;
            savedGameClient = new FileSavedGameClient(this);
        }

        public static PlayGamesPlatform Instance
        {
            get { return s_instance ?? (s_instance = new PlayGamesPlatform(new PlayGamesClientConfiguration())); }
        }

        public static void InitializeInstance(PlayGamesClientConfiguration configuration)
        {
            if (s_instance == null) s_instance = new PlayGamesPlatform(configuration);
            else s_instance.configuration = configuration;
        }

        /// <summary>Makes Play Games the platform behind UnityEngine.Social.</summary>
        public static PlayGamesPlatform Activate()
        {
            Social.Active = Instance;
            return Instance;
        }

        public ILocalUser localUser { get { return user; } }
        internal bool IsAuthenticated { get { return user.authenticated; } }

        public ISavedGameClient SavedGame { get { return savedGameClient; } }

        public void SignOut() { user.authenticated = false; }

        public void ReportProgress(string achievementID, double progress, Action<bool> callback)
        {
            bool ok = user.authenticated;
            if (ok) { KeepBest("achievements.json", achievementID, progress); Debug.Log("PlayGamesPlatform: achievement " + achievementID + " at " + progress); }
            Callbacks.Post(callback, ok);
        }

        public void ReportScore(long score, string board, Action<bool> callback)
        {
            bool ok = user.authenticated;
            if (ok) { KeepBest("scores.json", board, score); Debug.Log("PlayGamesPlatform: score " + score + " on " + board); }
            Callbacks.Post(callback, ok);
        }

        public void ShowLeaderboardUI() { ShowLeaderboardUI(null); }

        /// <summary>The leaderboard screen, logged: the board (all boards for null) with the account's best.</summary>
        public void ShowLeaderboardUI(string leaderboardId)
        {
            if (!user.authenticated) { Debug.LogError("PlayGamesPlatform: ShowLeaderboardUI while not signed in"); return; }
            var boards = Scores.Where(b => leaderboardId == null || b.Key == leaderboardId).Select(b => b.Key + ": " + b.Value + " (" + user.userName + ")");
            Debug.Log("PlayGamesPlatform: leaderboard " + (leaderboardId ?? "(all)") + " | " + string.Join(" | ", boards));
        }

        sealed class PlayGamesLocalUser : ILocalUser
        {
            public bool authenticated { get; internal set; }
            public string id { get { return "g07000000000000000001"; } }
            public string userName { get { return "Local Player"; } }

            /// <summary>Signs in; the user is signed in when the callback runs, at the end of the frame.</summary>
            public void Authenticate(Action<bool> callback)
            {
                Callbacks.Post(() => { authenticated = true; callback?.Invoke(true); });
            }

            /// <summary>The user has no friends here; succeeds when signed in.</summary>
            public void LoadFriends(Action<bool> callback) { Callbacks.Post(callback, authenticated); }
        }
    }

    /// <summary>Delivers SDK callbacks on the main loop at the end of the frame, as the SDK answers later rather than inside the call.</summary>
    internal static class Callbacks
    {
        internal static void Post<T>(Action<T> callback, T arg) { if (callback != null) Post(() => callback(arg)); }
        internal static void Post<T1, T2>(Action<T1, T2> callback, T1 a, T2 b) { if (callback != null) Post(() => callback(a, b)); }

        internal static void Post(Action action) { Frame.Later(action); }
    }
}
