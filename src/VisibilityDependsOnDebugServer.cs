/*
 * Shows its object only when the client uses the debug server. A menu mode change reactivates the
 * object, and OnEnable then checks again.
 */
using UnityEngine;
using UnityEngine.UI;

// useful for showing debugging stuff
class VisibilityDependsOnDebugServer : MonoBehaviour
{
    AlphaClient client = new AlphaClient();

    void Awake()
    {
        AlphaGame.CurrentMenuModeChanged += OnNewMode;
    }

    void OnDestroy()
    {
        AlphaGame.CurrentMenuModeChanged -= OnNewMode;
    }

    void OnEnable()
    {
        gameObject.SetActive(client.IsUsingDebugServer);
    }

    void OnNewMode(MenuMode oldMode, MenuMode newMode)
    {
        gameObject.SetActive(true);
    }
}
