using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Host = UnityEngine.StandIn.Player;

namespace Game.Tests
{
    /// <summary>
    /// The tests share the game's static state, which GameHost.Boot resets; the assembly turns off
    /// test parallelization, so they run one at a time.
    /// </summary>
    public class MatchTests
    {
        /// <summary>Boots and starts a chapter event's match as a user does it: the event, a bear, play.</summary>
        internal static AlphaMatch StartFirstChapterMatch(string dataFolder = null)
        {
            PreMatchTests.BootToMeadowWalkBearSelection(dataFolder);
            PreMatchTests.PickBrownBearAndPlay();
            // The failure message joins up to six distinct exceptions, separated by dashes, so a
            // match that never reaches Playing shows what went wrong.
            Assert.True(Host.RunUntil(() => AlphaMatch.HasInstance && AlphaMatch.Instance.CurrentState == AlphaMatch.State.Playing, 600),
                string.Join("\n----\n", Runtime.Exceptions.Select(e => e.ToString()).Distinct().Take(6)));
            return AlphaMatch.Instance;
        }

        /// <summary>Lets the timer run out and taps on until the match completes, to the score screen's continue. Returns the score.</summary>
        internal static int PlayOut(AlphaMatch match)
        {
            // The value -1 means the MatchCompleted handler has not fired yet, since a real score
            // is never negative.
            int completed = -1;
            AlphaGame.Instance.MatchCompleted += (score, reward, tier, def) => completed = score;
            // The match counts as over from Finishing on, so either state ends the wait.
            Assert.True(Host.RunUntil(() => match.CurrentState == AlphaMatch.State.Finished || match.CurrentState == AlphaMatch.State.Finishing, 12000));
            // At most 20 rounds of 60 frames and a tap at the screen origin each, stopping as soon
            // as the handler has stored the score.
            for (int i = 0; i < 20 && completed < 0; i++)
            {
                Host.RunFrames(60);
                Input.Tap(Vector3.zero);
            }
            Assert.True(completed >= 0, string.Join("\n----\n", Runtime.Exceptions.Select(e => e.ToString()).Distinct().Take(4)));
            // Returns only once the continue button is interactable, so callers such as
            // PlayOutToMenu can tap it at once.
            Assert.True(Host.RunUntil(() => match.scoreScreen.continueButtonGroup.GetComponent<UnityEngine.UI.Button>().interactable, 900));
            return completed;
        }

        /// <summary>The question whether to notify, which the day's bonus asks once a week, answered no where it shows.</summary>
        internal static void DeclineNotifications()
        {
            // The dialog may not come, so a false result from RunUntil is no failure; the no
            // button is tapped only when this question shows.
            if (Host.RunUntil(() => Host.Find("AlphaMenu/dialog/messageLabel").activeInHierarchy && GameHost.TextOf("AlphaMenu/dialog/messageLabel").StartsWith("Would you like a notification"), 30))
                Assert.True(Host.Tap("AlphaMenu/dialog/noButton"));
            Host.RunFrames(5);
        }

        /// <summary>Lets the timer run out, then taps through the score and reward screens to the menu.</summary>
        internal static void PlayOutToMenu(AlphaMatch match)
        {
            PlayOut(match);
            Assert.True(Host.Tap(match.scoreScreen.continueButtonGroup.gameObject));
            EggRewardScreen screen = null;
            // The lambda stores the reward screen it finds in screen; the wait also ends when the
            // match is gone, and screen != null then tells the two cases apart.
            if (Host.RunUntil(() => (screen = Object.FindObjectOfType<EggRewardScreen>()) != null || !AlphaMatch.HasInstance, 600) && screen != null)
            {
                Host.RunFrames(120);
                // The path takes the screen's own name, as the reward screen object's name can
                // vary.
                Assert.True(Host.Tap("AlphaMatch/scoreScreen/" + screen.name + "/continueButton"));
            }
            Assert.True(Host.RunUntil(() => !AlphaMatch.HasInstance, 600));
            Host.RunFrames(60);
        }

        /// <summary>Boots to the menu: a first start's tutorial match is played out first.</summary>
        internal static void BootToMenu(string dataFolder = null)
        {
            GameHost.Boot(dataFolder);
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            Host.RunFrames(30);
            // On a first start the boot goes straight into the tutorial match, which must be
            // played out before the menu appears.
            if (AlphaMatch.HasInstance)
            {
                Assert.True(Host.RunUntil(() => AlphaMatch.Instance.CurrentState == AlphaMatch.State.Playing, 600));
                PlayOutToMenu(AlphaMatch.Instance);
            }
            // The day's first return to the menu shows the daily bonus: continue takes it.
            if (Host.RunUntil(() => Host.Find("AlphaMenu/dailyBonusMenu").activeInHierarchy, 60))
            {
                Assert.True(Host.Tap("AlphaMenu/dailyBonusMenu/continue"));
                // The mode menu must be visible before the notification question can show over it.
                Assert.True(Host.RunUntil(() => AlphaMenu.Instance.modeMenu.IsVisible, 300));
                DeclineNotifications();
            }
        }

        /// <summary>A word of the dictionary spelled by letters on the board, found as a player would.</summary>
        internal static AlphaLetter[] FindWordOnBoard(AlphaMatch match, int length)
        {
            // Every ordered pick of three letters is tried, n cubed in all; for a length of 2 the
            // third loop only repeats each pair.
            var letters = Object.FindObjectsOfType<AlphaLetter>();
            foreach (var a in letters)
                foreach (var b in letters)
                    foreach (var c in letters)
                    {
                        var picked = length == 3 ? new[] { a, b, c } : new[] { a, b };
                        // A pick that uses one letter twice is skipped; Distinct compares the
                        // letter objects, not their characters.
                        if (picked.Distinct().Count() < picked.Length) continue;
                        // Characters is joined as is, so a letter holding more than one character
                        // adds all of them to the word.
                        var word = string.Concat(picked.Select(l => l.Characters));
                        if (match.wordGameLanguage.wordSet.Contains(word)) return picked;
                    }
            // No word of this length falls back to one letter shorter, so 3 tries 3 then 2, and 2
            // with no match returns null.
            return length > 2 ? FindWordOnBoard(match, length - 1) : null;
        }

        /// <summary>As a player, waits out the board's animations (input is barred during them).</summary>
        internal static void Settle()
        {
            // Input must stay allowed for 30 steps in a row; any barred frame sets the count back
            // to 0, and 900 steps without that fails the test.
            for (int calm = 0, frames = 0; calm < 30; frames++) { Assert.True(frames < 900, "input never settled"); Host.Step(); calm = InputManager.instance.IsInputAllowed ? calm + 1 : 0; }
        }

        /// <summary>
        /// Taps the letters in the given order, one frame apart, so each tap is handled before the
        /// next.
        /// </summary>
        internal static void Spell(AlphaLetter[] word)
        {
            foreach (var letter in word) { Assert.True(Host.Tap(letter.gameObject)); Host.Step(); }
        }

        [Fact]
        public void ANonWordIsRefusedAndARealWordIsAcceptedAndScored()
        {
            var match = StartFirstChapterMatch();
            Settle();
            // Takes up to four selectable letters with different characters; the loop after it
            // drops the last letter while the spelling is still a dictionary word.
            var nonWord = Object.FindObjectsOfType<AlphaLetter>().Where(l => l.IsSelectable)
                .GroupBy(l => l.Characters).Select(g => g.First()).Take(4).ToArray();
            while (match.wordGameLanguage.wordSet.Contains(string.Concat(nonWord.Select(l => l.Characters)))) nonWord = nonWord.Take(nonWord.Length - 1).ToArray();
            Spell(nonWord);
            // The input text shows the letters tapped so far, in order.
            Assert.Equal(string.Concat(nonWord.Select(l => l.Characters)), match.inputText.text);
            Host.Key(KeyCode.Return);
            Host.RunFrames(10);
            // A refused word adds no score and no entry to the submitted words.
            Assert.Equal(0, match.CurrentScore);
            Assert.Empty(match.AllSubmittedWords);

            Host.Key(KeyCode.Escape);
            Settle();
            var word = FindWordOnBoard(match, 3);
            Assert.NotNull(word);
            var wordText = string.Concat(word.Select(l => l.Characters));
            // The bystander needs more than one turn to live, so it is still a letter after aging
            // one turn.
            var bystander = Object.FindObjectsOfType<AlphaLetter>().First(l => l.IsSelectable && !word.Contains(l) && l.TurnsToLive > 1);
            int turnsToLive = bystander.TurnsToLive;
            Spell(word);
            Host.Key(KeyCode.Return);
            Settle();
            Assert.True(match.CurrentScore > 0);
            // An unused letter ages a turn with each word: it counts down towards a rock.
            Assert.Equal(turnsToLive - 1, bystander.TurnsToLive);
            Assert.Equal(new[] { wordText }, match.AllSubmittedWords);
            // An accepted word grows a bear under the match.
            Assert.NotEmpty(Object.FindObjectsOfType<AlphaBear>().Where(b => b.transform.IsChildOf(match.transform)));
            Assert.Empty(Runtime.Exceptions);
        }

        [Fact]
        public void ABearGrownOverAnOlderOneLeavesNoLetterWithoutCharactersAndUsedPiecesLeaveTheBoard()
        {
            var match = StartFirstChapterMatch();
            // On Meadow Walk's seeded board "sap" forms a bear and "etc" beside it a bigger one over it.
            foreach (var word in new[] { "sap -1,0 0,-1 1,0", "etc 0,1 -1,1 -1,-1" })
            {
                Settle();
                // Each entry is a word and its cells: "sap -1,0 0,-1 1,0" gives (-1,0), (0,-1) and
                // (1,0); the word itself is skipped and only the cells are tapped.
                var cells = word.Split(' ').Skip(1).Select(c => c.Split(',').Select(int.Parse).ToArray());
                Spell(cells.Select(c => match.alphaBoard.GetCell(c[0], c[1]).GetComponent<AlphaLetter>()).ToArray());
                Host.Key(KeyCode.Return);
            }
            Settle();
            Assert.Equal(new[] { "sap", "etc" }, match.AllSubmittedWords);
            // The placeholders that held the older bear's other cells are no letters, to age into rocks.
            Assert.All(match.alphaBoard.AllAlphaLetters, l => Assert.NotNull(l.Characters));
            // Up to eight more words are played until at least one letter has aged into a rock.
            for (int n = 0; n < 8 && match.alphaBoard.AllAlphaRocks.Count == 0; n++) { Spell(FindWordOnBoard(match, 3)); Host.Key(KeyCode.Return); Settle(); }
            Assert.NotEmpty(match.alphaBoard.AllAlphaRocks);
            Host.RunFrames(60);
            // Used letters floated away, the older bear merged into the bigger one, a letter aged into a rock:
            // none of them stays on the board.
            var board = match.alphaBoard.transform;
            // The board's own list of letters must match the letter objects under its transform,
            // compared by name, so nothing removed from the list stays in the scene.
            Assert.Equal(match.alphaBoard.AllAlphaLetters.OrderBy(l => l.name), Object.FindObjectsOfType<AlphaLetter>().Where(l => l.transform.IsChildOf(board)).OrderBy(l => l.name));
            Assert.Equal(match.alphaBoard.AllAlphaBears.OrderBy(b => b.name), Object.FindObjectsOfType<AlphaBear>().Where(b => b.transform.IsChildOf(board)).OrderBy(b => b.name));
            Assert.Empty(Runtime.Exceptions);
        }

        [Fact]
        public void WhenTheTimerRunsOutTheMatchScoresGrantsItsRewardAndReturnsToTheMenu()
        {
            var match = StartFirstChapterMatch();
            int completedScore = -1;
            // Unknown stays only if the MatchCompleted handler never runs.
            MatchRewardTier completedTier = MatchRewardTier.Unknown;
            AlphaGame.Instance.MatchCompleted += (score, reward, tier, def) => { completedScore = score; completedTier = tier; };
            Settle();
            Spell(FindWordOnBoard(match, 3));
            Host.Key(KeyCode.Return);
            // One word is played first so the match ends with a score above 0.
            PlayOutToMenu(match);
            Assert.True(completedScore > 0);
            Assert.NotEqual(MatchRewardTier.Unknown, completedTier);
            Assert.True(AlphaMenu.Instance.modeMenu.IsVisible);
            Assert.Empty(Runtime.Exceptions);
        }

        /// <summary>The match's selectable letters as "x:yC", in order.</summary>
        static string BoardOf(AlphaMatch match)
        {
            // A letter on tile (-1,0) holding "h" gives "-1:0h"; sorting makes two boards
            // comparable whatever order the objects are found in.
            return string.Join(",", Object.FindObjectsOfType<AlphaLetter>().Where(l => l.transform.IsChildOf(match.transform) && l.IsSelectable).Select(l => l.Tile.x + ":" + l.Tile.y + l.Characters).OrderBy(x => x));
        }

        [Fact]
        public void AMatchLeftByQuittingResumesWithTheSameBoardScoreAndWordsLessTheTimePenalty()
        {
            // One data folder is kept across the boots, so the second boot finds the save the
            // first one left.
            var data = GameHost.NewDataFolder();
            var match = StartFirstChapterMatch(data);
            Settle();
            Spell(FindWordOnBoard(match, 3));
            Host.Key(KeyCode.Return);
            Settle();
            int score = match.CurrentScore;
            var words = match.AllSubmittedWords.ToList();
            var board = BoardOf(match);
            float secondsLeft = match.secondsLeft;
            // Total playtime is read before quitting, to check afterwards that the match's
            // playtime was kept.
            double playtime = MetaGameService.Instance.GetTotalPlaytime();
            // The quit comes while the match is playing, so the next boot should resume it.
            Host.Quit();

            GameHost.Boot(data);
            Assert.True(Host.RunUntil(() => AlphaMatch.HasInstance && AlphaMatch.Instance.CurrentState == AlphaMatch.State.Playing, 3000),
                string.Join("\n----\n", Runtime.Exceptions.Select(e => e.ToString()).Distinct().Take(4)));
            var resumed = AlphaMatch.Instance;
            // The playtime the match added is kept with the progress.
            Assert.InRange(MetaGameService.Instance.GetTotalPlaytime(), playtime, playtime + 1);
            Assert.Equal(score, resumed.CurrentScore);
            Assert.Equal(words, resumed.AllSubmittedWords.ToList());
            var resumedBoard = BoardOf(resumed);
            // The resumed board holds the saved letters at their cells; the word's used letters,
            // still leaving the screen when the game was quit, are not part of it.
            Assert.Subset(board.Split(',').ToHashSet(), resumedBoard.Split(',').ToHashSet());
            // At most three letters may be missing, the three of the word just played.
            Assert.True(resumedBoard.Split(',').Length >= board.Split(',').Length - 3);
            // The resumed timer is between 4 and 6 seconds below where it stood at the quit.
            Assert.InRange(resumed.secondsLeft, secondsLeft - 6f, secondsLeft - 4f);
            Assert.Empty(Runtime.Exceptions);

            // A save that has lost its board resumes the match on a fresh one.
            Host.Quit();
            var save = System.IO.Path.Combine(data, "match-save.json");
            var saved = System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(save)).AsObject();
            // Remove returns true only if the save held a board, so the test also checks the key
            // is written.
            Assert.True(saved.Remove("board"));
            System.IO.File.WriteAllText(save, saved.ToJsonString());
            GameHost.Boot(data);
            Assert.True(Host.RunUntil(() => AlphaMatch.HasInstance && AlphaMatch.Instance.CurrentState == AlphaMatch.State.Playing, 3000));
            Assert.NotEmpty(BoardOf(AlphaMatch.Instance));
            Assert.Empty(Runtime.Exceptions);
        }

        [Fact]
        public void TheBackKeyOpensTheMatchMenuWhichPausesTheTimerPlaysOnAndQuitsWithNoReward()
        {
            var data = GameHost.NewDataFolder();
            var match = StartFirstChapterMatch(data);
            Settle();
            // Energy and currency are read once the match is running, to check that quitting
            // changes neither.
            int honey = MetaGameService.Instance.Energy, coins = MetaGameService.Instance.Currency;
            bool completed = false;
            AlphaGame.Instance.MatchCompleted += (score, reward, tier, def) => completed = true;
            Host.Key(KeyCode.Escape);
            Host.RunFrames(5);
            Assert.True(match.menu.gameObject.activeInHierarchy);
            float secondsLeft = match.secondsLeft;
            Host.RunFrames(300);
            // With the menu open the timer must not move at all over 300 frames.
            Assert.Equal(secondsLeft, match.secondsLeft);
            Assert.True(Host.Tap("AlphaMatch/menu/resume"));
            Host.RunFrames(300);
            Assert.False(match.menu.gameObject.activeInHierarchy);
            // After resuming, 300 frames must take more than 9 seconds off the timer.
            Assert.True(match.secondsLeft < secondsLeft - 9f);

            Host.Key(KeyCode.Escape);
            Host.RunFrames(5);
            Assert.True(Host.Tap("AlphaMatch/menu/quit"));
            Assert.True(Host.RunUntil(() => !AlphaMatch.HasInstance && AlphaMenu.Instance.modeMenu.IsVisible, 600));
            Assert.False(completed);
            // Quitting grants no reward, so the unescrowed energy and the currency match what they
            // were during the match.
            Assert.Equal(honey, MetaGameService.Instance.UnescrowedEnergy);
            Assert.Equal(coins, MetaGameService.Instance.Currency);
            // Booting again on the same data must not resume a match that was quit.
            GameHost.Boot(data);
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            Host.RunFrames(60);
            Assert.False(AlphaMatch.HasInstance);
            Assert.Empty(Runtime.Exceptions);
        }

        [Fact]
        public void AFirstStartPlaysTheTutorialBoardOnceStepByStep()
        {
            var data = GameHost.NewDataFolder();
            GameHost.Boot(data);
            Assert.True(Host.RunUntil(() => AlphaMatch.HasInstance && AlphaMatch.Instance.CurrentState == AlphaMatch.State.Playing, 3000));
            var match = AlphaMatch.Instance;
            // A fresh data folder makes the boot go straight into the tutorial match.
            Assert.True(match.MatchDefinition.IsTutorial);
            var steps = new System.Collections.Generic.List<string>();
            // Only steps reached after this subscription are recorded.
            AlphaGame.Instance.ReachedTutorialStep += (step, name, last) => steps.Add(name);
            Settle();
            var letters = Object.FindObjectsOfType<AlphaLetter>();
            // The tutorial board holds "h" at (-1,0) and "i" at (1,0); Single fails if a tile
            // holds no letter or more than one.
            var h = letters.Single(l => l.Tile.x == -1 && l.Tile.y == 0);
            var i = letters.Single(l => l.Tile.x == 1 && l.Tile.y == 0);
            Assert.Equal("hi", h.Characters + i.Characters);
            Spell(new[] { h, i });
            Host.Key(KeyCode.Return);
            Settle();
            // Spelling "hi" reaches exactly one step, "spell-big".
            Assert.Equal(new[] { "spell-big" }, steps);
            PlayOutToMenu(match);
            Assert.True(MetaGameService.Instance.IsTutorialCompleted);

            // A second boot on the same data, with the tutorial completed, must reach the menu
            // with no match.
            GameHost.Boot(data);
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            Host.RunFrames(60);
            Assert.False(AlphaMatch.HasInstance);
            Assert.Empty(Runtime.Exceptions);
        }
    }
}
