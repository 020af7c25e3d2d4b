// Stand-in replacement for the HOTween tween library (written for this project): Tweener (named
// float, Vector2, Vector3 and Color fields or properties of an object, eased) and Sequence.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Holoville.HOTween.Core;

namespace Holoville.HOTween
{
    public class Tweener : ABSTweenComponent
    {
        internal readonly object target;
        readonly float duration, delay;
        readonly bool isFrom;
        readonly EaseType ease;
        readonly TweenDelegate.TweenCallback onStart;
        readonly List<PropTween> props = new List<PropTween>();
        bool initialized, started;

        internal Tweener(object target, float duration, TweenParms p, bool isFrom)
        {
            this.target = target;
            this.duration = duration;
            this.isFrom = isFrom;
            delay = p.delay;
            ease = p.ease;
            onStart = p.onStart;
            onComplete = p.onComplete;
            updateType = p.updateType;
            foreach (var (name, value, relative) in p.props)
            {
                var prop = PropTween.Create(target, name, value, relative);
                if (prop != null) props.Add(prop);
            }
            // A From tween shows its start value at once, also during its delay.
            if (isFrom && !TargetDestroyed) Init();
        }

        internal override float Length { get { return delay + duration; } }
        internal override bool TargetDestroyed { get { return target is UnityEngine.Object o && o == null; } }

        void Init()
        {
            initialized = true;
            foreach (var p in props) p.Init(target, isFrom);
        }

        internal override bool GoTo(double time)
        {
            if (time < delay) return false;
            if (!initialized) Init();
            if (!started) { started = true; HOTween.Invoke(onStart); if (isKilled) return true; }
            double local = time - delay;
            float t = duration > 0f ? (float)Math.Min(1.0, local / duration) : 1f;
            float e = Ease(ease, t);
            foreach (var p in props) p.Apply(target, e);
            if (local < duration) return false;
            isComplete = true;
            HOTween.Invoke(onComplete);
            return true;
        }

        static float Ease(EaseType type, float t)
        {
            const float c1 = 1.70158f, c3 = c1 + 1f;
            switch (type)
            {
                case EaseType.Linear: return t;
                case EaseType.EaseOutSine: return (float)Math.Sin(t * Math.PI / 2);
                case EaseType.EaseOutQuad: return 1f - (1f - t) * (1f - t);
                case EaseType.EaseInOutQuad: return t < 0.5f ? 2f * t * t : 1f - (2f - 2f * t) * (2f - 2f * t) / 2f;
                case EaseType.EaseInBack: return c3 * t * t * t - c1 * t * t;
                case EaseType.EaseOutBack: { float u = t - 1f; return 1f + c3 * u * u * u + c1 * u * u; }
                // Ease types not listed above fall back to linear in this stub, unlike HOTween,
                // which gives each of its ease types its own curve.
                default: return t;
            }
        }

        /// <summary>One tweened member, its values held as 1 to 4 floats.</summary>
        sealed class PropTween
        {
            enum Kind { Float, Vector2, Vector3, Color }
            Func<object, object> get;
            Action<object, object> set;
            Kind kind;
            object value;
            bool relative;
            float[] from, to;

            internal static PropTween Create(object target, string name, object value, bool relative)
            {
                var p = new PropTween { value = value, relative = relative };
                Type memberType = null;
                for (var type = target?.GetType(); type != null && memberType == null; type = type.BaseType)
                {
                    const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                    var prop = type.GetProperty(name, flags);
                    var field = type.GetField(name, flags);
                    if (prop != null && prop.CanRead && prop.CanWrite) { memberType = prop.PropertyType; p.get = prop.GetValue; p.set = prop.SetValue; }
                    else if (field != null) { memberType = field.FieldType; p.get = field.GetValue; p.set = field.SetValue; }
                }
                // Only float, Vector2, Vector3 and Color members are tweened in this stub. A
                // member of any other type, or a missing one, is dropped with a warning. HOTween
                // also tweens other types, such as int, Quaternion and Rect, through its plugins.
                if (memberType == typeof(float)) p.kind = Kind.Float;
                else if (memberType == typeof(Vector2)) p.kind = Kind.Vector2;
                else if (memberType == typeof(Vector3)) p.kind = Kind.Vector3;
                else if (memberType == typeof(Color)) p.kind = Kind.Color;
                else
                {
                    Debug.LogWarning("HOTween: " + (target == null ? "null target" : target.GetType().Name) + " has no tweenable public member '" + name + "'");
                    return null;
                }
                return p;
            }

            internal void Init(object target, bool isFrom)
            {
                var current = ToFloats(get(target));
                var given = ToFloats(value);
                if (relative) for (int i = 0; i < given.Length; i++) given[i] += current[i];
                from = isFrom ? given : current;
                to = isFrom ? current : given;
                if (isFrom) Apply(target, 0f);
            }

            internal void Apply(object target, float e)
            {
                var v = new float[from.Length];
                for (int i = 0; i < v.Length; i++) v[i] = from[i] + (to[i] - from[i]) * e;
                switch (kind)
                {
                    case Kind.Float: set(target, v[0]); break;
                    case Kind.Vector2: set(target, new Vector2(v[0], v[1])); break;
                    case Kind.Vector3: set(target, new Vector3(v[0], v[1], v[2])); break;
                    default: set(target, new Color(v[0], v[1], v[2], v[3])); break;
                }
            }

            float[] ToFloats(object v)
            {
                switch (kind)
                {
                    case Kind.Float: return new[] { Convert.ToSingle(v) };
                    case Kind.Vector2: return v is Vector3 a ? new[] { a.x, a.y } : new[] { ((Vector2)v).x, ((Vector2)v).y };
                    case Kind.Vector3: return v is Vector2 b ? new[] { b.x, b.y, 0f } : new[] { ((Vector3)v).x, ((Vector3)v).y, ((Vector3)v).z };
                    default: { var c = (Color)v; return new[] { c.r, c.g, c.b, c.a }; }
                }
            }
        }
    }

    /// <summary>A timeline of tweens and callbacks; it runs once Play is called.</summary>
    public class Sequence : ABSTweenComponent
    {
        sealed class Item { public float time; public ABSTweenComponent tween; public TweenDelegate.TweenCallback callback; public bool done; }
        readonly List<Item> items = new List<Item>();
        float duration;

        internal override float Length { get { return duration; } }

        /// <summary>Each of these returns the sequence's new duration.</summary>
        public float AppendInterval(float interval) { duration += interval; return duration; }
        public float Append(IHOTweenComponent tween) { return Insert(duration, tween); }
        public float AppendCallback(TweenDelegate.TweenCallback callback) { return InsertCallback(duration, callback); }

        public float Insert(float time, IHOTweenComponent tween)
        {
            var c = (ABSTweenComponent)tween;
            HOTween.Remove(c);
            c.inSequence = true;
            Add(new Item { time = time, tween = c });
            duration = Math.Max(duration, time + c.Length);
            return duration;
        }

        public float InsertCallback(float time, TweenDelegate.TweenCallback callback)
        {
            Add(new Item { time = time, callback = callback });
            duration = Math.Max(duration, time);
            return duration;
        }

        // Kept sorted by start time, equal times in insertion order.
        void Add(Item item)
        {
            int i = items.Count;
            while (i > 0 && items[i - 1].time > item.time) i--;
            items.Insert(i, item);
        }

        internal int KillChildren(object target)
        {
            int n = 0;
            foreach (var it in items)
                if (!it.done && it.tween is Tweener tw && ReferenceEquals(tw.target, target)) { it.tween.isKilled = it.done = true; n++; }
            return n;
        }

        internal override bool GoTo(double time)
        {
            for (int i = 0; i < items.Count && !isKilled; i++)
            {
                var it = items[i];
                if (time < it.time) break;
                if (it.done) continue;
                if (it.callback != null) { it.done = true; HOTween.Invoke(it.callback); }
                else if (it.tween.isKilled || it.tween.TargetDestroyed) it.done = true;
                else it.done = HOTween.Run(it.tween, time - it.time);
            }
            if (isKilled) return true;
            if (time < duration) return false;
            isComplete = true;
            HOTween.Invoke(onComplete);
            return true;
        }
    }
}
