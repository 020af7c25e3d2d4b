// Stand-in for the Soomla Store billing SDK (written for this project): SoomlaStore, StoreEvents and StoreInventory over a stand-in market where no purchase is ever paid (only a test's own call can complete one).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace Soomla.Store
{
    /// <summary>The store's events. As the billing SDK answers from the platform later, they are
    /// raised at the end of the frame in which the call was made (in call order; a call made by a
    /// listener is answered a frame later), so a listener added right after the call still hears the answer.</summary>
    public static class StoreEvents
    {
        public static event Action OnSoomlaStoreInitialized;
        public static event Action<List<MarketItem>> OnMarketItemsRefreshFinished;
        public static event Action<PurchasableVirtualItem, string, Dictionary<string, string>> OnMarketPurchase;
        public static event Action<PurchasableVirtualItem> OnMarketPurchaseCancelled;
        public static event Action OnRestoreTransactionsStarted;
        public static event Action<bool> OnRestoreTransactionsFinished;
        public static event Action<string> OnUnexpectedErrorInStore;


        static void Later(Action raise) { Frame.Later(raise); }

        internal static void StoreInitialized() { Later(() => OnSoomlaStoreInitialized?.Invoke()); }
        internal static void MarketItemsRefreshFinished(Func<List<MarketItem>> items) { Later(() => OnMarketItemsRefreshFinished?.Invoke(items())); }
        internal static void MarketPurchase(PurchasableVirtualItem item, Action give, string payload, Dictionary<string, string> extra)
        {
            Later(() => { give(); OnMarketPurchase?.Invoke(item, payload, extra); });
        }
        internal static void MarketPurchaseCancelled(PurchasableVirtualItem item) { Later(() => OnMarketPurchaseCancelled?.Invoke(item)); }
        internal static void RestoreTransactionsStarted() { Later(() => OnRestoreTransactionsStarted?.Invoke()); }
        internal static void RestoreTransactionsFinished(bool success) { Later(() => OnRestoreTransactionsFinished?.Invoke(success)); }
        internal static void UnexpectedErrorInStore(string message) { Later(() => OnUnexpectedErrorInStore?.Invoke(message)); }
    }

    /// <summary>The store: the catalogue read from the game's IStoreAssets and a stand-in market that
    /// has every catalogue product at its default price in US dollars but never takes a payment.</summary>
    public static class SoomlaStore
    {
        static readonly Dictionary<string, VirtualItem> items = new Dictionary<string, VirtualItem>();
        static readonly List<VirtualCategory> categories = new List<VirtualCategory>();
        static readonly Queue<Dictionary<string, string>> paidPurchases = new Queue<Dictionary<string, string>>();

        public static bool Initialized { get; private set; }

        /// <summary>Reads the catalogue (goods, currencies, currency packs, categories); then raises
        /// OnSoomlaStoreInitialized and, as the market answers the refresh of its products,
        /// OnMarketItemsRefreshFinished with the catalogue's market items.</summary>
        public static void Initialize(IStoreAssets storeAssets)
        {
            if (storeAssets == null) throw new ArgumentNullException(nameof(storeAssets));
            items.Clear();
            categories.Clear();
            storeAssets.GetVersion();
            foreach (var c in storeAssets.GetCurrencies() ?? new VirtualCurrency[0]) Add(c);
            foreach (var g in storeAssets.GetGoods() ?? new VirtualGood[0]) Add(g);
            foreach (var p in storeAssets.GetCurrencyPacks() ?? new VirtualCurrencyPack[0]) Add(p);
            categories.AddRange((storeAssets.GetCategories() ?? new VirtualCategory[0]).Where(c => c != null));
            foreach (var id in categories.SelectMany(c => c.goodsItemIds).Where(id => !items.ContainsKey(id)))
                Debug.LogWarning("Soomla stand-in: category names unknown item " + id);
            Initialized = true;
            StoreEvents.StoreInitialized();
            StoreEvents.MarketItemsRefreshFinished(RefreshMarketItems);
        }

        static void Add(VirtualItem item) { if (item != null) items[item.ItemId] = item; }

        static List<MarketItem> RefreshMarketItems()
        {
            var list = new List<MarketItem>();
            foreach (var item in items.Values.OfType<PurchasableVirtualItem>())
            {
                var mi = (item.PurchaseType as PurchaseWithMarket)?.MarketItem;
                if (mi == null || list.Contains(mi)) continue;
                mi.MarketPriceMicros = (long)Math.Round(mi.Price * 1000000.0);
                mi.MarketPriceAndCurrency = "$" + mi.Price.ToString("0.00", CultureInfo.InvariantCulture);
                list.Add(mi);
            }
            return list;
        }

        /// <summary>No billing service to start in the stand-in.</summary>
        public static void StartIabServiceInBg() { }

        /// <summary>Raises OnRestoreTransactionsStarted then OnRestoreTransactionsFinished(true):
        /// the stand-in market has no past purchases to restore.</summary>
        public static void RestoreTransactions()
        {
            StoreEvents.RestoreTransactionsStarted();
            StoreEvents.RestoreTransactionsFinished(true);
        }

        /// <summary>TEST HOOK, for a test's own code only: the next market purchase (BuyItem) is paid,
        /// so the item is given and OnMarketPurchase is raised with payload "" and this extra
        /// information (empty if null). Each call pays for one purchase. Without it every purchase
        /// is left unpaid (OnMarketPurchaseCancelled); no setting, environment variable or file
        /// changes that.</summary>
        public static void StandInCompleteNextPurchase(Dictionary<string, string> extra = null)
        {
            paidPurchases.Enqueue(extra ?? new Dictionary<string, string>());
        }

        internal static void BuyWithMarket(string itemId)
        {
            var item = itemId != null && items.TryGetValue(itemId, out var found) ? found as PurchasableVirtualItem : null;
            if (item == null || !(item.PurchaseType is PurchaseWithMarket))
            {
                var message = Initialized ? "no market item with ID " + itemId : "the store is not initialized";
                Debug.LogError("Soomla stand-in: cannot buy " + itemId + ": " + message);
                StoreEvents.UnexpectedErrorInStore(message);
                return;
            }
            if (paidPurchases.Count == 0) { StoreEvents.MarketPurchaseCancelled(item); return; }
            var extra = paidPurchases.Dequeue();
            StoreEvents.MarketPurchase(item, () => StoreInventory.Give(item), "", extra);
        }
    }

    /// <summary>Item balances, kept in memory.</summary>
    public static class StoreInventory
    {
        static readonly Dictionary<string, int> balances = new Dictionary<string, int>();

        public static int GetItemBalance(string itemId) { return itemId != null && balances.TryGetValue(itemId, out var b) ? b : 0; }

        public static void TakeItem(string itemId, int amount) { balances[itemId] = Math.Max(0, GetItemBalance(itemId) - amount); }

        /// <summary>Buys through the market: unpaid in the stand-in unless a test armed
        /// SoomlaStore.StandInCompleteNextPurchase.</summary>
        public static void BuyItem(string itemId) { SoomlaStore.BuyWithMarket(itemId); }

        internal static void Give(PurchasableVirtualItem item)
        {
            balances[item.ItemId] = item is LifetimeVG ? 1 : GetItemBalance(item.ItemId) + 1;
        }
    }
}
