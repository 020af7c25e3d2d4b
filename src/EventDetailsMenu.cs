/*
 * Fills the event details panel each time AlphaMenu raises EventSelected: name, description,
 * reward tiers, time remaining and the local high score. Reward cards are read from the end of
 * def.Rewards backwards into the UI slots in order, and unused slots are hidden. Each slot's text
 * comes from GetRewardsString, which resolves either a single reward or a loot table for that
 * slot's tier.
 */
using System;
using System.Text;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.UI;

class EventDetailsMenu : MonoBehaviour
{
    [SerializeField]
    Text nameLabel;

    [SerializeField]
    Text descLabel;

    [SerializeField]
    Text timeRemainingLabel;

    [SerializeField]
    Text highScoreLabel;

    [SerializeField]
    RewardsGroup[] rewardUI;

    [Header("Hints")]
    [SerializeField]
    GameObject hintsHierarchy;

    [SerializeField]
    Transform hintsContainer;

    string highScoreFormat;

    void Start()
    {
        SingletonBehaviour<AlphaMenu>.Instance.EventSelected += OnSelectedEvent;
        // The label's authored text is used as the format string, with {0} for the score and {1}
        // for the time-ago text. It must be captured before any event overwrites the label.
        highScoreFormat = highScoreLabel.text;
    }

    void OnDestroy()
    {
        if (SingletonBehaviour<AlphaMenu>.HasInstance)
        {
            SingletonBehaviour<AlphaMenu>.Instance.EventSelected -= OnSelectedEvent;
        }
    }

    void OnSelectedEvent(MatchEventInstance ev, AlphaMatchDefinition def)
    {
        nameLabel.text = ev.DisplayName.ToUpper();
        descLabel.text = ev.Event.Description.Trim();

        var rewards = def.Rewards;
        int rCount = rewards.Length;
        int offset = rCount - 1;
        int rIdx = 0;

        // The loop stops at the first card whose Above is 0 or less, or when slots run out.
        // Example: Above values [0,100,500,2000] with 3 slots give 2000, 500 and 100; the 0 card
        // stops the loop.
        for (; rIdx < rewardUI.Length && offset >= 0 && rewards[offset].Above > 0; ++rIdx, --offset)
        {
            rewardUI[rIdx].Root.SetActive(true);

            int threshold = rewards[offset].Above;
            // n0 adds digit grouping with no decimals, so 12500 shows as "Score 12,500+ pts" in a
            // comma-grouping culture.
            rewardUI[rIdx].Threshold.text = string.Format("Score {0:n0}+ pts", threshold);

            // The tier is chosen by slot index, so the first slot, which holds the highest
            // threshold, uses s_values[0].
            MatchRewardTier tier = MatchRewardTierUtils.s_values[rIdx];
            string contents = GetRewardsString(rewards[offset], ev.Event.BearCoverStar, tier, ev.Event.ID);
            rewardUI[rIdx].Contents.text = contents;
        }

        for (; rIdx < rewardUI.Length; ++rIdx)
        {
            rewardUI[rIdx].Root.SetActive(false);
        }

        DateTime nextEnd = ev.NextEnd;
        // DateTime.MaxValue marks an event with no end, and the label is hidden in that case.
        timeRemainingLabel.enabled = nextEnd != DateTime.MaxValue;
        long remainingSecs = (long)(nextEnd - DateTime.Now).TotalSeconds;
        string remainingTime = remainingSecs.SecondsToTimeString(TimeExtensions.MaxTimeStringDetail.Months);

        timeRemainingLabel.text = string.Format("{0} remaining", remainingTime);

        LocalLeaderboards.Entry hScore = MetaGameService.Instance.LocalLeaderboards.GetHighScoreForEventID(ev.Event.ID);
        highScoreLabel.gameObject.SetActive(hScore.IsValid);
        if (hScore.IsValid)
        {
            long secondsAgo = (long)(DateTime.Now - hScore.When).TotalSeconds;
            string timeSincePlayed = secondsAgo.SecondsToTimeString(TimeExtensions.MaxTimeStringDetail.Months) + " ago";

            highScoreLabel.text = string.Format(highScoreFormat, hScore.Score, timeSincePlayed);
        }
    }

    void AppendReward(StringBuilder contents, MatchRewardsCard.Reward reward, string coverStarBear)
    {
        // Only bear rewards produce text, and other reward kinds append nothing.
        if (reward.IsBearReward)
        {
            string desc = RewardMacros.GetBearDescription(reward, coverStarBear);
            contents.Append(desc);
        }
    }

    string GetRewardsString(MatchRewardsCard rewardsTier, string coverStarBear, MatchRewardTier tier, string eventID)
    {
        var contents = new StringBuilder();
        if (rewardsTier.IsEnergyRestored)
        {
            contents.AppendLine("Honey fully restored");
        }

        // A multi-reward card picks its loot table from orderings built for this tier, event and
        // cover star, matching any player type. Its OneOf entries are listed one per line.
        if (rewardsTier.IsSingleReward)
        {
            AppendReward(contents, rewardsTier.Only, coverStarBear);
        }
        else
        {
            LootTableSelector lootGen = new LootTableSelector(tier, eventID, coverStarBear);
            System.Collections.Generic.List<LootOrdering> ordering = lootGen.PopulateOrderings();

            LootTableCard lootCard = rewardsTier.GetLootOnConditions(ordering, LootTableCard.PlayerType.Any);


            MatchRewardsCard.Reward[] rewards = lootCard.OneOf;

            for (int i = 0; i < rewards.Length; ++i)
            {
                AppendReward(contents, rewards[i], coverStarBear);

                // The newline goes between entries, so the string has no trailing line break.
                if (i < rewards.Length - 1)
                {
                    contents.AppendLine();
                }

            }
        }

        return contents.ToString();
    }

    /// <summary>
    /// Serializable so each slot's root and texts can be assigned in the inspector.
    /// </summary>
    [Serializable]
    struct RewardsGroup
    {
        public GameObject Root;
        public Text Threshold;
        public Text Contents;
    }
}
