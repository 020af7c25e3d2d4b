/// <summary>
/// What kind of video ad can be shown right now.
/// </summary>
public enum VideoAdAvailability
{
    None,
    Embedded,
    Real,
}
