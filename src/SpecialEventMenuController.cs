/*
 * Keeps the special-event mode menu in step with the current event. It returns to the top menu
 * when the event ends or disappears, and applies the event's UI theme to the menu background.
 * While enabled, it listens for EventsUpdated and registers the back-to-top action as the input
 * cancel action. bgToken is the handle for the background theme override and is cancelled when the
 * menu is disabled.
 */
using System;
using UnityEngine;

class SpecialEventMenuController : MonoBehaviour {
    [SerializeField]
    ModeMenuController parentMenu = default(ModeMenuController);

    SpecialEventsCard special;

    private CancellationToken bgToken = new CancellationToken();

    void Awake() {
        // Starts cancelled, so the first EnsureCancelled/Reset pair in OnNewEvents works like
        // later ones.
        bgToken.Cancel();
    }

    void OnEnable() {
        SingletonBehaviour<AlphaGame>.Instance.events.EventsUpdated += OnNewEvents;
        InputManager.instance.PushCancelAction(parentMenu.TransitionBackToTopMenu);
    }

    private void OnApplicationQuit() {
        bgToken.Reset();
    }

    void OnDisable() {
        InputManager.instance.RemoveCancelAction(parentMenu.TransitionBackToTopMenu);
        if (SingletonBehaviour<AlphaGame>.HasInstance) {
            SingletonBehaviour<AlphaGame>.Instance.events.EventsUpdated -= OnNewEvents;
        }
        bgToken.EnsureCancelled();
    }

    /// <summary>
    /// Checked against local time every frame, so the menu leaves as soon as the shown event stops
    /// being active.
    /// </summary>
    void Update() {
        if (special != null && !special.IsActiveAt(DateTime.Now)) {
            special = null;
            parentMenu.TransitionBackToTopMenu();
        }
    }

    void OnNewEvents(MatchEventsView events) {
        special = events.CurrentOrNextSpecial;

        // Leaves the menu when no special event remains, unless the new-meta test is enabled.
        if (special == null && AlphaGame.CurrentMenuMode == MenuMode.Special && !SingletonBehaviour<AlphaGame>.Instance.Tests.IsNewMetaEnabled()) {
            parentMenu.TransitionBackToTopMenu();
        } else if (AlphaGame.CurrentMenuMode == MenuMode.Special) {
            // Cancelling releases any earlier theme override. Reset arms the token for the new
            // one, so at most one override is held.
            bgToken.EnsureCancelled();
            bgToken.Reset();
            if (special != null) {
                SingletonBehaviour<AlphaGame>.Instance.menuBg.RequestOverrideTheme(special.UITheme, bgToken);
            }
        }
    }
}
