// Stand-in for DOTween (DG.Tweening) as the client uses it. Not DOTween's code: a small tween engine
// advanced once per frame by the engine stand-in's StandInPlayer.Tick with Time.unscaledDeltaTime.
// Tweens start on the first tick after they are created; nested tweens are driven by their sequence.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening.Plugins.Options
{
    public interface IPlugOptions { }
    public struct FloatOptions : IPlugOptions { }
    public struct VectorOptions : IPlugOptions { }
    public struct NoOptions : IPlugOptions { }
    public struct Vector3ArrayOptions : IPlugOptions { }
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    public abstract class ABSSequentiable
    {
        internal ABSSequentiable() { }
    }

    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct, IPlugOptions
    {
        private readonly DOGetter<T1> getter;
        private readonly DOSetter<T1> setter;
        private readonly T2 endValue;
        private readonly Func<T1, T2, float, T1> evaluate;
        private T1 startValue;

        internal TweenerCore(DOGetter<T1> getter, DOSetter<T1> setter, T2 endValue, float duration, Func<T1, T2, float, T1> evaluate)
        {
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.duration = Math.Max(0f, duration);
            this.evaluate = evaluate;
        }

        // The start value is read when the tween first plays (for a nested tween: when its sequence reaches it).
        internal override void Startup() { startValue = getter(); }

        internal override void Apply(float eased) { setter(evaluate(startValue, endValue, eased)); }
    }
}

namespace DG.Tweening
{
    public delegate void TweenCallback();
    public delegate void TweenCallback<in T>(T value);

    /// <summary>
    /// Holds only some of DOTween's eases, at DOTween's own numbers; Evaluate treats any other
    /// value as OutQuad.
    /// </summary>
    public enum Ease { Linear = 1, InSine = 2, OutSine = 3, InOutSine = 4, InQuad = 5, OutQuad = 6, OutCubic = 9, OutBack = 27 }

    // Restart (0) is the default loop type.
    public enum LoopType { Yoyo = 1 }

    public abstract class Tween : ABSSequentiable
    {
        internal float duration;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal TweenCallback onComplete;
        internal TweenCallback onUpdate;
        internal object target;
        internal GameObject link;
        internal bool hasLink;
        internal bool isIndependentUpdate;
        internal Sequence parent;
        internal bool started, completed, killed;
        internal float elapsed;

        internal Tween() { }

        internal float FullDuration => loops < 0 ? float.PositiveInfinity : duration * Math.Max(1, loops);

        internal virtual void Startup() { }

        // Shows the tween at a time within one loop (0..duration).
        internal abstract void Render(float local);

        // Moves the tween to a time on its whole timeline (loops included); fires OnUpdate, and
        // OnComplete once when the end is reached.
        internal void Goto(float time)
        {
            if (killed) return;
            if (!started) { started = true; Startup(); }
            float full = FullDuration;
            elapsed = Math.Max(0f, Math.Min(time, full));
            float local = 0f;
            if (duration > 0f)
            {
                int loop = (int)Math.Floor(elapsed / duration);
                float t = elapsed - loop * duration;
                if (!float.IsInfinity(full) && elapsed >= full) { loop = Math.Max(1, loops) - 1; t = duration; }
                local = loopType == LoopType.Yoyo && loop % 2 == 1 ? duration - t : t;
            }
            Render(local);
            if (killed) return;
            Call(onUpdate);
            if (!completed && elapsed >= full)
            {
                completed = true;
                Call(onComplete);
            }
        }

        internal virtual void MarkKilled() { killed = true; }

        // A callback's exception is logged and the tween goes on, as DOTween's safe mode does.
        internal static void Call(TweenCallback callback)
        {
            if (callback == null) return;
            try { callback(); }
            catch (Exception e) { Debug.LogWarning("DOTween: an error inside a tween callback was caught: " + e); }
        }

        internal static float Evaluate(Ease ease, float t)
        {
            const float halfPi = (float)(Math.PI / 2);
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - (float)Math.Cos(t * halfPi);
                case Ease.OutSine: return (float)Math.Sin(t * halfPi);
                case Ease.InOutSine: return -0.5f * ((float)Math.Cos(Math.PI * t) - 1f);
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return -t * (t - 2f);
                case Ease.OutCubic: { float u = t - 1f; return u * u * u + 1f; }
                case Ease.OutBack: { const float s = 1.70158f; float u = t - 1f; return u * u * ((s + 1f) * u + s) + 1f; }
                default: return -t * (t - 2f);
            }
        }
    }

    public abstract class Tweener : Tween
    {
        internal Tweener() { }

        internal abstract void Apply(float eased);

        internal override void Render(float local)
        {
            float p = duration > 0f ? local / duration : 1f;
            Apply(Evaluate(ease, p));
        }
    }

    public sealed class Sequence : Tween
    {
        private sealed class Item
        {
            internal float at;
            internal Tween tween;
            internal TweenCallback callback;
            internal bool fired;
        }

        private readonly List<Item> items = new List<Item>();
        private float lastStart;
        private float explicitEnd;
        private float position = -1f;

        internal Sequence() { ease = Ease.Linear; }

        internal void Add(float at, Tween tween)
        {
            if (tween == null || tween == this || tween.parent != null || tween.killed) return;
            tween.parent = this;
            TweenManager.Detach(tween);
            Insert(new Item { at = Math.Max(0f, at), tween = tween });
        }

        internal void AddCallback(float at, TweenCallback callback)
        {
            explicitEnd = Math.Max(explicitEnd, at);
            Insert(new Item { at = Math.Max(0f, at), callback = callback });
        }

        internal void AddInterval(float interval)
        {
            lastStart = duration;
            explicitEnd = Math.Max(explicitEnd, duration + Math.Max(0f, interval));
            Recalculate();
        }

        internal float LastStart => lastStart;

        private void Insert(Item item)
        {
            int index = items.Count;
            while (index > 0 && items[index - 1].at > item.at) index--;
            items.Insert(index, item);
            lastStart = item.at;
            Recalculate();
        }

        // The total duration is the latest end of the children, callbacks and intervals.
        private void Recalculate()
        {
            float end = explicitEnd;
            foreach (var item in items)
                if (item.tween != null) end = Math.Max(end, item.at + item.tween.FullDuration);
            duration = float.IsInfinity(end) ? 0f : end;
        }

        internal override void Startup() { Recalculate(); }

        internal override void Render(float local)
        {
            if (ease != Ease.Linear && duration > 0f) local = Evaluate(ease, local / duration) * duration;
            if (local < position)
            {
                // A new loop: callbacks fire again and children play again.
                foreach (var item in items)
                {
                    item.fired = false;
                    if (item.tween != null) { item.tween.completed = false; }
                }
                position = -1f;
            }
            float previous = position;
            position = local;
            foreach (var item in items.ToArray())
            {
                if (killed) return;
                if (item.callback != null)
                {
                    if (!item.fired && local >= item.at)
                    {
                        item.fired = true;
                        Call(item.callback);
                    }
                    continue;
                }
                var tween = item.tween;
                if (tween.killed || local < item.at) continue;
                if (tween.completed && previous >= item.at + tween.FullDuration) continue;
                tween.Goto(local - item.at);
            }
        }

        internal override void MarkKilled()
        {
            base.MarkKilled();
            foreach (var item in items) item.tween?.MarkKilled();
        }
    }

    // Runs the top-level tweens once per frame from the engine stand-in's tick.
    internal static class TweenManager
    {
        private static readonly List<Tween> running = new List<Tween>();

        internal static int ActiveCount => running.FindAll(t => !t.killed).Count;

        internal static T Add<T>(T tween) where T : Tween
        {
            // Re-subscribing every time keeps exactly one subscription even if the host reset the events.
            StandInPlayer.Tick -= Update;
            StandInPlayer.Tick += Update;
            StandInPlayer.Resetting -= Reset;
            StandInPlayer.Resetting += Reset;
            running.Add(tween);
            return tween;
        }

        internal static void Detach(Tween tween) { running.Remove(tween); }

        internal static void Update()
        {
            // Every top-level tween advances by unscaled frame time, so Time.timeScale never slows
            // it, whereas DOTween moves tweens not set to independent update by scaled time.
            float delta = Time.unscaledDeltaTime;
            foreach (var tween in running.ToArray())
            {
                if (tween.killed || tween.parent != null) continue;
                if (tween.hasLink && tween.link == null)
                {
                    tween.MarkKilled();
                    continue;
                }
                try { tween.Goto(tween.elapsed + delta); }
                catch (Exception e)
                {
                    Debug.LogWarning("DOTween: a tween's target or setter failed; the tween was killed: " + e);
                    tween.MarkKilled();
                }
                if (tween.completed) tween.MarkKilled();
            }
            running.RemoveAll(t => t.killed || t.parent != null);
        }

        // Kills every tween without callbacks (the host's reset between runs).
        internal static void Reset()
        {
            foreach (var tween in running) tween.MarkKilled();
            running.Clear();
        }
    }

    public class DOTween
    {
        private DOTween() { }

        public static TweenerCore<float, float, FloatOptions> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
            => TweenManager.Add(new TweenerCore<float, float, FloatOptions>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t));

        public static TweenerCore<Vector2, Vector2, VectorOptions> To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration)
            => TweenManager.Add(new TweenerCore<Vector2, Vector2, VectorOptions>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t));

        // Shakes away from the start along the direction with a decaying swing and ends back at the start.
        public static TweenerCore<Vector3, Vector3[], Vector3ArrayOptions> Punch(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 direction, float duration, int vibrato = 10, float elasticity = 1f)
        {
            int swings = Math.Max(1, vibrato);
            float back = Math.Max(0f, Math.Min(1f, elasticity));
            var tween = TweenManager.Add(new TweenerCore<Vector3, Vector3[], Vector3ArrayOptions>(getter, setter, new[] { direction }, duration,
                (start, punch, t) =>
                {
                    if (t <= 0f || t >= 1f) return start;
                    float swing = (float)Math.Sin(t * swings * Math.PI) * (1f - t);
                    if (swing < 0f) swing *= back;
                    return start + punch[0] * swing;
                }));
            tween.ease = Ease.Linear;
            return tween;
        }

        public static Sequence Sequence() => TweenManager.Add(new Sequence());
    }

    public static class DOVirtual
    {
        public static Tweener Float(float from, float to, float duration, TweenCallback<float> onVirtualUpdate)
        {
            float value = from;
            return TweenManager.Add(new TweenerCore<float, float, FloatOptions>(() => value, x =>
            {
                value = x;
                if (onVirtualUpdate != null) Tween.Call(() => onVirtualUpdate(x));
            }, to, duration, (a, b, t) => a + (b - a) * t));
        }
    }

    public static class ShortcutExtensions
    {
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, Vector3 endValue, float duration)
        {
            var tween = TweenManager.Add(new TweenerCore<Vector3, Vector3, VectorOptions>(() => target.localScale, x => target.localScale = x,
                endValue, duration, (a, b, t) => a + (b - a) * t));
            tween.target = target;
            return tween;
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, float endValue, float duration)
            => DOScale(target, new Vector3(endValue, endValue, endValue), duration);

        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            var tween = DOTween.Punch(() => target.localScale, x => target.localScale = x, punch, duration, vibrato, elasticity);
            tween.target = target;
            return tween;
        }

        public static TweenerCore<Quaternion, Quaternion, NoOptions> DOLocalRotateQuaternion(this Transform target, Quaternion endValue, float duration)
        {
            var tween = TweenManager.Add(new TweenerCore<Quaternion, Quaternion, NoOptions>(() => target.localRotation, x => target.localRotation = x,
                endValue, duration, Slerp));
            tween.target = target;
            return tween;
        }

        // Spherical interpolation, unclamped so that overshooting eases carry on past the end.
        internal static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            double dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            double sign = 1;
            if (dot < 0) { dot = -dot; sign = -1; }
            double wa, wb;
            if (dot > 0.9995)
            {
                wa = 1 - t;
                wb = t * sign;
            }
            else
            {
                double theta = Math.Acos(Math.Min(1, dot)), sin = Math.Sin(theta);
                wa = Math.Sin((1 - t) * theta) / sin;
                wb = Math.Sin(t * theta) / sin * sign;
            }
            double x = wa * a.x + wb * b.x, y = wa * a.y + wb * b.y, z = wa * a.z + wb * b.z, w = wa * a.w + wb * b.w;
            double length = Math.Sqrt(x * x + y * y + z * z + w * w);
            if (length < 1e-9) return b;
            return new Quaternion((float)(x / length), (float)(y / length), (float)(z / length), (float)(w / length));
        }
    }

    public static class TweenExtensions
    {
        public static bool IsActive(this Tween t) => t != null && !t.killed;

        // complete = true jumps to the end first (firing OnComplete). Nested tweens are controlled by
        // their sequence and are not killed on their own.
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || t.killed || t.parent != null) return;
            if (complete && !t.completed && !float.IsInfinity(t.FullDuration))
            {
                try { t.Goto(t.FullDuration); }
                catch (Exception e) { Debug.LogWarning("DOTween: a tween's target or setter failed while completing: " + e); }
            }
            t.MarkKilled();
        }
    }

    public static class TweenSettingsExtensions
    {
        public static Sequence Append(this Sequence s, Tween t) { s?.Add(s.duration, t); return s; }
        public static Sequence Join(this Sequence s, Tween t) { s?.Add(s.LastStart, t); return s; }
        public static Sequence Insert(this Sequence s, float atPosition, Tween t) { s?.Add(atPosition, t); return s; }
        public static Sequence AppendCallback(this Sequence s, TweenCallback callback) { s?.AddCallback(s.duration, callback); return s; }
        public static Sequence InsertCallback(this Sequence s, float atPosition, TweenCallback callback) { s?.AddCallback(atPosition, callback); return s; }
        public static Sequence AppendInterval(this Sequence s, float interval) { s?.AddInterval(interval); return s; }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { if (t != null) t.onComplete = action; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { if (t != null) t.onUpdate = action; return t; }
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { if (t != null) t.ease = ease; return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { if (t != null) t.target = target; return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { if (t != null) t.isIndependentUpdate = isIndependentUpdate; return t; }

        // The tween is killed when the GameObject is destroyed.
        public static T SetLink<T>(this T t, GameObject gameObject) where T : Tween
        {
            if (t != null) { t.link = gameObject; t.hasLink = !ReferenceEquals(gameObject, null); }
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            if (t != null && !t.started) { t.loops = loops == 0 ? 1 : loops; t.loopType = loopType; }
            return t;
        }
    }
}
