/*
 * Fills the label's authored text, used as a format string, with the no-ads bonus as a whole
 * percent; for example, 0.25 becomes 25.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Text))]
class DailyBonusNoAdsBonusView : MonoBehaviour
{
    void Start()
    {
        var bonus = (int)(100 * AlphaGame.Instance.dailyBonus.NoAdsBonus);
        var label = GetComponent<Text>();
        label.text = string.Format(label.text, bonus);
    }
}
