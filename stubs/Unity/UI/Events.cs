// Stand-in for UnityEngine.Events (UnityEvent and UnityAction) as the client uses them. Not Unity's code:
// runtime listeners only; persistent (inspector) calls are not modelled.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        // Runtime listeners are not serialized, so Instantiate does not copy them (as in Unity).
        [NonSerialized] private List<Delegate> calls;

        public void RemoveAllListeners() { calls?.Clear(); }

        internal int ListenerCount => calls == null ? 0 : calls.Count;

        internal void AddCall(Delegate call)
        {
            if (call == null) return;
            (calls ??= new List<Delegate>()).Add(call);
        }

        internal void RemoveCall(Delegate call)
        {
            if (call != null) calls?.RemoveAll(c => c.Equals(call));
        }

        // Listeners run in the order they were added; one that throws is logged (as Unity logs an
        // exception) and the rest still run.
        internal void InvokeCalls(Action<Delegate> invoke)
        {
            if (calls == null || calls.Count == 0) return;
            foreach (var call in calls.ToArray())
            {
                try { invoke(call); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        internal void Invoke() => InvokeCalls(c => ((UnityAction)c)());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        internal void Invoke(T0 arg0) => InvokeCalls(c => ((UnityAction<T0>)c)(arg0));
    }
}
