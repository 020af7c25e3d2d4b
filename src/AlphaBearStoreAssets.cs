/*
 * Builds the store catalogue in Awake from the currency packs set in the inspector. Each pack
 * becomes a single-use good bought through the market, with its quantity scaled by an A/B test
 * multiplier, and all pack IDs go into one category; the lifetime no-ads good is appended last.
 * The IStoreAssets methods hand that catalogue to the store library, reporting goods and that one
 * category but empty currency and currency-pack arrays. When a market refresh finishes, matching
 * market items are copied into each pack's details and into the no-ads purchase type. Lookups scan
 * arrays that Awake creates, so Awake must run before GetGoods, GetItemByItemId or
 * GoodsDebugString are used.
 */
using System.Collections.Generic;
using Soomla;
using UnityEngine;
using System.Collections;
using Soomla.Store;

public class AlphaBearStoreAssets : MonoBehaviour, IStoreAssets
{
    /// <summary>
    /// Shared by the no-ads good, its market purchase and the product lookup in OnMarketRefresh.
    /// </summary>
    public static readonly string NO_ADS_ID = "no_ads";

    public enum BadgeType
    {
        None,
        Popular,
        Value
    }
    /// <summary>
    /// ID serves as item ID, name and market product ID in Awake; Quantity, Good and MarketDetails
    /// are overwritten at runtime.
    /// </summary>
    [System.Serializable]
    public struct CurrencyPack
    {
        public string ID;
        public int Quantity;
        public double DefaultPrice;
        public MarketItem MarketDetails;
        public VirtualGood Good;
        public Sprite Icon;
        public BadgeType Badge;
    }

    public int GetVersion()
    {
        return 2;
    }

    /// <summary>
    /// Stays null until Awake has run.
    /// </summary>
    VirtualGood[] allVirtualGoods;
    VirtualCategory currencyPacksCategory;

    [SerializeField] string facebookProductsRootURL;
    [SerializeField] CurrencyPack[] currencyPacks = new CurrencyPack[0];

    /// <summary>
    /// Static, so it is built once and shared by every instance; 4.99 is the default market price
    /// passed to the purchase type.
    /// </summary>
    static public VirtualGood NO_ADS = new LifetimeVG("No ads", "desc", NO_ADS_ID, new PurchaseWithMarket(NO_ADS_ID, 4.99));

    public VirtualGood[] GetGoods()
    {
        return allVirtualGoods;
    }

    public VirtualCategory[] GetCategories()
    {
        return new VirtualCategory[] { currencyPacksCategory };
    }

    public VirtualCurrency[] GetCurrencies()
    {
        return new VirtualCurrency[] { };
    }

    public VirtualCurrencyPack[] GetCurrencyPacks()
    {
        return new VirtualCurrencyPack[] { };
    }

    /// <summary>
    /// Exposes the array itself, so callers see the quantities scaled in Awake and any market
    /// details filled in later.
    /// </summary>
    public IList<CurrencyPack> DetailedCurrencyPacks { get { return currencyPacks; } }

    public bool IsCurrencyPack(string packID)
    {
        CurrencyPack ignored;
        return IsCurrencyPack(packID, out ignored);
    }

    /// <summary>
    /// Linear scan where the first matching ID wins. On a miss the output is a default struct with
    /// a null ID and zero Quantity.
    /// </summary>
    public bool IsCurrencyPack(string packID, out CurrencyPack packDetails)
    {
        for (int i = 0; i < currencyPacks.Length; ++i)
        {
            if (currencyPacks[i].ID == packID)
            {
                packDetails = currencyPacks[i];
                return true;
            }
        }
        packDetails = new CurrencyPack();
        return false;
    }

    /// <summary>
    /// Ignores whether the pack was found, so an unknown ID yields 0 from the default struct.
    /// </summary>
    public int GetQuantityInPack(string packID)
    {
        CurrencyPack packDetails;
        var _ = IsCurrencyPack(packID, out packDetails);
        return packDetails.Quantity;
    }

    /// <summary>
    /// Rebuilds the whole string by concatenation on every read.
    /// </summary>
    public string GoodsDebugString
    {
        get
        {
            string s = "Virtual Goods:\n";
            foreach (var good in allVirtualGoods)
            {
                s += string.Format("({0}) {1}: {2}\n", good.ItemId, good.Name, good.Description);
            }
            return s;
        }
    }

    public string FacebookProductRootURL { get { return facebookProductsRootURL; } }

    /// <summary>
    /// Throws rather than returning null for an unknown ID, and only searches goods built in Awake.
    /// </summary>
    public PurchasableVirtualItem GetItemByItemId(string productID)
    {
        foreach (var item in allVirtualGoods)
        {
            if (item.ItemId == productID)
            {
                return item;
            }
        }
        throw new System.MissingFieldException("GetItemByItemId could not find productID: " + productID);
    }

    static System.Predicate<MarketItem> ccu;
    void Awake()
    {
        var goods = new List<VirtualGood>(10);
        var currencyPacksIds = new List<string>(10);

        var quantityMultiplier = GetABTestQuantityMultiplier();

        // pack is a copy of the struct, so every change is written back into the array at the end
        // of the loop.
        for (int i = 0; i < currencyPacks.Length; i++)
        {
            var pack = currencyPacks[i];
            // Example: a pack of 100 with multiplier 1.5 becomes 150; 10 with multiplier 0.33
            // floors 3.3 down to 3.
            pack.Quantity = Mathf.FloorToInt(pack.Quantity * quantityMultiplier);
            var vgood = new SingleUseVG(pack.ID, "no description", pack.ID, new PurchaseWithMarket(pack.ID, pack.DefaultPrice));
            goods.Add(vgood);
            currencyPacksIds.Add(pack.ID);
            pack.Good = vgood;
            currencyPacks[i] = pack;
        }

        currencyPacksCategory = new VirtualCategory("Coin packs", currencyPacksIds);

        // The no-ads good is sold as a good but is not part of the coin pack category.
        goods.Add(NO_ADS);
        allVirtualGoods = goods.ToArray();
        // Paired with the unsubscription in OnDestroy.
        StoreEvents.OnMarketItemsRefreshFinished += OnMarketRefresh;
    }
    float GetABTestQuantityMultiplier()
    {
        // Parsed with the invariant culture so that "1.5" reads the same in every locale; a
        // missing or unparsable group falls back to 1.
        var possibleMultiplierString = SingletonBehaviour<AlphaGame>.Instance.Tests.GetGroup("coin_quantities");

        float multiplier;
        if (possibleMultiplierString != null && float.TryParse(possibleMultiplierString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out multiplier))
        {
            return multiplier;
        }
        return 1f;
    }

    void OnDestroy()
    {
        StoreEvents.OnMarketItemsRefreshFinished -= OnMarketRefresh;
    }

    void OnMarketRefresh(List<MarketItem> refreshedMarket)
    {
        // Writes through the array index so the struct in the array changes; packs with no match
        // keep their previous details.
        for (int i = 0; i < currencyPacks.Length; ++i)
        {
            var packID = currencyPacks[i].ID;
            var market = refreshedMarket.Find(item => item.ProductId == packID);
            if (market != null)
            {
                currencyPacks[i].MarketDetails = market;
            }
        }

        // Unlike the packs, the no-ads market item is replaced even when the refresh lacks it, in
        // which case Find gives null.
        var noads = refreshedMarket.Find(delegate(MarketItem item) { return item.ProductId == NO_ADS_ID; });
        ((PurchaseWithMarket)NO_ADS.PurchaseType).MarketItem = noads;
    }
}
