/// <summary>
/// Blocker requests are shown before Info requests.
/// </summary>
public enum PopUpPriority
{
    Info,
    Blocker,
}
