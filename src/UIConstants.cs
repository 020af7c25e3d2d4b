using UnityEngine;

/// <summary>
/// Colours shared by the menu and match UI.
/// </summary>
public class UIConstants : MonoBehaviour
{
    public Color bigBearScoreColor = new Color(1f, 0.84f, 0.2f);
    public Color dangerTextColor = new Color(0.9f, 0.16f, 0.12f);

    /// <summary>
    /// One colour per scoring modifier of a match, by the order the modifiers apply in; more
    /// modifiers than colours reuse them from the start.
    /// </summary>
    [SerializeField]
    Color[] activeModifierColors = new Color[]
    {
        new Color(0.35f, 0.75f, 1f),
        new Color(0.55f, 0.9f, 0.35f),
        new Color(1f, 0.6f, 0.25f),
        new Color(0.85f, 0.5f, 1f),
        new Color(1f, 0.45f, 0.6f),
    };

    /// <summary>
    /// For modifiers that do not change scoring (time, bans, letter weights, final bonus).
    /// </summary>
    [SerializeField]
    Color passiveModifierColor = new Color(0.8f, 0.8f, 0.8f);

    public Color GetColorForModifier(AlphaMatchDefinition.LevelledModifier modifier)
    {
        if (!modifier.IsValid)
        {
            return Color.white;
        }
        if (modifier.ActiveIndex < 0 || activeModifierColors == null || activeModifierColors.Length == 0)
        {
            return passiveModifierColor;
        }
        return activeModifierColors[modifier.ActiveIndex % activeModifierColors.Length];
    }
}
