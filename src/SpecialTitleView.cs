/*
 * Sets this object's Text to the current or next special's display name in upper case whenever
 * events update. With no special, it falls back to a label chosen by the new-meta test.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

[RequireComponent(typeof(Text))]
class SpecialTitleView : MonoBehaviour
{    
    Text label;

    void Awake()
    {
        this.label = this.GetComponent<Text>();
    }

    void OnEnable()
    {
        AlphaGame g = SingletonBehaviour<AlphaGame>.Instance;
        // The label changes only on EventsUpdated, and keeps its text until the first update.
        g.events.EventsUpdated += UpdateSpecialTitle;
    }

    void OnDisable()
    {
        if(SingletonBehaviour<AlphaGame>.HasInstance)
        {
            SingletonBehaviour<AlphaGame>.Instance.events.EventsUpdated -= UpdateSpecialTitle;
        }
    }
    
    void UpdateSpecialTitle(MatchEventsView events)
    {
        SpecialEventsCard special = events.CurrentOrNextSpecial;
        this.label.text = special != null ? special.DisplayName.ToUpper()
            : SingletonBehaviour<AlphaGame>.Instance.Tests.IsNewMetaEnabled() ? "DAILY DUNGEON" : "SPECIAL EVENT EXPIRED";
    }
}
