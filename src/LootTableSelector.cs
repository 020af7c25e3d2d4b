/*
 * Works out which loot orderings apply to a match result, so that a loot table can be chosen for
 * them. The constructor reads today's event history from the local leaderboards and checks the
 * bear database once. PopulateOrderings then turns the three flags into a list of LootOrdering
 * values.
 */
using System.Collections.Generic;

public struct LootTableSelector
{
    public LootTableSelector(MatchRewardTier resultTier, string eventID, string coverStarName)
    {
        LocalLeaderboards leaderboards = MetaGameService.Instance.LocalLeaderboards;
        // Only a Gold result can count as the first gold. Any other tier leaves this false without
        // checking the leaderboard.
        this.IsFirstGoldInEventToday = resultTier == MatchRewardTier.Gold && !leaderboards.IsPreviousGoldTodayInEvent(eventID);
        this.IsCoverStarNotYetWonToday = !leaderboards.IsCoverStarWonTodayInEvent(eventID);

        // When there is no cover star name, the bear lookup is skipped and the star counts as not
        // owned.
        if (string.IsNullOrEmpty(coverStarName))
        {
            this.IsCoverStarOwned = false;
        }
        else
        {
            BearDefinition bear = AlphaGame.Instance.bearDB.FindBearDefinitionNamed(coverStarName);
            this.IsCoverStarOwned = MetaGameService.Instance.FindExistingUnlockedBear(bear) != null;
        }
    }

    public bool IsFirstGoldInEventToday;
    public bool IsCoverStarNotYetWonToday;
    public bool IsCoverStarOwned;

    /// <summary>
    /// This one static list is shared by every selector and is cleared on each call. A caller must
    /// finish with the returned list before the next call, and any items it appends are lost on
    /// that call.
    /// </summary>
    static readonly List<LootOrdering> s_orderBuffer = new List<LootOrdering>(); // akward c++-style buffer pattern

    /// <summary>
    /// The list comes back in a fixed order, OwnedCoverStar, FirstGoldOfDay, CoverStarNotWonToday,
    /// with each value added only when its flag is set.
    /// </summary>
    public List<LootOrdering> PopulateOrderings()
    {
        s_orderBuffer.Clear();
        if (IsCoverStarOwned)
        {
            s_orderBuffer.Add(LootOrdering.OwnedCoverStar);
        }

        if (IsFirstGoldInEventToday)
        {
            s_orderBuffer.Add(LootOrdering.FirstGoldOfDay);
        }

        if (IsCoverStarNotYetWonToday)
        {
            s_orderBuffer.Add(LootOrdering.CoverStarNotWonToday);
        }

        return s_orderBuffer;
    }
}
