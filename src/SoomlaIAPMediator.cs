/*
 * Adapts the Soomla store to IIAPMediator. Balance, take, buy and restore calls pass straight to
 * Soomla. Init initializes the store once with the game's store assets and subscribes handlers
 * that relay Soomla events to IAPEvents, and Shutdown removes those handlers.
 */
using System.Collections.Generic;
using Soomla.Store;

/// <summary>
/// Soomla
/// </summary>
public class SoomlaIAPMediator : IIAPMediator
{
    public int GetItemBalance(string itemID)
    {
        return StoreInventory.GetItemBalance(itemID);
    }

    public void TakeItem(string itemID, int amount)
    {
        StoreInventory.TakeItem(itemID, amount);
    }

    public void BuyItem(string itemID)
    {
        StoreInventory.BuyItem(itemID);
    }

    public void RestoreTransactions()
    {
        SoomlaStore.RestoreTransactions();
    }

    public void Init()
    {
        // Initialization is skipped when the store is already initialized, but the event
        // subscriptions below still run.
        if (!SoomlaStore.Initialized)
        {
            SoomlaStore.Initialize(AlphaGame.Instance.storeAssets);
        }

        // Each Init adds another set of handlers, so every Init needs a matching Shutdown to avoid
        // events being relayed twice.
        StoreEvents.OnSoomlaStoreInitialized += Soomla_OnStoreInitialized;
        StoreEvents.OnRestoreTransactionsStarted += Soomla_OnRestoreStarted;
        StoreEvents.OnRestoreTransactionsFinished += Soomla_OnRestoreFinished;
        StoreEvents.OnUnexpectedErrorInStore += Soomla_OnPurchaseError;
        StoreEvents.OnMarketPurchase += Soomla_OnPurchase;
        StoreEvents.OnMarketPurchaseCancelled += Soomla_OnPurchaseCancelled;
    }

    /// <summary>
    /// Removing a handler that was never added has no effect, so calling Shutdown before Init does
    /// nothing harmful.
    /// </summary>
    public void Shutdown()
    {
        StoreEvents.OnSoomlaStoreInitialized -= Soomla_OnStoreInitialized;
        StoreEvents.OnRestoreTransactionsStarted -= Soomla_OnRestoreStarted;
        StoreEvents.OnRestoreTransactionsFinished -= Soomla_OnRestoreFinished;
        StoreEvents.OnUnexpectedErrorInStore -= Soomla_OnPurchaseError;
        StoreEvents.OnMarketPurchase -= Soomla_OnPurchase;
        StoreEvents.OnMarketPurchaseCancelled -= Soomla_OnPurchaseCancelled;
    }

    private void Soomla_OnStoreInitialized()
    {
        IAPEvents.StoreInitialized();
    }

    private void Soomla_OnRestoreStarted()
    {
        IAPEvents.RestoreStarted();
    }

    private void Soomla_OnRestoreFinished(bool success)
    {
        IAPEvents.RestoreFinished(success);
    }

    private void Soomla_OnPurchaseError(string error)
    {
        IAPEvents.PurchaseError(error);
    }

    /// <summary>
    /// A null item is relayed as a null ID, and the payload is not passed on.
    /// </summary>
    private void Soomla_OnPurchase(PurchasableVirtualItem purchasedItem, string payload, Dictionary<string, string> extra)
    {
        string itemID = purchasedItem == null ? null : purchasedItem.ItemId;
        IAPEvents.PurchaseDone(itemID, extra);
    }

    private void Soomla_OnPurchaseCancelled(PurchasableVirtualItem cancelledItem)
    {
        string itemID = cancelledItem == null ? null : cancelledItem.ItemId;
        IAPEvents.PurchaseCancelled(itemID);
    }
}
