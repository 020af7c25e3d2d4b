/*
 * Holds competitive-mode settings read from config: template event IDs for basic and timed
 * challenges, reward cards for responders and challengers, and energy costs. FromDoc fills the
 * fields and sorts both template arrays. CalculateChallengerRewards maps a count of beaten
 * opponents to a reward tier, and GetChallengerRewardAtTier turns that tier into its reward card.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DarkConfig;

[Serializable, ConfigMandatory]
public class CompetitiveEventsCard {

	public string[] BasicTemplates = null;
	public string[] TimedTemplates = null;

	public MatchRewardsCard ResponseSilver = null;
	public MatchRewardsCard ResponseGold = null;

	public MatchRewardsCard ChallengerBooby = null;
	public MatchRewardsCard ChallengerBronze = null;
	public MatchRewardsCard ChallengerSilver = null;
	public MatchRewardsCard ChallengerGold = null;

	/// <summary>
	/// Fields marked ConfigAllowMissing keep the initial values written here when the config leaves
	/// them out.
	/// </summary>
	[ConfigAllowMissing]
	public int DailyPoolCountPerMode = 2;

	[ConfigAllowMissing]
	public int StartTimedChallengeEnergyCost = 20;
	[ConfigAllowMissing]
	public int StartBasicChallengeEnergyCost = 20;

	[ConfigAllowMissing]
	public int RespondTimedChallengeEnergyCost = 50;
	[ConfigAllowMissing]
	public int RespondBasicChallengeEnergyCost = 50;
	[ConfigAllowMissing]
	public int RandomChallengeEnergyCost = 50;


	public static CompetitiveEventsCard FromDoc( CompetitiveEventsCard existing, DarkConfig.DocNode doc ) {

		if ( existing == null ) {
			existing = new CompetitiveEventsCard();
		}

		ConfigReifier.SetFieldsOnObject( ref existing, doc );

		// Both template lists are sorted in place after reading, so their order does not depend on
		// the config. Array.Sort throws on a null array, so both lists must be present.
		Array.Sort( existing.BasicTemplates );
		Array.Sort( existing.TimedTemplates );

		return existing;
	}

	public void SanityCheck( MatchEventsListingCard parent ) {
		SanityCheckCompetitiveTemplatesAreTimed( parent, false, BasicTemplates );
		SanityCheckCompetitiveTemplatesAreTimed( parent, true, TimedTemplates );
	}

	public ReasonedReward CalculateChallengerRewards( int beatenOpponentCount, bool isAboveGlobalMeadian ) {

		ReasonedReward reward = CalculateRawChallengerRewards( beatenOpponentCount, isAboveGlobalMeadian );

		return reward;
	}

	/// <summary>
	/// IsGlobalPerformanceRelavant is set only when the tier came from the median comparison, which
	/// happens only when no opponent was beaten.
	/// </summary>
	public struct ReasonedReward {
		public bool IsGlobalPerformanceRelavant;
		public MatchRewardTier Tier;
	}

	/// <summary>
	/// Any MatchRewardTier value other than Booby, Bronze, Silver or Gold gets null, so callers
	/// must check the result.
	/// </summary>
	public MatchRewardsCard GetChallengerRewardAtTier( MatchRewardTier tier ) {
		switch( tier ) {
		case MatchRewardTier.Booby:
			return ChallengerBooby;
		case MatchRewardTier.Bronze:
			return ChallengerBronze;
		case MatchRewardTier.Silver:
			return ChallengerSilver;
		case MatchRewardTier.Gold:
			return ChallengerGold;
		default:
			return null;
		}
	}

	void SanityCheckCompetitiveTemplatesAreTimed( MatchEventsListingCard parent, bool shouldBeTimed, IList<string> templates ) {

		for ( int i = 0; i < templates.Count; ++i ) {
			string eventID = templates[i];
			var ev = parent.FindEventWithID( eventID );
		}
	}

	/// <summary>
	/// Zero wins is the only case that looks at the global median: not above it gives Booby, above
	/// it gives Bronze. Otherwise one win gives Bronze, two to four give Silver and five or more
	/// give Gold; for example, 3 beaten opponents gives Silver.
	/// </summary>
	ReasonedReward CalculateRawChallengerRewards( int beatenOpponentCount, bool isAboveGlobalMeadian ) {
		if ( beatenOpponentCount == 0 ) {
			if ( isAboveGlobalMeadian == false ) {
				return new ReasonedReward { IsGlobalPerformanceRelavant = true, Tier = MatchRewardTier.Booby };
			} else {
				return new ReasonedReward { IsGlobalPerformanceRelavant = true, Tier = MatchRewardTier.Bronze };
			}
		} else if ( beatenOpponentCount == 1 ) {
			return new ReasonedReward { Tier = MatchRewardTier.Bronze };
		} else if ( beatenOpponentCount <= 4 ) {
			return new ReasonedReward { Tier = MatchRewardTier.Silver };
		} else {
			return new ReasonedReward { Tier = MatchRewardTier.Gold };
		}
	}

}
