/*
 * Shows the competitive mode challenge status in a Text component. While the object is enabled and
 * the mode is available, it listens to the cache's ActiveChallengeUpdated event and turns each
 * result into a state. Update redraws only the animated Waiting dots and the Active countdown. The
 * Locked and NoActive states keep the text written when they were entered.
 */
using System;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Text))]
class VersusStateLabel : MonoBehaviour {
    Text label = null;
    DateTime endTimeUTC;
    State currentState;

    enum State {
        Waiting,
        Locked,
        NoActive,
        Active,
    }

    void Awake() {
        label = GetComponent<Text>();
    }

    void OnEnable() {
        if (AlphaGame.Instance.IsCompetitiveModeAvailable())
        {
            var cache = AlphaGame.Instance.competModeCache;
            cache.ActiveChallengeUpdated += OnCompetModeDataFound;
            // Before the cache's first response there is no data yet, so the label shows waiting
            // dots until the event fires.
            if (cache.IsBeforeFirstResponse) {
                currentState = State.Waiting;
            }
            else {
                OnCompetModeDataFound(cache.ActiveChallenge);
            }
        }
        else
        {
            label.text = string.Empty;
            currentState = State.Locked;
        }
    }

    void OnDisable() {
        if (AlphaGame.HasInstance)
        {
            AlphaGame.Instance.competModeCache.ActiveChallengeUpdated -= OnCompetModeDataFound;
        }
    }

    void OnCompetModeDataFound(AlphaClient.CompetitiveModeData data) {
        if (data == null) {
            label.text = "Error talking to server";
            currentState = State.NoActive;
            return;
        }
        if (data.IsActive) {
            endTimeUTC = data.EndTimeUTC;
            // A placeholder challenge keeps the waiting dots. The end time is stored in both
            // cases, ready for the Active countdown.
            currentState = data.IsPlaceholder ? State.Waiting : State.Active;
        }
        else {
            label.text = "No active challenge";
            currentState = State.NoActive;
        }
    }

    void Update() {
        switch (currentState) {
            case State.Waiting:
                // Makes it look busier.
                var n = DateTime.Now.Second % 3 + 1;
                label.text = new string('.', n);
                break;

            case State.Active:
                var remaining = (endTimeUTC - DateTime.UtcNow);
                // Casting to long truncates the seconds, so 90.9 seconds remaining formats as 90.
                var timeString = ((long)remaining.TotalSeconds).SecondsToTimeString(TimeExtensions.MaxTimeStringDetail.Hours);
                label.text = "Challenge expires in: " + timeString;
                break;

            case State.Locked:
            case State.NoActive:
                // No update
                break;
        }
    }
}
