/*
 * Enables or disables a social button based on sign-in state and on whether the current match has
 * a leaderboard. Sign-in changes only set a dirty flag. Update then recomputes interactability on
 * a later frame and clears the flag once an answer is possible. ShowLeaderboard opens the mode's
 * own leaderboard during a match and the generic leaderboard UI otherwise.
 */
using UnityEngine;
using UnityEngine.UI;

class SocialUI : MonoBehaviour {
    /// <summary>
    /// Picks whether the button is usable in the signed-in-with-leaderboard case or in every other
    /// case.
    /// </summary>
    enum ActiveState {
        IsEnabledWhenAuthenticated,
        IsDisabledWhenAuthenticated
    }

    [SerializeField]
    ActiveState activeFlag;
    /// <summary>
    /// Starts dirty so the first Update sets the initial interactable state without waiting for an
    /// event.
    /// </summary>
    bool isDirty = true;

    public void ShowLeaderboard() {
        if (!Social.localUser.authenticated) {
            return;
        }
        // During a match, the board comes from the match's SocialMatchController, keyed by the
        // match definition ID.
        if (SingletonBehaviour<AlphaMatch>.HasInstance) {
            var match = SingletonBehaviour<AlphaMatch>.Instance;
            var sgLB = match.GetComponent<SocialMatchController>();
            sgLB.ShowSpecificLeaderboardFor(match.MatchDefinition.ID);
        } else {
            Social.Active.ShowLeaderboardUI();
        }
    }

    public void AttemptAuthenticate() {
        SingletonBehaviour<AlphaGame>.Instance.socialControl.AttemptAuthenticate();
    }

    void Start() {
        SingletonBehaviour<AlphaGame>.Instance.socialControl.AuthenticationChanged += OnAuthenticationChanged;
    }

    void OnDestroy() {
        if (SingletonBehaviour<AlphaGame>.HasInstance && SingletonBehaviour<AlphaGame>.Instance.socialControl != null) {
            SingletonBehaviour<AlphaGame>.Instance.socialControl.AuthenticationChanged -= OnAuthenticationChanged;
        }
    }

    void OnAuthenticationChanged(bool isAuthenticated) {
        isDirty = true;
    }

    void Update() {
        if (isDirty) {
            UpdateInteractability();
        }
    }

    void UpdateInteractability() {
        var showLeaderboardMatch = IsLeaderboardAvailableForMatch();
        // A null answer means the match definition is not set yet. The flag stays dirty so the
        // check repeats on the next frame.
        if (!showLeaderboardMatch.HasValue) {
            return;
        }

        isDirty = false;
        var isAuthenticated = Social.localUser.authenticated;

        // Parsed as (isAuthenticated && available) ? ... : .... For example, a signed-in player in
        // a mode with a board enables IsEnabledWhenAuthenticated buttons. A signed-out player, or
        // a mode without a board, enables only IsDisabledWhenAuthenticated buttons.
        bool shouldBeInteractable = isAuthenticated && showLeaderboardMatch.Value ? activeFlag == ActiveState.IsEnabledWhenAuthenticated :
            activeFlag == ActiveState.IsDisabledWhenAuthenticated;

        // Both the custom AButton and a standard Button are updated when present, so either kind
        // of button works.
        var myBtn = GetComponent<AButton>();
        if (myBtn != null) {
            myBtn.SetInteractable(shouldBeInteractable);
        }
        var btn = GetComponent<Button>();
        if (btn != null) {
            btn.interactable = shouldBeInteractable;
        }
    }

    bool? IsLeaderboardAvailableForMatch() {
        if (!SingletonBehaviour<AlphaMatch>.HasInstance) {
            // Outside a match, a leaderboard always counts as available.
            return true;
        }
        var match = SingletonBehaviour<AlphaMatch>.Instance;
        var sgLeaderboards = match.GetComponent<SocialMatchController>();
        if (match.MatchDefinition == null) {
            return null;
        }
        return sgLeaderboards.IsLeaderboardAvailableFor(match.MatchDefinition.ID);
    }
}
