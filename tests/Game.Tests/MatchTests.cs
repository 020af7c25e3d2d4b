using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Host = UnityEngine.StandIn.Player;

namespace Game.Tests
{
    public class MatchTests
    {
        /// <summary>Boots and starts a chapter event's match as a user does it: the event, a bear, play.</summary>
        internal static AlphaMatch StartFirstChapterMatch(string dataFolder = null)
        {
            PreMatchTests.BootToMeadowWalkBearSelection(dataFolder);
            PreMatchTests.PickBrownBearAndPlay();
            Assert.True(Host.RunUntil(() => AlphaMatch.HasInstance && AlphaMatch.Instance.CurrentState == AlphaMatch.State.Playing, 600),
                string.Join("\n----\n", Runtime.Exceptions.Select(e => e.ToString()).Distinct().Take(6)));
            return AlphaMatch.Instance;
        }

        /// <summary>A word of the dictionary spelled by letters on the board, found as a player would.</summary>
        internal static AlphaLetter[] FindWordOnBoard(AlphaMatch match, int length)
        {
            var letters = Object.FindObjectsOfType<AlphaLetter>();
            foreach (var a in letters)
                foreach (var b in letters)
                    foreach (var c in letters)
                    {
                        var picked = length == 3 ? new[] { a, b, c } : new[] { a, b };
                        if (picked.Distinct().Count() < picked.Length) continue;
                        var word = string.Concat(picked.Select(l => l.Characters));
                        if (match.wordGameLanguage.wordSet.Contains(word)) return picked;
                    }
            return null;
        }

        /// <summary>As a player, waits out the board's animations (input is barred during them).</summary>
        internal static void Settle()
        {
            for (int calm = 0, frames = 0; calm < 30; frames++) { Assert.True(frames < 900, "input never settled"); Host.Step(); calm = InputManager.instance.IsInputAllowed ? calm + 1 : 0; }
        }

        internal static void Spell(AlphaLetter[] word)
        {
            foreach (var letter in word) { Assert.True(Host.Tap(letter.gameObject)); Host.Step(); }
        }

        [Fact]
        public void ANonWordIsRefusedAndARealWordIsAcceptedAndScored()
        {
            var match = StartFirstChapterMatch();
            Settle();
            var nonWord = Object.FindObjectsOfType<AlphaLetter>().Where(l => l.IsSelectable)
                .GroupBy(l => l.Characters).Select(g => g.First()).Take(4).ToArray();
            while (match.wordGameLanguage.wordSet.Contains(string.Concat(nonWord.Select(l => l.Characters)))) nonWord = nonWord.Take(nonWord.Length - 1).ToArray();
            Spell(nonWord);
            Assert.Equal(string.Concat(nonWord.Select(l => l.Characters)), match.inputText.text);
            Host.Key(KeyCode.Return);
            Host.RunFrames(10);
            Assert.Equal(0, match.CurrentScore);
            Assert.Empty(match.AllSubmittedWords);

            Host.Key(KeyCode.Escape);
            Settle();
            var word = FindWordOnBoard(match, 3);
            Assert.NotNull(word);
            var wordText = string.Concat(word.Select(l => l.Characters));
            Spell(word);
            Host.Key(KeyCode.Return);
            Settle();
            Assert.True(match.CurrentScore > 0);
            Assert.Equal(new[] { wordText }, match.AllSubmittedWords);
            Assert.NotEmpty(Object.FindObjectsOfType<AlphaBear>().Where(b => b.transform.IsChildOf(match.transform)));
            Assert.Empty(Runtime.Exceptions);
        }

        [Fact]
        public void WhenTheTimerRunsOutTheMatchScoresGrantsItsRewardAndReturnsToTheMenu()
        {
            var match = StartFirstChapterMatch();
            int completedScore = -1;
            MatchRewardTier completedTier = MatchRewardTier.Unknown;
            AlphaGame.Instance.MatchCompleted += (score, reward, tier, def) => { completedScore = score; completedTier = tier; };
            Settle();
            var word = FindWordOnBoard(match, 3);
            Spell(word);
            Host.Key(KeyCode.Return);
            Assert.True(Host.RunUntil(() => match.CurrentState == AlphaMatch.State.Finished || match.CurrentState == AlphaMatch.State.Finishing, 6000),
                string.Join("\n----\n", Runtime.Exceptions.Select(e => e.ToString()).Distinct().Take(4)));
            for (int i = 0; i < 20 && completedScore < 0; i++)
            {
                Host.RunFrames(60);
                Input.Tap(Vector3.zero);
            }
            Assert.True(completedScore > 0, string.Join("\n----\n", Runtime.Exceptions.Select(e => e.ToString()).Distinct().Take(4)));
            Assert.NotEqual(MatchRewardTier.Unknown, completedTier);

            Assert.True(Host.RunUntil(() => match.scoreScreen.continueButtonGroup.GetComponent<UnityEngine.UI.Button>().interactable, 900));
            Assert.True(Host.Tap(match.scoreScreen.continueButtonGroup.gameObject));
            EggRewardScreen screen = null;
            Assert.True(Host.RunUntil(() => (screen = Object.FindObjectOfType<EggRewardScreen>()) != null, 600),
                string.Join("\n----\n", Runtime.Exceptions.Select(e => e.ToString()).Distinct().Take(4)));
            Host.RunFrames(120);
            Assert.True(Host.Tap("AlphaMatch/scoreScreen/" + screen.name + "/continueButton"));
            Assert.True(Host.RunUntil(() => !AlphaMatch.HasInstance, 600));
            Host.RunFrames(60);
            Assert.True(AlphaMenu.Instance.modeMenu.IsVisible);
            Assert.Empty(Runtime.Exceptions);
        }

        [Fact]
        public void AMatchLeftByQuittingResumesWithTheSameBoardScoreAndWordsLessTheTimePenalty()
        {
            var data = GameHost.NewDataFolder();
            var match = StartFirstChapterMatch(data);
            Settle();
            Spell(FindWordOnBoard(match, 3));
            Host.Key(KeyCode.Return);
            Settle();
            int score = match.CurrentScore;
            var words = match.AllSubmittedWords.ToList();
            var board = string.Join(",", Object.FindObjectsOfType<AlphaLetter>().Where(l => l.transform.IsChildOf(match.transform) && l.IsSelectable).Select(l => l.Tile.x + ":" + l.Tile.y + l.Characters).OrderBy(x => x));
            float secondsLeft = match.secondsLeft;
            Host.Quit();

            GameHost.Boot(data);
            Assert.True(Host.RunUntil(() => AlphaMatch.HasInstance && AlphaMatch.Instance.CurrentState == AlphaMatch.State.Playing, 3000),
                string.Join("\n----\n", Runtime.Exceptions.Select(e => e.ToString()).Distinct().Take(4)));
            var resumed = AlphaMatch.Instance;
            Assert.Equal(score, resumed.CurrentScore);
            Assert.Equal(words, resumed.AllSubmittedWords.ToList());
            var resumedBoard = string.Join(",", Object.FindObjectsOfType<AlphaLetter>().Where(l => l.transform.IsChildOf(resumed.transform) && l.IsSelectable).Select(l => l.Tile.x + ":" + l.Tile.y + l.Characters).OrderBy(x => x));
            // The resumed board holds the saved letters at their cells; the word's used letters,
            // still leaving the screen when the game was quit, are not part of it.
            Assert.Subset(board.Split(',').ToHashSet(), resumedBoard.Split(',').ToHashSet());
            Assert.True(resumedBoard.Split(',').Length >= board.Split(',').Length - 3);
            Assert.InRange(resumed.secondsLeft, secondsLeft - 6f, secondsLeft - 4f);
            Assert.Empty(Runtime.Exceptions);
        }
    }
}
