// Stand-in for the Soomla Store billing SDK (written for this project): the catalogue types (items, goods, purchase types, market items, categories, IStoreAssets).
using System.Collections.Generic;

namespace Soomla
{
    /// <summary>Base of every catalogue entry: its ID, name and description.</summary>
    public abstract class SoomlaEntity
    {
        protected SoomlaEntity(string id, string name, string description) { ID = id; Name = name; Description = description; }
        public string ID { get; }
        public string Name { get; }
        public string Description { get; }
    }
}

namespace Soomla.Store
{
    public abstract class VirtualItem : SoomlaEntity
    {
        protected VirtualItem(string name, string description, string itemId) : base(itemId, name, description) { }
        public string ItemId { get { return ID; } }
    }

    public abstract class PurchasableVirtualItem : VirtualItem
    {
        protected PurchasableVirtualItem(string name, string description, string itemId, PurchaseType purchaseType)
            : base(name, description, itemId) { PurchaseType = purchaseType; }
        public PurchaseType PurchaseType { get; }
    }

    public abstract class VirtualGood : PurchasableVirtualItem
    {
        protected VirtualGood(string name, string description, string itemId, PurchaseType purchaseType) : base(name, description, itemId, purchaseType) { }
    }

    /// <summary>A good bought once and owned for ever: its balance is 0 or 1.</summary>
    public class LifetimeVG : VirtualGood
    {
        public LifetimeVG(string name, string description, string itemId, PurchaseType purchaseType) : base(name, description, itemId, purchaseType) { }
    }

    /// <summary>A good whose balance grows by one with each purchase and is spent with TakeItem.</summary>
    public class SingleUseVG : VirtualGood
    {
        public SingleUseVG(string name, string description, string itemId, PurchaseType purchaseType) : base(name, description, itemId, purchaseType) { }
    }

    public class VirtualCurrency : VirtualItem
    {
        protected VirtualCurrency(string name, string description, string itemId) : base(name, description, itemId) { }
    }

    public class VirtualCurrencyPack : PurchasableVirtualItem
    {
        protected VirtualCurrencyPack(string name, string description, string itemId, PurchaseType purchaseType) : base(name, description, itemId, purchaseType) { }
    }

    public class VirtualCategory
    {
        internal readonly string name;
        internal readonly List<string> goodsItemIds;
        public VirtualCategory(string name, List<string> goodsItemIds) { this.name = name; this.goodsItemIds = goodsItemIds ?? new List<string>(); }
    }

    public abstract class PurchaseType
    {
        internal PurchaseType() { }
    }

    /// <summary>Bought with real money through the market (the app store).</summary>
    public class PurchaseWithMarket : PurchaseType
    {
        public PurchaseWithMarket(string productId, double price) { MarketItem = new MarketItem(productId, price); }
        public MarketItem MarketItem { get; set; }
    }

    /// <summary>A product of the market. The market's price fields (MarketPriceMicros,
    /// MarketPriceAndCurrency) are 0 and null until a market refresh fills them.</summary>
    public class MarketItem
    {
        internal MarketItem(string productId, double price) { ProductId = productId; Price = price; }
        public string ProductId { get; }
        /// <summary>The default price given in the catalogue.</summary>
        public double Price { get; }
        public long MarketPriceMicros { get; internal set; }
        public string MarketPriceAndCurrency { get; internal set; }
    }

    /// <summary>The game's catalogue, read by SoomlaStore.Initialize.</summary>
    public interface IStoreAssets
    {
        int GetVersion();
        VirtualCurrency[] GetCurrencies();
        VirtualGood[] GetGoods();
        VirtualCurrencyPack[] GetCurrencyPacks();
        VirtualCategory[] GetCategories();
    }
}
