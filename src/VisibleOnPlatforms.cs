using UnityEngine;
using UnityEngine.UI;

class VisibleOnPlatforms : MonoBehaviour
{
    [SerializeField] bool iOS;
    [SerializeField] bool android;
    [SerializeField] bool osxStandalone;
    [SerializeField] bool winStandalone;
    [SerializeField] bool web;
    [SerializeField] bool facebook;

    /// <summary>
    /// The flag of the platform built for is read. The object is destroyed at startup when that
    /// flag is unset.
    /// </summary>
    void Awake()
    {
#if UNITY_IOS
        bool visible = iOS;
#elif UNITY_STANDALONE_OSX
        bool visible = osxStandalone;
#elif UNITY_STANDALONE_WIN
        bool visible = winStandalone;
#elif UNITY_WEBGL
        bool visible = web;
#else
        bool visible = android;
#endif
        if (!visible)
            Destroy(gameObject);
    }
}
