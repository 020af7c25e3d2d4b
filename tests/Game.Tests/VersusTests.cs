/*
 * Helpers drive the versus mode, and three end-to-end tests use them. NewServerState comes first
 * so a test has its own versus state and link store. OpenVersus, PlayWithRivalBear, PlayOutToMenu
 * and GiveNickname then chain from the menu through a match and its reward screens to a named
 * player, and PostChallenge combines them into one posted challenge with its share link. The tests
 * act as a second device by booting another data folder, and they post responses straight to the
 * test server over HTTP. They change VersusServer.ChallengeSecondsSetting mid-test to end a
 * challenge.
 */
using System;
using System.Linq;
using StandIn.Server;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Host = UnityEngine.StandIn.Player;

namespace Game.Tests
{
    public class VersusTests
    {
        const string Menu = "AlphaMenu/modeMenu/challengeMenu";
        const string RivalBear = "AlphaMenu/bearSelectionMenu/bearGrid/Angry bears/bearContainer/Bear Rival Bear";

        /// <summary>A versus state and links of the test's own, challenges running the given seconds (unset, a day).</summary>
        internal static void NewServerState(string seconds = null)
        {
            Environment.SetEnvironmentVariable(VersusServer.StateFolderSetting, GameHost.NewDataFolder());
            Environment.SetEnvironmentVariable(Branch.FolderSetting, GameHost.NewDataFolder());
            // A null value removes any length a previous test set, such as the "0" one test uses
            // to end its challenge.
            Environment.SetEnvironmentVariable(VersusServer.ChallengeSecondsSetting, seconds);
        }

        /// <summary>Boots past the tutorial, opens Versus and taps through its introduction.</summary>
        internal static void OpenVersus(string data)
        {
            MatchTests.BootToMenu(data);
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/versus"));
            Host.RunFrames(100);
            // Seven taps at the screen origin, 20 frames apart, advance the introduction one step
            // each.
            for (int i = 0; i < 7; i++) { Input.Tap(Vector3.zero); Host.RunFrames(20); }
        }

        /// <summary>Picks the versus bear and plays; a word is spelled when asked. Returns the match and its board.</summary>
        internal static (AlphaMatch, string) PlayWithRivalBear(bool spell)
        {
            Host.RunFrames(60);
            Assert.True(Host.Tap(RivalBear));
            Host.Step();
            Assert.True(Host.Tap(RivalBear));
            Host.Step();
            Assert.True(Host.Tap("AlphaMenu/bearSelectionMenu/play"));
            // The wait covers the match object existing and reaching Playing, since the match is
            // created before play starts.
            Assert.True(Host.RunUntil(() => AlphaMatch.HasInstance && AlphaMatch.Instance.CurrentState == AlphaMatch.State.Playing, 600));
            var match = AlphaMatch.Instance;
            MatchTests.Settle();
            // Builds a board fingerprint: each letter becomes x:y followed by its characters (a
            // letter at 2,3 showing A gives "2:3A"). The entries are sorted, so two matches on the
            // same board give equal strings regardless of object order.
            var board = string.Join(",", UnityEngine.Object.FindObjectsOfType<AlphaLetter>().Select(l => l.Tile.x + ":" + l.Tile.y + l.Characters).OrderBy(x => x));
            if (spell)
            {
                // A three-letter word found on the board is spelled, and Return submits it.
                MatchTests.Spell(MatchTests.FindWordOnBoard(match, 3));
                Host.Key(KeyCode.Return);
                MatchTests.Settle();
            }
            return (match, board);
        }

        /// <summary>The timer runs out; the user taps through the score screen and each reward screen to the menu. Returns the score.</summary>
        static int PlayOutToMenu(AlphaMatch match)
        {
            int completed = MatchTests.PlayOut(match);
            Assert.True(Host.Tap(match.scoreScreen.continueButtonGroup.gameObject));
            GameObject tapped = null;
            // Runs at most 20 rounds of 120 frames, and stops early once the match object is gone.
            // tapped keeps the loop from tapping the same button again while its screen is still
            // closing.
            for (int i = 0; i < 20 && AlphaMatch.HasInstance; i++)
            {
                // A screen's continue shows once its presentation has run.
                Host.RunFrames(120);
                var next = UnityEngine.Object.FindObjectsOfType<RewardScreen>().Select(s => s.transform.Find("continueButton"))
                    .FirstOrDefault(b => b != null && b.gameObject.activeInHierarchy && b.gameObject != tapped);
                if (next != null) Host.Tap(tapped = next.gameObject);
            }
            // On failure, the message lists the first three recorded exceptions, separated by
            // dashes.
            Assert.False(AlphaMatch.HasInstance, string.Join("\n----\n", Runtime.Exceptions.Take(3)));
            return completed;
        }

        /// <summary>The name the reward screen asked for, typed and confirmed.</summary>
        internal static void GiveNickname(string nick)
        {
            Assert.True(AlphaGame.Instance.nicknameInput.GetComponent<GenericDialog>().IsVisible);
            Assert.True(Host.Type("AlphaGame/nicknameInput/nicknameInput", nick));
            Assert.True(Host.Tap("AlphaGame/nicknameInput/submit"));
            Host.RunFrames(10);
            // Submitting opens a confirmation dialog. Its yes must be tapped before the nickname
            // is stored.
            Assert.True(Host.Tap("AlphaMenu/dialog/yesButton"));
            Host.RunFrames(30);
            Assert.Equal(nick, MetaGameService.Instance.Nickname);
        }

        /// <summary>Plays a timed versus event, names the player and returns the challenge's board, score, ID and shared link.</summary>
        static (string board, int score, string id, string link) PostChallenge(string data, string nick)
        {
            OpenVersus(data);
            Assert.True(Host.Tap(Host.Find(Menu + "/eventsMenu/events").GetComponentsInChildren<GameModeUIController>().First(e => e.eventInstance.Event.Rules.IsTimed).gameObject));
            var (challenge, board) = PlayWithRivalBear(true);
            int score = PlayOutToMenu(challenge);
            GiveNickname(nick);
            var cache = AlphaGame.Instance.competModeCache;
            // The cache may first hold a placeholder challenge. The wait lasts until a real one is
            // active, so the ID read below comes from the server.
            Assert.True(Host.RunUntil(() => cache.HasActiveChallenge && !cache.IsPlaceholderChallenge, 300));
            string id = cache.ActiveChallenge.ChallengeID, link = null;
            // No image and empty text are passed. The link still arrives through the callback.
            AlphaGame.Instance.branch.CreateChallengeShareID(id, null, "", url => link = url);
            Assert.True(Host.RunUntil(() => link != null, 10));
            return (board, score, id, link);
        }

        /// <summary>
        /// Starts the claim request as a coroutine on the game and returns its answer. claimed
        /// stays null until the callback fires, so no answer fails the wait rather than reading as
        /// false.
        /// </summary>
        static bool Claim(string challengeID)
        {
            bool? claimed = null;
            AlphaGame.Instance.StartCoroutine(new AlphaClient().TryClaimCompetitiveReward(challengeID, ok => claimed = ok));
            Assert.True(Host.RunUntil(() => claimed != null, 100));
            return claimed.Value;
        }

        [Fact]
        public void AVersusChallengesLinkOpensItsPreviewOnAnotherDeviceItIsTakenAtRandomAnsweredOnTheSameBoardListedWithTheLeaderboardAndItsRewardClaimedOnceAfterTheEnd()
        {
            NewServerState();
            string a = GameHost.NewDataFolder(), b = GameHost.NewDataFolder();
            var (board, score, id, link) = PostChallenge(a, "Alice");
            // A word was spelled, so the posted score must be above zero.
            Assert.True(score > 0);
            Assert.Equal("YOUR ACTIVE CHALLENGE", GameHost.TextOf(Menu + "/eventsMenu/events/eventInstancePrefab(Clone)/title"));

            // On another device the shared link loads the challenge's preview; declined, the random one finds it too.
            OpenVersus(b);
            Branch.OpenLink(link);
            Host.RunFrames(100);
            Assert.Equal("Alice CHALLENGES YOU", GameHost.TextOf(Menu + "/previewMenu/titleLabel"));
            Assert.True(Host.Tap(Menu + "/previewMenu/decline"));
            Host.RunFrames(150);
            Assert.True(Host.Tap(Menu + "/eventsMenu/events/findRandomChallengeRoot"));
            Host.RunFrames(100);
            Assert.Equal("Alice CHALLENGES YOU", GameHost.TextOf(Menu + "/previewMenu/titleLabel"));
            // ToString("n0") uses the current culture's group separator, so a score of 1234 shows
            // as 1,234 where that separator is a comma.
            Assert.Equal("Beat " + score.ToString("n0") + "pts in a Timed match", GameHost.TextOf(Menu + "/previewMenu/descriptionLabel"));
            Assert.True(Host.Tap(Menu + "/previewMenu/accept"));
            var (response, responseBoard) = PlayWithRivalBear(false);
            // Equal fingerprints show that the response was played on the challenger's own board.
            Assert.Equal(board, responseBoard);
            PlayOutToMenu(response);
            GiveNickname("Bob");

            OpenVersus(a);
            // After one response, the challenger's event shows the challenger ranked first of two
            // players.
            Assert.Equal("RANK 1st OF 2", GameHost.TextOf(Menu + "/eventsMenu/events/eventInstancePrefab(Clone)/detailsLabel"));
            Assert.True(Host.Tap(Menu + "/eventsMenu/events/eventInstancePrefab(Clone)"));
            Host.RunFrames(100);
            Assert.Equal("Bob", GameHost.TextOf(Menu + "/challengeResponsesMenu/responsesContainer/responseViewPrefab(Clone)/nameLabel"));
            Assert.True(Host.Tap(Menu + "/challengeResponsesMenu/isResponsesToggle"));
            Host.RunFrames(100);
            Assert.Equal("2 players", GameHost.TextOf(Menu + "/challengeResponsesMenu/leaderboardTotal"));
            Assert.Equal("YOU", GameHost.TextOf(Menu + "/challengeResponsesMenu/leaderboardsRoot/leaderboardEntries0/nameLabel"));
            // Back on the responses tab, the leaderboard's rows are hidden.
            Assert.True(PreMatchTests.IsActive(Menu + "/challengeResponsesMenu/leaderboardsRoot/leaderboardEntries0"));
            Assert.True(Host.Tap(Menu + "/challengeResponsesMenu/isResponsesToggle"));
            Host.RunFrames(10);
            Assert.False(PreMatchTests.IsActive(Menu + "/challengeResponsesMenu/leaderboardsRoot/leaderboardEntries0"));
            // While the challenge is still running, the reward cannot be claimed.
            Assert.False(Claim(id));

            // Once the challenge has ended, the footer collects the tier of one beaten responder, once.
            Environment.SetEnvironmentVariable(VersusServer.ChallengeSecondsSetting, "0");
            // With the length now zero, the challenge posted earlier must count as ended when
            // Versus is reopened.
            OpenVersus(a);
            Assert.True(Host.Tap(Menu + "/eventsMenu/events/eventInstancePrefab(Clone)"));
            Host.RunFrames(100);
            Assert.Equal("COLLECT REWARDS", GameHost.TextOf(Menu + "/challengeResponsesMenu/footer/rewardsButton/rewardsButtonLabel"));
            int coins = MetaGameService.Instance.Currency;
            Assert.True(Host.Tap(Menu + "/challengeResponsesMenu/footer/rewardsButton"));
            Host.RunFrames(100);
            Assert.Equal("BRONZE EGG", GameHost.TextOf(Menu + "/challengerRewardMenu/rewarder/tierLabel"));
            // The bronze tier pays 20 coins. The claim that follows returns false, so the reward
            // is paid only once.
            Assert.Equal(coins + 20, MetaGameService.Instance.Currency);
            Assert.False(Claim(id));
            Assert.Empty(Runtime.Exceptions);
        }

        [Fact]
        public void AnAnswerLeftByQuittingResumesWithAChallengerNameThatHasAnApostrophe()
        {
            NewServerState();
            string a = GameHost.NewDataFolder(), b = GameHost.NewDataFolder();
            // An apostrophe in the challenger's name must survive being saved with the unfinished
            // answer and read back.
            string link = PostChallenge(a, "O'Neil").link;

            OpenVersus(b);
            Branch.OpenLink(link);
            Host.RunFrames(100);
            Assert.True(Host.Tap(Menu + "/previewMenu/accept"));
            // The score is taken after a word is spelled, then Host.Quit leaves the answer
            // mid-match.
            int score = PlayWithRivalBear(true).Item1.CurrentScore;
            Host.Quit();

            // Booting the same folder must resume the answer straight into Playing, with the
            // challenger's name and the score kept.
            GameHost.Boot(b);
            Assert.True(Host.RunUntil(() => AlphaMatch.HasInstance && AlphaMatch.Instance.CurrentState == AlphaMatch.State.Playing, 3000));
            Assert.Equal("O'Neil", AlphaMatch.Instance.MatchDefinition.CompetitiveParams.ChallengerNickname);
            Assert.Equal(score, AlphaMatch.Instance.CurrentScore);
            Assert.Empty(Runtime.Exceptions);
        }

        [Fact]
        public void ARandomChallengeIsNoneWithoutAnotherPlayersLiveOneFiveBeatenEarnTheDiamondEggAFailedPostIsReportedAndALinkBeforeTheTutorialIsRefusedAndKept()
        {
            NewServerState();
            OpenVersus(GameHost.NewDataFolder());
            var game = AlphaGame.Instance;
            var events = Host.Find(Menu + "/eventsMenu/events").GetComponentsInChildren<GameModeUIController>().Select(e => e.eventInstance.Event).ToList();
            // The day's versus seeds stay with the versus events, off the chapter events they copy.
            Assert.All(events, e => Assert.Equal(0, game.events.FindCompetitiveRootEvent(e.ID).Rules.SeedOverride));
            const string noneOffered = "Sorry, random challenges aren't available right now. Please try again later.";
            // No other player has a live challenge yet, so the random search must offer none.
            Assert.True(Host.Tap(Menu + "/eventsMenu/events/findRandomChallengeRoot"));
            Host.RunFrames(30);
            Assert.Equal(noneOffered, GameHost.TextOf("AlphaMenu/dialog/messageLabel"));
            Assert.True(Host.Tap("AlphaMenu/dialog/yesButton"));

            string id = null;
            // Registers this player's own challenge through the cache with a score of 100. The
            // callback returns the posted ID.
            game.competModeCache.RegisterNewChallenge(100, events[0].ID, 7, posted => id = posted);
            Assert.True(Host.RunUntil(() => id != null, 100));
            string link = null, posted = id;
            game.branch.CreateChallengeShareID(id, null, "", url => link = url);
            Assert.True(Host.RunUntil(() => link != null, 10));
            // A player's own challenge is not offered to them, so the random search still finds
            // none.
            Assert.True(Host.Tap(Menu + "/eventsMenu/events/findRandomChallengeRoot"));
            Host.RunFrames(30);
            Assert.Equal(noneOffered, GameHost.TextOf("AlphaMenu/dialog/messageLabel"));
            Assert.True(Host.Tap("AlphaMenu/dialog/yesButton"));

            // Five beaten responders earn the challenger the gold tier's egg; a sixth ties, which is the responder's win.
            using (var http = new System.Net.Http.HttpClient())
                for (int i = 1; i <= 6; i++)
                    http.PostAsync(GameHost.ServerUrl + "/gamebackend.example/ab-server/challenge/response",
                        new System.Net.Http.StringContent("{\"responding_player_id\": \"r" + i + "\", \"score\": " + (i < 6 ? i : 100) + ", \"challenge_id\": \"" + id + "\"}")).Result.EnsureSuccessStatusCode();
            // Responders r1 to r5 posted scores 1 to 5, below the challenge's 100, and r6 posted
            // 100. .Result makes each post finish before the next.
            Host.RunFrames(30);
            Assert.True(Host.Tap(Menu + "/eventsMenu/events/eventInstancePrefab(Clone)"));
            Host.RunFrames(100);
            // Reads the sprite name on the victory icon of the given response row.
            string Icon(int row) { return Host.Find(Menu + "/challengeResponsesMenu/responsesContainer/responseViewPrefab(Clone)#" + row + "/victoryIcon").GetComponent<UnityEngine.UI.Image>().sprite.name; }
            Assert.Equal(new[] { "lossSprite", "winSprite" }, new[] { Icon(5), Icon(6) });
            Assert.True(Host.Tap(Menu + "/challengeResponsesMenu/footer/rewardsButton"));
            Host.RunFrames(30);
            Assert.StartsWith("You've beaten 5 players. You will earn a Diamond Egg", GameHost.TextOf("AlphaMenu/dialog/messageLabel"));
            // The dialog is declined with noButton, so this check claims nothing.
            Assert.True(Host.Tap("AlphaMenu/dialog/noButton"));

            string report = null;
            // Keeps the message of the next error report the game sends.
            game.Raygunner.ErrorSent += (message, details, tags, values) => report = message;
            // Web requests are redirected to a port where no server should answer, so the
            // registration below fails. The redirect is set back to the test server right after.
            Environment.SetEnvironmentVariable(WWW.RedirectSetting, "http://127.0.0.1:9");
            // id is set to "" first so the wait can tell the callback has fired, since a failed
            // registration passes null.
            id = "";
            game.competModeCache.RegisterNewChallenge(100, events[0].ID, 7, posted => id = posted);
            Assert.True(Host.RunUntil(() => id != "", 100));
            Environment.SetEnvironmentVariable(WWW.RedirectSetting, GameHost.ServerUrl);
            Assert.Null(id);
            Assert.Equal("error registering verses challenge", report);

            // The link opened by a player still in the tutorial is refused and kept for later.
            GameHost.Boot();
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            // The link from the first posted challenge is opened while the freshly booted player
            // is still in the tutorial.
            Branch.OpenLink(link);
            Host.RunFrames(30);
            Assert.StartsWith("You tried to load a Verses challenge, but you need to play just a little bit", GameHost.TextOf("AlphaMenu/dialog/messageLabel"));
            // The refused link's challenge is kept and must equal the first posted ID.
            Assert.Equal(posted, AlphaGame.Instance.competModeBooter.SavedChallenge);
            Assert.Empty(Runtime.Exceptions);
        }
    }
}
