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
    /// Only the android flag is read. The object is destroyed at startup when that flag is unset.
    /// </summary>
    void Awake()
    {
        if (!android)
            Destroy(gameObject);
    }
}
