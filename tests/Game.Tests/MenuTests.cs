/*
 * Boots to the chapter menu and checks the bear database, the menu mode and the buttons for the
 * active league's events. It then boots again in the same data folder to show that progress is
 * kept. BootToChapters builds on MatchTests.BootToMenu and taps the chapters button.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Host = UnityEngine.StandIn.Player;

namespace Game.Tests
{
    public class MenuTests
    {
        static void BootToChapters(string dataFolder)
        {
            MatchTests.BootToMenu(dataFolder);
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/chapters"));
            // Sixty frames run before the test looks for the chapter event buttons with
            // FindObjectsOfType.
            Host.RunFrames(60);
        }

        [Fact]
        public void BootLoadsTheConfigAndShowsTheChapterEventsWithProgressKeptAcrossStarts()
        {
            var data = GameHost.NewDataFolder();
            BootToChapters(data);
            var game = AlphaGame.Instance;
            Assert.NotEmpty(game.bearDB.AllBearDefs);
            Assert.All(game.bearDB.AllBearDefs, b => Assert.NotNull(b.Modifiers));
            Assert.Equal(MenuMode.Chapter, AlphaGame.CurrentMenuMode);
            var buttons = Object.FindObjectsOfType<GameModeUIController>();
            Assert.NotEmpty(buttons);
            Assert.Contains(buttons, b => b.eventInstance.Event.ID == game.events.ActiveLeague.Events[0].ID);
            // The save ID is read before the second boot. Getting the same ID afterwards shows
            // that the save was loaded from the data folder.
            string saveID = MetaGameService.Instance.SaveID;
            Assert.Empty(Runtime.Exceptions);

            GameHost.Boot(data);
            // GameHost.Boot only starts the scenes, so the test waits for the boot to finish
            // before it reads the save ID.
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            Assert.Equal(saveID, MetaGameService.Instance.SaveID);
            Assert.Empty(Runtime.Exceptions);
        }
    }
}
