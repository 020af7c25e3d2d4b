/*
 * Taps from boot through a chapter event's bear selection into a match, and checks that the
 * started match uses the event and the chosen bear. The two internal helpers are shared with other
 * test classes. BootToMeadowWalkBearSelection returns the event button's match definition, so the
 * test can compare it by reference with the one that StartingMatch hands out.
 */
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Host = UnityEngine.StandIn.Player;

namespace Game.Tests
{
    public class PreMatchTests
    {
        const string EventButton = "AlphaMenu/modeMenu/chaptersMenu/eventMenu/Button Meadow Walk";
        const string BrownBear = "AlphaMenu/bearSelectionMenu/bearGrid/Happy bears/bearContainer/Bear Brown Bear";

        /// <summary>
        /// A path that finds nothing counts as inactive, so RunUntil can poll before the bear grid
        /// exists.
        /// </summary>
        internal static bool IsActive(string path) { var go = Host.Find(path); return go != null && go.activeInHierarchy; }

        /// <summary>The user's taps from boot to a chapter event's bear selection.</summary>
        internal static AlphaMatchDefinition BootToMeadowWalkBearSelection(string dataFolder = null)
        {
            MatchTests.BootToMenu(dataFolder);
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/chapters"));
            Host.RunFrames(60);
            // The definition is read from the event button before the tap, for the later
            // Assert.Same against the started match.
            var def = Host.Find(EventButton).GetComponent<GameModeUIController>().ModeDefinition;
            Assert.True(Host.Tap(EventButton));
            // Waits for the Brown Bear entry to become active, then gives the selection menu ten
            // more frames before any tap.
            Assert.True(Host.RunUntil(() => IsActive(BrownBear), 300));
            Host.RunFrames(10);
            return def;
        }

        /// <summary>A double tap selects the bear (a player command steps a frame after each tap), then play.</summary>
        internal static void PickBrownBearAndPlay()
        {
            Assert.True(Host.Tap(BrownBear));
            Host.Step();
            Assert.True(Host.Tap(BrownBear));
            Host.Step();
            Assert.True(Host.Tap("AlphaMenu/bearSelectionMenu/play"));
        }

        [Fact]
        public void PickingABearAndPlayingStartsTheEventsMatchWithThatBearWhoThenNaps()
        {
            var def = BootToMeadowWalkBearSelection();
            AlphaMatchDefinition started = null;
            int exceptionsBeforeMatch = -1;
            // The handler records the definition and the exception count at match start, so
            // exceptions from the menus are checked apart from any raised later.
            AlphaGame.Instance.StartingMatch += d => { started = d; exceptionsBeforeMatch = Runtime.Exceptions.Count; };
            PickBrownBearAndPlay();
            Assert.True(Host.RunUntil(() => started != null, 300));
            Assert.Equal(0, exceptionsBeforeMatch);

            Assert.Same(def, started);
            Assert.Equal("Meadow Walk", started.EventName);
            Assert.Equal(new[] { "Brown Bear" }, started.SelectedBearNames);
            var brown = AlphaGame.Instance.bearDB.FindBearDefinitionNamed("Brown Bear");
            // Once the match is over, the unlocked Brown Bear reports IsSleeping.
            Assert.True(MetaGameService.Instance.FindExistingUnlockedBear(brown).IsSleeping());
        }
    }
}
