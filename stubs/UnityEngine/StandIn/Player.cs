// Stand-in for the Unity player's host side (written for this project): scenes built by the
// builders that the Player program registers, the frame loop on simulated time, taps, keys,
// typing and a dump of the active object tree.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene
    {
        public string name;
        public int buildIndex;
    }

    public static class SceneManager
    {
        public static void LoadScene(int index) { LoadScene(index, LoadSceneMode.Single); }
        public static void LoadScene(string name) { LoadScene(name, LoadSceneMode.Single); }
        public static void LoadScene(int index, LoadSceneMode mode) { Player.QueueScene(Player.SceneByIndex(index), mode, null); }
        public static void LoadScene(string name, LoadSceneMode mode) { Player.QueueScene(Player.SceneByName(name), mode, null); }
        public static AsyncOperation LoadSceneAsync(int index, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            Player.QueueScene(Player.SceneByIndex(index), mode, op);
            return op;
        }
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            Player.QueueScene(Player.SceneByName(name), mode, op);
            return op;
        }
        public static Scene GetActiveScene() { return Player.ActiveScene; }
    }
}

namespace UnityEngine.StandIn
{
    using UnityEngine.SceneManagement;

    public static class Player
    {
        internal class SceneEntry { public int index; public string name; public Action build; }
        static readonly List<SceneEntry> scenes = new List<SceneEntry>();
        static readonly List<(SceneEntry scene, LoadSceneMode mode, AsyncOperation op)> pending = new List<(SceneEntry, LoadSceneMode, AsyncOperation)>();
        /// <summary>Asynchronous loads spend a frame loading, as in the player: that frame's Updates run before the scene wakes.</summary>
        static readonly List<(SceneEntry scene, LoadSceneMode mode, AsyncOperation op)> loading = new List<(SceneEntry, LoadSceneMode, AsyncOperation)>();
        internal static Scene ActiveScene;

        /// <summary>Registers the builder of a scene: it creates the scene's root objects, whose
        /// Awake runs once all of them exist.</summary>
        public static void RegisterScene(int index, string name, Action build)
        {
            scenes.RemoveAll(s => s.index == index);
            scenes.Add(new SceneEntry { index = index, name = name, build = build });
        }

        internal static SceneEntry SceneByIndex(int i) { return scenes.FirstOrDefault(s => s.index == i) ?? throw new ArgumentException("Scene " + i + " is not registered"); }
        internal static SceneEntry SceneByName(string n) { return scenes.FirstOrDefault(s => s.name == n) ?? throw new ArgumentException("Scene '" + n + "' is not registered"); }

        internal static void QueueScene(SceneEntry s, LoadSceneMode mode, AsyncOperation op)
        {
            (op == null ? pending : loading).Add((s, mode, op));
        }

        /// <summary>Loads a scene now, as the player does with the first scene.</summary>
        public static void LoadScene(int index) { Build(SceneByIndex(index), LoadSceneMode.Single); }

        static void Build(SceneEntry s, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var root in Runtime.Roots.Where(r => !r.dontDestroyOnLoad).ToList()) Runtime.DestroyNow(root);
                ActiveScene = new Scene { name = s.name, buildIndex = s.index };
            }
            Runtime.BuildDeferred(s.build);
            Runtime.SendApplicationMessage("OnLevelWasLoaded", s.index);
        }

        /// <summary>Runs one frame: pending scene loads, then the player loop; HTTP answers
        /// arrive before the next frame. What a tap destroyed goes at the end of the tap's frame,
        /// before the next frame loads a scene.</summary>
        public static void Step()
        {
            WWW.WaitForRequests();
            Runtime.FlushDestroys();
            var loads = pending.ToList();
            pending.Clear();
            pending.AddRange(loading);
            loading.Clear();
            foreach (var (scene, mode, op) in loads)
            {
                Build(scene, mode);
                if (op != null) op.isDone = true;
            }
            Runtime.RunFrame();
        }

        public static void RunFrames(int n) { for (int i = 0; i < n; i++) Step(); }

        /// <summary>Runs frames until the condition holds; false if it never did within maxFrames.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Step();
            }
            return condition();
        }

        public static GameObject Find(string path) { return Runtime.FindByPath(path); }

        /// <summary>The user's tap on an object: a frame with the press, then its pointer-down handlers
        /// and, on release, a Button's onClick, a Toggle flipped, else OnMouseDown then OnMouseUp.</summary>
        public static bool Tap(string path) { return Tap(Find(path)); }

        public static bool Tap(GameObject go)
        {
            if (go == null || !go.activeInHierarchy) return false;
            Input.Tap(go.transform.position);
            Step();
            if (!go.activeInHierarchy) return false;
            var button = (UI.Button)go.GetOwnComponent(typeof(UI.Button));
            var toggle = (UI.Toggle)go.GetOwnComponent(typeof(UI.Toggle));
            try
            {
                // The object's pointer handlers hear the press, as the event system sends it.
                if (GroupsAllow(go))
                    foreach (var handler in go.components.OfType<EventSystems.IPointerDownHandler>().ToList())
                        handler.OnPointerDown(new EventSystems.PointerEventData { position = Input.mousePosition });
                if (button != null) { if (button.interactable && GroupsAllow(go)) button.onClick.Invoke(); }
                else if (toggle != null) { if (toggle.interactable && GroupsAllow(go)) toggle.isOn = !toggle.isOn; }
                else
                {
                    go.SendMessage("OnMouseDown", SendMessageOptions.DontRequireReceiver);
                    go.SendMessage("OnMouseUpAsButton", SendMessageOptions.DontRequireReceiver);
                    go.SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
                }
            }
            catch (Exception ex) { Runtime.Report(ex is TargetInvocationException t ? t.InnerException : ex); }
            return true;
        }

        /// <summary>As a Selectable: a CanvasGroup on the object or above it that is not interactable
        /// disables it, up to a group that ignores its parents.</summary>
        static bool GroupsAllow(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
            {
                var group = (CanvasGroup)t.gameObject.GetOwnComponent(typeof(CanvasGroup));
                if (group == null) continue;
                if (!group.interactable) return false;
                if (group.ignoreParentGroups) break;
            }
            return true;
        }

        public static void Key(KeyCode key) { Input.PressKey(key); }

        /// <summary>The user types into an input field: its text is set and its end-edit event raised.</summary>
        public static bool Type(string path, string text)
        {
            var field = (UI.InputField)Find(path)?.GetOwnComponent(typeof(UI.InputField));
            if (field == null) return false;
            field.text = text;
            field.onEndEdit.Invoke(text);
            return true;
        }

        /// <summary>The application goes to the background (true) or comes back (false).</summary>
        public static void Pause(bool paused)
        {
            Runtime.SendApplicationMessage("OnApplicationPause", paused);
            Runtime.SendApplicationMessage("OnApplicationFocus", !paused);
        }

        public static void Quit() { Runtime.SendApplicationMessage("OnApplicationQuit"); }

        /// <summary>The active object tree, one line an object, with the text of each active Text.</summary>
        public static string Dump(bool includeInactive = false)
        {
            var sb = new StringBuilder();
            foreach (var root in Runtime.Roots.Where(r => includeInactive || r.activeSelf)) DumpObject(sb, root, 0, includeInactive);
            return sb.ToString();
        }

        static void DumpObject(StringBuilder sb, GameObject go, int indent, bool includeInactive)
        {
            sb.Append(' ', indent * 2).Append(go.name);
            if (includeInactive) sb.Append(go.activeSelf ? "" : " (inactive)").Append(" [").Append(string.Join(",", go.components.Select(c => c.GetType().Name))).Append(']');
            var text = (UI.Text)go.GetOwnComponent(typeof(UI.Text));
            if (text != null && text.enabled && !string.IsNullOrEmpty(text.text)) sb.Append(" \"").Append(text.text.Replace("\n", "\\n")).Append('"');
            var image = (UI.Image)go.GetOwnComponent(typeof(UI.Image));
            if (image != null && !image.enabled) sb.Append(" (image off)");
            var toggle = (UI.Toggle)go.GetOwnComponent(typeof(UI.Toggle));
            if (toggle != null) sb.Append(toggle.isOn ? " [on]" : " [off]");
            var field = (UI.InputField)go.GetOwnComponent(typeof(UI.InputField));
            if (field != null) sb.Append(" [").Append(field.text).Append(']');
            sb.AppendLine();
            foreach (var child in go.transform.children.ToList())
                if (includeInactive || child.gameObject.activeSelf) DumpObject(sb, child.gameObject, indent + 1, includeInactive);
        }

        /// <summary>Clears every object and all engine state, for a fresh start in the same process.</summary>
        public static void Reset()
        {
            pending.Clear();
            loading.Clear();
            Runtime.Reset();
        }
    }
}
