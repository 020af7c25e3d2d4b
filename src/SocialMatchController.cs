/*
 * Reports match results to the platform leaderboards and opens the leaderboard for a game mode.
 * Start subscribes to AlphaGame's MatchCompleted event, and OnDestroy unsubscribes if the game
 * singleton still exists. Each completed match can submit up to two scores: the unlocked-bear
 * count and the final score for that mode's leaderboard. Mode IDs are resolved through the
 * serialized LeaderboardMap list, and each map picks its Google or Game Center ID from the runtime
 * platform.
 */
using GooglePlayGames;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SocialPlatforms;

class SocialMatchController : MonoBehaviour {
    [SerializeField]
    List<LeaderboardMap> leaderboardIDs = default(List<LeaderboardMap>);
    [SerializeField]
    LeaderboardMap bearCountLeaderboard;

    /// <summary>
    /// A mode has a leaderboard only if some map entry matches its ID, compared without regard to
    /// case.
    /// </summary>
    public bool IsLeaderboardAvailableFor(string modeID) {
        return FindLeaderboardMapFor(modeID) != null;
    }

    /// <summary>
    /// Expects a map entry for modeID, since a null result is dereferenced. Also expects
    /// Social.Active to be a PlayGamesPlatform, and always opens the Google ID.
    /// </summary>
    public void ShowSpecificLeaderboardFor(string modeID) {
        var leader = FindLeaderboardMapFor(modeID);
        var plat = (PlayGamesPlatform)Social.Active;
        plat.ShowLeaderboardUI(leader.GoogleLeaderboardID);
    }

    void Start() {
        SingletonBehaviour<AlphaGame>.Instance.MatchCompleted += OnCompletedMatch;
    }

    void OnDestroy() {
        if (SingletonBehaviour<AlphaGame>.HasInstance) {
            SingletonBehaviour<AlphaGame>.Instance.MatchCompleted -= OnCompletedMatch;
        }
    }

    void OnCompletedMatch(int finalScore, MatchRewardsCard.Reward reward, MatchRewardTier tier, AlphaMatchDefinition matchDef) {
        var modeToFind = matchDef.ID;
        // Nothing is submitted for signed-out players. Scores from that match are not queued for
        // later.
        if (!Social.localUser.authenticated) {
            return;
        }
        var bearLbID = bearCountLeaderboard.LeaderboardID;
        // The bear-count board is optional: an empty ID for the current platform skips that
        // submission. When set, it is reported after every match, whatever the mode.
        if (!string.IsNullOrEmpty(bearLbID)) {
            var bearCount = MetaGameService.Instance.UnlockedBears.Count;
            Social.ReportScore(bearCount, bearLbID, OnScoreSubmitted);
        }
        var leader = FindLeaderboardMapFor(modeToFind);
        if (leader != null) {
            Social.ReportScore(finalScore, leader.LeaderboardID, OnScoreSubmitted);
        }
    }

    void OnScoreSubmitted(bool isSuccess) {
        if (isSuccess) {
            Debug.Log("submitted score successfully");
        } else {
            Debug.Log("could not submit score");
        }
    }

    /// <summary>
    /// Linear scan that returns the first matching entry, so with duplicate mode IDs the earlier
    /// list entry wins. A null or unknown mode yields null.
    /// </summary>
    LeaderboardMap FindLeaderboardMapFor(string modeIDToFind) {
        foreach (var lb in leaderboardIDs) {
            if (string.Equals(modeIDToFind, lb.GameModeID, StringComparison.OrdinalIgnoreCase)) {
                return lb;
            }
        }
        return null;
    }

    [Serializable]
    class LeaderboardMap {
        public string GameModeID;
        public string GoogleLeaderboardID;
        public string GameCenterLeaderboardID;
        /// <summary>
        /// Android uses the Google ID and every other platform uses the Game Center ID. An entry
        /// can therefore be valid on one platform and empty on the other.
        /// </summary>
        public string LeaderboardID {
            get {
                return (Application.platform == RuntimePlatform.Android) ? GoogleLeaderboardID : GameCenterLeaderboardID;
            }
        }
    }
}
