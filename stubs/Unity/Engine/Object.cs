// Stands in for the Unity engine (UnityEngine.Object, EntityId, ScriptableObject); it is not the engine.
// Destroyed objects compare equal to null; destruction, lookup and cloning live in EngineCore/Cloner.
using System;
using System.Globalization;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;

        [NonSerialized] internal int m_InstanceId;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal bool m_DestroyQueued;
        [NonSerialized] string m_Name;
        [NonSerialized] HideFlags m_HideFlags;

        public Object() { EnsureId(); }

        internal void EnsureId()
        {
            // Ids here count up from 1 in creation order and are never negative. Unity gives
            // objects created at run time negative instance ids.
            if (m_InstanceId == 0) m_InstanceId = Interlocked.Increment(ref s_NextId);
        }

        public string name
        {
            get => GetNameCore();
            set => SetNameCore(value);
        }

        internal virtual string GetNameCore() => m_Name ?? string.Empty;
        internal virtual void SetNameCore(string value) { m_Name = value; }

        public HideFlags hideFlags
        {
            get => m_HideFlags;
            set => m_HideFlags = value;
        }

        public EntityId GetEntityId() => new EntityId(m_InstanceId);

        internal static bool IsNull(Object o) => (object)o == null || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (Object)other;
        }

        public override int GetHashCode() => m_InstanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => EngineCore.Destroy(obj);

        public static void DestroyImmediate(Object obj) => EngineCore.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target) => EngineCore.DontDestroyOnLoad(target);

        public static T FindAnyObjectByType<T>() where T : Object => EngineCore.FindFirst<T>();

        public static T[] FindObjectsByType<T>() where T : Object => EngineCore.FindAll<T>();

        public static T Instantiate<T>(T original) where T : Object =>
            (T)Cloner.Instantiate(original, null, false, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Cloner.Instantiate(original, parent, true, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Instantiate(original, parent, true, worldPositionStays);
    }

    public struct EntityId
    {
        readonly int m_Value;

        internal EntityId(int value) { m_Value = value; }

        public override string ToString() => m_Value.ToString(CultureInfo.InvariantCulture);
    }

    public class ScriptableObject : Object
    {
    }
}
