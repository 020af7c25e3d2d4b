/*
 * Shows or hides its object depending on whether each new match definition is timed, following the
 * chosen rule.
 */
using UnityEngine;
using UnityEngine.UI;

class VisibilityDependsOnMatchType : MonoBehaviour
{
    enum Visibility { HiddenIfTimed, ShownIfTimed }

    [SerializeField] Visibility objectVisibility;

    void Start()
    {
        SingletonBehaviour<AlphaMatch>.Instance.MatchDefinitionChanged += OnMatchDefinitionChanged;
    }

    void OnDestroy()
    {
        if (SingletonBehaviour<AlphaMatch>.HasInstance)
            SingletonBehaviour<AlphaMatch>.Instance.MatchDefinitionChanged -= OnMatchDefinitionChanged;
    }

    private void OnMatchDefinitionChanged(AlphaMatchDefinition def)
    {
        bool isTimedMatch = def.IsTimed;

        // Example: with ShownIfTimed, an untimed match makes this true, so the object is switched
        // off.
        bool isShouldBeOff = (isTimedMatch && objectVisibility == Visibility.HiddenIfTimed) ||
            (!isTimedMatch && objectVisibility == Visibility.ShownIfTimed);

        // This deactivates or re-enables the object whenever the match type
        // changes.
        gameObject.SetActive(!isShouldBeOff);
    }
}
