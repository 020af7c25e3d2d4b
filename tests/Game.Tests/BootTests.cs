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

        [Fact]
        public void WithoutTheServerTheLoaderAsksForAConnection()
        {
            GameHost.Boot(online: false);
            Host.RunFrames(600);
            var loader = Object.FindObjectOfType<LoadingController>();
            Assert.NotNull(loader);
            Assert.Equal("Please connect to the internet\nError code: " + (int)NetConnStatus.WWWFailure, loader.errorLabel.text);
            Assert.True(loader.noInternet.activeSelf);
        }
    }
}
