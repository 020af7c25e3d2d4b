/*
 * Describes a special event that runs from StartDate for Duration, as read from config. It
 * classifies a moment as before, during or after that window, reports the time left until the
 * start or the end, and loads the event's icon from Resources.
 */
using System;
using UnityEngine;

[Serializable]
[ConfigMandatory]
public class SpecialEventsCard : ThemedEventsListCard
{
    public enum ActiveType { Past, Future, Present }

    public DateTime StartDate;
    public TimeSpan Duration;
    public string Icon;

    public bool IsActiveAt(DateTime queryTime)
    {
        return GetActiveTypeAt(queryTime) == ActiveType.Present;
    }

    /// <summary>
    /// Both ends of the window count as Present. For example, with a 2-hour duration, the event is
    /// still Present exactly 2 hours after StartDate.
    /// </summary>
    public ActiveType GetActiveTypeAt(DateTime queryTime)
    {
        if (StartDate > queryTime)
        {
            return ActiveType.Future;
        }

        if (EndDate < queryTime)
        {
            return ActiveType.Past;
        }

        return ActiveType.Present;
    }

    /// <summary>
    /// The result is negative once the start has passed.
    /// </summary>
    public TimeSpan GetTimeUntilPresent(DateTime queryTime)
    {
        return StartDate - queryTime;
    }

    public TimeSpan GetTimeUntilPast(DateTime queryTime)
    {
        return EndDate - queryTime;
    }

    public DateTime EndDate { get { return StartDate + Duration; } }

    public Sprite LoadIcon()
    {
        string assetPath = "EventIcons/" + this.Icon;
        // Loads from Resources under EventIcons, and returns null when nothing is found there.
        Sprite loadIcon = Resources.Load<Sprite>(assetPath);
        return loadIcon;
    }

    public override string ToString()
    {
        return Name + " start: " + StartDate + " end: " + EndDate;
    }

    public static SpecialEventsCard FromDoc(SpecialEventsCard existing, DarkConfig.DocNode doc)
    {
        existing = FromDoc<SpecialEventsCard>(existing, doc);
        return existing;
    }
}
