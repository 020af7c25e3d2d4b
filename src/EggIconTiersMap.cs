/*
 * Asset that maps each of the four match reward tiers to an egg icon sprite.
 */
using UnityEngine;

[System.Serializable]
public class EggIconTiersMap : ScriptableObject
{
    public Sprite GoldEgg;
    public Sprite SilverEgg;
    public Sprite BronzeEgg;
    public Sprite BoobyEgg;

    public Sprite GetIconForTier(MatchRewardTier tier)
    {
        switch (tier)
        {
            case MatchRewardTier.Gold:
                return GoldEgg;

            case MatchRewardTier.Silver:
                return SilverEgg;

            case MatchRewardTier.Bronze:
                return BronzeEgg;

            case MatchRewardTier.Booby:
                return BoobyEgg;
        }
        // Any tier outside the four cases returns null, so callers get no icon for it.
        return null;
    }
}
