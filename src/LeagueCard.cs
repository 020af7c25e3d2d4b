/*
 * An event list with a boss event. FromDoc runs the shared list loading, then finds the boss by
 * namespacing BossEventName under the league's own name.
 */
using System;
using DarkConfig;

[Serializable, ConfigMandatory]
public class LeagueCard : ThemedEventsListCard {

	public string BossEventName = string.Empty;
	[ConfigAllowMissing]
	public string BossTaunt = "default taunt!";

	[ConfigIgnore]
	MatchEventCard bossEvent = null;

	public LeagueCard() {
	}

	public MatchEventCard GetBossEvent() {
		return bossEvent;
	}

	public static LeagueCard FromDoc( LeagueCard existing, DarkConfig.DocNode doc ) {
		existing = EventsListCard.FromDoc( existing, doc );
		string bossID = CreateID( existing, existing.BossEventName );
		// Stays null when no event carries that ID.
		existing.bossEvent = existing.FindEventWithID( bossID );
		return existing;
	}
}
