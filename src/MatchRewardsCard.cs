/*
 * Holds one score tier of match rewards as read from config. A tier is either a single fixed
 * reward (Only) or a named set of weighted loot tables. Static helpers map a score or a
 * MatchRewardTier onto an array of these cards, which is sorted by ascending Above threshold.
 * FromDoc fills a card from config, looks up its loot tables by name, and copies the card's energy
 * flag onto every reward it holds. A caller first picks a table with GetLootOnConditions and then
 * draws from its rewards with PickRewardIncludingCoins.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[Serializable]
[ConfigMandatory]
public class MatchRewardsCard
{
    [Serializable]
    [ConfigAllowMissing]
    public class Reward
    {
        /// <summary>
        /// A reward counts as a bear reward when Bear is set, and as a gold reward when Gold is
        /// non-zero. A reward can be both.
        /// </summary>
        public bool IsBearReward { get { return Bear != null; } }
        public bool IsGoldReward { get { return Gold != 0; } }
        public bool IsEmpty { get { return !IsBearReward && !IsGoldReward; } }

        public int Gold;
        public string Bear;
        /// <summary>
        /// Weight is the relative chance of being drawn. In a deck bucket it is also the number of
        /// copies left.
        /// </summary>
        public double Weight = 1;
        public int Level = 1;
        public bool IsEnergyRestored { get; set; }

        public override string ToString()
        {
            // eg: "Priest x3 +Energy Refill"
            string bearString = IsBearReward ? (Bear + " x" + Level) : string.Empty;
            string energyString = IsEnergyRestored ? " +Energy Refill" : string.Empty;
            string goldString = IsGoldReward ? (" +" + Gold + "g") : string.Empty;
            // Trim removes the leading space when there is no bear part. For example, Gold 50 with
            // no bear gives "+50g".
            return (bearString + goldString + energyString).Trim();
        }

        /// <summary>
        /// Weight is left out of the comparison. This lets a reward drawn from a bucket still match
        /// its entry after that entry's weight has been lowered.
        /// </summary>
        public bool IsEqual(Reward other)
        {
            return other != null
                && other.Bear == this.Bear
                && other.Level == this.Level
                && other.Gold == this.Gold
                && other.IsEnergyRestored == this.IsEnergyRestored;
        }

        public Reward Clone()
        {
            return new Reward
            {
                Weight = this.Weight,
                Gold = this.Gold,
                Bear = this.Bear,
                Level = this.Level,
                IsEnergyRestored = this.IsEnergyRestored
            };
        }

        /// <summary>
        /// The copy leaves out Weight, so it goes back to 1.
        /// </summary>
        public Reward CreateConcreteRewardWithGold(int goldValue)
        {
            return new Reward
            {
                Gold = goldValue,
                Bear = this.Bear,
                Level = this.Level,
                IsEnergyRestored = this.IsEnergyRestored
            };
        }

        /// <summary>
        /// Weight is not copied here either and goes back to 1.
        /// </summary>
        public Reward CreateConcreteRewardWithBear(string newBear)
        {
            return new Reward
            {
                Gold = this.Gold,
                Bear = newBear,
                Level = this.Level,
                IsEnergyRestored = this.IsEnergyRestored
            };
        }

        /////////////////////////////////////////////////////////
        /// Validation
        /////////////////////////////////////////////////////////
        
        public void SantiyCheck(string eventID)
        {
        }
    }

    public struct TieredRewards
    {
        /// <summary>
        /// Rewards is null here, so IsValid is false.
        /// </summary>
        public static readonly TieredRewards Invalid = new TieredRewards
        {
            Tier = MatchRewardTier.None
        };

        public MatchRewardsCard Rewards;
        public MatchRewardTier Tier;

        public bool IsValid { get { return Rewards != null; } }

        public TieredRewards(MatchRewardsCard r, MatchRewardTier t)
        {
            this.Rewards = r;
            this.Tier = t;
        }
    }

    [ConfigAllowMissing]
    public Reward Only;
    [ConfigAllowMissing]
    public string Loot;
    [ConfigIgnore]
    public LootTableCard[] CachedLootTables;
    [ConfigAllowMissing]
    public double BearMultiplier = -1;
    [ConfigAllowMissing]
    public int Above = -1;
    [ConfigAllowMissing]
    public bool IsEnergyRestored;
    public bool IsSingleReward { get { return Only != null; } }

    /// <summary>
    /// A single-reward card has no tables to choose from and returns null.
    /// </summary>
    public LootTableCard GetLootOnConditions(IList<LootOrdering> orderRequest, LootTableCard.PlayerType playerRequest)
    {
        if (IsSingleReward)
        {
            return null;
        }

        return LootTableCollectionMethods.FindBestTableForOrders(CachedLootTables, orderRequest, playerRequest);
    }

    public Reward PickRewardIncludingCoins(bool isIncludingCoins, Reward[] lootTable)
    {
        if (IsSingleReward)
        {
            // A gold-only single reward is withheld when coins are excluded.
            return Only.IsBearReward || isIncludingCoins ? Only : null;
        }

        int nonCoinItems = isIncludingCoins ? lootTable.Length : lootTable.CountNonCoinRewards();
        // Coin rewards are left out of the total when coins are excluded. This keeps the random
        // roll in step with CalculateRewardFromWeightChoice, which skips the same entries.
        float totalWeight = lootTable.CalculateTotalWeightWithCoins(isIncludingCoins);
        float randomChoice = UnityEngine.Random.Range(0f, totalWeight);
        Reward r = lootTable.CalculateRewardFromWeightChoice(randomChoice, isIncludingCoins);
        return r;
    }

    /// <summary>
    /// Returns Invalid when there are no tiers or the score is below the first threshold. The loop
    /// moves forward while the next tier's Above is still at or below the score.
    /// </summary>
    public static TieredRewards GetRewardTierForScore(int score, MatchRewardsCard[] tiers)
    {
        if (tiers == null || tiers.Length == 0 || tiers[0].Above > score)
        {
            return TieredRewards.Invalid;
        }

        int loserTierIndex = 0;
        for (; tiers.Length > loserTierIndex + 1 && tiers[loserTierIndex + 1].Above <= score; ++loserTierIndex)
        {
        }

        // Worked example with Above values [0,100,200,300] and a score of 250. The loop stops at
        // index 2, which is Length-2, so the result is Silver. A tier whose Above is 0 is always
        // Booby. Counting back from the last tier gives Gold, then Silver, then Bronze, and
        // anything earlier is Booby.
        MatchRewardTier tier = tiers[loserTierIndex].Above == 0
            ? MatchRewardTier.Booby
            : (loserTierIndex == tiers.Length - 1 ? MatchRewardTier.Gold
            : (loserTierIndex == tiers.Length - 2 ? MatchRewardTier.Silver
            : (loserTierIndex == tiers.Length - 3 ? MatchRewardTier.Bronze
            : MatchRewardTier.Booby)));
        return new TieredRewards(tiers[loserTierIndex], tier);
    }

    public static MatchRewardsCard GetRewardForTier(MatchRewardTier tier, MatchRewardsCard[] tiers)
    {
        if (tier == MatchRewardTier.None)
        {
            return null;
        }

        // The first tier is treated as the booby tier only when its threshold is 0.
        bool findBooby = tiers.Length > 0 && tiers[0].Above == 0;
        if (tier == MatchRewardTier.Booby)
        {
            return findBooby ? tiers[0] : null;
        }

        // Counts back from the last tier by the enum value of the tier. The result is null when
        // this index is negative, or when it lands on the booby tier at index 0.
        int challengeIndex = tiers.Length - 1 - (int)tier;
        if ((challengeIndex == 0 && findBooby) || challengeIndex < 0)
        {
            return null;
        }
        return tiers[challengeIndex];
    }

    public static MatchRewardsCard FromDoc(MatchRewardsCard existing, DarkConfig.DocNode doc)
    {
        if (existing == null)
        {
            existing = new MatchRewardsCard();
        }

        DarkConfig.ConfigReifier.SetFieldsOnObject(ref existing, doc);

        // When the document has no OneOf key and Loot is named, the tables are looked up by that
        // name.
        if (doc.ContainsKey("OneOf"))
        {
            // Reifier did it.
        }
        else if (!string.IsNullOrEmpty(existing.Loot))
        {
            existing.CachedLootTables = AlphaGame.Instance.events.GetLootTableNamed(existing.Loot);
        }

        // The card's energy flag is pushed onto each reward it holds, so drawn rewards carry it.
        if (existing.IsSingleReward)
        {
            existing.Only.IsEnergyRestored = existing.IsEnergyRestored;
        }
        else
        {
            for (int alt = 0; alt < existing.CachedLootTables.Length; ++alt)
            {
                var lootTable = existing.CachedLootTables[alt];
                Reward[] lootTableRewards = lootTable.OneOf;
                for (int r = 0; r < lootTableRewards.Length; ++r)
                {
                    lootTableRewards[r].IsEnergyRestored = existing.IsEnergyRestored;
                }
            }
        }

        return existing;
    }

    public void SanityCheck(string eventID)
    {
        if (IsSingleReward)
        {
            Only.SantiyCheck(eventID);
        }
        else
        {
            for (int alt = 0; alt < CachedLootTables.Length; ++alt)
            {
                var lootTable = CachedLootTables[alt];
                Reward[] lootTableRewards = lootTable.OneOf;
                for (int r = 0; r < lootTableRewards.Length; ++r)
                {
                    lootTableRewards[r].SantiyCheck(eventID);
                }
            }
        }
    }

    /// <summary>
    /// MemberwiseClone copies references, so the clone shares Only and CachedLootTables with this
    /// card. Only Above differs.
    /// </summary>
    public MatchRewardsCard CreateShallowCopyWithAbove(int above)
    {
        MatchRewardsCard clone = (MatchRewardsCard)this.MemberwiseClone();
        clone.Above = above;
        return clone;
    }
}
