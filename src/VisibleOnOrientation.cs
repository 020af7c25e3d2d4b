/*
 * Enables or disables the listed layout elements, not the object itself, based on screen
 * orientation. It checks again on every resolution change.
 */
using UnityEngine;
using UnityEngine.UI;

public class VisibleOnOrientation : MonoBehaviour
{
    [SerializeField] bool portrait;
    [SerializeField] bool landscape = true;

    [SerializeField] LayoutElement[] layouts; 

    void Start()
    {
        if( SingletonBehaviour<AlphaGame>.HasInstance )
            SingletonBehaviour<AlphaGame>.Instance.ResolutionChanged += OnResChanged;

        OnResChanged();
    }
    void OnDestroy()
    {
        if (SingletonBehaviour<AlphaGame>.HasInstance)
            SingletonBehaviour<AlphaGame>.Instance.ResolutionChanged -= OnResChanged;
    }

    void OnResChanged()
    {
        // A square screen counts as portrait.
        bool isLandscape = Screen.width > Screen.height;
        foreach (LayoutElement l in layouts)
        {
            l.enabled = isLandscape ? landscape : portrait;
        }
    }
}
