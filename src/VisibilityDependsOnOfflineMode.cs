/*
 * On each enable, keeps its object active only when offline menu mode matches onlyOnOfflineMode.
 * Without the game singleton or its internet object, it changes nothing.
 */
using UnityEngine;
using UnityEngine.UI;

class VisibilityDependsOnOfflineMode : MonoBehaviour
{
    public bool onlyOnOfflineMode;

    public void OnEnable()
    {
        if (SingletonBehaviour<AlphaGame>.HasInstance && SingletonBehaviour<AlphaGame>.Instance.internet != null)
        {
            bool isOffline = AlphaGame.CurrentMenuMode == MenuMode.Offline;

            gameObject.SetActive(isOffline == onlyOnOfflineMode);
        }
    }
}
