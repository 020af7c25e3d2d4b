/*
 * Covers the bear collection screen, the in-match bear details dialog and the pre-event bear
 * selection, including napping bears woken with coins or an ad. Several tests start from
 * NappingBrownBearInSelection. It plays the first chapter match so Brown Bear naps, then opens
 * Meadow Walk's selection with that bear tapped. Each test then takes a different wake path and
 * checks coins, the bear's sleep state and the selected list. The Brown getter looks the bear up
 * again on every read, so it reflects the latest state.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Host = UnityEngine.StandIn.Player;

namespace Game.Tests
{
    /// <summary>The bear collection; picking bears, their nap and waking them.</summary>
    public class CollectionAndSelectionTests
    {
        /// <summary>
        /// Ends with a slash so child names can be appended directly, as in Selection + "play".
        /// </summary>
        const string Selection = "AlphaMenu/bearSelectionMenu/";
        const string BrownBear = Selection + "bearGrid/Happy bears/bearContainer/Bear Brown Bear";

        /// <summary>
        /// Resolves Brown Bear's definition by name, then the player's unlocked copy of it; the
        /// lookup repeats on each read.
        /// </summary>
        static UnlockedBear Brown { get { return MetaGameService.Instance.FindExistingUnlockedBear(AlphaGame.Instance.bearDB.FindBearDefinitionNamed("Brown Bear")); } }

        /// <summary>Brown Bear napping after a match it played, then the event's bear selection with it tapped.</summary>
        static void NappingBrownBearInSelection()
        {
            MatchTests.PlayOutToMenu(MatchTests.StartFirstChapterMatch());
            Assert.True(Brown.IsSleeping());
            Assert.True(Host.Tap("AlphaMenu/modeMenu/chaptersMenu/eventMenu/Button Meadow Walk"));
            // Host.Find can return null until the grid is built, so the pattern match waits for
            // the object to exist and be active in the hierarchy.
            Assert.True(Host.RunUntil(() => Host.Find(BrownBear) is GameObject b && b.activeInHierarchy, 300));
            Host.RunFrames(10);
            Assert.True(Host.Tap(BrownBear));
            // The tap is followed by MatchTests.DeclineNotifications before the caller's own
            // checks.
            MatchTests.DeclineNotifications();
        }

        /// <summary>
        /// Escape during the opening fade closes the collection. When opened fully, it shows owned
        /// and undiscovered bears and the quota. Escape then returns every extra AlphaBear, leaving
        /// the menu's count.
        /// </summary>
        [Fact]
        public void TheCollectionShowsOwnedAndUndiscoveredBearsAndEscapeLeavesNoBearBehind()
        {
            MatchTests.BootToMenu();
            // Counts the menu's AlphaBear objects before opening, as the reference for the pool
            // check at the end.
            int menuBears = Object.FindObjectsOfType<AlphaBear>().Length;
            // Escape during the opening fade closes it again.
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/collection"));
            Host.RunFrames(2);
            // Escape two frames after the tap, while the screen is still opening.
            Host.Key(KeyCode.Escape);
            Host.RunFrames(60);
            Assert.True(AlphaMenu.Instance.modeMenu.IsVisible);
            Assert.False(Host.Find("AlphaMenu/collectionScreen").activeSelf);
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/collection"));
            Host.RunFrames(60);
            Assert.False(AlphaMenu.Instance.modeMenu.IsVisible);
            Assert.True(Host.Tap("AlphaMenu/collectionScreen/bearGrid/Happy bears/bearContainer/Bear Brown Bear"));
            Host.RunFrames(10);
            const string details = "AlphaMenu/collectionScreen/bearDescription/";
            Assert.Equal("BROWN BEAR", GameHost.TextOf(details + "bearName"));
            Assert.Equal("COMMON", GameHost.TextOf(details + "rarity"));
            Assert.Equal("Level 1/" + Brown.Definition.MaxLevel, GameHost.TextOf(details + "levelDesc"));
            Assert.Equal(Brown.Line1, GameHost.TextOf(details + "desc"));
            Assert.Equal("HAPPY", GameHost.TextOf(details + "affinityLabel/label"));
            // The quota shows the unlocked count and, separately, a slash and the count of visible
            // bears in the bear database.
            Assert.Equal(MetaGameService.Instance.UnlockedBears.Count.ToString(), GameHost.TextOf("AlphaMenu/collectionScreen/quota/unlockedLabel"));
            Assert.Equal("/" + AlphaGame.Instance.bearDB.CalculateVisibleBearCount(), GameHost.TextOf("AlphaMenu/collectionScreen/quota/totalLabel"));

            // The first button with no unlocked bear stands for an undiscovered one; its name
            // shows uppercased with "(Undiscovered)" as its level.
            var unowned = Object.FindObjectsOfType<BearButton>().First(b => b.UnlockedBear == null);
            Assert.True(Host.Tap(unowned.gameObject));
            Host.RunFrames(10);
            Assert.Equal(unowned.BearDefinition.DisplayName.ToUpper(), GameHost.TextOf(details + "bearName"));
            Assert.Equal("(Undiscovered)", GameHost.TextOf(details + "levelDesc"));
            Assert.NotEmpty(Object.FindObjectsOfType<AlphaBear>());

            Host.Key(KeyCode.Escape);
            Host.RunFrames(60);
            Assert.True(AlphaMenu.Instance.modeMenu.IsVisible);
            Assert.False(Host.Find("AlphaMenu/collectionScreen").activeSelf);
            // The grid's and the platform's bears went back to their pool: only the menu's own are left.
            Assert.Equal(menuBears, Object.FindObjectsOfType<AlphaBear>().Length);
            Assert.Empty(Runtime.Exceptions);
        }

        /// <summary>
        /// Tapping a formed bear in a match opens its details dialog and blocks input. Any next tap
        /// closes it and restores input.
        /// </summary>
        [Fact]
        public void TappingAFormedBearInAMatchShowsThePickedBearsUntilTheNextTap()
        {
            var match = MatchTests.StartFirstChapterMatch();
            MatchTests.Settle();
            // Spells a three-letter word found on the board and submits it with Return, so a bear
            // forms.
            MatchTests.Spell(MatchTests.FindWordOnBoard(match, 3));
            Host.Key(KeyCode.Return);
            MatchTests.Settle();
            // Takes a bear under the match's transform, not one of the menu's bears.
            var bear = Object.FindObjectsOfType<AlphaBear>().First(b => b.transform.IsChildOf(match.transform));
            var dialog = match.BearDetailsMenu.GetComponent<GenericDialog>();
            Assert.True(Host.Tap(bear.gameObject));
            Host.RunFrames(5);
            Assert.True(dialog.IsVisible);
            Assert.False(InputManager.instance.IsInputAllowed);
            // Exactly one details entry is active, and it names the formed Brown Bear.
            var entry = match.BearDetailsMenu.GetComponentsInChildren<BearDetailsEntry>().Single(e => e.gameObject.activeSelf);
            Assert.Equal("Brown Bear", entry.BearNameText.text);
            Assert.NotEmpty(entry.desc1.text);

            // A tap at the screen origin closes the dialog.
            Input.Tap(Vector3.zero);
            Host.RunFrames(5);
            Assert.False(dialog.IsVisible);
            Assert.True(InputManager.instance.IsInputAllowed);
            Assert.Empty(Runtime.Exceptions);
        }

        /// <summary>
        /// Waking costs the bear's wake cost in coins and adds it to the selection.
        /// </summary>
        [Fact]
        public void WakingANappingBearWithCoinsCostsItsWakeCostAndPicksIt()
        {
            NappingBrownBearInSelection();
            Assert.StartsWith("Napping for ", GameHost.TextOf(Selection + "cooldownText"));
            int coins = MetaGameService.Instance.Currency, paid = -1;
            // The handler records the cost BearManuallyAwoken passes. The initial -1 makes paid >
            // 0 fail if the event is never raised.
            MetaGameService.Instance.BearManuallyAwoken += (def, cost) => paid = cost;
            Assert.Equal(Brown.GetWakeCost().ToString(), GameHost.TextOf(Selection + "actionBar/suffixLabel"));
            Assert.True(Host.Tap(Selection + "actionBar"));
            Host.RunFrames(5);

            Assert.True(paid > 0);
            Assert.Equal(coins - paid, MetaGameService.Instance.Currency);
            // The selection menu's own coin label shows the new balance as well.
            Assert.Equal((coins - paid).ToString(), GameHost.TextOf(Selection + "coins/label"));
            Assert.False(Brown.IsSleeping());
            // The woken bear becomes the only selected bear and fills the selection list's first
            // slot.
            Assert.Equal(new[] { "Brown Bear" }, AlphaMenu.Instance.bearSelectionMenu.SelectedBears.Select(b => b.Name));
            Assert.Equal("Brown Bear", Host.Find(Selection + "selectionList/prefab").GetComponent<BearSelectionItem>().BearDef.Name);
            Assert.Empty(Runtime.Exceptions);
        }

        [Fact]
        public void WithTooFewCoinsAWakeOpensTheStoreAndTheBearNapsOn()
        {
            NappingBrownBearInSelection();
            // Adds 1 minus the balance, leaving exactly 1 coin; with 250 coins it adds -249.
            MetaGameService.Instance.AddCurrency(1 - MetaGameService.Instance.Currency);
            int cost = Brown.GetWakeCost();
            Assert.True(Host.Tap(Selection + "actionBar"));
            Host.RunFrames(5);
            Assert.True(Host.Find("AlphaMenu/coinStore").GetComponent<GenericDialog>().IsVisible);
            // The coin store's title names the exact wake cost read before the tap, while the coin
            // stays and the bear keeps napping.
            Assert.Equal("You need " + cost + " coins to wake up this bear.", AlphaMenu.Instance.coinStoreTitle);
            Assert.Equal(1, MetaGameService.Instance.Currency);
            Assert.True(Brown.IsSleeping());
            Assert.Empty(Runtime.Exceptions);
        }

        [Fact]
        public void AnAdWakesANappingBearOnceForFreeAndPicksIt()
        {
            NappingBrownBearInSelection();
            int coins = MetaGameService.Instance.Currency;
            var paid = new System.Collections.Generic.List<int>();
            MetaGameService.Instance.BearManuallyAwoken += (def, cost) => paid.Add(cost);
            Assert.Equal("WATCH AN AD TO WAKE", GameHost.TextOf(Selection + "wakeWithAd/label"));
            Assert.True(Host.Tap(Selection + "wakeWithAd"));
            Host.RunFrames(30);
            // The event is raised exactly once, with a cost of 0, and the coins are unchanged.
            Assert.Equal(new[] { 0 }, paid);
            Assert.Equal(coins, MetaGameService.Instance.Currency);
            Assert.False(Brown.IsSleeping());
            Assert.Equal(new[] { "Brown Bear" }, AlphaMenu.Instance.bearSelectionMenu.SelectedBears.Select(b => b.Name));
            // The ad wake button is gone afterwards, so it can wake only once.
            Assert.False(PreMatchTests.IsActive(Selection + "wakeWithAd"));
            Assert.Empty(Runtime.Exceptions);
        }

        [Fact]
        public void OfflineAWakeForCoinsAsksToReconnectAndKeepsTheCoins()
        {
            NappingBrownBearInSelection();
            int coins = MetaGameService.Instance.Currency;
            System.Environment.SetEnvironmentVariable(WWW.RedirectSetting, null);
            Assert.True(Host.RunUntil(() => !AlphaGame.Instance.internet.IsConnected, 900));
            var message = Host.Find("AlphaMenu/dialog/messageLabel");
            Assert.False(message.activeSelf);
            Assert.True(Host.Tap(Selection + "actionBar"));
            // Tapping wake shows a reconnect message instead of charging: coins are unchanged, the
            // bear still naps and nothing is selected.
            Assert.True(Host.RunUntil(() => message.activeSelf, 300));
            Assert.StartsWith("Restoring internet connection", GameHost.TextOf("AlphaMenu/dialog/messageLabel"));
            Assert.Equal(coins, MetaGameService.Instance.Currency);
            Assert.True(Brown.IsSleeping());
            Assert.Empty(AlphaMenu.Instance.bearSelectionMenu.SelectedBears);
        }

        /// <summary>
        /// With Meadow Walk's selection open and no bear picked, play shows a message and no match
        /// starts. The message's no button closes it.
        /// </summary>
        [Fact]
        public void PlayWithNoBearPickedIsRefusedWhileABearIsAwake()
        {
            PreMatchTests.BootToMeadowWalkBearSelection();
            MatchTests.DeclineNotifications();
            bool started = false;
            // The StartingMatch handler sets started, so any match start during the frames below
            // would fail the test.
            AlphaGame.Instance.StartingMatch += d => started = true;
            Assert.True(Host.Tap(Selection + "play"));
            Host.RunFrames(30);
            Assert.Equal("Select at least one bear to take into the event!", GameHost.TextOf("AlphaMenu/dialog/messageLabel"));
            // 120 more frames show that no match starts after the message either.
            Host.RunFrames(120);
            Assert.False(started);
            Assert.True(Host.Tap("AlphaMenu/dialog/noButton"));
            Host.RunFrames(5);
            Assert.False(Host.Find("AlphaMenu/dialog/messageLabel").activeSelf);
            Assert.Empty(Runtime.Exceptions);
        }
    }
}
