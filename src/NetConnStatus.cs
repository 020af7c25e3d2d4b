/// <summary>
/// Result of the last connection check. The value is shown to users as an error code, so the
/// order stays fixed.
/// </summary>
public enum NetConnStatus
{
    None_Unknown,
    None_Unreachable,
    OK,
    RequestTimeout,
    WWWFailure,
    CouldntGetTimestamp,
}
