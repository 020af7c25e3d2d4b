/// <summary>
/// Outcome of checking a purchase receipt with the receipt server.
/// </summary>
public enum VerificationStatus
{
    Verified,
    Unverified_BadReceipt,
    Unverified_CommsFailure,
    Unverified_UntrustedComms,
    Unverified_Unreachable,
}
