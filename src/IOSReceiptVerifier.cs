/*
 * Turns a store purchase into an unverified record that carries the receipt file as Base64, then
 * checks it against a remote server in a coroutine. Verify signs the transaction token plus the
 * original user ID and posts the signature, device ID and receipt as JSON. IsVerified then parses
 * the reply, which must name the same product and transaction and carry a signature equal to one
 * recomputed locally with the response key. Every path through Verify ends by raising
 * VerificationStatusChanged once with the outcome, so callers learn the result only through that
 * event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MiniJSON;
using UnityEngine;

/// <summary>
/// Verifies IOS purchase receipts.
/// </summary>
internal class IOSReceiptVerifier : IReceiptVerifier
{
    public event Action<UnverifiedPurchase, VerificationStatus> VerificationStatusChanged;

    public UnverifiedPurchase CreatePurchase(string productID, Dictionary<string, string> info)
    {
        string receiptFilePath = info["receipt"];
        string filePathWithoutFileProtocol = receiptFilePath.Replace("file://", string.Empty);
        byte[] receiptFromFile = File.ReadAllBytes(filePathWithoutFileProtocol);
        // Base64 text has no quotes or backslashes, so the receipt can be placed inside a JSON
        // string later without escaping.
        string encodedReceiptString = Convert.ToBase64String(receiptFromFile);
        return new UnverifiedPurchase
        {
            ProductID = productID,
            PurchaseTime = DateTime.Now,
            TransactionID = info["token"],
            Receipt = encodedReceiptString,
        };
    }

    public IEnumerator Verify(UnverifiedPurchase purchaseToVerify)
    {
        string recContents = purchaseToVerify.Receipt;
        string token = purchaseToVerify.TransactionID;
        // The original user ID is signed, not the current one, so this device value does not
        // change when UserID is later overwritten.
        string devID = SingletonBehaviour<AlphaGame>.Instance.Info.OriginalUserID;
        string sig = Utils.ComputeHashSignature("REQUEST_SIGNATURE_KEY", token + devID);

        // Doubled braces are format escapes for the literal JSON braces, and the three values are
        // inserted without escaping.
        string requestData = string.Format("{{\"ttm-sig\":\"{0}\",\"ttm-device\":\"{1}\",\"receipt-data\":\"{2}\"}}",
            sig, devID, recContents);

        // Create the headers for the POST request
        var headers = new Dictionary<string, string>();
        headers.Add("CONTENT-TYPE", "application/json");

        string url = "http://kvs.receipts.example/kvs/skireceipt_" + token;
        var www = new WWW(url, System.Text.Encoding.UTF8.GetBytes(requestData), headers);
        // Yielding the WWW suspends the coroutine until the request finishes.
        yield return www;

        if (www.error != null)
        {
            // A 403 reply means the server rejected the receipt; any other error is treated as a
            // failure to reach the server.
            bool isServerError = www.error.StartsWith("403");
            var res = isServerError ? VerificationStatus.Unverified_BadReceipt : VerificationStatus.Unverified_CommsFailure;

            if (isServerError)
            {
                Debug.LogError("Error talking to verify server: " + www.error);
            }
            else
            {
                Debug.LogError("Error reaching verify server: " + www.error);
            }
            VerificationStatusChanged(purchaseToVerify, res);
            yield break;
        }

        string resultSig;
        string resultProductID;
        string resultTransactionID;
        bool isVerifiedReceipt = IsVerified(www.text, out resultSig, out resultProductID, out resultTransactionID);

        if (!isVerifiedReceipt)
        {
            Debug.LogError("verify failed for transaction, error: " + www.error);
            VerificationStatusChanged(purchaseToVerify, VerificationStatus.Unverified_BadReceipt);
            yield break;
        }

        // A correctly signed reply that describes a different product or transaction must not
        // verify this purchase.
        if (resultProductID != purchaseToVerify.ProductID || resultTransactionID != purchaseToVerify.TransactionID)
        {
            Debug.Log("Invalid verification for transaction J");
            VerificationStatusChanged(purchaseToVerify, VerificationStatus.Unverified_UntrustedComms);
            yield break;
        }

        // The reply is trusted only if its signature equals the response key's hash over the same
        // token plus device ID that the request used.
        string expectedSig = Utils.ComputeHashSignature("RESPONSE_SIGNATURE_KEY", token + devID);

        if (expectedSig != resultSig)
        {
            Debug.LogError("Invalid verify for transaction D");
            VerificationStatusChanged(purchaseToVerify, VerificationStatus.Unverified_UntrustedComms);
            yield break;
        }

        VerificationStatusChanged(purchaseToVerify, VerificationStatus.Verified);
    }

    /// <summary>
    /// Returns true only when the reply parses to a JSON object whose kvs-sig, product_id and
    /// transaction_id entries are all strings. Any out value for a field not yet reached stays
    /// null, and any exception during parsing counts as not verified.
    /// </summary>
    private bool IsVerified(string result, out string kvsSig, out string resultProductId, out string resultTransactionID)
    {
        kvsSig = null;
        resultProductId = null;
        resultTransactionID = null;

        try
        {
            var json = Json.Deserialize(result);
            Dictionary<string, object> dict = json as Dictionary<string, object>;

            if (dict == null)
            {
                return false;
            }

            object sig;
            if (!dict.TryGetValue("kvs-sig", out sig))
            {
                return false;
            }

            kvsSig = sig as string;

            object productId;
            if (!dict.TryGetValue("product_id", out productId))
            {
                return false;
            }

            resultProductId = productId as string;

            object transactionID;
            if (!dict.TryGetValue("transaction_id", out transactionID))
            {
                return false;
            }

            resultTransactionID = transactionID as string;
        }
        catch (System.Exception)
        {
            return false;
        }

        // A key whose value is not a string becomes null through as, so it fails this check.
        return (kvsSig != null && resultProductId != null && resultTransactionID != null);
    }
}
