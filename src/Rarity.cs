using System;

/// <summary>
/// Rarity of bears and of events. The order matters: comparisons such as r &lt; Rarity.Rare pick
/// the common rarities, Great and above counts as legendary, and save version 4 inserted Great at
/// index 4 (older saves move values above 3 up by one). None is a bear without a shown rarity.
/// The event rarities sort daily events before challenges and challenges before treasures.
/// </summary>
public enum Rarity
{
    None,
    Common,
    Uncommon,
    Rare,
    Great,
    Epic,
    Legendary,
    Challenge,
    Treasure,
}

public static class RarityUtils
{
    /// <summary>
    /// The name of every Rarity, indexed by (int)Rarity.
    /// </summary>
    public static readonly string[] RarityNames = Enum.GetNames(typeof(Rarity));
}
