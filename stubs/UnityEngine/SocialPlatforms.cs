// Stand-in for Unity's Social API (written for this project): UnityEngine.Social forwarding to the active platform, the UnityEngine.SocialPlatforms interfaces the game uses, a local default platform, and GameCenterPlatform's banner switch.
using System;
using UnityEngine.SocialPlatforms;

namespace UnityEngine
{
    /// <summary>Entry point of the social API: every call goes to <see cref="Active"/>, the local platform until another is set.</summary>
    public static class Social
    {
        static ISocialPlatform s_active;

        public static ISocialPlatform Active
        {
            get { return s_active ?? (s_active = new Local()); }
            set { s_active = value; }
        }

        public static ILocalUser localUser { get { return Active.localUser; } }
        public static void ReportProgress(string achievementID, double progress, Action<bool> callback) { Active.ReportProgress(achievementID, progress, callback); }
        public static void ReportScore(long score, string board, Action<bool> callback) { Active.ReportScore(score, board, callback); }
    }
}

namespace UnityEngine.SocialPlatforms
{
    public interface ISocialPlatform
    {
        ILocalUser localUser { get; }
        void ReportProgress(string achievementID, double progress, Action<bool> callback);
        void ReportScore(long score, string board, Action<bool> callback);
        void ShowLeaderboardUI();
    }

    public interface IUserProfile
    {
        string userName { get; }
        string id { get; }
    }

    public interface ILocalUser : IUserProfile
    {
        bool authenticated { get; }
        void Authenticate(Action<bool> callback);
        void LoadFriends(Action<bool> callback);
    }

    public enum UserState { }

    public interface IAchievement { }
    public interface IAchievementDescription { }
    public interface ILeaderboard { }
    public interface IScore { }

    /// <summary>The platform Social starts with: its user signs in at once; reports succeed only when signed in and are not kept.</summary>
    public class Local : ISocialPlatform
    {
        sealed class LocalUser : ILocalUser
        {
            public bool authenticated { get; private set; }
            public string userName { get { return "Local User"; } }
            public string id { get { return "local-user"; } }
            public void Authenticate(Action<bool> callback) { authenticated = true; callback?.Invoke(true); }
            public void LoadFriends(Action<bool> callback) { callback?.Invoke(authenticated); }
        }

        readonly LocalUser user = new LocalUser();

        public ILocalUser localUser { get { return user; } }
        public void ReportProgress(string achievementID, double progress, Action<bool> callback) { callback?.Invoke(user.authenticated); }
        public void ReportScore(long score, string board, Action<bool> callback) { callback?.Invoke(user.authenticated); }
        public void ShowLeaderboardUI() { Debug.Log("Social (local): ShowLeaderboardUI"); }
    }
}

namespace UnityEngine.SocialPlatforms.GameCenter
{
    public class GameCenterPlatform
    {
        /// <summary>Whether Game Center would show its own banner when an achievement completes.</summary>
        public static void ShowDefaultAchievementCompletionBanner(bool value) { }
    }
}
