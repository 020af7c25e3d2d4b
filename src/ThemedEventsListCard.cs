/*
 * Adds an optional display name and a UI theme to an event list card. DisplayName falls back to
 * Name when the override is null or empty.
 */
using System;

[Serializable]
[ConfigMandatory]
public abstract class ThemedEventsListCard : EventsListCard
{
    [ConfigAllowMissing]
    public string DisplayNameOverride;

    public string UITheme = string.Empty;

    public string DisplayName { get { return string.IsNullOrEmpty(DisplayNameOverride) ? Name : DisplayNameOverride; } }
}
