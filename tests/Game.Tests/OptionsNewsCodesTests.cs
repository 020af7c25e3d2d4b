/*
 * Drives the options menu and the features reached from it through taps, typing and pop-up
 * answers, as a player would. Results are checked against on-screen text, currency,
 * MetaGameService state and the records kept by GameHost.Server. To test persistence, a test boots
 * again with the same data folder. Tests that change the shared server or environment settings
 * undo those changes in finally blocks, except the gift code test, which leaves its code in place.
 * The helpers pair each tap with the frames it needs before the next check.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Host = UnityEngine.StandIn.Player;

namespace Game.Tests
{
    /// <summary>News, newsletter, gift codes, nickname, upsell, settings and help.</summary>
    public class OptionsNewsCodesTests
    {
        /// <summary>
        /// Path prefix of the options menu. The trailing slash lets child names be appended
        /// directly, and it is trimmed when the menu object itself is looked up.
        /// </summary>
        const string Options = "AlphaMenu/optionsMenu/";

        static void BootAndOpenOptions(string data = null)
        {
            MatchTests.BootToMenu(data);
            Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/options"));
            Host.Step();
        }

        /// <summary>
        /// True while the news badge image on the options button is enabled. The news test reads
        /// this as "unread news is waiting".
        /// </summary>
        static bool Badge() { return Host.Find("AlphaMenu/modeMenu/topMenu/options/newsBadge").GetComponent<Image>().enabled; }

        /// <summary>Answers the pop-up's yes (or its only) button and lets it close.</summary>
        static string AnswerPopUp()
        {
            // The message is read before the tap because the dialog closes after it is answered.
            var message = GameHost.TextOf("AlphaMenu/dialog/messageLabel");
            Assert.True(Host.Tap("AlphaMenu/dialog/yesButton"));
            Host.RunFrames(2);
            return message;
        }

        static void TypeAndTap(string field, string text, string button)
        {
            Assert.True(Host.Type(field, text));
            Assert.True(Host.Tap(button));
            Host.RunFrames(2);
        }

        /// <summary>Boots and waits for the news check of the second ping.</summary>
        static News BootAndFetchNews(string data)
        {
            MatchTests.BootToMenu(data);
            var news = AlphaGame.Instance.news;
            // The wait ends once latestNewsID is no longer 0, that is, once a news check has
            // stored an ID.
            Assert.True(Host.RunUntil(() => news.latestNewsID != 0, 2400));
            return news;
        }

        [Fact]
        public void NewNewsArrivesOnceWithItsCoinsAndCountsAsReadOnOpenAndAWrongChecksumIsRefused()
        {
            var data = GameHost.NewDataFolder();
            // The server's default news ends at ID 2, so a fresh folder's first fetch reports 2.
            Assert.Equal(2, BootAndFetchNews(data).latestNewsID);
            // What the first check finds is already known: no news to read.
            Assert.False(Badge());

            // ID 3 is newer than the known 2, so the next start in the same folder treats this
            // card as new and pays its 40 coins.
            var card = JsonNode.Parse("{\"id\": 3, \"elements\": [{\"text\": \"Honey season!\"}], \"reward\": {\"coins\": 40}}");
            GameHost.Server.News.Add(card);
            // The finally removes the card from the shared server, so later tests fetch only the
            // default news.
            try
            {
                // Coins are read before the reboot and must grow by the card's reward, for example
                // from 500 to 540.
                int coins = MetaGameService.Instance.Currency;
                Assert.Equal(3, BootAndFetchNews(data).latestNewsID);
                Assert.Equal(coins + 40, MetaGameService.Instance.Currency);
                Assert.True(Badge());
                Assert.True(Host.Tap("AlphaMenu/modeMenu/topMenu/options"));
                Host.RunFrames(2);
                Assert.True(AlphaMenu.Instance.newsMenu.IsVisible);
                // The expected text keeps its quotes because that is how a dump renders a Text
                // value.
                Assert.Contains("\"Honey season!\"", Host.Dump());
                Assert.False(Badge());

                // A third start fetches ID 3 again, but it was already read and paid: no badge and
                // no second 40 coins.
                BootAndFetchNews(data);
                Assert.False(Badge());
                Assert.Equal(coins + 40, MetaGameService.Instance.Currency);

                var logs = new System.Collections.Generic.List<string>();
                // Log messages are collected because the checksum refusal is seen only in the log.
                Application.LogCallback log = (message, stack, type) => logs.Add(message);
                Application.logMessageReceived += log;
                var code = GameHost.Server.NewsCode;
                // Appending a space to the text before calling the server's own NewsCode function
                // changes the code the server sends. The game is expected to log this as a wrong
                // checksum.
                GameHost.Server.NewsCode = text => code(text + " ");
                try
                {
                    // With no folder given, Boot uses a fresh one. Refusing the news must
                    // therefore leave the first news ID unset.
                    GameHost.Boot();
                    Assert.True(Host.RunUntil(() => logs.Contains("wrong checksum on loading news"), 3000));
                    Assert.False(MetaGameService.Instance.IsFirstNewsIDSet());
                }
                finally { GameHost.Server.NewsCode = code; Application.logMessageReceived -= log; }
            }
            finally { GameHost.Server.News.Remove(card); }
        }

        [Fact]
        public void TheOptionsScreenKeepsMuteAcrossStartsOpensRateFeedbackAndCreditsAndShowsTheUserID()
        {
            var data = GameHost.NewDataFolder();
            BootAndOpenOptions(data);
            Assert.Equal(AlphaGame.Instance.Info.UserID, GameHost.TextOf(Options + "userID"));
            // The tap mutes at once (volume 0). The second boot below checks that both the volume
            // and the toggle state were kept in the data folder.
            Assert.True(Host.Tap(Options + "soundToggle"));
            Assert.Equal(0f, AudioListener.volume);
            Assert.True(Host.Tap(Options + "rate"));
            Assert.Equal(AlphaGame.Instance.appStore.StoreDeviceURL, Application.OpenedURLs.Last());
            Assert.True(Host.Tap(Options + "feedback"));
            // Only the part before '?' is kept, because the support button is expected to open the
            // same mail address with a Support subject.
            var address = Application.OpenedURLs.Last().Split('?')[0];
            Assert.StartsWith("mailto:", address);
            Assert.True(Host.Tap(Options + "supportButton"));
            // Unlike rate and feedback, the support address is waited for with RunUntil rather
            // than read right after the tap.
            Assert.True(Host.RunUntil(() => Application.OpenedURLs.Last().StartsWith(address + "?subject=Support"), 300));
            Assert.True(Host.Tap(Options + "credits"));
            Assert.Contains("YamlDotNet", Host.Dump());
            Assert.True(Host.Tap(Options + "back"));
            // Back must deactivate the options menu object. TrimEnd turns the prefix into that
            // object's own path.
            Assert.False(Host.Find(Options.TrimEnd('/')).activeSelf);

            BootAndOpenOptions(data);
            // Two more frames pass before the saved mute setting is read from the listener and the
            // toggle.
            Host.RunFrames(2);
            Assert.Equal(0f, AudioListener.volume);
            Assert.False(Host.Find(Options + "soundToggle").GetComponent<Toggle>().isOn);
            Assert.True(Host.Tap(Options + "soundToggle"));
            // Tapping again unmutes and returns the volume to 1.
            Assert.Equal(1f, AudioListener.volume);
        }

        [Fact]
        public void TheFifthMatchSinceTheLastAskGivingABearAsksWhetherThePlayerEnjoysTheGameThenToRateItInTheStore()
        {
            PreMatchTests.BootToMeadowWalkBearSelection();
            // The tutorial was the first match since the last ask; these stand for three more.
            for (int i = 0; i < 3; i++) Assert.False(MetaGameService.Instance.PleaseRater.IsNewsletterDueGivenIsBearReward(false));
            // This match is the fifth since the last ask, and with MeadowWalkGold spelled it gives
            // a bear, so returning to the menu brings the prompt.
            PreMatchTests.PickBrownBearAndPlay();
            var match = EventsAndRewardsTests.WaitForPlay();
            EventsAndRewardsTests.Spell(EventsAndRewardsTests.MeadowWalkGold);
            MatchTests.PlayOutToMenu(match);
            // The first dialog asks whether the player enjoys the game. Answering yes leads to a
            // second dialog whose message mentions rating.
            Assert.True(Host.RunUntil(() => Host.Find("AlphaMenu/dialog/yesButton").activeInHierarchy, 300));
            Assert.StartsWith("Are you enjoying", AnswerPopUp());
            Assert.True(Host.RunUntil(() => GameHost.TextOf("AlphaMenu/dialog/messageLabel").Contains("rating"), 300));
            // Ten frames pass after the rating message appears before its yes button is tapped.
            Host.RunFrames(10);
            Assert.StartsWith("Great! How about rating the game", AnswerPopUp());
            // Yes opens the same store URL as the options rate button.
            Assert.Equal(AlphaGame.Instance.appStore.StoreDeviceURL, Application.OpenedURLs.Last());
            Host.RunFrames(60);
            // Sixty frames after the store URL opens, the mode menu must be visible.
            Assert.True(AlphaMenu.Instance.modeMenu.IsVisible);
        }

        [Fact]
        public void ANewsletterSignupRefusesABadAddressPostsAGoodOneAndPaysTheBribeOnceAtTheNextStarts()
        {
            var data = GameHost.NewDataFolder();
            BootAndOpenOptions(data);
            Assert.True(Host.Tap(Options + "newsletter"));
            Host.RunFrames(3);
            // A text that is not an address is refused in the dialog's own error label, not in a
            // pop-up.
            TypeAndTap("AlphaMenu/newsletterDialog/emailLabel", "not an address", "AlphaMenu/newsletterDialog/send");
            Assert.Equal("Invalid email address, please try again.", GameHost.TextOf("AlphaMenu/newsletterDialog/errorLabel"));
            TypeAndTap("AlphaMenu/newsletterDialog/emailLabel", "bear@mail.example", "AlphaMenu/newsletterDialog/send");
            Assert.StartsWith("Thanks for subscribing!", AnswerPopUp());
            Host.RunFrames(10);
            // The server keeps each signup as a JSON element, and the typed address must be among
            // them.
            Assert.Contains(GameHost.Server.NewsletterSignups, e => e.GetProperty("email").GetString() == "bear@mail.example");
            // Opened again by hand, it asks nothing more of a subscriber.
            AlphaMenu.Instance.OpenNewsletterSignup();
            Host.RunFrames(3);
            Assert.True(Host.Tap("AlphaMenu/newsletterDialog/close"));
            // IsComplete holds for a subscriber even after the re-opened dialog is simply closed.
            Assert.True(MetaGameService.Instance.NewsletterController.IsComplete);

            GameHost.Boot(data);
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            // The bribe is paid during this start: the session purchase history holds a
            // NewsletterBribe entry with cost -300, a grant of 300 coins. The coins read here
            // already include it.
            int coins = MetaGameService.Instance.Currency;
            Assert.Contains(MetaGameService.Instance.SessionPurchaseHistory, p => p.Item == MetaGameService.BoughtItem.NewsletterBribe && p.Cost == -300);
            // A further start must not pay again, so currency equals the value read above and the
            // session history is empty.
            BootAndOpenOptions(data);
            Assert.Equal(coins, MetaGameService.Instance.Currency);
            Assert.Empty(MetaGameService.Instance.SessionPurchaseHistory);
            // Signed up, the options no longer offer the sign-up (and its bribe).
            Assert.False(Host.Find(Options + "newsletter").activeSelf);
        }

        [Fact]
        public void AGiftCodeIsRefusedEmptyOrUnknownAndGrantsItsCoinsBearAndChapterOnceToEachPlayer()
        {
            // The code is added to the shared server and is not removed afterwards. It grants 120
            // coins, one Clock Bear and chapter 1.
            GameHost.Server.GiftCodes["TESTGIFT"] = (JsonObject)JsonNode.Parse("{\"coins\": 120, \"bears\": {\"Clock Bear\": 1}, \"chapter\": 1}");
            var data = GameHost.NewDataFolder();
            BootAndOpenOptions(data);
            const string dialog = Options + "codeDialog/";
            Assert.True(Host.Tap(Options + "giftCode"));
            Host.RunFrames(3);
            // An empty code is refused in the dialog's error label, with no pop-up to answer.
            TypeAndTap(dialog + "codeInput", "", dialog + "submit");
            Assert.Equal("Please enter a code", GameHost.TextOf(dialog + "errorLabel"));
            TypeAndTap(dialog + "codeInput", "NOSUCHCODE", dialog + "submit");
            // An unknown code first raises a pop-up. Once that is answered, the dialog shows the
            // generic error.
            AnswerPopUp();
            Host.RunFrames(5);
            Assert.Equal("An unknown error occurred. Try again soon.", GameHost.TextOf(dialog + "errorLabel"));

            int coins = MetaGameService.Instance.Currency;
            TypeAndTap(dialog + "codeInput", "TESTGIFT", dialog + "submit");
            // A valid code raises two pop-ups: the first is answered here, and the second lists
            // what was received.
            AnswerPopUp();
            Host.RunFrames(5);
            Assert.StartsWith("You've received the following:", AnswerPopUp());
            Assert.Equal(coins + 120, MetaGameService.Instance.Currency);
            Assert.NotNull(MetaGameService.Instance.FindExistingUnlockedBear(AlphaGame.Instance.bearDB.FindBearDefinitionNamed("Clock Bear")));
            // Chapter 1 in the code raises the highest unlocked league index to 1.
            Assert.Equal(1, AlphaGame.Instance.events.MaxUnlockedLeagueIndex);

            // At a later start the player is refused; another player is granted it.
            foreach (var player in new[] { data, GameHost.NewDataFolder() })
            {
                // The old folder is refused and the new folder is granted. Each pass answers only
                // one pop-up, so the new player's list of received items is still open after the
                // loop.
                BootAndOpenOptions(player);
                Assert.True(Host.Tap(Options + "giftCode"));
                Host.RunFrames(3);
                TypeAndTap(dialog + "codeInput", "TESTGIFT", dialog + "submit");
                AnswerPopUp();
                Host.RunFrames(5);
            }
            Assert.StartsWith("You've received the following:", AnswerPopUp());
            BootAndOpenOptions(data);
            // Reloading the first player's folder shows currency still at coins + 120, so the
            // refused second try added nothing.
            Assert.Equal(coins + 120, MetaGameService.Instance.Currency);
        }

        /// <summary>The nickname dialog (the versus reward screen's) given a name, confirmed; its error or "".</summary>
        static string GiveNickname(string nick)
        {
            // The dialog is shown directly through nicknameInput.Show rather than through the
            // versus reward screen.
            AlphaGame.Instance.nicknameInput.Show();
            Host.RunFrames(3);
            TypeAndTap("AlphaGame/nicknameInput/nicknameInput", nick, "AlphaGame/nicknameInput/submit");
            AnswerPopUp();
            Host.RunFrames(10);
            var error = Host.Find("AlphaGame/nicknameInput/errorLabel");
            // An inactive error label counts as success, and an empty string is returned.
            return error.activeInHierarchy ? error.GetComponent<Text>().text : "";
        }

        [Fact]
        public void ANicknameTakenByAnotherPlayerOrOffensiveIsRefused()
        {
            // A fresh state folder for the versus server keeps names taken by earlier runs out of
            // this test. The finally clears the setting.
            Environment.SetEnvironmentVariable(StandIn.Server.VersusServer.StateFolderSetting, GameHost.NewDataFolder());
            try
            {
                MatchTests.BootToMenu(GameHost.NewDataFolder());
                Assert.Equal("", GiveNickname("Honeypaw"));
                // A second player in a new folder is refused the same name in other letter case.
                MatchTests.BootToMenu(GameHost.NewDataFolder());
                Assert.Equal("Username already taken, please choose another.", GiveNickname("HONEYPAW"));
                Assert.Equal("Please choose another username.", GiveNickname("Stupid Bear"));
                // After two refusals the player still has no nickname.
                Assert.False(MetaGameService.Instance.HasNickname);
                Assert.Equal("", GiveNickname("Berrypaw"));
                Assert.Equal("Berrypaw", MetaGameService.Instance.Nickname);
            }
            finally { Environment.SetEnvironmentVariable(StandIn.Server.VersusServer.StateFolderSetting, null); }
        }

        [Fact]
        public void TheUpsellDialogsEmailRefusesABadAddressAndMailsALinkThatGrantsItsProgressOnceOnAnotherDevice()
        {
            // Branch.FolderSetting is pointed at a new folder for this test.
            Environment.SetEnvironmentVariable(Branch.FolderSetting, GameHost.NewDataFolder());
            MatchTests.BootToMenu();
            // The player has picked a first bear (the bear selection's first step), so the progress is past the tutorial.
            MetaGameService.Instance.SetSelectedFirstBear();
            AlphaGame.Instance.upselling.Upsell();
            Host.Step();
            const string U = "AlphaGame/upselling/";
            TypeAndTap(U + "inputEmail", "bear at mail", U + "emailMe");
            // A malformed address is refused in a pop-up rather than in an error label.
            Assert.Equal("This doesn't appear to be a valid email address!", AnswerPopUp());
            TypeAndTap(U + "inputEmail", "upsell@mail.example", U + "emailMe");
            Assert.True(Host.RunUntil(() => Host.Find("AlphaMenu/dialog/yesButton").activeInHierarchy, 60));
            Assert.StartsWith("Email sent!", AnswerPopUp());
            var mail = GameHost.Server.UpsellMails.Last(m => m.to == "upsell@mail.example");
            // The link is Branch.LinkPrefix followed by word characters, taken from the mail's
            // text.
            string link = System.Text.RegularExpressions.Regex.Match(mail.text, System.Text.RegularExpressions.Regex.Escape(Branch.LinkPrefix) + @"\w+").Value;

            // Boot with no folder starts a fresh data folder, standing for another device with
            // none of the sender's progress.
            GameHost.Boot();
            Assert.True(Host.RunUntil(StandIn.Player.Program.IsBooted, 3000));
            int installs = 0;
            // The counter is attached after the boot, so only grants made by opening the link are
            // counted.
            AlphaGame.Instance.upselling.UpsellInstalled += () => installs++;
            Branch.OpenLink(link);
            Host.RunFrames(30);
            Assert.Equal(1, installs);
            Assert.True(MetaGameService.Instance.IsTutorialCompleted);
            Assert.True(MetaGameService.Instance.SelectedFistBear());
            // The link brings the sender's progress: tutorial done, first bear picked, three games
            // completed and the first league's second event done.
            Assert.Equal(3, MetaGameService.Instance.GetLifetimeGamesCompleted());
            Assert.True(AlphaGame.Instance.events.GetLeagueAtIndex(0).Events[1].IsCompleted());

            // Opening the same link again must not grant it a second time, so installs stays 1.
            Branch.OpenLink(link);
            Host.RunFrames(30);
            Assert.Equal(1, installs);
        }
    }
}
