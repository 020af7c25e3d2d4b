using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Host = UnityEngine.StandIn.Player;

namespace Game.Tests
{
    public class MatchTests
    {
        /// <summary>Boots to the chapter menu and starts its first event's match as the menu does
        /// once its pre-match screens have passed.</summary>
        internal static AlphaMatch StartFirstChapterMatch(string dataFolder = null)
        {
            GameHost.Boot(dataFolder);
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            Host.RunFrames(30);
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/chapters"));
            Host.RunFrames(60);
            var button = Object.FindObjectsOfType<GameModeUIController>().First(b => b.eventInstance.Visibility == MatchEventInstance.VisibilityState.Playable);
            var def = button.ModeDefinition;
            def.Rewards = button.eventInstance.Event.Rewards;
            def.BaseScore = button.eventInstance.Event.BaseScore;
            def.EventName = button.eventInstance.Event.DisplayName;
            AlphaGame.Instance.StartNewMatch(def);
            Assert.True(Host.RunUntil(() => AlphaMatch.HasInstance && AlphaMatch.Instance.CurrentState == AlphaMatch.State.Playing, 600),
                string.Join("\n----\n", Runtime.Exceptions.Select(e => e.ToString()).Distinct().Take(6)));
            return AlphaMatch.Instance;
        }

        [Fact]
        public void AMatchStartsWithABoardOfLetters()
        {
            var match = StartFirstChapterMatch();
            Assert.NotEmpty(Object.FindObjectsOfType<AlphaLetter>());
            Assert.Empty(Runtime.Exceptions);
        }
    }
}
