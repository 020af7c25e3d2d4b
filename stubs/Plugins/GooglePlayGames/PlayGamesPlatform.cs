// Sign-in stand-in for the Google Play Games SDK (written for this project): PlayGamesPlatform with a local user that always signs in, reports kept in memory, and saved games kept as files.
using System;
using System.Collections.Generic;
using GooglePlayGames.BasicApi;
using GooglePlayGames.BasicApi.SavedGame;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using UnityEngine.StandIn;

namespace GooglePlayGames
{
    public class PlayGamesPlatform : ISocialPlatform
    {
        static PlayGamesPlatform s_instance;

        /// <summary>Scores reported while signed in, in order.</summary>
        public static readonly List<(string leaderboardID, long score)> ReportedScores = new List<(string, long)>();
        /// <summary>Achievement progress reported while signed in, in order.</summary>
        public static readonly List<(string achievementID, double progress)> ReportedProgress = new List<(string, double)>();
        /// <summary>Leaderboard screens asked for, in order; null stands for the screen of all leaderboards.</summary>
        public static readonly List<string> ShownLeaderboards = new List<string>();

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
            if (ok) ReportedProgress.Add((achievementID, progress));
            Callbacks.Post(callback, ok);
        }

        public void ReportScore(long score, string board, Action<bool> callback)
        {
            bool ok = user.authenticated;
            if (ok) ReportedScores.Add((board, score));
            Callbacks.Post(callback, ok);
        }

        public void ShowLeaderboardUI() { ShowLeaderboardUI(null); }

        public void ShowLeaderboardUI(string leaderboardId)
        {
            if (!user.authenticated) { Debug.LogError("PlayGamesPlatform: ShowLeaderboardUI while not signed in"); return; }
            ShownLeaderboards.Add(leaderboardId);
            Debug.Log("PlayGamesPlatform: ShowLeaderboardUI " + (leaderboardId ?? "(all)"));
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
