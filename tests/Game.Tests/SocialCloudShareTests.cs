using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GooglePlayGames;
using StandIn.Plugins;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Host = UnityEngine.StandIn.Player;

namespace Game.Tests
{
    /// <summary>Sign-in, achievements and leaderboards; cloud save; sharing.</summary>
    public class SocialCloudShareTests
    {
        const string Dialog = "AlphaMenu/dialog";
        /// <summary>
        /// The cloud tests compare this message by exact equality through DialogSays, so any change
        /// to the game's wording makes them time out.
        /// </summary>
        const string CloudCopyFound = "A cloud save with more progress has been found. Loading now!";

        /// <summary>
        /// The label must be active as well as match, so text left on a hidden label never counts
        /// as the dialog being shown.
        /// </summary>
        static bool DialogSays(string text) { return PreMatchTests.IsActive(Dialog + "/messageLabel") && GameHost.TextOf(Dialog + "/messageLabel") == text; }
        static MetaGameService Meta { get { return MetaGameService.Instance; } }

        /// <summary>
        /// Opens options and taps sign-in, then waits for Social.localUser to authenticate. The two
        /// extra frames let the button label change before it is read as SIGN OUT.
        /// </summary>
        static void SignInFromOptions()
        {
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/options"));
            Assert.True(Host.Tap("AlphaMenu/optionsMenu/signIn"));
            Assert.True(Host.RunUntil(() => Social.localUser.authenticated, 30));
            Host.RunFrames(2);
            Assert.Equal("SIGN OUT", GameHost.TextOf("AlphaMenu/optionsMenu/signIn/buttonLabel"));
        }

        /// <summary>Runs until the signed-in player's progress is in the cloud save.</summary>
        static void RunUntilUploaded(Action signIn = null)
        {
            bool uploaded = false;
            // The handler is attached before signIn runs, so an acknowledgement raised during
            // sign-in is still caught. The flag is local, so each call waits for a new
            // acknowledgement rather than an earlier one.
            AlphaGame.Instance.socialCloudSaveController.SaveAcknowledged += id => uploaded = true;
            signIn?.Invoke();
            Assert.True(Host.RunUntil(() => uploaded, 300));
        }


        [Fact]
        public void SigningInFromOptionsIsKeptAtTheNextStartAndAMatchThenReportsTheBearCountAndTheModesScore()
        {
            var data = GameHost.NewDataFolder();
            // The tutorial match was played signed out: nothing was reported.
            MatchTests.BootToMenu(data);
            Assert.False(Social.localUser.authenticated);
            Assert.Empty(PlayGamesPlatform.Scores);
            SignInFromOptions();

            // This boots again on the same folder, so the assert below passes only if the sign-in
            // was saved and restored without tapping sign-in again.
            var match = MatchTests.StartFirstChapterMatch(data);
            Assert.True(Social.localUser.authenticated);
            int score = -1;
            // MatchCompleted's first argument is the score, kept here to compare with what the
            // mode's leaderboard received.
            AlphaGame.Instance.MatchCompleted += (s, reward, tier, def) => score = s;
            MatchTests.PlayOutToMenu(match);
            // After the match, the bear-count board must equal the number of unlocked bears and
            // the mode's board the match score.
            Assert.Equal(Meta.UnlockedBears.Count, PlayGamesPlatform.Scores["LEADERBOARD_ID_BEAR_COUNT"]);
            Assert.Equal(score, PlayGamesPlatform.Scores["LEADERBOARD_ID_MEADOW_WALK"]);
            Assert.Empty(Runtime.Exceptions);
        }

        [Fact]
        public void ADeviceWithLessPlaytimeGetsTheCloudCopyAfterTheDialogAndRestartsIntoOneGame()
        {
            // Both devices read and write this one folder as their cloud, so A's upload is what B
            // later finds.
            Environment.SetEnvironmentVariable(AccountCloud.Setting, GameHost.NewDataFolder());
            try
            {
                string a = GameHost.NewDataFolder(), b = GameHost.NewDataFolder();
                MatchTests.BootToMenu(a);
                RunUntilUploaded(SignInFromOptions);
                // A check answered with the handbrake on (the app left and came back as it asked) does not stop the next, a minute on.
                int checks = 0;
                // checks++ == 0 is true on the first header request only, so only that one is
                // answered with a pause and resume. The wait below ends when a second request
                // arrives.
                AlphaGame.Instance.socialCloudSaveController.DownloadProgressed += step => { if (step == SocialCloudSaveController.DownloadStep.HeaderRequested && checks++ == 0) { Host.Pause(true); Host.Pause(false); } };
                Assert.True(Host.RunUntil(() => checks == 2, 3700));

                // B, as far along, signs in: a copy within the margin is not offered, B's own goes up.
                MatchTests.BootToMenu(b);
                // B's playtime is taken before its upload, as the baseline that A must later
                // exceed.
                double playtimeB = Meta.GetCloudTotalPlaytime();
                RunUntilUploaded(SignInFromOptions);
                Assert.False(DialogSays(CloudCopyFound));

                // A, signed in as it starts, plays on; its progress goes up back at the menu.
                var match = MatchTests.StartFirstChapterMatch(a);
                Host.RunFrames(1800);
                Input.Tap(Vector3.zero); // midway, so that the player does not count as idle
                RunUntilUploaded(() => MatchTests.PlayOutToMenu(match));
                double playtimeA = Meta.GetCloudTotalPlaytime();
                int coinsA = Meta.Currency;
                // A is required to be more than 120 ahead of B, so that, unlike B's first sign-in,
                // B's next boot sees a copy with more progress.
                Assert.True(playtimeA > playtimeB + 120);

                GameHost.Boot(b);
                Assert.True(Host.RunUntil(() => DialogSays(CloudCopyFound), 3000));
                Assert.True(Host.Tap(Dialog + "/yesButton"));
                // The restart counts as finished only once the host reports booted and the local
                // cloud playtime equals A's value exactly.
                Assert.True(Host.RunUntil(() => StandIn.Player.Program.IsBooted() && Meta.GetCloudTotalPlaytime() == playtimeA, 3000));
                Host.RunFrames(60);
                // Exactly one AlphaGame must exist after the restart, so the reload left no second
                // game behind. The coin label must then show A's currency.
                Assert.Single(UnityEngine.Object.FindObjectsOfType<AlphaGame>());
                Assert.Equal(coinsA.ToString(), GameHost.TextOf("AlphaMenu/modeMenu/topMenu/coins/label"));
                Assert.Empty(Runtime.Exceptions);
            }
            finally { Environment.SetEnvironmentVariable(AccountCloud.Setting, null); }
        }

        /// <summary>
        /// loggedIn stays null until FacebookLogin's callback fires, so the wait fails both on a
        /// false result and on no answer within the limit.
        /// </summary>
        static void LogInToFacebook()
        {
            bool? loggedIn = null;
            FacebookMediator.Instance.FacebookLogin(ok => loggedIn = ok);
            Assert.True(Host.RunUntil(() => loggedIn == true, 30));
        }

        [Fact]
        public void PlayFabWaitsForAFacebookLoginThenUploadsAndRestoreAppliesTheCopy()
        {
            Environment.SetEnvironmentVariable(AccountCloud.Setting, GameHost.NewDataFolder());
            try
            {
                MatchTests.BootToMenu(GameHost.NewDataFolder());
                var cloud = AlphaGame.Instance.cloudSaveController;
                // Before any login the controller asks for a user action. The wait below needs it
                // to become fully available once the Facebook login completes.
                Assert.Equal(CloudSaveController.AvailabilityState.UserActionRequired, cloud.Availability);
                bool uploaded = false;
                cloud.UploadCompleted += id => uploaded = true;
                LogInToFacebook();
                Assert.True(Host.RunUntil(() => cloud.Availability == CloudSaveController.AvailabilityState.FullyAvailable, 30));
                // A change of progress (coins exchanged for honey) goes up.
                Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/honey"));
                // RunUntil retries the tap on each frame until it succeeds, since the energy menu
                // appears some frames after the honey tap.
                Assert.True(Host.RunUntil(() => Host.Tap("AlphaMenu/needEnergyMenu/exchange"), 60));
                Assert.True(Host.RunUntil(() => uploaded, 300));
                // The playtime of the uploaded copy is what the second device must hold after
                // restoring.
                double playtime = Meta.GetCloudTotalPlaytime();

                // Another device, in its first match, logs in: its player restores the copy and restarts with it.
                GameHost.Boot(GameHost.NewDataFolder());
                Assert.True(Host.RunUntil(() => AlphaMatch.HasInstance, 3000));
                LogInToFacebook();
                // Two dialogs follow in order: one offering RESTORE MY CLOUD SAVE, then the
                // cloud-copy-found message. Each is accepted with yesButton.
                Assert.True(Host.RunUntil(() => PreMatchTests.IsActive(Dialog + "/yesLabel") && GameHost.TextOf(Dialog + "/yesLabel") == "RESTORE MY CLOUD SAVE", 300));
                Assert.True(Host.Tap(Dialog + "/yesButton"));
                Assert.True(Host.RunUntil(() => DialogSays(CloudCopyFound), 300));
                Assert.True(Host.Tap(Dialog + "/yesButton"));
                Assert.True(Host.RunUntil(() => StandIn.Player.Program.IsBooted() && Meta.GetCloudTotalPlaytime() == playtime, 3000));
                Host.RunFrames(60);
                // No match may be running after the restart, so the restored progress moved the
                // device out of its first match.
                Assert.False(AlphaMatch.HasInstance);
                Assert.Empty(Runtime.Exceptions);
            }
            finally { Environment.SetEnvironmentVariable(AccountCloud.Setting, null); }
        }

        [Fact]
        public void AChallengeSharesTheReturnedLinkWithThePolaroidAndARefusedUploadStillSharesTheLink()
        {
            const string Screen = "AlphaMatch/scoreScreen/competitiveRewardScreenPrefab(Clone)";
            VersusTests.NewServerState();
            VersusTests.OpenVersus(GameHost.NewDataFolder());
            // The first listed versus event whose rules are timed is chosen.
            Assert.True(Host.Tap(Host.Find("AlphaMenu/modeMenu/challengeMenu/eventsMenu/events").GetComponentsInChildren<GameModeUIController>().First(e => e.eventInstance.Event.Rules.IsTimed).gameObject));
            var (match, _) = VersusTests.PlayWithRivalBear(true);
            MatchTests.PlayOut(match);
            Assert.True(Host.Tap(match.scoreScreen.continueButtonGroup.gameObject));
            // The wait needs both the reward screen's continue button and the nickname dialog. The
            // challenge ID is awaited only after a nickname is given.
            Assert.True(Host.RunUntil(() => PreMatchTests.IsActive(Screen + "/continueButton") && AlphaGame.Instance.nicknameInput.GetComponent<GenericDialog>().IsVisible, 900));
            VersusTests.GiveNickname("Alice");
            Assert.True(Host.RunUntil(() => !string.IsNullOrEmpty(match.NewCompetitiveChallengeID), 300));

            // What the device was handed: the share sheet's image and text, or Facebook's link.
            var logs = new List<string>();
            Application.LogCallback log = (message, stack, type) => logs.Add(message);
            Application.logMessageReceived += log;
            // Clears the collected log, opens the sharing dialog, taps the given option and
            // returns the first logged message starting with handedTo. Messages logged before the
            // clear cannot be returned.
            string Share(string choice, string handedTo)
            {
                logs.Clear();
                Assert.True(Host.Tap(Screen + "/share"));
                Assert.True(Host.RunUntil(() => AlphaGame.Instance.sharingDialog.GetComponent<GenericDialog>().IsVisible, 30));
                Assert.True(Host.Tap("AlphaGame/sharingDialog/" + choice));
                Assert.True(Host.RunUntil(() => logs.Any(l => l.StartsWith(handedTo)), 300));
                return logs.First(l => l.StartsWith(handedTo));
            }
            // Returns the first Branch link in the text: the escaped LinkPrefix followed by word
            // characters. If no link is present, it returns an empty string.
            string LinkIn(string text) { return Regex.Match(text, Regex.Escape(Branch.LinkPrefix) + @"\w+").Value; }
            try
            {
                var sheet = Share("linkAndImage", "Android com.veldenia.AndroidUtilPlugin.ShareImageAndText");
                // The sheet text must hold the link with a space before it, then a space and a
                // hashtag after it.
                Assert.Matches(" " + Regex.Escape(LinkIn(sheet)) + @" #\w", sheet);

                var facebook = Share("facebook", "FB.ShareLink");
                // The polaroid URL is everything after the last " image " in the message. The +7
                // skips that seven-character marker.
                string link = LinkIn(facebook), polaroid = facebook.Substring(facebook.LastIndexOf(" image ") + 7);
                Assert.StartsWith("FB.ShareLink " + link + " ", facebook);
                // Its title is a tease with the score put in.
                Assert.DoesNotContain("{0}", facebook);
                // The server keys polaroids by the last path segment of their URL. The stored
                // owner must be this player's UserID.
                Assert.Equal(AlphaGame.Instance.Info.UserID, GameHost.Server.Polaroids[polaroid.Substring(polaroid.LastIndexOf('/') + 1)].user);
                // A tall picture goes up padded to 1.91:1, width over height (a PNG holds them at bytes 16 and 20).
                string tall = null;
                // A 600x1000 texture is 0.6:1. Padding it to 1.91:1 widens it to 1000 × 1.91 =
                // 1910 while the height stays 1000.
                AlphaGame.Instance.StartCoroutine(new AlphaClient().UploadPolaroid(new Texture2D(600, 1000), url => tall = url));
                Assert.True(Host.RunUntil(() => tall != null, 30));
                var png = GameHost.Server.Polaroids[tall.Substring(tall.LastIndexOf('/') + 1)].image;
                // Offset 16 is the 8-byte PNG signature plus the 4-byte length and 4-byte type of
                // the IHDR chunk. Width and height are stored there as big-endian 32-bit integers.
                Assert.Equal((1910, 1000), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));

                int kept = GameHost.Server.Polaroids.Count;
                // With a one-byte limit the server refuses the polaroid. The share must still
                // carry a link and hashtag, and the server's polaroid count must not grow.
                GameHost.Server.MaxPolaroidBytes = 1;
                sheet = Share("linkAndImage", "Android com.veldenia.AndroidUtilPlugin.ShareImageAndText");
                Assert.Matches(" " + Regex.Escape(LinkIn(sheet)) + @" #\w", sheet);
                Assert.Equal(kept, GameHost.Server.Polaroids.Count);
                Assert.Empty(Runtime.Exceptions);

                // The link the service returned carries the challenge and the polaroid as its image.
                IDictionary<string, object> opened = null;
                AlphaGame.Instance.branch.ClickedWithParams += p => opened = p;
                Branch.OpenLink(link);
                // Only a click whose referring link is this one ends the wait, so any other click
                // the handler sees is ignored.
                Assert.True(Host.RunUntil(() => opened != null && link.Equals(opened["~referring_link"]), 10));
                Assert.Equal(polaroid, opened["$og_image_url"]);
                Assert.Equal(match.NewCompetitiveChallengeID, opened["challenge_id"]);
            }
            finally
            {
                Application.logMessageReceived -= log;
                // The finally block restores the server's limit and detaches the log handler
                // whether or not the asserts passed.
                GameHost.Server.MaxPolaroidBytes = 5000000;
            }
        }
    }
}
