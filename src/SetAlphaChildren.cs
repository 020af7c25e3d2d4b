using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sets the alpha of every sprite and UI graphic under this object, except those on objects
/// marked with DontSetAlpha. The alpha property can be tweened by name.
/// </summary>
public class SetAlphaChildren : MonoBehaviour
{
    [SerializeField]
    float currentAlpha = 1f;

    /// <summary>
    /// Sprite colours from before ForceSpriteCol, to put back on ResetSpriteCol.
    /// </summary>
    readonly Dictionary<SpriteRenderer, Color> originalSpriteCols = new Dictionary<SpriteRenderer, Color>();

    public float alpha
    {
        get { return currentAlpha; }
        set
        {
            currentAlpha = value;
            ApplyAlpha();
        }
    }

    /// <summary>
    /// Tints every child sprite with col (keeping the current alpha), e.g. for a silhouette.
    /// </summary>
    public void ForceSpriteCol(Color col)
    {
        foreach (SpriteRenderer sprite in GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (IsExcluded(sprite))
            {
                continue;
            }
            if (!originalSpriteCols.ContainsKey(sprite))
            {
                originalSpriteCols[sprite] = sprite.color;
            }
            Color forced = col;
            forced.a = sprite.color.a;
            sprite.color = forced;
        }
    }

    /// <summary>
    /// Puts back the sprite colours from before ForceSpriteCol, keeping the current alpha.
    /// </summary>
    public void ResetSpriteCol()
    {
        foreach (KeyValuePair<SpriteRenderer, Color> entry in originalSpriteCols)
        {
            if (entry.Key == null)
            {
                continue;
            }
            Color original = entry.Value;
            original.a = entry.Key.color.a;
            entry.Key.color = original;
        }
        originalSpriteCols.Clear();
    }

    void ApplyAlpha()
    {
        foreach (SpriteRenderer sprite in GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (!IsExcluded(sprite))
            {
                Color c = sprite.color;
                c.a = currentAlpha;
                sprite.color = c;
            }
        }
        foreach (Graphic graphic in GetComponentsInChildren<Graphic>(true))
        {
            if (!IsExcluded(graphic))
            {
                Color c = graphic.color;
                c.a = currentAlpha;
                graphic.color = c;
            }
        }
    }

    static bool IsExcluded(Component c)
    {
        return c.GetComponent<DontSetAlpha>() != null;
    }
}
