/*
 * Registers its own CanvasGroup with the nearest parent ModeMenuChromeController while enabled and
 * unregisters it on disable, so the controller's alpha fades it with the others.
 */
using UnityEngine;

[RequireComponent(typeof(CanvasGroup))]
class ModeMenuChrome : MonoBehaviour
{
    ModeMenuChromeController chromeParent;
    CanvasGroup canvas;
    
    void Awake()
    {
        canvas = GetComponent<CanvasGroup>();
        chromeParent = GetComponentInParent<ModeMenuChromeController>();
    }

    void OnEnable()
    {
        chromeParent.RegisterChrome(canvas);
    }

    void OnDisable()
    {
        if(chromeParent != null && canvas != null)
        {
            chromeParent.UnregisterChrome(canvas);
        }
    }
}
