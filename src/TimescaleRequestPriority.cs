/// <summary>
/// Among live timescale requests the one with the highest value decides Time.timeScale.
/// </summary>
public enum TimescaleRequestPriority
{
    Curtain,
    Pause,
}
