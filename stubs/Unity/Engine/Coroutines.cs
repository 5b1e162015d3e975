// Stands in for the Unity engine's coroutines (Coroutine, YieldInstruction, CustomYieldInstruction,
// WaitForSecondsRealtime, AsyncOperation); it is not the engine. A routine runs at once to its first
// yield; null or an unknown value resumes it on the next frame (after Update); a nested IEnumerator
// runs as a nested coroutine; a Coroutine, AsyncOperation or CustomYieldInstruction is waited for.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool finished;
        internal bool inStep;
        internal int waitKind;              // 0 running, 1 next frame, 2 condition, 3 another coroutine
        internal int waitFrame;
        internal Func<bool> condition;
        internal Coroutine waitingOn;
        internal List<Coroutine> waiters;

        internal Coroutine() { }
    }

    /// <summary>
    /// This does not implement IEnumerator, unlike Unity's version, whose MoveNext returns
    /// keepWaiting. CoroutineRunner recognises it by its type instead.
    /// </summary>
    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_Seconds;
        double m_Until = -1;

        public WaitForSecondsRealtime(float time) { m_Seconds = time; }

        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.realtimeSinceStartupAsDouble + m_Seconds;
                // Once the time has passed, m_Until is never cleared, so yielding the same
                // instance again does not wait. Unity's version resets itself when its wait ends,
                // so it can be reused.
                return Time.realtimeSinceStartupAsDouble < m_Until;
            }
        }
    }

    /// <summary>
    /// Only isDone is offered, unlike Unity's AsyncOperation, which also has progress, priority,
    /// allowSceneActivation and the completed event.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool m_Done;

        internal AsyncOperation() { }

        public bool isDone => IsDoneCore;

        internal virtual bool IsDoneCore => m_Done;
    }

    internal static class CoroutineRunner
    {
        const int NextFrame = 1, Condition = 2, Other = 3;
        static readonly List<Coroutine> s_All = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (Object.IsNull(owner) || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + (owner != null ? owner.name : "") + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, routine = routine };
            (owner.m_Coroutines ??= new List<Coroutine>()).Add(co);
            s_All.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            if (co.finished || co.inStep) return;
            co.inStep = true;
            try
            {
                for (int immediate = 0; ; immediate++)
                {
                    co.waitKind = 0;
                    co.condition = null;
                    co.waitingOn = null;
                    object current;
                    try
                    {
                        if (!co.routine.MoveNext()) { Finish(co, false); return; }
                        current = co.routine.Current;
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        Finish(co, false);
                        return;
                    }
                    if (co.finished) return;
                    if (current == null || immediate > 10000) { WaitFrame(co); return; }
                    switch (current)
                    {
                        case Coroutine other:
                            if (other.finished) continue;
                            WaitOn(co, other);
                            return;
                        case IEnumerator nested:
                            Coroutine child = StartNested(co.owner, nested);
                            if (child.finished) continue;
                            WaitOn(co, child);
                            return;
                        case CustomYieldInstruction custom:
                            if (!custom.keepWaiting) continue;
                            co.waitKind = Condition;
                            co.condition = () => !custom.keepWaiting;
                            return;
                        case AsyncOperation operation:
                            if (operation.isDone) continue;
                            co.waitKind = Condition;
                            co.condition = () => operation.isDone;
                            return;
                        default:
                            WaitFrame(co);
                            return;
                    }
                }
            }
            finally { co.inStep = false; }
        }

        static Coroutine StartNested(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            (owner.m_Coroutines ??= new List<Coroutine>()).Add(co);
            s_All.Add(co);
            Step(co);
            return co;
        }

        static void WaitFrame(Coroutine co)
        {
            co.waitKind = NextFrame;
            co.waitFrame = Time.frameCount;
        }

        static void WaitOn(Coroutine co, Coroutine other)
        {
            co.waitKind = Other;
            co.waitingOn = other;
            (other.waiters ??= new List<Coroutine>()).Add(co);
        }

        static void Finish(Coroutine co, bool stopped)
        {
            if (co.finished) return;
            co.finished = true;
            co.owner?.m_Coroutines?.Remove(co);
            if (co.waiters == null) return;
            foreach (Coroutine waiter in co.waiters.ToArray())
            {
                if (waiter.finished || !ReferenceEquals(waiter.waitingOn, co)) continue;
                waiter.waitingOn = null;
                if (stopped)
                {
                    // Resumes in the next coroutine pass rather than inside the Stop call.
                    waiter.waitKind = Condition;
                    waiter.condition = () => true;
                }
                else Step(waiter);
            }
        }

        internal static void Stop(Coroutine co) => Finish(co, true);

        internal static void StopAll(MonoBehaviour owner)
        {
            List<Coroutine> list = owner?.m_Coroutines;
            if (list == null || list.Count == 0) return;
            foreach (Coroutine co in list.ToArray()) co.finished = true;
            foreach (Coroutine co in list.ToArray())
            {
                co.finished = false;
                Finish(co, true);
            }
            list.Clear();
        }

        // After Update: resume routines whose wait is over (those started this frame wait for the next).
        internal static void ResumePass()
        {
            Coroutine[] snapshot = s_All.ToArray();
            foreach (Coroutine co in snapshot)
            {
                if (co.finished || co.inStep) continue;
                MonoBehaviour owner = co.owner;
                if (Object.IsNull(owner) || !owner.m_GameObject.activeInHierarchy)
                {
                    Finish(co, true);
                    continue;
                }
                if (co.waitKind == NextFrame)
                {
                    if (co.waitFrame < Time.frameCount) Step(co);
                }
                else if (co.waitKind == Condition)
                {
                    bool ready;
                    try { ready = co.condition(); }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        Finish(co, false);
                        continue;
                    }
                    if (ready) Step(co);
                }
            }
            s_All.RemoveAll(c => c.finished);
        }

        internal static void Reset()
        {
            foreach (Coroutine co in s_All) co.finished = true;
            s_All.Clear();
        }
    }
}
