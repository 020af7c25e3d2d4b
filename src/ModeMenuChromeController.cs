/*
 * Holds every registered chrome CanvasGroup and pushes one alpha value to all of them.
 * Registration comes from ModeMenuChrome components, and removing a chrome restores its full alpha
 * and interactability.
 */
using System.Collections.Generic;
using UnityEngine;

class ModeMenuChromeController : MonoBehaviour
{
    float rawAlpha;
    IList<CanvasGroup> chromes = new List<UnityEngine.CanvasGroup>();

    public void RegisterChrome(CanvasGroup newChrome)
    {
        chromes.Add(newChrome);
    }

    public void UnregisterChrome(CanvasGroup oldChrome)
    {
        chromes.Remove(oldChrome);
        oldChrome.alpha = 1f;
        oldChrome.interactable = true;
    }

    public float alpha
    {
        get
        {
            return rawAlpha;
        }
        set
        {
            rawAlpha = value;
            // Zero hides a chrome and also stops it taking clicks; any positive value, even 0.1,
            // keeps it interactive.
            for(var i = 0; i < chromes.Count; i++)
            {
                chromes[i].alpha = value;
                chromes[i].interactable = value > 0f;
                chromes[i].blocksRaycasts = value > 0f;
            }
        }
    }
}
