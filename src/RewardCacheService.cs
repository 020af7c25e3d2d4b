/*
 * Keeps an event's reward thresholds fixed across config updates by storing, per event ID, the
 * thresholds and config version first seen. FindRewardsForEvent applies the cached thresholds to
 * the event when its MinVersionAtBossRewardUnlock is above the cached version. It returns the
 * rewards unchanged when the cached version equals the current one. Otherwise it records a new
 * cache entry and calls the supplied save callback.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

public class RewardCacheService
{
    public RewardCacheService(Model newModelInstance, Action forceSave) {
        forceSaver = forceSave;
        modelInstance = newModelInstance;
    }

    public MatchRewardsCard[] FindRewardsForEvent(MatchEventCard ev, int currentConfigVersion) {
        Dictionary<string, Cache> allCaches = modelInstance.CacheByEventID;
        if (allCaches.ContainsKey(ev.ID)) {
            Cache cache = allCaches[ev.ID];
            if (ev.MinVersionAtBossRewardUnlock > cache.ConfigVersion) {
                Debug.Log("using cached rewards from version " + cache.ConfigVersion);
                // A longer reward list than the cache only logs an error; the extra lowest rewards
                // keep their config thresholds.
                if (ev.Rewards.Length > cache.RewardThresholds.Length) {
                    SingletonBehaviour<AlphaGame>.Instance.Raygunner.LogError("cannot fill increased reward count", string.Format("on ev {0} increased from {1} rewards on v{2} to {3} on v{4}", ev.ID, cache.RewardThresholds.Length, cache.ConfigVersion, ev.Rewards.Length, currentConfigVersion));
                }

                var cachedThreshold = cache.RewardThresholds.Length - 1;
                // Copies from the end so the highest tiers line up; example: 3 cached thresholds
                // and 4 rewards overwrite indices 3, 2 and 1 and leave index 0 as configured. The
                // event's cards are changed in place.
                for (int i = ev.Rewards.Length - 1; i >= 0 && cachedThreshold >= 0; i--)
                {
                    ev.Rewards[i].Above = cache.RewardThresholds[cachedThreshold];
                    cachedThreshold--;
                }

                ev.RewardVersion = cache.ConfigVersion;
                return ev.Rewards;
            }
            if (currentConfigVersion == cache.ConfigVersion) {
                Debug.Log("using rewards from current config");
                return ev.Rewards;
            }
        }
        // Reached for an unseen event or a version that neither branch above handles; the old
        // entry is replaced and a save is forced at once.
        allCaches[ev.ID] = new Cache(currentConfigVersion, ev.Rewards);
        forceSaver();
        Debug.Log("using rewards from new version " + currentConfigVersion);
        return ev.Rewards;
    }

    private Action forceSaver;
    private Model modelInstance;

    public class Cache {
        public Cache(int configVersion, IList<MatchRewardsCard> rewardsToClone) {
            CacheVersion = s_currentVersion;
            ConfigVersion = configVersion;
            // Copies only the Above values, so later edits to the cards do not change the cache.
            RewardThresholds = new int[rewardsToClone.Count];
            for (int i = 0; i < rewardsToClone.Count; i++)
                RewardThresholds[i] = rewardsToClone[i].Above;
        }

        public Cache() {
            CacheVersion = s_currentVersion;
            ConfigVersion = int.MinValue + 1;
        }

        internal static readonly int s_currentVersion = 1;
        public int CacheVersion;
        public int ConfigVersion;
        public int[] RewardThresholds;
    }

    public class Model {
        public Dictionary<string, Cache> CacheByEventID = new Dictionary<string, Cache>();
        public Dictionary<string, Cache> DebugCacheByEventID = new Dictionary<string, Cache>();
    }
}
