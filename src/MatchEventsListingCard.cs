/*
 * Holds the match-event listing configuration read through DarkConfig and looks up event cards by
 * ID. FromDoc writes the document's fields onto a card, drops entries flagged as deleted, gives
 * each league-less event an ID, then links every event to its list and to this card and
 * sanity-checks it. FindEventWithID searches the league-less events, then the leagues, then the
 * specials, and returns the first match or null.
 */
using System;
using System.Collections.Generic;
using DarkConfig;
using UnityEngine;

[Serializable]
[ConfigMandatory]
public class MatchEventsListingCard
{
    public MatchEventCard[] NoLeague;

    [ConfigAllowMissing]
    public bool IsOfflineMenuRandomised = false;

    [ConfigAllowMissing]
    public SpecialEventsCard[] Specials = new SpecialEventsCard[0];

    [ConfigAllowMissing]
    public LeagueCard[] Leagues = new LeagueCard[0];

    public CompetitiveEventsCard Competitive;

    [ConfigAllowMissing]
    public TreasureEventsCard Treasure;

    [ConfigAllowMissing]
    public DailyDungeonsCard DailyDungeons;

    [ConfigAllowMissing]
    public Dictionary<string, string> GenericBoardLayouts = new Dictionary<string, string>();

    public MatchEventsListingCard() { }

    /// <summary>
    /// A linear search where the first match wins, so if an ID is in both NoLeague and a league,
    /// the NoLeague card is returned.
    /// </summary>
    public MatchEventCard FindEventWithID(string eventIDToFind)
    {
        for(int i = 0; i < NoLeague.Length; i++)
        {
            if(NoLeague[i].ID == eventIDToFind)
            {
                return NoLeague[i];
            }
        }

        // Not among the events without a league, check leagues
        var eventFound = FindEventWithID(eventIDToFind, Leagues);
        if(eventFound != null)
        {
            return eventFound;
        }

        // Not in leagues, check specials
        eventFound = FindEventWithID(eventIDToFind, Specials);
        if(eventFound != null)
        {
            return eventFound;
        }

        return null;
    }

    /// <summary>
    /// Leagues and Specials arrays pass in as IList&lt;EventsListCard&gt; through array covariance,
    /// since both element types derive from EventsListCard.
    /// </summary>
    private MatchEventCard FindEventWithID(string eventIDToFind, IList<EventsListCard> lists)
    {
        for(int i = 0; i < lists.Count; i++)
        {
            var eventFound = lists[i].FindEventWithID(eventIDToFind);
            if(eventFound != null)
            {
                return eventFound;
            }
        }

        return null;
    }

    /// <summary>
    /// Namespaces are adjusted before the sanity check, so the check runs on the adjusted event;
    /// each event receives its owning list and this card.
    /// </summary>
    private void PostProcessEvents(EventsListCard eventsList)
    {
        for(int i = 0; i < eventsList.Events.Length; i++)
        {
            eventsList.Events[i].AdjustNamespaces(eventsList, this);
            eventsList.Events[i].SantiyCheck();
        }
    }

    private void PostProcessLists<T>(IList<T> listsToProcess) where T : EventsListCard
    {
        for(int i = 0; i < listsToProcess.Count; i++)
        {
            PostProcessEvents(listsToProcess[i]);
        }
    }

    /// <summary>
    /// Builds a new array of the entries whose IsDeleted is false, keeping their order; ref lets it
    /// replace the field itself. An empty array stays empty.
    /// </summary>
    private static void TrimDeletedLists<T>(ref T[] listToTrim)
        where T : EventsListCard
    {
        var cleansedList = new List<T>(listToTrim.Length);

        for(int i = 0; i < listToTrim.Length; i++)
        {
            if(!listToTrim[i].IsDeleted)
            {
                cleansedList.Add(listToTrim[i]);
            }
        }

        listToTrim = cleansedList.ToArray();
    }

    public static MatchEventsListingCard FromDoc(MatchEventsListingCard existing, DocNode doc)
    {
        if(existing == null)
        {
            existing = new MatchEventsListingCard();
        }

        // When an existing card is passed in, that same object is updated and returned rather than
        // a new one.
        ConfigReifier.SetFieldsOnObject(ref existing, doc);

        // Post process various parts of the card to set reasonable cacheable values.

        {
            // This is the same filtering as TrimDeletedLists, done inline because MatchEventCard
            // is not an EventsListCard.
            var trimmedNoLeague = new List<MatchEventCard>(existing.NoLeague.Length);

            for(int i = 0; i < existing.NoLeague.Length; i++)
            {
                if(!existing.NoLeague[i].IsDeleted)
                {
                    trimmedNoLeague.Add(existing.NoLeague[i]);
                }
            }

            existing.NoLeague = trimmedNoLeague.ToArray();
        }

        TrimDeletedLists(ref existing.Leagues);
        TrimDeletedLists(ref existing.Specials);

        for(int i = 0; i < existing.NoLeague.Length; i++)
        {
            var eventCard = existing.NoLeague[i];

            // We want to keep numbers in ids sequential so we don't reassign always, so we try to reuse those that we have persisted
            eventCard.ID = EventsListCard.CreateOrReuseID(null, eventCard);
        }

        // Now that we have all the ids sorted and reused, we can handle the list and such
        for(int i = 0; i < existing.NoLeague.Length; i++)
        {
            // We need to pass down the relevant parts of the tree for finding stuff
            existing.NoLeague[i].AdjustNamespaces(null, existing);
            // Null is passed as the list because these events belong to no league.
            existing.NoLeague[i].SantiyCheck();
        }

        // Competitive is checked against the whole card only after every league-less event has
        // been processed.
        existing.Competitive.SanityCheck(existing);

        existing.PostProcessLists(existing.Leagues);
        existing.PostProcessLists(existing.Specials);

        // Treasure may be absent from the document, so it can be null; it is post-processed but
        // never trimmed or searched by FindEventWithID.
        if(existing.Treasure != null)
        {
            existing.PostProcessEvents(existing.Treasure);
        }

        return existing;
    }
}
