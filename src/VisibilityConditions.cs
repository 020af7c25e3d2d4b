/*
 * Turns its game object on or off from independent conditions: whether the current match is a
 * tutorial and whether the local user is signed in. Each condition has a DontCare option. Events
 * from the match and from the social control each update one flag, and UpdateVisibility activates
 * the object only when every flag is true.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;
using UnityEngine.UI;


class VisibilityConditions : MonoBehaviour
{
    enum AuthState { DontCare, HiddenIfSignedIn, ShownIfSignedIn }
    enum TutorialState { DontCare, HiddenIfTutorial, ShownIfTutorial }
    enum iCloudState { DontCare, Unknown, Enabled, Disabled }

    [SerializeField] TutorialState tutorialVisibility;
    [SerializeField] AuthState authenticationVisibility;
    [SerializeField] iCloudState iCloudVisibility;

    bool isTutorialVisible = true;
    bool isAuthenticationVisible = true;
    bool isiCloudVisible = true;

    /// <summary>
    /// Sign-in state is applied at once. The tutorial flag stays true until the match reports a
    /// definition.
    /// </summary>
    void Start()
    {
        if (SingletonBehaviour<AlphaMatch>.HasInstance)
            SingletonBehaviour<AlphaMatch>.Instance.MatchDefinitionChanged += OnMatchDefinitionChanged;

        SingletonBehaviour<AlphaGame>.Instance.socialControl.AuthenticationChanged += OnAuthenticationChanged;
        OnAuthenticationChanged(Social.localUser.authenticated);
    }

    void OnDestroy()
    {
        if (SingletonBehaviour<AlphaMatch>.HasInstance)
            SingletonBehaviour<AlphaMatch>.Instance.MatchDefinitionChanged -= OnMatchDefinitionChanged;

        // At teardown the social control may already be gone, so both the singleton and the field
        // are checked before unsubscribing.
        if( SingletonBehaviour<AlphaGame>.HasInstance &&
            SingletonBehaviour<AlphaGame>.Instance.socialControl != null )
            SingletonBehaviour<AlphaGame>.Instance.socialControl.AuthenticationChanged -= OnAuthenticationChanged;
    }

    void OnMatchDefinitionChanged(AlphaMatchDefinition def)
    {
        // Example: HiddenIfTutorial on a tutorial match gives false, which turns the object off.
        isTutorialVisible = tutorialVisibility == TutorialState.DontCare ||
                    tutorialVisibility == TutorialState.HiddenIfTutorial && !def.IsTutorial ||
                    tutorialVisibility == TutorialState.ShownIfTutorial && def.IsTutorial;

        UpdateVisibility();
    }

    void OnAuthenticationChanged(bool isAuthenticated)
    {
        isAuthenticationVisible = authenticationVisibility == AuthState.DontCare ||
                    authenticationVisibility == AuthState.ShownIfSignedIn && isAuthenticated ||
                    authenticationVisibility == AuthState.HiddenIfSignedIn && !isAuthenticated;

        UpdateVisibility();
    }

    void UpdateVisibility()
    {
        if (gameObject != null)
        {
            bool isActive =
                isAuthenticationVisible &&
                isTutorialVisible &&
                isiCloudVisible;

            gameObject.SetActive(isActive);
        }
    }
}
