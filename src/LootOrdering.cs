/// <summary>
/// Conditions a loot table can be reserved for; read by name from the loot configuration.
/// </summary>
public enum LootOrdering
{
    Any,
    First,
    FirstGoldOfDay,
    OwnedCoverStar,
    CoverStarNotWonToday,
}
