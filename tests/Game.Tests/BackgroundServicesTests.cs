/*
 * Drives the whole game through GameHost and the Host player to check the services that run beside
 * play: the server's minimum-version gate, the clock comparison, A/B group draws, remote config
 * releases, telemetry and error reports. Each test changes a setting on GameHost.Server, boots the
 * game and steps frames until a condition holds. It then asserts on game singletons, on UI text
 * found by hierarchy path, or on what the server received. Server settings are restored in finally
 * blocks, so a failed assertion does not leave them changed for the next boot. A data folder from
 * GameHost.NewDataFolder is reused across boots when saved state must carry over.
 */
using System;
using Object = UnityEngine.Object;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Host = UnityEngine.StandIn.Player;

namespace Game.Tests
{
    /// <summary>Force update, the clock check, A/B tests, config refresh, analytics, error reports.</summary>
    public class BackgroundServicesTests
    {
        /// <summary>
        /// Starts the game on the given data folder, or with null when none is passed. It fails the
        /// test unless the Host reports the program booted within RunUntil's limit of 3000.
        /// </summary>
        static void Boot(string data = null)
        {
            GameHost.Boot(data);
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
        }

        /// <summary>
        /// Filters every telemetry element the server has received down to those with the running
        /// game's user ID and the given event name. This skips entries left in the same list by
        /// earlier boots that used another user ID.
        /// </summary>
        static JsonElement[] Telemetry(string name)
        {
            return GameHost.Server.Telemetry.Where(e => e.GetProperty("user_id").GetString() == AlphaGame.Instance.Info.UserID && e.GetProperty("name").GetString() == name).ToArray();
        }

        /// <summary>
        /// A server minimum of 99.0.0 puts the running app below the required version. The
        /// handbrake is still off right after boot and comes on only once the dialog's label
        /// appears, so the version gate lands after the boot check.
        /// </summary>
        [Fact]
        public void AnOlderAppIsStoppedWithTheUpdateDialogAlsoAfterARestart()
        {
            var data = GameHost.NewDataFolder();
            // A Func, so the dialog is looked up again on every poll and is found once it exists.
            var label = (Func<string>)(() => Host.Find("forceUpdate/buttonLabel").GetComponent<UnityEngine.UI.Text>().text);
            GameHost.Server.MinVersion = "99.0.0";
            try
            {
                Boot(data);
                Assert.False(AlphaGame.Instance.IsHandbrakeEnabled);
                Assert.True(Host.RunUntil(() => label() == "Go to Play Store", 1500));
                Assert.True(AlphaGame.Instance.IsHandbrakeEnabled);
                Assert.True(Host.Find("forceUpdate").GetComponent<GenericDialog>().IsVisible);
                Assert.True(Host.Tap("forceUpdate/button"));
                // Tapping the dialog button records the store's device URL as the last opened URL.
                Assert.Equal(AlphaGame.Instance.appStore.StoreDeviceURL, Application.OpenedURLs.Last());
            }
            finally { GameHost.Server.MinVersion = "1.0.0"; }

            // The minimum is kept: the next start stops before it asks the server again.
            Boot(data);
            // The server is already back at 1.0.0 here, so only the stored 99.0.0 can bring the
            // dialog back, and within a shorter limit of 600.
            Assert.True(Host.RunUntil(() => label() == "Go to Play Store", 600));
            Assert.True(AlphaGame.Instance.IsHandbrakeEnabled);
        }

        /// <summary>
        /// A normal boot holds the handbrake during its first frames and releases it once booted. A
        /// server clock 48 hours away then keeps it on and shows a message starting with "Clock
        /// error".
        /// </summary>
        [Fact]
        public void AClockMovedAgainstTheServerStopsPlayAndARightOneReleasesIt()
        {
            // Calls GameHost.Boot directly rather than Boot, so the handbrake can be read two
            // frames in, before the booted wait.
            GameHost.Boot();
            Host.RunFrames(2);
            Assert.True(AlphaGame.Instance.IsHandbrakeEnabled);
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            Assert.False(AlphaGame.Instance.IsHandbrakeEnabled);

            GameHost.Server.ClockOffset = TimeSpan.FromHours(48);
            try
            {
                Boot();
                // Runs a fixed 300 frames rather than waiting on a condition, because the expected
                // result is that the handbrake stays on.
                Host.RunFrames(300);
                Assert.True(AlphaGame.Instance.IsHandbrakeEnabled);
                Assert.StartsWith("Clock error", Host.Find("AlphaMenu/dialog/messageLabel").GetComponent<UnityEngine.UI.Text>().text);
            }
            finally { GameHost.Server.ClockOffset = TimeSpan.Zero; }
        }

        /// <summary>
        /// On a fresh folder with no finished match, an offline boot stops on the loader with an
        /// error code. After a match has been played on the same folder, an offline boot lands in
        /// MenuMode.Offline instead.
        /// </summary>
        [Fact]
        public void OfflinePlayIsRefusedBeforeAFinishedMatchAndOffersTheOfflineEventsAfter()
        {
            var data = GameHost.NewDataFolder();
            GameHost.Boot(data, online: false);
            Host.RunFrames(600);
            var loader = Object.FindObjectOfType<LoadingController>();
            Assert.True(loader.noInternet.activeSelf);
            // The message ends with the integer value of NetConnStatus.WWWFailure.
            Assert.Equal("Please connect to the internet\nError code: " + (int)NetConnStatus.WWWFailure, loader.errorLabel.text);

            // Plays into the menu online on the same data folder, giving the saved progress that
            // the second offline boot relies on.
            MatchTests.BootToMenu(data);
            GameHost.Boot(data, online: false);
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            Host.RunFrames(30);
            Assert.Equal(MenuMode.Offline, AlphaGame.CurrentMenuMode);
            var buttons = Object.FindObjectsOfType<GameModeUIController>();
            Assert.NotEmpty(buttons);
            // Every event button offered in offline mode has rules with OfflineModeOnly set.
            Assert.All(buttons, b => Assert.True(b.eventInstance.Event.Rules.OfflineModeOnly));
            Assert.False(Host.Find("AlphaMenu/modeMenu/chaptersMenu/back").activeSelf);
            // Rainy Day is one of the offline events; tapping it must reach a playing match whose
            // definition is also offline-only.
            Assert.True(Host.Tap("AlphaMenu/modeMenu/chaptersMenu/eventMenu/Button Rainy Day"));
            Assert.True(Host.RunUntil(() => AlphaMatch.HasInstance && AlphaMatch.Instance.CurrentState == AlphaMatch.State.Playing, 600));
            Assert.True(AlphaMatch.Instance.MatchDefinition.Rules.OfflineModeOnly);
        }

        /// <summary>
        /// A test manifest added to the server is drawn on the first boot; a later boot with the
        /// same id and version keeps the stored group.
        /// </summary>
        [Fact]
        public void AbGroupsAreDrawnFromTheManifestKeptAcrossStartsAndReadByTheirUsers()
        {
            var data = GameHost.NewDataFolder();
            // Groups "off" with p 0.5 and "none" with p 1; the assertion accepts either, so it
            // only relies on the draw picking a listed group.
            var test = JsonNode.Parse("{\"id\": \"leagues\", \"version\": 2, \"min_install_version\": \"0.0.0\", \"groups\": [{\"group\": \"off\", \"p\": 0.5}, {\"group\": \"none\", \"p\": 1}]}");
            GameHost.Server.AbTests.Add(test);
            try
            {
                Boot(data);
                var drawn = AlphaGame.Instance.Tests.GetGroup("leagues");
                Assert.Contains(drawn, new[] { "off", "none" });
                // Neither listed group turns leagues on, and the game's events reader agrees.
                Assert.False(AlphaGame.Instance.events.AreLeaguesEnabled());

                // The same version with other groups leaves the drawn group alone.
                test["groups"] = JsonNode.Parse("[{\"group\": \"enabled\", \"p\": 1}]");
                // Reboots on the same folder after the groups were edited in place on the node the
                // server holds.
                Boot(data);
                Assert.Equal(drawn, AlphaGame.Instance.Tests.GetGroup("leagues"));
            }
            finally { GameHost.Server.AbTests.Remove(test); }
        }

        /// <summary>
        /// A release at version 5 is downloaded and adopted on the first boot. The second boot
        /// reads it from the cache and neither fetches nor adopts it again.
        /// </summary>
        [Fact]
        public void ANewerReleaseIsDownloadedCachedAndUsedAtTheNextStartAndAnUnchangedOneLeftAlone()
        {
            var data = GameHost.NewDataFolder();
            var release = GameHost.NewDataFolder();
            // Copies each bundled config into the release folder with one event description
            // replaced. The two sets can then be told apart by that text.
            foreach (var f in Directory.GetFiles(Path.Combine(Resources.RootPath, "Configs")))
                File.WriteAllText(Path.Combine(release, Path.GetFileName(f)), File.ReadAllText(f).Replace("A short timed stroll", "A released stroll"));
            var logs = new System.Collections.Generic.List<string>();
            // Collects every log message so the cache's log lines can be asserted; the handler is
            // removed in finally.
            Application.LogCallback log = (message, stack, type) => logs.Add(message);
            Application.logMessageReceived += log;
            GameHost.Server.ConfigReleaseFolder = release;
            GameHost.Server.PublishedConfigVersion = 5;
            try
            {
                Boot(data);
                Assert.Equal(5, AlphaGame.Instance.remoteConfigFiles.PublicVersion);
                Assert.Contains("CACHE adopted candidates v5", logs);

                logs.Clear();
                // This boot is checked as soon as AlphaGame exists, with a limit of only 10 and
                // before the full boot. Version 5 and the released description must therefore
                // already come from the cached files.
                GameHost.Boot(data);
                Assert.True(Host.RunUntil(() => AlphaGame.HasInstance, 10));
                Assert.Equal(5, AlphaGame.Instance.remoteConfigFiles.PublicVersion);
                Assert.Equal("A released stroll", AlphaGame.Instance.events.FindEventByID(AlphaGame.Instance.events.ActiveLeague.Events[0].ID).Description);
                Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
                // Once booted, the cache logs both local and remote at 5 and not fetching, and no
                // second adoption line appears.
                Assert.Contains("CACHE is fetching: False on local/remote 5/5", logs);
                Assert.DoesNotContain("CACHE adopted candidates v5", logs);
            }
            finally
            {
                Application.logMessageReceived -= log;
                GameHost.Server.ConfigReleaseFolder = null;
                GameHost.Server.PublishedConfigVersion = -1;
            }
        }

        [Fact]
        public void AMatchSendsItsEventsToTheTelemetryStandIn()
        {
            // Plays the first chapter match through to the menu, producing a game start and end
            // for this user.
            MatchTests.PlayOutToMenu(MatchTests.StartFirstChapterMatch());
            // Events go out at once in a burst, else with the next heartbeat.
            Assert.True(Host.RunUntil(() => Telemetry("game_ends").Length > 1, 3000));
            Assert.Single(Telemetry("app_installs"));
            var start = Assert.Single(Telemetry("game_starts"));
            // The last game_ends entry carries the same game_id as the single game_starts entry,
            // pairing the two events of this match.
            Assert.Equal(start.GetProperty("game_id").GetString(), Telemetry("game_ends").Last().GetProperty("game_id").GetString());
        }

        [Fact]
        public void AnErrorRaisesErrorSentAndASupportRequestMailsTheLinkOfThePostedLog()
        {
            Boot();
            string sent = null;
            // The handler sets sent synchronously. The assertion right after LogError shows
            // ErrorSent is raised during that call.
            AlphaGame.Instance.Raygunner.ErrorSent += (msg, stack, tags, kv) => sent = msg;
            AlphaGame.Instance.Raygunner.LogError("test failure", "its details");
            Assert.Equal("test failure", sent);
            // The same error also reaches the server as an error_events entry whose callstack
            // includes Raygunner.LogError.
            Assert.True(Host.RunUntil(() => Telemetry("error_events").Length > 0, 3000));
            var error = Assert.Single(Telemetry("error_events"), e => e.GetProperty("msg").GetString() == "test failure");
            Assert.Contains("Raygunner.LogError", error.GetProperty("callstack").GetString());

            AlphaMenu.Instance.optionsMenu.Show();
            Assert.True(Host.Tap("AlphaMenu/optionsMenu/supportButton"));
            Host.RunFrames(5);
            var mail = Application.OpenedURLs.Last();
            Assert.StartsWith("mailto:", mail);
            // Takes the text after "&body=", unescapes it and cuts the leading "Log: ", leaving
            // the posted log's link.
            var link = Uri.UnescapeDataString(mail.Substring(mail.IndexOf("&body=") + 6)).Substring("Log: ".Length);
            // The id is everything after the link's last slash; a link ending in /abc gives abc.
            var id = link.Substring(link.LastIndexOf('/') + 1);
            // The id keys GameHost.Server.Gists. The posted log file's content must hold the error
            // message and a Breadcrumbs section.
            var log = GameHost.Server.Gists[id].GetProperty("files").GetProperty("log").GetProperty("content").GetString();
            Assert.Contains("test failure", log);
            Assert.Contains("Breadcrumbs:", log);
        }
    }
}
