using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Checks store receipts with the receipt server before a purchase is granted.
/// </summary>
internal interface IReceiptVerifier
{
    event Action<UnverifiedPurchase, VerificationStatus> VerificationStatusChanged;
    UnverifiedPurchase CreatePurchase(string productID, Dictionary<string, string> info);
    IEnumerator Verify(UnverifiedPurchase purchaseToVerify);
}
