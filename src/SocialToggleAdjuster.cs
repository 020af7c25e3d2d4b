/*
 * Drives a sign-in/sign-out toggle button from the social sign-in state. Start draws the current
 * state and subscribes to socialControl.AuthenticationChanged. ToggleSignIn asks socialControl to
 * sign out or to authenticate, depending on the current state.
 */
using UnityEngine;
using UnityEngine.UI;

class SocialToggleAdjuster : MonoBehaviour {
    [SerializeField]
    Image target;
    [SerializeField]
    Text buttonLabel;

    [SerializeField]
    Sprite gPlusSignIn;
    [SerializeField]
    Sprite gPlusSignOut;
    [SerializeField]
    Sprite gcSignIn;
    [SerializeField]
    Sprite fbSignIn;

    public void ToggleSignIn() {
        if (Social.localUser.authenticated) {
            // This only starts the request. The button image changes later, when
            // AuthenticationChanged calls UpdateDisplay.
            SingletonBehaviour<AlphaGame>.Instance.socialControl.AttemptSignout();
        } else {
            SingletonBehaviour<AlphaGame>.Instance.socialControl.AttemptAuthenticate();
        }
    }

    void Start() {
        UpdateDisplay(Social.localUser.authenticated);
        SingletonBehaviour<AlphaGame>.Instance.socialControl.AuthenticationChanged += UpdateDisplay;
    }

    void OnDestroy() {
        if (SingletonBehaviour<AlphaGame>.HasInstance) {
            SingletonBehaviour<AlphaGame>.Instance.socialControl.AuthenticationChanged -= UpdateDisplay;
        }
    }

    /// <summary>
    /// Unity's overloaded null check catches a destroyed component, in case the event still fires
    /// after teardown.
    /// </summary>
    void UpdateDisplay(bool isSignedIn) {
        if (this == null || this.gameObject == null) {
            return;
        }
        // Falls back to an Image on this GameObject when no target is assigned. With neither
        // present, the call does nothing.
        var img = (target == null) ? GetComponent<Image>() : target;
        if (img == null) {
            return;
        }
        // A signed-in player sees the sign-out sprite and label, because the button offers the
        // opposite action.
        img.sprite = (isSignedIn) ? gPlusSignOut : gPlusSignIn;
        if (buttonLabel != null) {
            buttonLabel.text = isSignedIn ? "SIGN OUT" : "SIGN IN";
        }
    }
}
