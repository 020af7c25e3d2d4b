using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Host = UnityEngine.StandIn.Player;

namespace Game.Tests
{
    public class CheatTests
    {
        /// <summary>Run in both builds: by default the menu removes itself; a cheat build
        /// (-p:E2ECheats=true) lists the console commands and runs the one tapped.</summary>
        [Fact]
        public void TheCheatMenuListsTheCommandsAndDemoModeRemovesTheDebugChrome()
        {
            GameHost.Boot();
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
#if E2E_CHEATS
            var rows = Host.Find("CheatMenu").GetComponentsInChildren<Cheat>().Select(c => c.NameLabel.text);
            Assert.Equal(new[] { "close cheat menu", "demo mode" }, rows);
            Assert.True(Host.Tap("CheatMenu/CheatPrefab(Clone)#2"));
            Host.Step();
#endif
            Assert.Null(Object.FindObjectOfType<CheatMenu>());
            Assert.Empty(Runtime.Exceptions);
        }
    }
}
