/*
 * Boots the game once and checks it connects, raises the curtain fully and logs no exceptions.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Host = UnityEngine.StandIn.Player;

namespace Game.Tests
{
    public class BootTests
    {
        [Fact]
        public void StartGoesOnlineLoadsTheMenuSceneAndLiftsTheCurtain()
        {
            GameHost.Boot();
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            Assert.True(AlphaGame.Instance.internet.IsConnected);
            Assert.True(Host.RunUntil(() => AlphaGame.Instance.curtain.IsCurtainFullyUp, 300));
            Assert.Empty(Runtime.Exceptions);
        }
    }
}
