/*
 * Holds a store purchase awaiting verification, identified by its transaction alone.
 */
using System;

internal struct UnverifiedPurchase : IEquatable<UnverifiedPurchase>
{
    public bool IsAwarded;
    public string TransactionID;
    public string ProductID;
    public DateTime PurchaseTime;
    public string Receipt;
    public bool IsRestoring;
    public int FailedAttemptCount;

    /// <summary>
    /// Two purchases are equal when their transaction IDs match, whatever their other fields hold.
    /// </summary>
    public bool Equals(UnverifiedPurchase other)
    {
        return other.TransactionID == TransactionID;
    }

    public override string ToString()
    {
        return ProductID + ":" + TransactionID;
    }
}
