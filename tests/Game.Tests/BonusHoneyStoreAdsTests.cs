/*
 * Checks the coin and honey economy end to end: the daily bonus dialog and its coin formula, the
 * honey paywall's exchange and video, and honey refill over time. It also covers the coin store's
 * packs and purchase verification, and video ad limits. Tests reach the menu through MatchTests
 * helpers, act by tapping UI paths under AlphaMenu, and read results from MetaGameService and
 * label texts. Elapsed time is simulated by rewriting saved timestamps in PlayerPrefs and
 * rebooting on the same data folder, so startup recomputes bonus and honey from the aged times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Soomla.Store;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Host = UnityEngine.StandIn.Player;

namespace Game.Tests
{
    /// <summary>The daily bonus, honey and its paywall, the coin store, video ads.</summary>
    public class BonusHoneyStoreAdsTests
    {
        /// <summary>
        /// Hierarchy paths of the bonus dialog, the honey paywall and the coin store's pack list;
        /// tests append child names to them.
        /// </summary>
        const string Bonus = "AlphaMenu/dailyBonusMenu";
        const string Paywall = "AlphaMenu/needEnergyMenu";
        const string Packs = "AlphaMenu/coinStore/packs";

        /// <summary>
        /// Delegates to PreMatchTests.IsActive, so both test classes use one definition of an
        /// active path.
        /// </summary>
        static bool IsActive(string path) { return PreMatchTests.IsActive(path); }
        /// <summary>
        /// Meta and Ads are looked up on every read, so after a reboot the tests read the new
        /// instances rather than ones kept from an earlier boot.
        /// </summary>
        static MetaGameService Meta { get { return MetaGameService.Instance; } }
        static VideoAdManager Ads { get { return UnityEngine.Object.FindObjectOfType<VideoAdManager>(); } }

        /// <summary>Saved times are aged rather than waited for.</summary>
        static void Age(string pref, TimeSpan by) { PlayerPrefs.SetString(pref, (DateTime.UtcNow - by).ToString("o")); }

        /// <summary>
        /// Boots again on the same folder, waits for the booted state, then runs 60 more frames
        /// before the caller asserts.
        /// </summary>
        static void Reboot(string data)
        {
            GameHost.Boot(data);
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            Host.RunFrames(60);
        }

        /// <summary>
        /// Taps the coins counter in the top menu and waits up to 60 for the coin store dialog to
        /// be visible.
        /// </summary>
        static void OpenStore()
        {
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/coins"));
            Assert.True(Host.RunUntil(() => Host.Find("AlphaMenu/coinStore").GetComponent<GenericDialog>().IsVisible, 60));
        }

        /// <summary>
        /// The bonus appears once after returning to the menu and pays 100 coins on continue. A
        /// later reboot and a pause and resume neither show it again nor pay twice.
        /// </summary>
        [Fact]
        public void TheDaysBonusShowsOnceBackAtTheMenuAndContinuePaysItsCoins()
        {
            var data = GameHost.NewDataFolder();
            GameHost.Boot(data);
            // A fresh data folder boots straight into a playing match, and the bonus stays hidden
            // during it.
            Assert.True(Host.RunUntil(() => AlphaMatch.HasInstance && AlphaMatch.Instance.CurrentState == AlphaMatch.State.Playing, 3000));
            Host.RunFrames(60);
            Assert.False(IsActive(Bonus));
            MatchTests.PlayOutToMenu(AlphaMatch.Instance);
            Assert.True(Host.RunUntil(() => IsActive(Bonus), 120));
            int coins = Meta.Currency;
            Assert.Equal("1 day since your last bonus", GameHost.TextOf(Bonus + "/timeSinceLabel"));
            Assert.Equal(coins.ToString(), GameHost.TextOf(Bonus + "/previousCurrencyLabel"));
            // The dialog previews the balance before and after; the next value is always the
            // current coins plus 100.
            Assert.Equal((coins + 100).ToString(), GameHost.TextOf(Bonus + "/nextCurrencyLabel"));
            // Tapping the egg reveals the energy label; only then is continue tapped, which pays
            // and returns to the mode menu.
            Assert.True(Host.Tap(Bonus + "/egg"));
            Assert.True(Host.RunUntil(() => IsActive(Bonus + "/energyLabel"), 30));
            Assert.True(Host.Tap(Bonus + "/continue"));
            Assert.True(Host.RunUntil(() => AlphaMenu.Instance.modeMenu.IsVisible, 300));
            Assert.Equal(coins + 100, Meta.Currency);

            Reboot(data);
            // The pause and resume exercise the app's resume handling as well as the boot.
            Host.Pause(true);
            Host.Pause(false);
            Host.RunFrames(60);
            Assert.False(IsActive(Bonus));
            Assert.Equal(coins + 100, Meta.Currency);
            Assert.Empty(Runtime.Exceptions);
        }

        [Fact]
        public void TheBonusWaitsItsIntervalIsCappedByItsBucketAndGrowsWithoutAds()
        {
            MatchTests.BootToMenu();
            var bonus = AlphaGame.Instance.dailyBonus;
            // A last bonus 19 hours ago is not yet due, so no valid reward is found.
            Age("daily-bonus-last", TimeSpan.FromHours(19));
            Assert.False(bonus.FindAnyAvailableReward().IsValid);
            // 21 hours at 5 coins an hour is 105, capped at the bucket's 100.
            Age("daily-bonus-last", TimeSpan.FromHours(21));
            var reward = bonus.FindAnyAvailableReward();
            Assert.Equal(100, reward.BaseCoins);
            Assert.Equal(100, reward.TotalCoins);
            // After Meta.RecordPurchase(true, 0) the same 100 base gives a total of 150.
            Meta.RecordPurchase(true, 0);
            Assert.Equal(150, bonus.FindAnyAvailableReward().TotalCoins);
        }

        /// <summary>
        /// One exchange moves 100 coins into 5 honey and a video adds 2 more. Exchanging with fewer
        /// than 100 coins opens the coin store instead.
        /// </summary>
        [Fact]
        public void ThePaywallExchangesCoinsForHoneyPaysAVideoAndOpensTheStoreWhenCoinsFallShort()
        {
            MatchTests.BootToMenu();
            // The video button can only pay once an ad is available, which can take up to 900.
            Assert.True(Host.RunUntil(() => Ads.GetAdAvailability() != VideoAdAvailability.None, 900));
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/honey"));
            Assert.True(Host.RunUntil(() => IsActive(Paywall), 60));
            int coins = Meta.Currency, honey = Meta.Energy;
            Assert.Equal("100 coins for 5 honey", GameHost.TextOf(Paywall + "/CurrencyExchangeLabel"));
            Assert.True(Host.Tap(Paywall + "/exchange"));
            Assert.Equal(coins - 100, Meta.Currency);
            Assert.Equal(honey + 5, Meta.Energy);

            Assert.True(Host.Tap(Paywall + "/video"));
            // Waits until honey reaches the exchange plus 2 and the ad has closed. The 60 further
            // frames then show the video did not pay a second time.
            Assert.True(Host.RunUntil(() => Meta.Energy == honey + 7 && !Ads.IsShowingAd, 300));
            Host.RunFrames(60);
            Assert.Equal(honey + 7, Meta.Energy);

            while (Meta.Currency >= 100) Assert.True(Host.Tap(Paywall + "/exchange"));
            // With coins now below 100, one more exchange cannot pay; it opens the coin store,
            // whose title names the 100 coins needed.
            Assert.True(Host.Tap(Paywall + "/exchange"));
            Assert.True(Host.RunUntil(() => Host.Find("AlphaMenu/coinStore").GetComponent<GenericDialog>().IsVisible, 60));
            Assert.Equal("You need 100 coins to exchange for honey.", GameHost.TextOf(Packs + "/title"));
            Assert.Empty(Runtime.Exceptions);
        }

        /// <summary>
        /// With no honey, an event opens the paywall showing its cost. Aged refill timestamps then
        /// show honey growing one per ten minutes up to 10.
        /// </summary>
        [Fact]
        public void AnEventShortOfHoneyOpensThePaywallAndHoneyRefillsOverTimeToItsMax()
        {
            var data = GameHost.NewDataFolder();
            MatchTests.BootToMenu(data);
            // Paying the whole current energy as an exchange item leaves zero honey.
            Meta.PayEnergyForItem(MetaGameService.BoughtItem.EnergyExchange, Meta.Energy);
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/chapters"));
            Host.RunFrames(60);
            Assert.True(Host.Tap("AlphaMenu/modeMenu/chaptersMenu/eventMenu/Button Meadow Walk"));
            // Meadow Walk costs 1 honey, so with none the paywall opens and its cost label reads
            // 1.
            Assert.True(Host.RunUntil(() => IsActive(Paywall), 300));
            Assert.Equal("1", GameHost.TextOf(Paywall + "/eventCostLabel"));
            Host.RunFrames(10);

            // Ten minutes a honey: 35 minutes give 3, five hours fill it to its max of 10.
            Age("energy-last-increment", TimeSpan.FromMinutes(35));
            Reboot(data);
            // From zero, 35 minutes at ten minutes a honey gives 3 whole honey; the 5 spare
            // minutes add nothing.
            Assert.Equal(3, Meta.Energy);
            Age("energy-last-increment", TimeSpan.FromHours(5));
            Reboot(data);
            // Five hours would be 30 increments, clipped to the maximum of 10.
            Assert.Equal(10, Meta.Energy);
        }

        /// <summary>
        /// The store lists four packs at market prices. A cancelled purchase, an unverified
        /// purchase and a restore all leave the coins unchanged.
        /// </summary>
        [Fact]
        public void TheStoreListsPacksAtMarketPricesAndNoPurchaseOrRestorePaysWithoutAVerifiedReceipt()
        {
            MatchTests.BootToMenu();
            OpenStore();
            // Each pack row's quantity and price labels are joined with a space, in the order 500,
            // 1500, 3000, 7000.
            Assert.Equal(new[] { "500 $0.99", "1500 $2.99", "3000 $4.99", "7000 $9.99" },
                new[] { 500, 1500, 3000, 7000 }.Select(q => GameHost.TextOf(Packs + "/Store " + q + "/quantityLabel") + " " + GameHost.TextOf(Packs + "/Store " + q + "/valueLabel")));
            int coins = Meta.Currency;
            var cancelled = new List<string>();
            // With no purchase queued, tapping the 500 pack ends in a cancellation reported with
            // the product id coins_500.
            AlphaGame.Instance.IAP_Managing.PurchaseCancelled += cancelled.Add;
            Assert.True(Host.Tap(Packs + "/Store 500"));
            Assert.True(Host.RunUntil(() => cancelled.Count > 0, 60));
            Assert.Equal(new[] { "coins_500" }, cancelled);

            // Even paid, a purchase gives nothing unless the receipt service vouches for it.
            SoomlaStore.StandInCompleteNextPurchase(new Dictionary<string, string> { { "token", "t1" }, { "originalJson", "{}" }, { "signature", "s" } });
            // The queued purchase carries a token, an empty JSON body and a signature. It is
            // rejected as Unverified_BadReceipt in the pack list's error box, and coins do not
            // change.
            Host.RunFrames(30);
            Assert.True(Host.Tap(Packs + "/Store 500"));
            var errorBox = Host.Find(Packs + "/errorBox").GetComponent<Text>();
            Assert.True(Host.RunUntil(() => errorBox.enabled, 120));
            Assert.Equal("purchase not verified: Unverified_BadReceipt", errorBox.text);
            Assert.Equal(coins, Meta.Currency);

            // A restore from the options menu finds no purchases and pays nothing.
            AlphaMenu.Instance.ShowOptionsOrNews();
            Assert.True(Host.Tap("AlphaMenu/optionsMenu/restore"));
            Host.RunFrames(30);
            Assert.Equal("No purchases found", GameHost.TextOf("AlphaMenu/optionsMenu/restore/optionalErrorBox"));
            Assert.Equal(coins, Meta.Currency);
        }

        /// <summary>
        /// The store's ad pays 40 coins once a day. Once the daily limit is consumed, no ad is
        /// available, even after a reboot, and the paywall drops its video button.
        /// </summary>
        [Fact]
        public void AnAdPaysOnceTheStoresAdOnceADayAndNoneAfterTheDailyLimit()
        {
            var data = GameHost.NewDataFolder();
            MatchTests.BootToMenu(data);
            Assert.True(Host.RunUntil(() => Ads.GetAdAvailability() != VideoAdAvailability.None, 900));
            OpenStore();
            int coins = Meta.Currency;
            Assert.True(Host.Tap(Packs + "/Store Ad"));
            // Waits for the ad to start and then to finish before checking the 40 coins.
            Assert.True(Host.RunUntil(() => Ads.IsShowingAd, 60));
            Assert.True(Host.RunUntil(() => !Ads.IsShowingAd, 300));
            Host.RunFrames(60);
            Assert.Equal(coins + 40, Meta.Currency);
            // The store's ad is one a day: a second tap shows none.
            Host.Tap(Packs + "/Store Ad");
            Assert.False(Host.RunUntil(() => Ads.IsShowingAd, 60));
            Assert.Equal(coins + 40, Meta.Currency);

            // A consumed count of 6 is enough to make availability None at once and after a
            // reboot, so the count is read from saved prefs.
            PlayerPrefs.SetInt("videoad-daily-limit-consumed", 6);
            Assert.Equal(VideoAdAvailability.None, Ads.GetAdAvailability());
            Reboot(data);
            Assert.Equal(VideoAdAvailability.None, Ads.GetAdAvailability());
            // The paywall offers no video then.
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/honey"));
            // The paywall opens with its video child inactive.
            Assert.True(Host.RunUntil(() => IsActive(Paywall) && !IsActive(Paywall + "/video"), 60));
            Assert.Empty(Runtime.Exceptions);
        }
    }
}
