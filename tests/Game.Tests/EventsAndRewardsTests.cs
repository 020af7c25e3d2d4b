/*
 * Plays chapters through the UI to check rewards, escrowed honey, league progress and what
 * survives a restart. WaitForPlay lets the timer intro finish; Spell then wins matches by tapping
 * fixed letter cells of the seeded boards in MeadowWalkGold and OldOakGold. RunToEggScreen and Tap
 * drive the score and egg reward screens. Progress checks reboot the same data folder and read
 * MetaGameService, the events service and label texts. MatchCompleted handlers capture score, tier
 * and reward as a match ends. WaitForPlay, Spell and MeadowWalkGold are internal, so other classes
 * in the test assembly can use them.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Host = UnityEngine.StandIn.Player;

namespace Game.Tests
{
    /// <summary>Chapters, events and leagues; rewards and eggs.</summary>
    public class EventsAndRewardsTests
    {
        /// <summary>Meadow Walk's board is fixed by its seed: these four words score gold.</summary>
        internal static readonly string[] MeadowWalkGold = {
            "aspect 0,-1 -1,0 1,0 0,1 -1,-1 -1,1", "antenna -2,-1 1,1 2,0 1,-1 -2,0 -1,2 -2,1",
            "decease 0,2 -3,-1 -3,0 -2,-2 0,-2 -1,-2 -3,1", "dotting 3,0 -3,2 2,-1 2,1 1,-2 -1,3 -2,2" };
        /// <summary>
        /// Words and cells for the Old Oak boss board, one cell per letter; bodega has six letters
        /// and six cells. The league test spells them to beat the boss.
        /// </summary>
        static readonly string[] OldOakGold = {
            "bodega -1,1 0,1 -1,-1 1,-1 -1,0 0,-1", "humanity 0,2 -2,-1 -2,0 -2,1 -1,-2 2,-1 1,-2 1,0",
            "taffeta -2,2 0,-2 1,1 1,-3 -3,-1 2,-2 -2,-2", "dovetailed 2,0 0,3 -1,2 -3,1 2,1 -2,3 2,-3 -3,2 -3,-2 3,-2" };

        /// <summary>
        /// Read on each use, so the instance of the latest boot is always used.
        /// </summary>
        static MetaGameService Meta { get { return MetaGameService.Instance; } }

        /// <summary>
        /// Waits up to 600 for the match to reach Playing, then runs the intro frames before
        /// returning the match.
        /// </summary>
        internal static AlphaMatch WaitForPlay()
        {
            Assert.True(Host.RunUntil(() => AlphaMatch.HasInstance && AlphaMatch.Instance.CurrentState == AlphaMatch.State.Playing, 600));
            // The timer's intro holds input until the clock is shown.
            Host.RunFrames(300);
            return AlphaMatch.Instance;
        }

        /// <summary>Each entry is a word and the cells of its letters, tapped in order, then accepted.</summary>
        internal static void Spell(string[] words)
        {
            foreach (var entry in words)
            {
                // parts[0] is the word and parts[i + 1] the cell of its letter i. In "aspect 0,-1
                // ...", the first tap is on the path ending Letter "a" 0,-1.
                var parts = entry.Split(' ');
                for (int i = 0; i < parts[0].Length; i++)
                {
                    // The whole entry is the failure message, naming the word whose tap missed.
                    Assert.True(Host.Tap("AlphaMatch/alphaBoard/Letter \"" + parts[0][i] + "\" " + parts[i + 1]), entry);
                    Host.Step();
                }
                // Return submits the word; 90 frames pass before the next word is tapped.
                Host.Key(KeyCode.Return);
                Host.Step();
                Host.RunFrames(90);
            }
        }

        /// <summary>Taps through the end of the match and the score screen to the egg screen.</summary>
        static EggRewardScreen RunToEggScreen(AlphaMatch match)
        {
            MatchTests.PlayOut(match);
            Assert.True(Host.Tap(match.scoreScreen.continueButtonGroup.gameObject));
            EggRewardScreen screen = null;
            // The assignment inside the condition keeps the screen found once RunUntil succeeds.
            Assert.True(Host.RunUntil(() => (screen = Object.FindObjectOfType<EggRewardScreen>()) != null, 600));
            Host.RunFrames(120);
            return screen;
        }

        static void Tap(EggRewardScreen screen, string button)
        {
            // The button path uses the screen's runtime name under the score screen, followed by
            // 60 frames for the screen to react.
            Assert.True(Host.Tap("AlphaMatch/scoreScreen/" + screen.name + "/" + button));
            Host.RunFrames(60);
        }

        /// <summary>
        /// Gold on Meadow Walk grants an egg and a madlib, and a reroll costs 385 coins only when
        /// they are there. After a restart, the high score and Berry Patch unlock are kept and the
        /// reward is not paid again.
        /// </summary>
        [Fact]
        public void AGoldScoreGrantsAnEggWithAMadlibARerollCosts385CoinsOnlyWhenTheyAreThereAndTheHighScoreAndUnlockOutliveARestart()
        {
            var data = GameHost.NewDataFolder();
            var meadowWalk = PreMatchTests.BootToMeadowWalkBearSelection(data);
            PreMatchTests.PickBrownBearAndPlay();
            var match = WaitForPlay();
            Spell(MeadowWalkGold);
            // A formed bear tapped shows its details until the next tap (the match does not end under them).
            Assert.True(Host.Tap(match.alphaBoard.AllAlphaBears[0].gameObject));
            Host.RunFrames(30);
            Input.Tap(Vector3.zero);
            int score = 0;
            // The handler is attached after spelling, but before the match is played out and
            // MatchCompleted is raised.
            AlphaGame.Instance.MatchCompleted += (s, reward, tier, def) => score = s;
            var screen = RunToEggScreen(match);
            Assert.Equal(MatchRewardTier.Gold, screen.RewardTier);
            // The egg's bear is now among the player's unlocked bears.
            Assert.NotNull(Meta.FindExistingUnlockedBear(AlphaGame.Instance.bearDB.FindBearDefinitionNamed(screen.Reward.Bear)));
            Assert.True(screen.IsMadlibPresent);
            // The madlib's speech bubble contains at least one of the words submitted in the
            // match.
            Assert.Contains(match.AllSubmittedWords, w => screen.Polaroid.PolaroidUICanvas.VerticalSpeechBubble.Content.Contains(w));

            // The tutorial's reward and the day's bonus pay for one reroll, which draws a new egg screen.
            int coins = Meta.Currency;
            Assert.True(coins >= 385);
            Tap(screen, "rerollButton");
            // Waits until a different egg screen exists, showing that the reroll replaced the old
            // one.
            Assert.True(Host.RunUntil(() => Object.FindObjectOfType<EggRewardScreen>() != screen && Object.FindObjectOfType<EggRewardScreen>() != null, 300));
            Assert.Equal(coins - 385, Meta.Currency);
            Assert.Equal(1, match.amountOfRerolls);

            // Short of coins, a reroll charges nothing and keeps the screen; the coin store opens.
            screen = Object.FindObjectOfType<EggRewardScreen>();
            Host.RunFrames(120);
            Assert.True(Meta.Currency < 385);
            Tap(screen, "rerollButton");
            Assert.Equal(coins - 385, Meta.Currency);
            Assert.Equal(1, match.amountOfRerolls);
            Assert.Same(screen, Object.FindObjectOfType<EggRewardScreen>());
            Assert.True(Host.Find("AlphaMenu/coinStore").GetComponent<GenericDialog>().IsVisible);
            // Escape closes the coin store before the quit.
            Host.Key(KeyCode.Escape);
            Host.RunFrames(60);

            // Quit at the egg screen: the next start resumes no match and pays no reward again.
            var bear = Meta.FindExistingUnlockedBear(AlphaGame.Instance.bearDB.FindBearDefinitionNamed(screen.Reward.Bear));
            // Copies of the rewarded bear before quitting, compared after the restart.
            int copies = bear.Count;
            Host.Quit();
            GameHost.Boot(data);
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            Host.RunFrames(60);
            Assert.False(AlphaMatch.HasInstance);
            // An equal count shows the egg reward was not granted again on resume.
            Assert.Equal(copies, Meta.FindExistingUnlockedBear(bear.Definition).Count);
            var best = Meta.LocalLeaderboards.GetHighScoreForEventID(meadowWalk.ID);
            Assert.Equal(score, best.Score);
            Assert.Equal(MatchRewardTier.Gold, best.SavedTier);
            // The tutorial and this match.
            Assert.Equal(2, Meta.GetLifetimeGamesCompleted());
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/chapters"));
            Host.RunFrames(60);
            // Berry Patch is playable, so beating Meadow Walk persisted across the restart.
            Assert.True(AlphaGame.Instance.events.FindActiveEventByID("Chapter 1/$Berry Patch").IsPlayable);
            Assert.Contains("Best", Host.Find("AlphaMenu/modeMenu/chaptersMenu/eventMenu/Button Meadow Walk/labelController/highScoreGroup/label").GetComponent<UnityEngine.UI.Text>().text);
            Assert.Empty(Runtime.Exceptions);
        }

        /// <summary>
        /// Starting a match spends one honey from the escrow for good. A score below the first tier
        /// gives no reward, and a later cancelled selection refunds only its own escrow.
        /// </summary>
        [Fact]
        public void BelowTheFirstTierThereIsNoRewardAndAStartedMatchHasSpentItsEscrow()
        {
            var data = GameHost.NewDataFolder();
            PreMatchTests.BootToMeadowWalkBearSelection(data);
            // Unescrowed honey and coins before the bear is picked and the match begins.
            int honey = Meta.UnescrowedEnergy, coins = Meta.Currency;
            PreMatchTests.PickBrownBearAndPlay();
            var match = WaitForPlay();
            // Once playing, unescrowed honey is one lower and equals Energy, so the escrow has
            // been spent.
            Assert.Equal(honey - 1, Meta.UnescrowedEnergy);
            Assert.Equal(Meta.UnescrowedEnergy, Meta.Energy);
            var tier = MatchRewardTier.Unknown;
            MatchRewardsCard.Reward reward = null;
            AlphaGame.Instance.MatchCompleted += (s, r, t, def) => { tier = t; reward = r; };
            MatchTests.PlayOutToMenu(match);
            // Scoring nothing reaches no tier, so the tier is None, there is no reward and coins
            // are unchanged.
            Assert.Equal(MatchRewardTier.None, tier);
            Assert.Null(reward);
            Assert.Equal(coins, Meta.Currency);

            // A later selection cancelled refunds its own escrow, not the played match's.
            Assert.True(Host.Tap("AlphaMenu/modeMenu/chaptersMenu/eventMenu/Button Meadow Walk"));
            Host.RunFrames(60);
            Host.Key(KeyCode.Escape);
            Host.RunFrames(60);
            // After the cancel, energy is still one below the start, so the refund covered only
            // the new selection.
            Assert.Equal(honey - 1, Meta.Energy);
            Assert.Empty(Runtime.Exceptions);
        }

        /// <summary>
        /// Gold high scores on chapter 1's events open the boss. Beating the boss at gold moves the
        /// league to chapter 2, which opens special events and keeps progress across restarts.
        /// </summary>
        [Fact]
        public void ABossBeatenAtGoldMovesTheLeagueToChapterTwoWhichOpensTheSpecialEvents()
        {
            var data = GameHost.NewDataFolder();
            MatchTests.BootToMenu(data);
            // A locked event shows what unlocks it, as its pop-up does.
            const string berryLabel = "AlphaMenu/modeMenu/chaptersMenu/eventMenu/Button Berry Patch/labelController/eventDescLabel";
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/chapters"));
            Host.RunFrames(60);
            // Before Meadow Walk is beaten, Berry Patch's label shows what unlocks it.
            Assert.Equal("To Unlock:\nBeat \"Meadow Walk\"", GameHost.TextOf(berryLabel));
            Assert.True(Host.Tap("AlphaMenu/modeMenu/chaptersMenu/back"));
            Host.RunFrames(30);
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/special"));
            Host.RunFrames(30);
            // Special is refused in chapter 1: the menu mode stays None and the message mentions
            // Chapters Mode.
            Assert.Equal(MenuMode.None, AlphaGame.CurrentMenuMode);
            Assert.Contains("Chapters Mode", Host.Find("AlphaMenu/dialog/messageLabel").GetComponent<UnityEngine.UI.Text>().text);

            var events = AlphaGame.Instance.events;
            // Records a gold high score for each non-boss event of league 0 at its last reward
            // threshold. ForceSave writes it so the reboot reads it.
            foreach (var ev in events.GetLeagueAtIndex(0).Events.Where(e => !events.IsCurrentBoss(e)))
                Meta.LocalLeaderboards.RecordHighScore(ev.ID, new LocalLeaderboards.Entry { Score = ev.Rewards.Last().Above, SavedTier = MatchRewardTier.Gold }, LeaderboardRewardType.NA);
            Meta.ForceSave();
            GameHost.Boot(data);
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/chapters"));
            // The boss event's introduction waits for a tap after each line.
            for (int i = 0; i < 8; i++) { Host.RunFrames(30); Input.Tap(Vector3.zero); }
            Host.RunFrames(60);
            // Berry Patch now shows its description rather than unlock text.
            Assert.Equal("Pick the berries before time runs out", GameHost.TextOf(berryLabel));
            Assert.True(Host.Tap("AlphaMenu/modeMenu/chaptersMenu/eventMenu/Button Old Oak"));
            Host.RunFrames(60);
            // The taunt label is the active league's BossTaunt.
            Assert.Equal(AlphaGame.Instance.events.ActiveLeague.BossTaunt, Host.Find("AlphaMenu/bossTauntScreen/tauntLabel").GetComponent<UnityEngine.UI.Text>().text);
            // Opening the boss saves its rewards; the next start keeps the progress.
            GameHost.Boot(data);
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            Assert.False(AlphaMatch.HasInstance);
            // Berry Patch's saved high score is still valid after the reboot.
            Assert.True(Meta.LocalLeaderboards.GetHighScoreForEventID("Chapter 1/$Berry Patch").IsValid);
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/chapters"));
            Host.RunFrames(60);
            Assert.True(Host.Tap("AlphaMenu/modeMenu/chaptersMenu/eventMenu/Button Old Oak"));
            Host.RunFrames(60);
            Assert.True(Host.Tap("AlphaMenu/bossTauntScreen/continue"));
            Host.RunFrames(30);
            // Back from the bear selection, the taunt shows again with its bear.
            Host.Key(KeyCode.Escape);
            Host.RunFrames(60);
            Assert.True(Host.Tap("AlphaMenu/bossTauntScreen/continue"));
            Host.RunFrames(60);
            PreMatchTests.PickBrownBearAndPlay();
            var match = WaitForPlay();
            Spell(OldOakGold);
            MatchTests.PlayOutToMenu(match);
            // RunUntil polls Tap as its condition, retrying until the transition's continue button
            // exists and is tapped.
            Assert.True(Host.RunUntil(() => Host.Tap("AlphaMenu/leagueTransitionMenu/continue"), 300));
            Host.RunFrames(120);

            events = AlphaGame.Instance.events;
            // Index 1 is the second league, labelled CHAPTER 2, with a previous-chapter button
            // shown.
            Assert.Equal(1, events.ActiveLeagueIndex);
            Assert.Equal("CHAPTER 2", Host.Find("AlphaMenu/modeMenu/chaptersMenu/title/chapterLabel").GetComponent<UnityEngine.UI.Text>().text);
            Assert.True(Host.Find("AlphaMenu/modeMenu/chaptersMenu/previousChapter").activeInHierarchy);

            Assert.True(Host.Tap("AlphaMenu/modeMenu/chaptersMenu/back"));
            Host.RunFrames(30);
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/special"));
            Host.RunFrames(60);
            // Special is now allowed and its menu lists event buttons.
            Assert.Equal(MenuMode.Special, AlphaGame.CurrentMenuMode);
            Assert.NotEmpty(Host.Find("AlphaMenu/modeMenu/specialMenu/eventMenu").GetComponentsInChildren<GameModeUIController>());
            // The next start is in chapter 2.
            GameHost.Boot(data);
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            Assert.Equal(1, AlphaGame.Instance.events.ActiveLeagueIndex);
            // Its chapter select opens a chapter's events; a locked chapter says what unlocks it.
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/chapters"));
            Host.RunFrames(60);
            // Prefix of the chapter select buttons; the chapter number and "/tapper" are appended.
            const string select = "AlphaMenu/modeMenu/chaptersMenu/chapterSelectMenu/Button Chapter ";
            Assert.True(Host.Tap(select + "1/tapper"));
            // The null-conditional covers Find returning null before Meadow Walk's button exists.
            Assert.True(Host.RunUntil(() => Host.Find("AlphaMenu/modeMenu/chaptersMenu/eventMenu/Button Meadow Walk")?.activeInHierarchy == true, 120));
            Host.Key(KeyCode.Escape);
            Host.RunFrames(60);
            Assert.True(Host.Tap(select + "3/tapper"));
            Host.RunFrames(30);
            // Chapter 3 is locked and its message names Chapter 2's boss as the requirement.
            Assert.Equal("To play Chapter 3, you must unlock and defeat Chapter 2's Boss!", GameHost.TextOf("AlphaMenu/dialog/messageLabel"));
            Assert.Empty(Runtime.Exceptions);
        }
    }
}
