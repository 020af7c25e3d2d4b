// Stand-in for the editor's scenes (written for this project): each builder creates only the
// root objects whose components the scene holds, and joins the references between those roots
// that the scene held. Everything else comes from the game's code and the serialized-field rule.
using UnityEngine;
using UnityEngine.StandIn;

namespace StandIn.Player
{
    public static class Scenes
    {
        public const string Boot = "Boot";

        public static void RegisterAll()
        {
            // The project's script execution order: input is ready before anything wakes.
            Runtime.SetExecutionOrder(typeof(InputManager), -100);
            // The loader clears an earlier visit's offline mode before the game's views listen to mode changes.
            Runtime.SetExecutionOrder(typeof(LoadingController), -20);
            // The remote file cache hands out its files in its Awake, so it wakes after the views that listen to it.
            Runtime.SetExecutionOrder(typeof(RemoteFileCacher), 100);
            // The match and the grass subscribe to the board's events in Start, before the board fills itself in its Start.
            Runtime.SetExecutionOrder(typeof(AlphaMatch), -50);
            Runtime.SetExecutionOrder(typeof(AlphaGrass), -50);
            // The web page's own script.
            Application.PageScript = UpsellPage.ExternalCall;
            // The versus views take their menus and subscriptions in Awake, so they wake with the menu scene, before their hiding parents.
            foreach (var view in new[] { typeof(CompetitiveResponsesView), typeof(CompetitiveResponseDetailsView), typeof(CompetitivePreviewView), typeof(CompetitiveChallengerRewardView) })
                Runtime.SetExecutionOrder(view, -10);
            UnityEngine.StandIn.Player.RegisterScene(0, "DefaultScene", BuildDefaultScene);
            UnityEngine.StandIn.Player.RegisterScene(1, "Menu", BuildMenuScene);
            UnityEngine.StandIn.Player.RegisterScene(-1, Boot, () => new GameObject("Boot", typeof(BootOnAwake)));
        }

        static void BuildDefaultScene()
        {
            var game = new GameObject("AlphaGame", typeof(AlphaGame), typeof(InputManager), typeof(UnityEngine.EventSystems.EventSystem), typeof(SoundManager)).GetComponent<AlphaGame>();
            // The ad manager destroys its whole object when it finds itself twice, so it has one of its own.
            new GameObject("VideoAdManager", typeof(VideoAdManager));
            new GameObject("cloth", typeof(RectTransform), typeof(UnityEngine.UI.Image)).transform.SetParent(game.curtain.transform, false);
            var loader = new GameObject("LoadingController", typeof(RectTransform)).AddComponent<LoadingController>();
            loader.internet = game.internet;
            new GameObject("forceUpdate", typeof(RectTransform), typeof(ForceUpdate));
            new GameObject("alwaysOnline", typeof(RectTransform), typeof(AlwaysOnline));
        }

        static void BuildMenuScene()
        {
            var menu = new GameObject("AlphaMenu", typeof(RectTransform), typeof(Canvas), typeof(AlphaMenu)).GetComponent<AlphaMenu>();
            // The game's news reader is the one on the menu's news dialog, which it fills.
            AlphaGame.Instance.news = menu.newsMenu.GetComponent<News>();
            // The analytics SDK's component wakes before the mediator that initialises it.
            new GameObject("Phantasm", typeof(Phantasm));
            new GameObject("AlphaPhantasmMediator", typeof(AlphaPhantasmMediator));
            new GameObject("CheatMenu", typeof(RectTransform), typeof(CheatMenu));
        }

        /// <summary>Starts the game as the player does: the boot scene, whose BootOnAwake loads scene 0.</summary>
        public static void Start()
        {
            RegisterAll();
            UnityEngine.StandIn.Player.LoadScene(-1);
        }
    }
}
