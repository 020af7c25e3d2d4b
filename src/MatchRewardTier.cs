/// <summary>
/// Lower is better. MatchRewardsCard.GetRewardForTier relies on Gold, Silver and Bronze being 0, 1
/// and 2, and MatchRewardTierUtils.s_values pairs the first values with the top reward slots, so
/// no value is an alias of another.
/// </summary>
public enum MatchRewardTier
{
    Gold = 0,
    Silver = 1,
    Bronze = 2,
    Booby,
    // No reward tier was reached.
    None,
    // The final reward could not be found among the tiers.
    AllTiersIncomplete,
    // Not recorded yet: saved entries from before tiers were stored.
    Unknown,
    // Tier names of older versions that are still compared against; nothing produces them now.
    Minstar,
    Cosmic,
}
