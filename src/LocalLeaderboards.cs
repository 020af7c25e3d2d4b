using System;
using System.Collections.Generic;
using DarkConfig;
using UnityEngine;

public partial class LocalLeaderboards
{
	/// <summary>
	/// The model is held by reference and mutated in place; onSaveRequest is invoked whenever it
	/// changes and must persist it.
	/// </summary>
	public LocalLeaderboards(Model internals, Action onSaveRequest)
	{
		this.modelInstance = internals;
		this.saveCallback = onSaveRequest;
	}
	
	public Entry GetHighScoreForEventID(string eventID)
	{
		if(!this.modelInstance.EventScores.ContainsKey(eventID))
			return Entry.Invalid;
		return this.modelInstance.EventScores[eventID];
	}

	public bool IsHighScore(string eventID, int score)
	{
		Entry old = this.GetHighScoreForEventID(eventID);
		// A missing entry is never a high score. An equal score counts, since only a strictly
		// higher old score returns false.
		return old.IsValid && !old.IsHigherThan(score);
	}

	public void RecordHighScore(string eventID, Entry newEntry, LeaderboardRewardType reward)
	{
		var old = Entry.Invalid;
		bool oldIsHigher = false;
		// TryGetValue overwrites old with null when the key is missing, so oldIsHigher stays false
		// and the new entry is written.
		if ( modelInstance.EventScores.TryGetValue(eventID, out old) ) {
			// Still counts for 'earned now today' stuff
			oldIsHigher = old.IsHigherThan(newEntry);
		}

		// Record this win and date for daily once-only popups.
		bool modelDirty = false;

		DateTime today = DateTime.Now.Date;
		// The first record on a new calendar day wipes both daily lists before this win is added,
		// so popups reset once per local day.
		if ( modelInstance.LastPlayDate < today ) {
			modelInstance.CoverStarEventsWonToday.Clear();
			modelInstance.GoldEventsToday.Clear();
			modelInstance.LastPlayDate = today;
			modelDirty = true;
		}
		if ( reward == LeaderboardRewardType.CoverStar ) {
			if ( !modelInstance.CoverStarEventsWonToday.Contains(eventID) ) {
				modelInstance.CoverStarEventsWonToday.Add(eventID);
				modelDirty = true;
			}
		}
		if ( newEntry.SavedTier == MatchRewardTier.Gold ) {
			if ( !modelInstance.GoldEventsToday.Contains(eventID) ) {
				modelInstance.GoldEventsToday.Add(eventID);
				modelDirty = true;
			}
		}
		// Writing the entry also saves, so the daily-list changes ride along; the separate save is
		// only needed when the score is kept.
		if ( !oldIsHigher ) {
			WriteEntry(eventID, newEntry);
		} else if ( modelDirty ) {
			// Old is higher but modifications made, save those at least.
			saveCallback();
		}
	}

	// Used for various popup notifications.
	public bool IsPreviousGoldTodayInEvent(string eventID) {
		// The date check guards against stale lists from a previous day that were never cleared
		// because nothing was recorded since.
		return modelInstance.LastPlayDate == DateTime.Now.Date
			&& modelInstance.GoldEventsToday.Contains(eventID);
	}

	// Used for various popup notifications.
	public bool IsCoverStarWonTodayInEvent(string eventID) {
		return modelInstance.LastPlayDate == DateTime.Now.Date
			&& modelInstance.CoverStarEventsWonToday.Contains(eventID);
	}

	public void DeleteScoreIfOld(string eventID, DateTime youngThreshold)
	{
		Entry entryYoungerThanThreshold = GetHighScoreForEventID(eventID);
		// Invalid covers both a missing entry and a score of zero or less.
		if ( entryYoungerThanThreshold.IsValid == false )
			return; // Entry isn't valid, definitely don't delete
		if ( entryYoungerThanThreshold.When >= youngThreshold )
			return; // Entry is too young, don't delete

		// Oh my, it's old. Do the deed.
		modelInstance.EventScores.Remove(eventID);
	}

	private void WriteEntry(string eventID, Entry newEntry)
	{
		// The entry object itself is stamped and stored, so the caller's instance is shared with
		// the model.
		newEntry.When = DateTime.Now;
		this.modelInstance.EventScores[eventID] = newEntry;
		this.saveCallback();
	}

	private Model modelInstance;
	private Action saveCallback;
}
