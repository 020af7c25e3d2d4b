/*
 * While enabled, hides all chrome by setting the assigned controller's alpha to 0; disabling
 * restores alpha 1.
 */
using UnityEngine;

class NoMenuChrome : MonoBehaviour
{
    [SerializeField] ModeMenuChromeController chromeController;

    void OnEnable()
    {
        if(chromeController != null)
        {
            chromeController.alpha = 0f;
        }
    }

    void OnDisable()
    {
        if(chromeController != null)
        {
            chromeController.alpha = 1f;
        }
    }
}
