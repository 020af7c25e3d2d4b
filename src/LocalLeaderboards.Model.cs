/*
 * Holds the persisted leaderboard state: the best entry per event ID, the last play date and
 * per-day lists of event IDs.
 */
using System;
using System.Collections.Generic;

public partial class LocalLeaderboards
{
	public class Model
	{
		public Dictionary<string, Entry> EventScores = new Dictionary<string, Entry>();
		public DateTime LastPlayDate = DateTime.MinValue;
		public List<string> GoldEventsToday = new List<string>();
		public List<string> CoverStarEventsWonToday = new List<string>();
	}
}
