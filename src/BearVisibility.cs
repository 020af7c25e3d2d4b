// This indicates the conditions that should cause a bear to shown in the ui.
public enum BearVisibility
{
    /// <summary>
    /// Each value names the condition under which a bear is shown in the UI.
    /// </summary>
    BeforeDailyGold,
    BeforeCoverStarWonToday,
    Owned
}
