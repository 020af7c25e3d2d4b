// Stand-in for Unity's coroutine scheduler and yield instructions (written for this project):
// StartCoroutine runs to the first yield at once; the rest resume on simulated frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal float waitUntil;
        internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting { get { return Time.realtimeSinceStartup < until; } }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting { get { return !predicate(); } }
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting { get { return predicate(); } }
    }
}

namespace UnityEngine.StandIn
{
    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            var co = new Coroutine { owner = owner, root = routine };
            co.stack.Push(routine);
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                co.done = true;
                return co;
            }
            running.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in running.Where(c => c.owner == (object)owner && (c.root == routine || c.stack.Contains(routine))).ToList()) Finish(co);
        }
        internal static void Stop(MonoBehaviour owner, Coroutine co)
        {
            if (co != null && co.owner == (object)owner) Finish(co);
        }
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in running.Where(c => c.owner == (object)owner).ToList()) Finish(co);
        }
        internal static void Clear() { running.Clear(); }
        static void Finish(Coroutine co) { co.done = true; running.Remove(co); }

        /// <summary>Resumes each coroutine whose wait is over: the end-of-frame pass takes only WaitForEndOfFrame.</summary>
        internal static void Step(bool endOfFrame)
        {
            foreach (var co in running.ToList())
            {
                if (co.done) continue;
                if (endOfFrame != co.waitingOn is WaitForEndOfFrame) continue;
                if (IsWaiting(co)) continue;
                Advance(co);
            }
        }

        static bool IsWaiting(Coroutine co)
        {
            switch (co.waitingOn)
            {
                case null: return false;
                case WaitForSeconds _: return Time.time < co.waitUntil;
                case Coroutine other: return !other.done;
                case CustomYieldInstruction cy: return cy.keepWaiting;
                case AsyncOperation op: return !op.isDone;
                // WaitForFixedUpdate falls here and resumes on the next ordinary step, whereas
                // Unity holds it until after the next fixed-update pass.
                default: return false;
            }
        }

        static void Advance(Coroutine co)
        {
            co.waitingOn = null;
            while (co.stack.Count > 0)
            {
                if (co.done || co.owner.destroyed) { Finish(co); return; }
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Runtime.Report(ex); Finish(co); return; }
                if (co.done) return;
                if (!moved) { co.stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator nested && !(cur is CustomYieldInstruction)) { co.stack.Push(nested); continue; }
                co.waitingOn = cur;
                if (cur is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
                return;
            }
            Finish(co);
        }
    }
}
