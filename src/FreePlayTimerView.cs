/*
 * Shows a countdown to the next free play each frame, formatted with the label's authored text.
 * When isHiddenOnZeroTime is set, the label shows only while ads aren't removed and no free entry
 * is available, and IsRequested can hide it at any time.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

class FreePlayTimerView : MonoBehaviour
{
    [SerializeField]
    Text timerLabel;

    [SerializeField]
    bool isHiddenOnZeroTime;

    public bool IsRequested { get; set; }

    string labelFormat;

    void Awake()
    {
        IsRequested = true;
        labelFormat = timerLabel.text;
    }

    void Update()
    {
        MetaGameService metaMan = MetaGameService.Instance;
        bool isAvailable = !metaMan.GetIAPRemovedAds() && !metaMan.IsFreeEntryAvailable();
        bool shouldBeActive = (!isHiddenOnZeroTime || isAvailable) && IsRequested;

        timerLabel.gameObject.SetActive(shouldBeActive);
        TimeSpan time = metaMan.GetNextFreePlayTime() - DateTime.Now;

        bool zeroSeconds = time.TotalSeconds <= 0;
        if (zeroSeconds)
        {
            timerLabel.text = string.Format(labelFormat, TimeSpan.Zero);
        }
        else
        {
            // Whole days and fractional seconds are dropped. For example, 1d 2h 3m 4.5s is
            // formatted as 02:03:04.
            time = new TimeSpan(time.Hours, time.Minutes, time.Seconds);
            timerLabel.text = string.Format(labelFormat, time);
        }
    }
}
