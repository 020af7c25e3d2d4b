/*
 * Watches the primary pointer each frame and switches to scrolling once a held press moves farther
 * from its start than a DPI-scaled allowance, disabling the UI EventSystem while scrolling lasts.
 * Global input bans, forced allowances and scrolling restrictions are reference counters, and each
 * request is tied to a CancellationToken. The EventSystem is re-evaluated whenever a UI ban or
 * forced allowance is released, and a forced allowance overrides bans for both global input and UI
 * events. Pressing Escape runs the most recently pushed cancel action.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Will monitor the player's mouse input, and so long as they have moved outside of
/// a well defined "click move allowance", will start scrolling and ban UI events
/// while the scroll lasts.
/// </summary>
public class InputManager : MonoBehaviour
{
    /// <summary>
    /// Assigned the latest instance in Awake.
    /// </summary>
    public static InputManager instance;

    /// <summary>
    /// Measured in pixels at 252 DPI; GetClickMoveAllowanceDPI scales it to the real screen
    /// density.
    /// </summary>
    public float clickMoveAllowance = 15f;
    private Vector3 mouseDownPosition;

    /// <summary>
    /// A stack of Escape handlers, of which only the last entry runs.
    /// </summary>
    private List<Action> cancelActions = new List<Action>();

    private RefCounter globalInputDisallowed = new RefCounter();
    private RefCounter globalInputForceAllowed = new RefCounter();

    private EventSystem uiEvents;
    private RefCounter uiEventsDisallowed = new RefCounter();
    private RefCounter uiEventsForceAllowed = new RefCounter();
    /// <summary>
    /// The token for the UI ban that scrolling places. Awake cancels it so that the first scroll
    /// finds it free and starts a fresh ban.
    /// </summary>
    private CancellationToken uiEventsInternalBan = new CancellationToken();

    private bool isScrolling;
    private bool startedScrolling;
    private RefCounter isScrollingRestricted = new RefCounter();

    public void PushCancelAction(Action action)
    {
        cancelActions.Add(action);
    }

    public void RemoveCancelAction(Action action)
    {
        // List.Remove drops only the first matching entry, so an action pushed twice needs two
        // removals.
        cancelActions.Remove(action);
    }

    private void DoCancelAction()
    {
        if (cancelActions.Count > 0)
        {
            // The action is invoked but not popped, so it keeps handling Escape until
            // RemoveCancelAction removes it.
            cancelActions[cancelActions.Count - 1]();
        }
    }

    private void Awake()
    {
        instance = this;
        // This is null when the scene has no EventSystem, and every toggle of it checks for that.
        uiEvents = FindObjectOfType<EventSystem>();
        uiEventsDisallowed.ServiceReleased += RefreshUIEvents;
        uiEventsForceAllowed.ServiceReleased += RefreshUIEvents;
        uiEventsInternalBan.Cancel();
    }

    public bool IsInputAllowed
    {
        get
        {
            bool forceAllowNegative = true;
            // Input is allowed when no disallow is requested, or when a force allow is requested.
            return !globalInputDisallowed.IsRequested || globalInputForceAllowed.IsRequested == forceAllowNegative;
        }
    }

    public void DisallowInputUntil(CancellationToken cancel, string origin)
    {
        globalInputDisallowed.RequestService(cancel);
        // UI events are banned with the same token, so both bans are tied to one cancellation.
        BanUIEventsUntil(cancel);
    }

    public void ForceAllowInputUntil(CancellationToken cancel, string origin)
    {
        globalInputForceAllowed.RequestService(cancel);
        ForceUnbanUIEventsUntil(cancel);
    }

    public Vector3 MouseDownPosition
    {
        get { return mouseDownPosition; }
    }

    public void RestrictScrollingUntil(CancellationToken scrollingBan)
    {
        isScrollingRestricted.RequestService(scrollingBan);
    }

    public bool IsScrolling
    {
        get
        {
            return isScrolling && IsInputAllowed;
        }
        set
        {
            if (value)
            {
                // A ban starts only if the previous one has been cancelled, so repeated writes of
                // true do not stack requests on one token.
                if (uiEventsInternalBan.IsCancelled)
                {
                    uiEventsInternalBan.Reset();
                    BanUIEventsUntil(uiEventsInternalBan);
                }
            }
            else
            {
                // Cancelling the token is how the ban that scrolling placed on UI events is ended.
                uiEventsInternalBan.EnsureCancelled();
            }
            isScrolling = value;
        }
    }

    public bool StartedScrolling
    {
        get
        {
            return startedScrolling;
        }
    }

    private void Update()
    {
        // A new press records its start point and clears any leftover scroll before the checks
        // below run.
        if (PlatformSpecifics.GetInputDown(0))
        {
            mouseDownPosition = PlatformSpecifics.InputPosition;
            IsScrolling = false;
        }

        if (PlatformSpecifics.GetInputUp(0))
        {
            IsScrolling = false;
        }

        // Once scrolling begins, IsScrolling stays true, so this is false on later frames and
        // startedScrolling is true only on the frame scrolling starts.
        bool canStartScrolling = IsInputAllowed && !IsScrolling && !isScrollingRestricted.IsRequested && PlatformSpecifics.GetInputPressed(0) && !IsWithinClickMoveAllowance();
        if (canStartScrolling)
        {
            startedScrolling = true;
            IsScrolling = true;
        }
        else
        {
            startedScrolling = false;
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            DoCancelAction();
        }
    }

    private bool IsWithinClickMoveAllowance()
    {
        if (PlatformSpecifics.GetInputPressed(0))
        {
            if ((mouseDownPosition - PlatformSpecifics.InputPosition).magnitude <= GetClickMoveAllowanceDPI())
            {
                return true;
            }
        }

        return false;
    }

    private float GetClickMoveAllowanceDPI()
    {
        const float k_iPhoneRetinaDPI = 252f;

        if (Screen.dpi != 0)
        {
            // For example, an allowance of 15 on a 504 DPI screen gives 15 * 504 / 252 = 30
            // pixels. Screen.dpi is 0 when the density is unknown, and the raw allowance is used
            // then.
            return clickMoveAllowance * Screen.dpi / k_iPhoneRetinaDPI;
        }
        else
        {
            return clickMoveAllowance;
        }
    }

    private void BanUIEventsUntil(CancellationToken token)
    {
        uiEventsDisallowed.RequestService(token);
        // A forced allowance keeps the EventSystem on, even though the ban is still recorded.
        if (uiEvents != null && !uiEventsForceAllowed.IsRequested)
        {
            uiEvents.enabled = false;
        }
    }

    private void ForceUnbanUIEventsUntil(CancellationToken token)
    {
        uiEventsForceAllowed.RequestService(token);
        if (uiEvents != null)
        {
            uiEvents.enabled = true;
        }
    }

    private void RefreshUIEvents()
    {
        if (uiEvents != null)
        {
            // A force allow wins over any ban; without one, events stay off while any ban is held.
            if (uiEventsForceAllowed.IsRequested || !uiEventsDisallowed.IsRequested)
            {
                uiEvents.enabled = true;
            }
            else
            {
                uiEvents.enabled = false;
            }
        }
    }
}
