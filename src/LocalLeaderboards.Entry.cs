using System;
using System.Collections.Generic;

public partial class LocalLeaderboards
{
	public class Entry
	{
		internal static readonly Entry Invalid = new Entry { Score = -1 };

		/// <summary>
		/// Zero counts as invalid too, so a score of 0 is never stored as a best.
		/// </summary>
		public bool IsValid { get { return this.Score > 0; } }
		public int Score;
		public DateTime When;

		public MatchRewardTier SavedTier = MatchRewardTier.Unknown;

		public bool IsHigherThan(int otherScore)
		{
			// An invalid entry is never higher, even against a negative score.
			return this.IsValid && this.Score > otherScore;
		}

		// Considers the Tier first since that's more of a big difference than actual score.
		public bool IsHigherThan(Entry other)
		{
			// Valid entries after invalid ones
			if ( this.IsValid != other.IsValid )
				return this.IsValid; // Only true if we are valid with a higher level
			// If tiers are different, return if higher tier
			if ( this.SavedTier != other.SavedTier
			  && this.SavedTier != MatchRewardTier.Unknown
			  && other.SavedTier != MatchRewardTier.Unknown )
				return this.SavedTier < other.SavedTier;
			// Fallback to normal score check.
			return this.IsHigherThan(other.Score);
		}

		// Provide the givenLev's info for this entry if no SavedTier was set
		public MatchRewardTier GetTier(string eventID, MatchRewardsCard[] rewards)
		{
			// Entries saved before tiers were recorded have Unknown and get their tier recomputed
			// from the score.
			if ( this.SavedTier != MatchRewardTier.Unknown ) {
				return this.SavedTier;
			} else {
				var tieredRewards	= MatchRewardsCard.GetRewardTierForScore(this.Score, rewards);
				// Old 'Gold' thresholds are not guaranteed to match the current rewards
				if ( s_oldGoldThresholds.ContainsKey(eventID) ) {
					int goldThreshold = s_oldGoldThresholds[eventID];
					// If score > threshold, tier was Gold.
					if ( this.Score > goldThreshold )
						return MatchRewardTier.Gold;
					// Also, if now Minstar but older gold threshold is higher, was silver
					else if ( tieredRewards.Tier == MatchRewardTier.Minstar && this.Score < goldThreshold )
						return MatchRewardTier.Silver;
				}
				// Also reached when the score equals the old threshold exactly or the event has no
				// old threshold.
				return tieredRewards.Tier;
			}
		}

		public override string ToString (){
			return $"Score {this.Score} tier {this.SavedTier} at {this.When}";
		}

		/// <summary>
		/// Keys are full event IDs; only these events get the legacy Gold and Silver overrides in
		/// GetTier.
		/// </summary>
		internal static Dictionary<string, int> s_oldGoldThresholds = new Dictionary<string, int>() {
			{ "Leisure/$Vacation Boss",			2000 },
			{ "Nerd Monsters/$Zombie Boss",		8000 },
			{ "Scary Time/$Octo Boss",			6200 },
			{ "Animals/$Brainy Boss",			25000 },
			{ "People/$House Boss",				13000 },
			{ "The House/$Tardy Boss",			17500 },
			{ "Fairy Tales/$Childish Boss",		25000 },
			{ "Emotions/$Alpha Boss",			120000 },
			{ "Space/$Bossy Boss",				150000 },
		};
	}
}
