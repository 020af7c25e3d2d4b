/*
 * Provides weighted-draw helpers over arrays of rewards, and the full path from a reward tier to
 * one concrete reward. GetRewardFromTier builds orderings with LootTableSelector and selects a
 * loot table. It then opens the named bucket in OpenLootBuckets, draws by weight, and consumes the
 * drawn reward from the bucket. GetConcreteReward then expands bear macros and passes the result
 * to the bear database.
 */
using UnityEngine;

public static class RewardCollectionMethods
{
    /// <summary>
    /// Counts bear rewards. A reward that has both a bear and gold still counts.
    /// </summary>
    public static int CountNonCoinRewards(this MatchRewardsCard.Reward[] rewards)
    {
        int n = 0;
        for (int i = 0; i < rewards.Length; ++i)
        {
            if (rewards[i].IsBearReward)
            {
                ++n;
            }
        }

        return n;
    }

    /// <summary>
    /// An empty array counts as empty, and so does one where every weight is zero or less.
    /// </summary>
    public static bool IsEmpty(this MatchRewardsCard.Reward[] rewards)
    {
        for (int i = 0; i < rewards.Length; ++i)
        {
            if (rewards[i].Weight > 0)
            {
                return false;
            }
        }

        return true;
    }

    public static float CalculateTotalWeightWithCoins(this MatchRewardsCard.Reward[] rewards, bool isIncludingCoins)
    {
        float totalWeight = 0;
        for (int i = 0; i < rewards.Length; ++i)
        {
            if (rewards[i].IsBearReward || isIncludingCoins)
            {
                totalWeight += (float)rewards[i].Weight;
            }
        }

        return totalWeight;
    }

    /// <summary>
    /// Subtracts each counted weight from the choice and returns the first reward that drives the
    /// remainder below zero. For example, with weights [2,0,3] and a choice of 2.0, the remainder
    /// goes 0, then 0, then -3, so index 2 is picked. A zero-weight entry can never be picked.
    /// </summary>
    public static MatchRewardsCard.Reward CalculateRewardFromWeightChoice(this MatchRewardsCard.Reward[] rewards, float weightChoice, bool isIncludingCoins)
    {
        float summingWeight = weightChoice;
        for (int i = 0; i < rewards.Length; ++i)
        {
            if (!rewards[i].IsBearReward && !isIncludingCoins)
            {
                // ignore coin rewards if they're not counted
                continue;
            }

            summingWeight -= (float)rewards[i].Weight;
            if (summingWeight < 0f)
            {
                return rewards[i];
            }
        }

        return null; // shouldn't happen
    }

    /// <summary>
    /// Returns the nonCoinIndex-th bear reward, counting from zero and skipping coins. For example,
    /// [gold, A, gold, B] with index 1 gives B.
    /// </summary>
    public static MatchRewardsCard.Reward GetNonCoinRewardInOneOfList(this MatchRewardsCard.Reward[] rewards, int nonCoinIndex)
    {
        for (int i = 0; i < rewards.Length; ++i)
        {
            if (!rewards[i].IsBearReward) // SKIP COIN REWARDS
            {
                continue;
            }

            if (nonCoinIndex == 0)
            {
                return rewards[i]; // found index
            }

            --nonCoinIndex;
        }

        return null; // BAD, array doesn't have index
    }

	public static MatchRewardsCard.Reward GetConcreteReward(this MatchRewardsCard.TieredRewards rewardsTier, LootTableSelector lootSelector, string coverStarBear = null)
	{
        // Macros are expanded before the bear database sees the reward, so a CoverStar or "Any
        // ..." name is replaced by a real bear name first.
        MatchRewardsCard.Reward reward = RewardMacros.ExpandAnyMacros(GetRewardFromTier(rewardsTier, lootSelector), coverStarBear);
        MatchRewardsCard.Reward concretized = AlphaGame.Instance.bearDB.EnsureExistingBearReward(reward);
        return concretized;
    }

    static MatchRewardsCard.Reward GetRewardFromTier(MatchRewardsCard.TieredRewards rewardsTier, LootTableSelector lootSelector)
    {
        if (!rewardsTier.IsValid)
        {
            return null;
        }

        MetaGameService meta = MetaGameService.Instance;
        // The list returned is the selector's shared buffer, so the First added below goes into
        // that buffer.
        var orderings = lootSelector.PopulateOrderings();

        string bucketName = rewardsTier.Rewards.Loot;
        // A named bucket that is not yet open adds the First ordering, so table selection can
        // favor a table meant for the first draw.
        bool shouldOpenBucket = !string.IsNullOrEmpty(bucketName) && !meta.OpenLootBuckets.IsBucketOpen(bucketName);
        if (shouldOpenBucket)
        {
            orderings.Add(LootOrdering.First);
        }

        LootTableCard.PlayerType playerType = MetaGameService.Instance.IsPlayerEverBoughtIAP
            ? LootTableCard.PlayerType.BoughtIAP
            : LootTableCard.PlayerType.Any;
        LootTableCard lootTable = rewardsTier.Rewards.GetLootOnConditions(
            orderings,
            playerType);
        Debug.Log("got loot table: " + lootTable);
        // With no Loot name the bucket is null. In that case only a single-reward card yields a
        // reward.
        OpenLootBuckets.Bucket openBucket = meta.OpenLootBuckets.OpenOrFetchBucket(bucketName, lootTable);
        MatchRewardsCard.Reward[] lootTableRewards = openBucket != null ? openBucket.Loot : null;

        MatchRewardsCard.Reward reward = rewardsTier.Rewards.PickRewardIncludingCoins(isIncludingCoins: true, lootTable: lootTableRewards);
        meta.OpenLootBuckets.ConsumeFromBucket(openBucket, reward);
        
        // A gold value of -1 is replaced here. It becomes the highest currency reward only under
        // the new meta on the first gold of the day. Otherwise Max(0, -1) gives 0, and a reward
        // with no bear and 0 gold returns null.
        if (reward.Gold == -1)
        {
            bool isAppliedHighScoreForEvent = AlphaGame.Instance.Tests.IsNewMetaEnabled() && lootSelector.IsFirstGoldInEventToday;
            int maxCurrency = isAppliedHighScoreForEvent ? meta.GetHighestCurrencyReward() : -1;
            var concreteReward = reward.CreateConcreteRewardWithGold(Mathf.Max(0, maxCurrency));
            return concreteReward.IsEmpty ? null : concreteReward;
        }
        else
        {
            return reward;
        }
    }
}
