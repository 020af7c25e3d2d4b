/*
 * Fills the pre-match reward intro: each defined tier's threshold is shown as "N0" formatted
 * points, and the bronze or silver egg is destroyed when that tier is missing. The gold egg is
 * always kept; without a gold tier its text is left as it was.
 */
using UnityEngine.UI;
using UnityEngine;

public class RewardsIntro : MonoBehaviour
{
    public GameObject GoldEgg;
    public Text GoldText;
    public GameObject SilverEgg;
    public Text SilverText;
    public GameObject BronzeEgg;
    public Text BronzeText;

    public void Init(AlphaMatch newMatch) {
        AlphaMatchDefinition matchDef = newMatch.MatchDefinition;

        MatchRewardsCard bronze = matchDef.GetRewardForTier(MatchRewardTier.Bronze);
        bool hasBronze = (bronze != null);
        MatchRewardsCard silver = matchDef.GetRewardForTier(MatchRewardTier.Silver);
        bool hasSilver = (silver != null);
        MatchRewardsCard gold = matchDef.GetRewardForTier(MatchRewardTier.Gold);

        if (hasBronze) {
            BronzeText.text = bronze.Above.ToString("N0") + "pts";
        } else {
            Destroy(BronzeEgg);
        }

        if (hasSilver) {
            SilverText.text = silver.Above.ToString("N0") + "pts";
        } else {
            Destroy(SilverEgg);
        }

        if (gold != null) {
            GoldText.text = gold.Above.ToString("N0") + "pts";
        }
    }
}
