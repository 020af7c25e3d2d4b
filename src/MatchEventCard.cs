/*
 * Describes one match event read from config: its rules, rewards, schedule, unlock requirements
 * and cover-star bear. FromDoc can inherit fields from an earlier event named by "Parent" through
 * a static doc cache. It marks the event deleted outside its version range, and when BaseScore is
 * positive it rescales each reward's Above threshold from it. The schedule comes from StartDate,
 * Duration and RepeatEvery; a negative Duration means the event runs forever. Other members answer
 * availability, completion and cover-star visibility by asking the game and meta-game services.
 */
using DarkConfig;
using System;
using System.Collections.Generic;
using UnityEngine;


[Serializable, ConfigAllowMissing]
public class MatchEventCard {

	/// <summary>
	/// Shared default visibility list for every instance the config does not override.
	/// EnsureCoverStarAlwaysVisible swaps it for null, which the visibility loop treats as having
	/// no conditions.
	/// </summary>
	static readonly BearVisibility[] s_defaultCoverStarVisibility = new[] { BearVisibility.BeforeCoverStarWonToday };

	static readonly LootOrdering[] s_firstGoldOrder = new[] { LootOrdering.FirstGoldOfDay };

	/// <summary>
	/// Keyed by event Name and holding docs of non-deleted events, so a later event's Parent can
	/// name them. A Parent that is not cached makes the dictionary lookup throw
	/// KeyNotFoundException.
	/// </summary>
	[ConfigIgnore]
	static readonly Dictionary<string, DarkConfig.DocNode> s_cachedDocs = new Dictionary<string, DarkConfig.DocNode>();

	public string Name;
	public string DisplayNameOverride;

	/// <summary>
	/// Not read from config; EventsListCard.FromDoc assigns it, namespaced under the list.
	/// </summary>
	[ConfigIgnore]
	public string ID;

	public string Description;

	public string BearCoverStar;

	/// <summary>
	/// Falls back to Name when the override is null or empty.
	/// </summary>
	public string DisplayName {
		get {
			return string.IsNullOrEmpty( DisplayNameOverride ) ? Name : DisplayNameOverride;
		}
	}

	public void EnsureCoverStarAlwaysVisible() {
		CoverStarVisibiltyConditions = null;
	}

	/// <summary>
	/// Sets every min/max unlock bound back to -1 and clears the required bear and parent event.
	/// MinDailyEventsBeaten becomes 0 rather than -1.
	/// </summary>
	public void ForceUnlock() {
		UnlockedBy = string.Empty;
		MinLifetimeGamesCompleted = -1;
		MaxLifetimeGamesCompleted = -1;

		MinLifetimeScore = -1;
		MaxLifetimeScore = -1;

		MinBearsUnlocked = -1;
		MaxBearsUnlocked = -1;

		MinRareBearsUnlocked = -1;
		MaxRareBearsUnlocked = -1;

		BearUnlocked = string.Empty;
		MinDailyEventsBeaten = 0;
	}

	/// <summary>
	/// A cost of zero or below counts as free.
	/// </summary>
	public bool IsFreeCurrencyEntry {
		get {
			return EntryCurrencyCost <= 0;
		}
	}

	/// <summary>
	/// Counts as daily only when the event repeats weekly, lasts exactly one day and is Common.
	/// </summary>
	public bool IsDailyEvent {
		get {
			return RepeatEvery == MatchEventRepeatType.Week &&
				   Duration == TimeSpan.FromDays( 1 ) &&
				   Rarity == Rarity.Common;
		}
	}

	/// <summary>
	/// Duration defaults to minus one hour, so an event whose config gives no Duration is forever.
	/// </summary>
	public bool IsForever {
		get {
			return Duration.TotalDays < 0;
		}
	}
	public Rarity Rarity;
	public bool IsHiddenOnComplete;
	public bool IsForcedVisibleIfPossible;

	public int MinDailyEventsBeaten;

	public int EntryCurrencyCost;

	public bool IsDeleted;
	public AlphaMatchRulesDefinition Rules;
	public int BaseScore;
	public MatchRewardsCard[] Rewards;

	/// <summary>
	/// The mode's offline state must equal the rules' OfflineModeOnly flag, so offline-only events
	/// appear only offline and all others only outside it. Competitive mode further admits only
	/// Common, weekly, non-forever events, and deleted events are never available.
	/// </summary>
	public bool IsAvailable( MenuMode currentMode ) {
		bool offlineMode = currentMode == MenuMode.Offline;
		return offlineMode == Rules.OfflineModeOnly &&
			   ( currentMode != MenuMode.Competitive ||
				 ( Rarity == Rarity.Common && RepeatEvery == MatchEventRepeatType.Week && !IsForever ) ) &&
			   !IsDeleted;
	}

	/// <summary>
	/// Completed means the local high score for this ID reaches the Gold tier of Rewards; with no
	/// valid entry the event counts as not completed.
	/// </summary>
	public bool IsCompleted() {

		var entry = MetaGameService.Instance.LocalLeaderboards.GetHighScoreForEventID( ID );

		if ( !entry.IsValid ) {
			return false;
		}

		var tier = entry.GetTier( ID, Rewards );

		return tier == MatchRewardTier.Gold;
	}

	public bool IsCoverStarVisible() {

		// With the new meta test off, the cover star always shows.
		if ( AlphaGame.Instance.Tests.IsNewMetaEnabled() == false ) {
			return true;
		}

		// Conditions are combined with AND: the first failing one hides the star, while a null or
		// empty list shows it. Values without a case are ignored.
		for ( int i = 0; CoverStarVisibiltyConditions != null && i < CoverStarVisibiltyConditions.Length; ++i ) {
			switch ( CoverStarVisibiltyConditions[i] ) {
			case BearVisibility.BeforeCoverStarWonToday: {
					bool wonToday = MetaGameService.Instance.LocalLeaderboards.IsCoverStarWonTodayInEvent( ID );

					if ( wonToday ) {
						return false;
					}
				}
				break;
			case BearVisibility.BeforeDailyGold: {
					bool hasGold = MetaGameService.Instance.LocalLeaderboards.IsPreviousGoldTodayInEvent( ID );

					if ( hasGold ) {
						return false;
					}
				}
				break;
			case BearVisibility.Owned: {
					var bookmarkCover = AlphaGame.Instance.bearDB.FindBearDefinitionNamed( this.BearCoverStar );
					bool owned = MetaGameService.Instance.FindExistingUnlockedBear( bookmarkCover ) != null;
					if ( owned == false ) {
						return false;
					}
				}
				break;
			}
		}

		return true;
	}

	/// <summary>
	/// Only a bare UnlockedBy name is rewritten into this list's namespace; empty and already
	/// namespaced values stay as they are.
	/// </summary>
	public void AdjustNamespaces( EventsListCard myList, MatchEventsListingCard allEvents ) {
		if ( !string.IsNullOrEmpty( UnlockedBy ) && !EventsListCard.IsNamespaced( UnlockedBy ) ) {
			UnlockedBy = EventsListCard.CreateID( myList, UnlockedBy );
		}
	}

	public void SantiyCheck() {

		for ( int i = 0; i < Rewards.Length; ++i ) {
			var r = Rewards[i];
			r.SanityCheck( ID );

			bool isTop = ( i == Rewards.Length - 1 ) && r.Above > 0;

			if ( !isTop ) {
				var firstGold = r.GetLootOnConditions( s_firstGoldOrder, LootTableCard.PlayerType.Any );
			}
		}

		if ( !string.IsNullOrEmpty( BearCoverStar ) ) {
			var bear = AlphaGame.Instance.bearDB.FindBearDefinitionNamed( BearCoverStar );
		}
	}

	/// <summary>
	/// Forever events end at DateTime.MaxValue; others end exactly Duration after start.
	/// </summary>
	public DateTime GetEndTimeIfStartedAt( DateTime start ) {
		if ( IsForever ) {
			return DateTime.MaxValue;
		}
		return start + Duration;
	}

	/// <summary>
	/// Returns the start of the occurrence running at eventEpoch, or else the next one, always
	/// keeping StartDate's time of day. DateTime.MinValue means there is none.
	/// </summary>
	public DateTime CalculateStartTimeAfter( DateTime eventEpoch ) {
		if ( IsForever ) {
			return StartDate;
		}

		switch ( RepeatEvery ) {

		case MatchEventRepeatType.Never: {
				// A one-off event returns StartDate until its window has passed, and MinValue
				// after that.
				bool tooLate = eventEpoch > StartDate + Duration;
				return tooLate ? DateTime.MinValue : StartDate;
			}

		case MatchEventRepeatType.Day: {
				// The flag is true once today's occurrence has ended, and then tomorrow's start is
				// returned. For example, with start 20:00, a two-hour duration and epoch 23:00,
				// today's occurrence ends at 22:00, so 20:00 tomorrow is returned.
				DateTime start = eventEpoch.Date + StartDate.TimeOfDay;

				bool isCurrentlyActive = start + Duration < eventEpoch;
				if ( isCurrentlyActive ) {
					return start.AddDays( 1 );
				}
				return start;
			}

		case MatchEventRepeatType.Week: {
				// daysToAdd is how many days ahead StartDate's weekday lies, 0 to 6. For example,
				// with a Monday start and a Wednesday epoch, (1 - 3 + 7) % 7 = 5, which is the
				// following Monday.
				int daysToAdd = ( StartDate.DayOfWeek - eventEpoch.DayOfWeek + 7 ) % 7;
				DateTime start = eventEpoch.Date.AddDays( daysToAdd ) + StartDate.TimeOfDay;
				// While that start is still ahead, last week's occurrence is returned if its
				// window reaches eventEpoch, so a running occurrence wins over the upcoming one.
				if ( start > eventEpoch ) {
					DateTime futureStart = start.AddDays( -7 );
					if ( futureStart + Duration >= eventEpoch ) {
						return futureStart;
					}
				}

				bool isCurrentlyActive = start + Duration < eventEpoch;

				if ( isCurrentlyActive ) {
					return start.AddDays( 7 );
				}
				return start;
			}

		case MatchEventRepeatType.Month: {
				// day is the offset from eventEpoch's day to StartDate's day, capped so it stays
				// inside the current month; it can be negative. For example, with a start on the
				// 31st and epoch 10 April, the offset is 21 and 20 days are left, so the start is
				// 30 April.
				int day = StartDate.Day - eventEpoch.Day;
				int daysLeftInMonth = DateTime.DaysInMonth( eventEpoch.Year, eventEpoch.Month ) - eventEpoch.Day;
				day = Mathf.Min( daysLeftInMonth, day );
				DateTime start = eventEpoch.Date.AddDays( day ) + StartDate.TimeOfDay;

				bool isCurrentlyActive = start + Duration < eventEpoch;
				if ( isCurrentlyActive ) {
					// Next month's day is clamped to that month's length, so a start on the 31st
					// falls on 30 April or on the last day of February.
					DateTime nextStart = start.AddMonths( 1 );
					int nextDay = Mathf.Min( DateTime.DaysInMonth( nextStart.Year, nextStart.Month ), StartDate.Day );
					nextStart = new DateTime( nextStart.Year, nextStart.Month, nextDay ) + StartDate.TimeOfDay;
					return nextStart;
				}
				return start;
			}
		case MatchEventRepeatType.Year: {
				// The day is clamped to the month's length, so a February 29 start falls on
				// February 28 in years that are not leap years.
				int yearDay = Mathf.Min( DateTime.DaysInMonth( eventEpoch.Year, StartDate.Month ), StartDate.Day );
				DateTime start = new DateTime( eventEpoch.Year, StartDate.Month, yearDay ) + StartDate.TimeOfDay;
				bool isCurrentlyActive = start + Duration < eventEpoch;
				if ( isCurrentlyActive ) {
					return start.AddYears( 1 );
				}
				return start;
			}
		}

		// Reached only for a RepeatEvery value that none of the cases handle.
		return DateTime.MinValue;

	}

	public override string ToString() {

		// For example, a weekly Monday 18:00 event lasting one hour prints "Spring/$Race1 Every
		// Monday at 18:00:00 for 01:00:00".
		string repeatType = ( RepeatEvery == MatchEventRepeatType.Never ) ? "Once " + StartDate :
							( RepeatEvery == MatchEventRepeatType.Year ) ? "Every " + StartDate.ToString( "m" ) + " at " + StartDate.TimeOfDay :
							( RepeatEvery == MatchEventRepeatType.Month ) ? "Every " + StartDate.Day + "th of month at " + StartDate.TimeOfDay :
							( RepeatEvery == MatchEventRepeatType.Week ) ? "Every " + StartDate.DayOfWeek + " at " + StartDate.TimeOfDay :
							"Every " + StartDate.TimeOfDay;

		string window = IsForever ? "forever" : "for " + Duration.ToString();

		return string.Format( "{0} {1} {2}", ID, repeatType, window );
	}

	public DateTime StartDate = DateTime.MinValue;
	public TimeSpan Duration = new TimeSpan( -1, 0, 0 );

	public int MinLifetimeScore = -1;

	public int MaxLifetimeScore = -1;

	public int MinLifetimeGamesCompleted = -1;

	public int MaxLifetimeGamesCompleted = -1;

	public int MinBearsUnlocked = -1;

	public int MaxBearsUnlocked = -1;

	public int MinRareBearsUnlocked = -1;

	public int MaxRareBearsUnlocked = -1;

	public string BearUnlocked = string.Empty;

	public string UnlockedBy = string.Empty;
	public bool IsUnlockEventDescribed = true;

	/// <summary>
	/// Not read from config; EventPostProcessor sets it from the UnlockedBy chain.
	/// </summary>
	[ConfigIgnore]
	public int UnlockDepth;

	public BearVisibility[] CoverStarVisibiltyConditions = s_defaultCoverStarVisibility;

	public int EntryEnergyCost = -1;

	public MatchEventRepeatType RepeatEvery = MatchEventRepeatType.Never;

	public int MinVersionAtBossRewardUnlock = -1;
	public int RewardVersion = -1;

	/// <summary>
	/// MemberwiseClone copies fields shallowly, so arrays such as Rewards and the visibility list
	/// are shared with the original.
	/// </summary>
	public MatchEventCard CreateShallowCopy() {
		return (MatchEventCard)this.MemberwiseClone();
	}

	public static void ClearDocCache() {
		s_cachedDocs.Clear();
	}

	public static MatchEventCard FromDoc( MatchEventCard existing, DarkConfig.DocNode doc ) {
		if ( existing == null ) {
			existing = new MatchEventCard();
		}


		// Parent fields are applied first, and this doc's own fields then overwrite them. The
		// parent must be an earlier non-deleted event read since the last ClearDocCache.
		if ( doc.ContainsKey( "Parent" ) ) {
			string parent = doc["Parent"].StringValue;
			ConfigReifier.SetFieldsOnObject( ref existing, s_cachedDocs[parent] );
		}

		ConfigReifier.SetFieldsOnObject( ref existing, doc );


		// The event is deleted when the running version is below MinVersion or above MaxVersion.
		if ( doc.ContainsKey( "MinVersion" ) ) {
			var min = Semver.SemVersion.Parse( doc["MinVersion"].StringValue );

			if ( min > AlphaGame.Instance.Info.SemanticVersion ) {
				existing.IsDeleted = true;
			}

		}

		if ( doc.ContainsKey( "MaxVersion" ) ) {
			var max = Semver.SemVersion.Parse( doc["MaxVersion"].StringValue );

			if ( max < AlphaGame.Instance.Info.SemanticVersion ) {
				existing.IsDeleted = true;
			}
		}

		// Deleted events return before caching and rescaling, so they cannot serve as a Parent.
		if ( existing.IsDeleted ) {
			return existing;
		}

		// Cached under Name, not ID, so a Parent key is the plain event name; a later event with
		// the same name replaces the entry.
		s_cachedDocs[existing.Name] = doc;

		// Each reward with a nonzero Above gets Above = BaseScore × (100 + BearMultiplier) / 100,
		// rounded. For example, BaseScore 1000 and BearMultiplier 50 give 1500.
		if ( existing.BaseScore > 0 ) {
			for ( int i = 0; i < existing.Rewards.Length; ++i ) {
				var r = existing.Rewards[i];

				if ( r.Above == 0 ) {
					continue;
				}

				float multiplier = (float)( ( 100.0 + r.BearMultiplier ) / 100.0 );

				r.Above = Mathf.RoundToInt( existing.BaseScore * multiplier );
			}
		}


		return existing;
	}
}
