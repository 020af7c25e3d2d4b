// Stand-in replacement for the HOTween tween library (written for this project): the HOTween
// entry points, TweenParms, the enums and callback delegate, stepped once per simulated frame.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using Holoville.HOTween.Core;

namespace Holoville.HOTween.Core
{
    public static class TweenDelegate
    {
        public delegate void TweenCallback();
    }
}

namespace Holoville.HOTween
{
    /// <summary>
    /// HOTween offers many more eases, such as the Cubic, Expo, Elastic and Bounce families and
    /// AnimationCurve; only these six exist here.
    /// </summary>
    public enum EaseType { Linear, EaseOutSine, EaseOutQuad, EaseInOutQuad, EaseInBack, EaseOutBack }

    /// <summary>
    /// HOTween also has LateUpdate and FixedUpdate; here the type only chooses between scaled and
    /// unscaled delta time.
    /// </summary>
    public enum UpdateType { Update, TimeScaleIndependentUpdate }

    /// <summary>
    /// This interface is empty here, whereas HOTween's declares playback members such as Play,
    /// Pause and Kill.
    /// </summary>
    public interface IHOTweenComponent
    {
    }

    /// <summary>Fluent description of a tween: properties, ease, delay, callbacks, time source.</summary>
    public class TweenParms
    {
        internal readonly List<(string name, object value, bool relative)> props = new List<(string, object, bool)>();
        internal EaseType ease = EaseType.EaseOutQuad;
        internal float delay;
        internal TweenDelegate.TweenCallback onStart, onComplete;
        internal Holoville.HOTween.UpdateType updateType = Holoville.HOTween.UpdateType.Update;

        public TweenParms Prop(string propName, object endValue) { return Prop(propName, endValue, false); }
        public TweenParms Prop(string propName, object endValue, bool isRelative) { props.Add((propName, endValue, isRelative)); return this; }
        public TweenParms Ease(EaseType easeType) { ease = easeType; return this; }
        public TweenParms Delay(float seconds) { delay = seconds; return this; }
        public TweenParms OnStart(TweenDelegate.TweenCallback callback) { onStart = callback; return this; }
        public TweenParms OnComplete(TweenDelegate.TweenCallback callback) { onComplete = callback; return this; }
        public TweenParms UpdateType(UpdateType type) { updateType = type; return this; }
    }

    /// <summary>Base of Tweener and Sequence: a clock advanced by the manager or by its sequence.</summary>
    public abstract class ABSTweenComponent : IHOTweenComponent
    {
        internal TweenDelegate.TweenCallback onComplete;
        internal UpdateType updateType;
        internal bool isKilled, isComplete, inSequence;
        double elapsed;

        public void Play() { if (!isKilled && !isComplete && !inSequence) HOTween.Add(this); }
        public void Kill() { isKilled = true; HOTween.Remove(this); }

        internal bool Advance(float dt) { elapsed += dt; return GoTo(elapsed); }
        /// <summary>Sets the state at this time since the start; true once complete.</summary>
        internal abstract bool GoTo(double time);
        internal abstract float Length { get; }
        internal virtual bool TargetDestroyed { get { return false; } }
    }

    public static class HOTween
    {
        static readonly List<ABSTweenComponent> tweens = new List<ABSTweenComponent>();
        static bool subscribed;
        static int lastFrame;

        public static Tweener To(object target, float duration, string propName, object endValue) { return To(target, duration, propName, endValue, false); }
        public static Tweener To(object target, float duration, string propName, object endValue, bool isRelative) { return To(target, duration, new TweenParms().Prop(propName, endValue, isRelative)); }
        public static Tweener To(object target, float duration, string propName, object endValue, bool isRelative, EaseType easeType, float delay)
        { return To(target, duration, new TweenParms().Prop(propName, endValue, isRelative).Ease(easeType).Delay(delay)); }
        public static Tweener To(object target, float duration, TweenParms parms) { return Start(new Tweener(target, duration, parms, false)); }

        public static Tweener From(object target, float duration, string propName, object fromValue) { return From(target, duration, propName, fromValue, false); }
        public static Tweener From(object target, float duration, string propName, object fromValue, bool isRelative) { return From(target, duration, new TweenParms().Prop(propName, fromValue, isRelative)); }
        public static Tweener From(object target, float duration, string propName, object fromValue, bool isRelative, EaseType easeType, float delay)
        { return From(target, duration, new TweenParms().Prop(propName, fromValue, isRelative).Ease(easeType).Delay(delay)); }
        public static Tweener From(object target, float duration, TweenParms parms) { return Start(new Tweener(target, duration, parms, true)); }

        /// <summary>Kills every tween and sequence; no callbacks run.</summary>
        public static int Kill()
        {
            var all = tweens.ToArray();
            tweens.Clear();
            foreach (var c in all) c.isKilled = true;
            return all.Length;
        }

        /// <summary>Kills the tweens of this target, also inside sequences; no callbacks run.</summary>
        public static int Kill(object target)
        {
            int n = 0;
            foreach (var c in tweens.ToArray())
            {
                if (c is Tweener tw && ReferenceEquals(tw.target, target)) { c.Kill(); n++; }
                else if (c is Sequence s) n += s.KillChildren(target);
            }
            return n;
        }

        /// <summary>Sends the tweens of this target to their end, running their callbacks.</summary>
        public static int Complete(object target)
        {
            int n = 0;
            foreach (var c in tweens.ToArray())
            {
                if (!(c is Tweener tw) || !ReferenceEquals(tw.target, target) || c.isKilled || !tweens.Contains(c)) continue;
                Remove(c);
                n++;
                if (!c.TargetDestroyed) Run(c, double.MaxValue);
            }
            return n;
        }

        static Tweener Start(Tweener t) { Add(t); return t; }

        internal static void Add(ABSTweenComponent c)
        {
            CheckReset();
            if (!subscribed) { Frame.EndOfFrame += Step; subscribed = true; }
            if (!tweens.Contains(c)) tweens.Add(c);
        }

        internal static void Remove(ABSTweenComponent c) { tweens.Remove(c); }

        // Runtime.Reset sets Time.frameCount back to 0: tweens of the previous run are dropped.
        static void CheckReset()
        {
            if (Time.frameCount < lastFrame) Kill();
            lastFrame = Time.frameCount;
        }

        /// <summary>
        /// Every tween steps once at the end of the simulated frame, whatever its update type,
        /// whereas HOTween steps it in Update, LateUpdate or FixedUpdate as chosen.
        /// </summary>
        static void Step()
        {
            CheckReset();
            foreach (var c in tweens.ToArray())
            {
                if (c.isKilled || !tweens.Contains(c)) continue;
                if (c.TargetDestroyed) { c.Kill(); continue; }
                float dt = c.updateType == UpdateType.TimeScaleIndependentUpdate ? Time.unscaledDeltaTime : Time.deltaTime;
                bool done;
                try { done = c.Advance(dt); }
                catch (Exception ex) { Report(ex); done = true; }
                if (done) Remove(c);
            }
        }

        /// <summary>Moves a component to a time; a failure is reported and ends it.</summary>
        internal static bool Run(ABSTweenComponent c, double time)
        {
            try { return c.GoTo(time); }
            catch (Exception ex) { Report(ex); return true; }
        }

        internal static void Invoke(TweenDelegate.TweenCallback callback)
        {
            if (callback == null) return;
            try { callback(); }
            catch (Exception ex) { Report(ex); }
        }

        static void Report(Exception ex)
        {
            if (ex is TargetInvocationException tie && tie.InnerException != null) ex = tie.InnerException;
            Runtime.Report(ex);
        }
    }
}
