// Stand-in for the Unity player loop (written for this project): the live objects, the
// lifecycle order Unity runs (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy),
// Invoke timers, messages by reflection and destruction at the end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class Runtime
    {
        static readonly List<GameObject> roots = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<(Object obj, float at)> delayedDestroys = new List<(Object, float)>();
        static readonly List<Invocation> invokes = new List<Invocation>();
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        static List<MonoBehaviour> deferredAwake;
        internal static bool serializedCreation;

        /// <summary>Exceptions thrown by game code during callbacks, as Unity logs them.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        class Invocation { public MonoBehaviour target; public string method; public float at; }

        internal static void Register(GameObject go) { roots.Add(go); }
        internal static void AddRoot(GameObject go) { if (!roots.Contains(go)) roots.Add(go); }
        internal static void RemoveRoot(GameObject go) { roots.Remove(go); }
        internal static int RootIndex(GameObject go) { return roots.IndexOf(go); }
        public static IReadOnlyList<GameObject> Roots { get { return roots.Where(r => !r.destroyed).ToList(); } }

        public static IEnumerable<GameObject> AllGameObjects()
        {
            var stack = new Stack<Transform>(roots.Where(r => !r.destroyed).Select(r => r.transform).Reverse());
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                yield return t.gameObject;
                for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
            }
        }

        internal static IEnumerable<Object> FindObjects(Type t)
        {
            if (t == typeof(GameObject)) return AllGameObjects().Where(g => g.activeInHierarchy).Cast<Object>().ToList();
            return AllGameObjects().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components).Where(c => !c.destroyed && t.IsInstanceOfType(c)
                    && (!(c is Behaviour b) || b.enabled)).Cast<Object>().ToList();
        }

        public static GameObject FindByPath(string path)
        {
            var parts = path.Trim('/').Split('/');
            var cur = roots.FirstOrDefault(r => !r.destroyed && r.name == parts[0] && r.activeInHierarchy)
                      ?? roots.FirstOrDefault(r => !r.destroyed && r.name == parts[0]);
            for (int i = 1; cur != null && i < parts.Length; i++)
            {
                // "name#n": the n-th active child of that name, where several share it.
                var name = parts[i];
                int hash = name.LastIndexOf('#'), nth = 0;
                if (hash > 0 && int.TryParse(name.Substring(hash + 1), out nth)) name = name.Substring(0, hash);
                var kids = cur.transform.children.Where(c => c.name == name).ToList();
                cur = (nth > 0 ? kids.Where(c => c.gameObject.activeInHierarchy).ElementAtOrDefault(nth - 1)
                    : kids.FirstOrDefault(c => c.gameObject.activeInHierarchy) ?? kids.FirstOrDefault())?.gameObject;
            }
            return cur;
        }

        // ---- components and lifecycle ----

        /// <summary>Gives a placeholder the RectTransform a UI object has, in place of its Transform.</summary>
        internal static RectTransform MakeRect(GameObject go)
        {
            var old = go.transform;
            var rect = new RectTransform { localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            go.components[go.components.IndexOf(old)] = rect;
            rect.gameObjectRef = go;
            go.ReplaceTransform(rect);
            var parent = old.parent;
            if (parent != null) parent.children[parent.children.IndexOf(old)] = rect;
            rect.AdoptHierarchy(old);
            old.destroyed = true;
            return rect;
        }

        internal static Component AddComponentWith(GameObject go, Type type, System.Text.Json.JsonElement? json)
        {
            return AddComponent(go, type, true, json);
        }

        internal static Component AddComponent(GameObject go, Type type, bool serialized, System.Text.Json.JsonElement? json = null)
        {
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1 })
                    if (req != null && go.GetOwnComponent(req) == null && !req.IsAbstract) AddComponent(go, req, serialized);
            if (type == typeof(RectTransform) || type == typeof(Transform)) return go.transform;
            var c = (Component)Activator.CreateInstance(type, true);
            go.AttachComponent(c);
            var mb = c as MonoBehaviour;
            if (mb != null) behaviours.Add(mb);
            // In a scene build the owner wakes before the objects its fields create.
            if (mb != null && deferredAwake != null) deferredAwake.Add(mb);
            if (serialized || serializedCreation) Serialization.FillWith(c, json);
            if (mb != null && deferredAwake == null && go.activeInHierarchy) Activate(mb);
            return c;
        }

        static readonly Dictionary<Type, int> executionOrder = new Dictionary<Type, int>();

        /// <summary>The project's script execution order setting: lower runs first (Awake in a
        /// scene load, Start and Update); unlisted scripts run at 0.</summary>
        public static void SetExecutionOrder(Type type, int order) { executionOrder[type] = order; }
        static int ExecutionOrder(MonoBehaviour mb) { return executionOrder.TryGetValue(mb.GetType(), out var o) ? o : 0; }

        internal static void Adopt(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            behaviours.Add(mb);
            if (deferredAwake != null) deferredAwake.Add(mb);
            else if (mb.gameObject.activeInHierarchy) Activate(mb);
        }

        /// <summary>Runs build with Awake held back until all its objects exist, as a scene load does;
        /// the components it creates get the serialized-field rule.</summary>
        public static void BuildDeferred(Action build)
        {
            bool wasSerialized = serializedCreation;
            serializedCreation = true;
            try { BuildDeferredPlain(build); }
            finally { serializedCreation = wasSerialized; }
        }

        internal static void BuildDeferredPlain(Action build)
        {
            var outer = deferredAwake;
            deferredAwake = new List<MonoBehaviour>();
            try { build(); }
            catch { deferredAwake = outer; throw; }
            var list = deferredAwake.OrderBy(ExecutionOrder).ToList();
            deferredAwake = outer;
            foreach (var mb in list) if (!mb.destroyed && mb.gameObject.activeInHierarchy) Activate(mb);
        }

        static void Activate(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                Call(mb, "Awake");
            }
            if (!mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy && !mb.enabledCalled)
            {
                mb.enabledCalled = true;
                Call(mb, "OnEnable");
            }
        }

        static void Deactivate(MonoBehaviour mb)
        {
            if (mb.enabledCalled)
            {
                mb.enabledCalled = false;
                Call(mb, "OnDisable");
            }
        }

        internal static void HierarchyActivationChanged(GameObject go, bool nowActive)
        {
            if (deferredAwake != null && nowActive) { return; }
            var list = go.GetComponentsInChildren(typeof(MonoBehaviour), true).Cast<MonoBehaviour>().ToList();
            foreach (var mb in list)
            {
                if (mb.destroyed) continue;
                if (nowActive) { if (mb.gameObject.activeInHierarchy) Activate(mb); }
                else
                {
                    Coroutines.StopAll(mb);
                    Deactivate(mb);
                }
            }
        }

        internal static void EnabledChanged(MonoBehaviour mb, bool enabled)
        {
            if (enabled) Activate(mb); else Deactivate(mb);
        }

        internal static MethodInfo FindMethod(Type t, string name)
        {
            if (methodCache.TryGetValue((t, name), out var m)) return m;
            for (var cur = t; cur != null && cur != typeof(MonoBehaviour) && m == null; cur = cur.BaseType)
                m = cur.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == name && x.GetParameters().Length <= 1).OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            methodCache[(t, name)] = m;
            return m;
        }

        internal static bool Call(MonoBehaviour mb, string name, object arg = null)
        {
            var m = FindMethod(mb.GetType(), name);
            if (m == null) return false;
            try
            {
                var result = m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg });
                // Any callback that returns an enumerator is started as a coroutine here, Awake
                // included. Unity differs: Awake cannot act as a coroutine there.
                if (result is System.Collections.IEnumerator e) Coroutines.Start(mb, e);
            }
            catch (TargetInvocationException ex) { Report(ex.InnerException); }
            return true;
        }

        internal static bool InvokeMessage(MonoBehaviour mb, string name, object arg) { return Call(mb, name, arg); }

        public static void Report(Exception ex)
        {
            Exceptions.Add(ex);
            Debug.LogException(ex);
        }

        // ---- the frame ----

        internal static void RunFrame()
        {
            Time.Advance();
            Input.BeginFrame();
            var snapshot = behaviours.OrderBy(ExecutionOrder).ToList();
            foreach (var mb in snapshot)
                if (!mb.destroyed && !mb.started && mb.isActiveAndEnabled && mb.awoken && !IsBeingDestroyed(mb)) { mb.started = true; Call(mb, "Start"); }
            foreach (var mb in snapshot)
                if (!mb.destroyed && mb.started && mb.isActiveAndEnabled) Call(mb, "Update");
            RunInvokes();
            Coroutines.Step(false);
            foreach (var mb in snapshot)
                if (!mb.destroyed && mb.started && mb.isActiveAndEnabled) Call(mb, "LateUpdate");
            Coroutines.Step(true);
            Frame.RaiseEndOfFrame();
            for (int i = delayedDestroys.Count - 1; i >= 0; i--)
                if (delayedDestroys[i].at <= Time.time) { QueueDestroy(delayedDestroys[i].obj); delayedDestroys.RemoveAt(i); }
            FlushDestroys();
        }

        /// <summary>As in Unity, an object destroyed before its first frame (in Awake) never starts.</summary>
        static bool IsBeingDestroyed(Component c)
        {
            for (var t = c.transform; t != null; t = t.parent) if (destroyQueue.Contains(t.gameObject)) return true;
            return destroyQueue.Contains(c);
        }

        internal static void DestroyAfter(Object o, float delay) { delayedDestroys.Add((o, Time.time + delay)); }
        internal static void QueueDestroy(Object o) { if (!destroyQueue.Contains(o)) destroyQueue.Add(o); }

        internal static void FlushDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                var o = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                if (!o.destroyed) DestroyNow(o);
            }
        }

        /// <summary>
        /// A Transform passed here destroys its whole GameObject in this stub. Unity differs: it
        /// refuses to destroy a Transform component, logs an error and leaves the object in place.
        /// </summary>
        internal static void DestroyNow(Object o)
        {
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList()) DestroyComponent(c);
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                roots.Remove(go);
                go.destroyed = true;
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c)
            {
                DestroyComponent(c);
                c.gameObject?.components.Remove(c);
            }
            else o.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                CancelInvoke(mb, null);
                Deactivate(mb);
                if (mb.awoken) Call(mb, "OnDestroy");
                behaviours.Remove(mb);
            }
            c.destroyed = true;
        }

        /// <summary>Sends an application message (OnApplicationPause, OnApplicationFocus, OnApplicationQuit) to every live behaviour.</summary>
        public static void SendApplicationMessage(string name, object arg = null)
        {
            foreach (var mb in behaviours.ToList()) if (!mb.destroyed && mb.awoken) Call(mb, name, arg);
        }

        // ---- Invoke ----

        internal static void AddInvoke(MonoBehaviour mb, string method, float delay)
        {
            invokes.Add(new Invocation { target = mb, method = method, at = Time.time + delay });
        }
        internal static void CancelInvoke(MonoBehaviour mb, string method)
        {
            invokes.RemoveAll(i => i.target == (object)mb && (method == null || i.method == method));
        }
        static void RunInvokes()
        {
            foreach (var inv in invokes.ToList())
            {
                if (inv.at > Time.time || !invokes.Contains(inv)) continue;
                if (inv.target.destroyed) { invokes.Remove(inv); continue; }
                invokes.Remove(inv);
                Call(inv.target, inv.method);
            }
        }

        /// <summary>Destroys every object and clears all engine state, for a fresh start in the same process.</summary>
        public static void Reset()
        {
            foreach (var r in roots.ToList()) if (!r.destroyed) DestroyNow(r);
            roots.Clear(); behaviours.Clear(); destroyQueue.Clear(); delayedDestroys.Clear(); invokes.Clear();
            Exceptions.Clear();
            Coroutines.Clear();
            Frame.Clear();
            Time.Reset();
            Input.Reset();
            PlayerPrefs.Reload();
        }
    }

    /// <summary>Frame-level hooks for the plugin replacements (tweens) that run on simulated time.</summary>
    public static class Frame
    {
        static readonly List<Action> later = new List<Action>();
        public static event Action EndOfFrame;

        /// <summary>Runs an answer at the end of this frame, as an SDK's callback arrives; an
        /// answer given from inside another runs a frame later.</summary>
        public static void Later(Action answer) { later.Add(answer); }

        internal static void RaiseEndOfFrame()
        {
            EndOfFrame?.Invoke();
            var now = later.ToList();
            later.Clear();
            foreach (var answer in now)
            {
                try { answer(); }
                catch (Exception ex) { Runtime.Report(ex); }
            }
        }

        /// <summary>Raised when the engine is cleared for a fresh start: the SDK stand-ins drop
        /// what a new process would not hold (a signed-in user, an initialized SDK).</summary>
        public static event Action Cleared;

        internal static void Clear()
        {
            later.Clear();
            Cleared?.Invoke();
        }
    }
}
