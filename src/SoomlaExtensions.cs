/*
 * Converts an item's market price to whole cents, rounding, so 0.99 becomes 99.
 */
using Soomla.Store;
using UnityEngine;

public static class SoomlaExtensions
{
    public static int GetDefaultCentsPrice(this PurchasableVirtualItem item)
    {
        MarketItem mi = ((PurchaseWithMarket)item.PurchaseType).MarketItem;
        return Mathf.RoundToInt((float)(mi.Price * 100));
    }
}
