using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Verifies Google Play purchases: the receipt is the signed purchase data the store hands over,
/// checked by the same receipt service as on iOS.
/// </summary>
internal class AndroidReceiptVerifier : IReceiptVerifier
{
	readonly IOSReceiptVerifier service = new IOSReceiptVerifier();

	public event Action<UnverifiedPurchase, VerificationStatus> VerificationStatusChanged
	{
		add { service.VerificationStatusChanged += value; }
		remove { service.VerificationStatusChanged -= value; }
	}

	public UnverifiedPurchase CreatePurchase(string productID, Dictionary<string, string> info)
	{
		string purchaseData;
		string signature;
		string token;
		info.TryGetValue("originalJson", out purchaseData);
		info.TryGetValue("signature", out signature);
		info.TryGetValue("token", out token);
		string receipt = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes((purchaseData ?? string.Empty) + "|" + (signature ?? string.Empty)));
		return new UnverifiedPurchase
		{
			ProductID = productID,
			PurchaseTime = DateTime.Now,
			TransactionID = token,
			Receipt = receipt,
		};
	}

	public IEnumerator Verify(UnverifiedPurchase purchaseToVerify)
	{
		return service.Verify(purchaseToVerify);
	}
}
