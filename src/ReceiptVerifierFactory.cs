/// <summary>
/// Always returns a new Android receipt verifier, on any platform.
/// </summary>
internal static class ReceiptVerifierFactory
{
    public static IReceiptVerifier Create()
    {
        return new AndroidReceiptVerifier();
    }
}
