// Stands in for the Unity engine's object lifecycle; it is not the engine. Messages (Awake, OnEnable,
// Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit, OnRectTransformDimensionsChange)
// are found by reflection on the most-derived class first, cached per type, and ordered by
// [DefaultExecutionOrder]. An exception in one callback is logged and the rest go on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal sealed class ScriptInfo
    {
        static readonly Dictionary<Type, ScriptInfo> s_Cache = new Dictionary<Type, ScriptInfo>();

        internal int order;
        internal MethodInfo awake, onEnable, start, update, lateUpdate, onDisable, onDestroy, onApplicationQuit, onDimensionsChanged;

        internal static ScriptInfo Get(Type type)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(type, out ScriptInfo info)) return info;
                info = new ScriptInfo
                {
                    order = OrderOf(type),
                    awake = Find(type, "Awake"),
                    onEnable = Find(type, "OnEnable"),
                    start = Find(type, "Start"),
                    update = Find(type, "Update"),
                    lateUpdate = Find(type, "LateUpdate"),
                    onDisable = Find(type, "OnDisable"),
                    onDestroy = Find(type, "OnDestroy"),
                    onApplicationQuit = Find(type, "OnApplicationQuit"),
                    onDimensionsChanged = Find(type, "OnRectTransformDimensionsChange"),
                };
                s_Cache[type] = info;
                return info;
            }
        }

        internal static int OrderOf(Type type)
        {
            var attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            return attribute != null ? attribute.m_Order : 0;
        }

        // Any visibility, no parameters, most-derived declaration first; invoking it is a virtual call.
        static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (method != null && !method.IsGenericMethodDefinition) return method;
            }
            return null;
        }
    }

    internal static class EngineCore
    {
        static int s_Seq;
        static readonly List<MonoBehaviour> s_Updaters = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_LateUpdaters = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static bool s_ListsDirty;

        /// <summary>
        /// Scripts with equal execution order are ordered by creation sequence, so the order is
        /// fixed here, unlike Unity, which does not guarantee any order among scripts with the same
        /// execution order.
        /// </summary>
        static readonly Comparison<MonoBehaviour> s_ByOrder = (a, b) =>
        {
            int c = a.m_Info.order.CompareTo(b.m_Info.order);
            return c != 0 ? c : a.m_Seq.CompareTo(b.m_Seq);
        };

        // ---- calls ----

        internal static object Call(MonoBehaviour mb, MethodInfo method)
        {
            if (method == null) return null;
            try
            {
                return method.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        static void EnsureAwake(MonoBehaviour mb)
        {
            if (mb.m_Awoken) return;
            mb.m_Awoken = true;
            Call(mb, mb.m_Info.awake);
        }

        static void DoEnable(MonoBehaviour mb)
        {
            mb.m_EnabledState = true;
            if (!mb.m_Started && !mb.m_StartQueued)
            {
                mb.m_StartQueued = true;
                s_StartQueue.Add(mb);
            }
            Call(mb, mb.m_Info.onEnable);
        }

        static void DoDisable(MonoBehaviour mb)
        {
            mb.m_EnabledState = false;
            Call(mb, mb.m_Info.onDisable);
        }

        // ---- registration ----

        internal static void AttachNewTransform(GameObject go, bool rect)
        {
            Transform t = rect ? new RectTransform() : new Transform();
            t.m_GameObject = go;
            go.m_Transform = t;
            go.m_Components.Add(t);
            if (t is RectTransform rt) rt.RememberRect();
        }

        internal static void Register(MonoBehaviour mb)
        {
            mb.m_Seq = ++s_Seq;
            mb.m_Info = ScriptInfo.Get(mb.GetType());
            if (mb.m_Info.update != null) InsertSorted(s_Updaters, mb);
            if (mb.m_Info.lateUpdate != null) InsertSorted(s_LateUpdaters, mb);
        }

        static void InsertSorted(List<MonoBehaviour> list, MonoBehaviour mb)
        {
            int index = list.BinarySearch(mb, Comparer<MonoBehaviour>.Create(s_ByOrder));
            list.Insert(index < 0 ? ~index : index, mb);
        }

        internal static Component CreateComponent(GameObject go, Type type)
        {
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                c = (Component)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                c.EnsureId();
                if (c is Behaviour b) b.m_Enabled = true;
            }
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb) Register(mb);
            return c;
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (Object.IsNull(go) || type == null) return null;
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface || type.ContainsGenericParameters)
            {
                Debug.LogError("AddComponent asking for invalid type '" + type.Name + "'.");
                return null;
            }
            if (type == typeof(Transform)) return go.m_Transform;
            if (type == typeof(RectTransform)) return MakeRectTransform(go);

            foreach (RequireComponent require in (RequireComponent[])Attribute.GetCustomAttributes(type, typeof(RequireComponent), true))
                foreach (Type required in require.Types)
                {
                    if (required == null || required == type || go.GetComponent(required) != null) continue;
                    if (required == typeof(RectTransform)) MakeRectTransform(go);
                    else if (!required.IsAbstract && !required.IsInterface) AddComponent(go, required);
                }

            if (Attribute.IsDefined(type, typeof(DisallowMultipleComponent), true))
                foreach (Component existing in go.m_Components)
                    if (existing.GetType() == type)
                    {
                        Debug.LogWarning("The component " + type.Name + " can't be added to '" + go.name + "' because it already has one; the existing one is returned.");
                        return existing;
                    }

            Component c;
            try
            {
                c = CreateComponent(go, type);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
            if (c is MonoBehaviour mb) SyncComponent(mb);
            return c;
        }

        // Replaces a plain Transform by a RectTransform, keeping parent, children, sibling place and local values.
        internal static RectTransform MakeRectTransform(GameObject go)
        {
            if (go.m_Transform is RectTransform existing) return existing;
            Transform old = go.m_Transform;
            var rt = new RectTransform { m_GameObject = go };
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_AnchoredPosition = new Vector2(old.m_LocalPosition.x, old.m_LocalPosition.y);
            rt.m_LocalPosition = new Vector3(0f, 0f, old.m_LocalPosition.z);
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null)
            {
                int index = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[index] = rt;
            }
            rt.m_Children = old.m_Children;
            foreach (Transform child in rt.m_Children) child.m_Parent = rt;
            old.m_Children = new List<Transform>();
            old.m_Parent = null;
            int slot = go.m_Components.IndexOf(old);
            go.m_Components[slot] = rt;
            go.m_Transform = rt;
            old.m_Destroyed = true;
            rt.RememberRect();
            return rt;
        }

        // ---- activation ----

        static bool Deferred(GameObject go) => Scenes.s_Loading != null && go.m_Scene == Scenes.s_Loading;

        internal static void SyncComponent(MonoBehaviour mb)
        {
            GameObject go = mb.m_GameObject;
            if (go == null || mb.m_Destroyed) return;
            if (go.activeInHierarchy)
            {
                if (Deferred(go)) return;
                EnsureAwake(mb);
                if (mb.m_Destroyed || !go.activeInHierarchy) return;
                if (mb.m_Enabled && !mb.m_EnabledState) DoEnable(mb);
            }
            else
            {
                if (mb.m_EnabledState) DoDisable(mb);
                CoroutineRunner.StopAll(mb);
            }
        }

        // Brings every behaviour under go in line with its activeInHierarchy (parents before children).
        internal static void SyncHierarchy(GameObject go)
        {
            if (go == null || go.m_Destroyed) return;
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && ReferenceEquals(mb.m_GameObject, go)) SyncComponent(mb);
            Transform t = go.m_Transform;
            foreach (Transform child in t.m_Children.ToArray())
                if (ReferenceEquals(child.m_Parent, go.m_Transform) && child.m_GameObject != null) SyncHierarchy(child.m_GameObject);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || mb.m_Destroyed || mb.m_GameObject == null || !mb.m_Awoken) return;
            if (mb.m_Enabled && !mb.m_EnabledState && mb.m_GameObject.activeInHierarchy) DoEnable(mb);
            else if (!mb.m_Enabled && mb.m_EnabledState) DoDisable(mb);
        }

        // Awake/OnEnable for objects built into a loading scene, in execution order, as a scene load does.
        internal static void AwakeLoaded(List<GameObject> roots)
        {
            var scripts = new List<MonoBehaviour>();
            var seen = new HashSet<GameObject>();
            foreach (GameObject root in roots) CollectScripts(root, scripts, seen);
            scripts.Sort(s_ByOrder);
            foreach (MonoBehaviour mb in scripts) SyncComponent(mb);
        }

        static void CollectScripts(GameObject go, List<MonoBehaviour> scripts, HashSet<GameObject> seen)
        {
            if (go == null || go.m_Destroyed || !seen.Add(go)) return;
            foreach (Component c in go.m_Components)
                if (c is MonoBehaviour mb) scripts.Add(mb);
            foreach (Transform child in go.m_Transform.m_Children) CollectScripts(child.m_GameObject, scripts, seen);
        }

        internal static void SendDimensionsChanged(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && mb.m_Info.onDimensionsChanged != null && mb.m_EnabledState && !mb.m_Destroyed)
                    Call(mb, mb.m_Info.onDimensionsChanged);
        }

        // ---- frame passes ----

        internal static void StartPass()
        {
            for (int round = 0; round < 64 && s_StartQueue.Count > 0; round++)
            {
                MonoBehaviour[] batch = s_StartQueue.ToArray();
                s_StartQueue.Clear();
                Array.Sort(batch, s_ByOrder);
                foreach (MonoBehaviour mb in batch)
                {
                    mb.m_StartQueued = false;
                    if (mb.m_Destroyed || mb.m_Started || !mb.m_EnabledState) continue;
                    mb.m_Started = true;
                    if (Call(mb, mb.m_Info.start) is IEnumerator routine) mb.StartCoroutine(routine);
                }
            }
        }

        internal static void UpdatePass(bool late)
        {
            foreach (MonoBehaviour mb in (late ? s_LateUpdaters : s_Updaters).ToArray())
                if (!mb.m_Destroyed && mb.m_Started && mb.m_EnabledState)
                    Call(mb, late ? mb.m_Info.lateUpdate : mb.m_Info.update);
        }

        internal static void SendApplicationQuit()
        {
            foreach (GameObject root in Scenes.AllRoots())
            {
                var scripts = new List<MonoBehaviour>();
                CollectScripts(root, scripts, new HashSet<GameObject>());
                foreach (MonoBehaviour mb in scripts)
                    if (mb.m_Info.onApplicationQuit != null && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
                        Call(mb, mb.m_Info.onApplicationQuit);
            }
        }

        // ---- destruction ----

        internal static void Destroy(Object obj)
        {
            if (Object.IsNull(obj) || obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            s_DestroyQueue.Add(obj);
        }

        internal static void ProcessDestroyQueue()
        {
            for (int round = 0; round < 64 && s_DestroyQueue.Count > 0; round++)
            {
                Object[] batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object obj in batch) DestroyNow(obj);
            }
            if (s_ListsDirty)
            {
                s_ListsDirty = false;
                s_Updaters.RemoveAll(m => m.m_Destroyed);
                s_LateUpdaters.RemoveAll(m => m.m_Destroyed);
                s_StartQueue.RemoveAll(m => m.m_Destroyed);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj)) return;
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Component c) DestroyComponent(c);
            else obj.m_Destroyed = true;
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed || go.m_Destroying) return;
            var all = new List<GameObject>();
            CollectTree(go, all);
            foreach (GameObject g in all) g.m_Destroying = true;
            foreach (GameObject g in all)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_Destroyed)
                    {
                        if (mb.m_EnabledState) DoDisable(mb);
                        CoroutineRunner.StopAll(mb);
                    }
            foreach (GameObject g in all)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed)
                        Call(mb, mb.m_Info.onDestroy);
            go.m_Transform.Detach();
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components)
                {
                    c.m_Destroyed = true;
                    if (c is MonoBehaviour mb) { mb.m_EnabledState = false; CoroutineRunner.StopAll(mb); }
                }
                g.m_Destroyed = true;
            }
            s_ListsDirty = true;
        }

        static void CollectTree(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform child in go.m_Transform.m_Children)
                if (child.m_GameObject != null) CollectTree(child.m_GameObject, all);
        }

        static void DestroyComponent(Component c)
        {
            if (c is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (c is MonoBehaviour mb)
            {
                if (mb.m_EnabledState) DoDisable(mb);
                CoroutineRunner.StopAll(mb);
                if (mb.m_Awoken) Call(mb, mb.m_Info.onDestroy);
                mb.m_EnabledState = false;
            }
            if (c.m_GameObject != null) c.m_GameObject.m_Components.Remove(c);
            c.m_Destroyed = true;
            s_ListsDirty = true;
        }

        // Marks everything destroyed without running any callback (between runs of the host).
        internal static void ResetSilently()
        {
            foreach (GameObject root in Scenes.AllRoots()) MarkDestroyed(root);
            s_Updaters.Clear();
            s_LateUpdaters.Clear();
            s_StartQueue.Clear();
            foreach (Object obj in s_DestroyQueue) obj.m_Destroyed = true;
            s_DestroyQueue.Clear();
            s_ListsDirty = false;
        }

        static void MarkDestroyed(GameObject go)
        {
            go.m_Destroyed = true;
            foreach (Component c in go.m_Components)
            {
                c.m_Destroyed = true;
                if (c is MonoBehaviour mb) { mb.m_EnabledState = false; mb.m_Coroutines = null; }
            }
            foreach (Transform child in go.m_Transform.m_Children)
                if (child.m_GameObject != null) MarkDestroyed(child.m_GameObject);
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (Object.IsNull(go)) return;
            if (go.m_Transform.m_Parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            SceneData ddol = Scenes.DontDestroyOnLoadScene;
            if (go.m_Scene == ddol) return;
            go.m_Scene?.roots.Remove(go);
            ddol.roots.Add(go);
            Scenes.SetSceneRecursive(go, ddol);
        }

        // ---- lookups ----

        internal static T FirstInChildren<T>(GameObject go, bool includeInactive)
        {
            if (go == null) return default(T);
            if (!includeInactive && !go.activeInHierarchy) return default(T);
            return FirstBelow<T>(go, includeInactive);
        }

        static T FirstBelow<T>(GameObject go, bool includeInactive)
        {
            foreach (Component c in go.m_Components)
                if (c is T t) return t;
            foreach (Transform child in go.m_Transform.m_Children)
            {
                GameObject g = child.m_GameObject;
                if (g == null || (!includeInactive && !g.m_ActiveSelf)) continue;
                T found = FirstBelow<T>(g, includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }

        internal static T[] AllInChildren<T>(GameObject go, bool includeInactive)
        {
            var list = new List<T>();
            if (go != null && (includeInactive || go.activeInHierarchy)) CollectBelow(go, includeInactive, list);
            return list.ToArray();
        }

        static void CollectBelow<T>(GameObject go, bool includeInactive, List<T> list)
        {
            foreach (Component c in go.m_Components)
                if (c is T t) list.Add(t);
            foreach (Transform child in go.m_Transform.m_Children)
            {
                GameObject g = child.m_GameObject;
                if (g != null && (includeInactive || g.m_ActiveSelf)) CollectBelow(g, includeInactive, list);
            }
        }

        internal static T FirstInParent<T>(GameObject go, bool includeInactive)
        {
            for (Transform t = go != null ? go.m_Transform : null; t != null; t = t.m_Parent)
            {
                GameObject g = t.m_GameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.m_Components)
                    if (c is T found) return found;
            }
            return default(T);
        }

        internal static T[] AllInParent<T>(GameObject go, bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = go != null ? go.m_Transform : null; t != null; t = t.m_Parent)
            {
                GameObject g = t.m_GameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g.m_Components)
                    if (c is T found) list.Add(found);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Only scene hierarchies reached from Scenes.AllRoots are walked, so an Object outside any
        /// hierarchy, such as a ScriptableObject, is never found. Unity's object search covers
        /// every loaded object of the type.
        /// </summary>
        internal static T FindFirst<T>() where T : Object
        {
            foreach (GameObject root in Scenes.AllRoots())
            {
                T found = FindActive<T>(root, null);
                if (found != null) return found;
            }
            return null;
        }

        internal static T[] FindAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (GameObject root in Scenes.AllRoots()) FindActive(root, list);
            return list.ToArray();
        }

        static T FindActive<T>(GameObject go, List<T> all) where T : Object
        {
            if (go.m_Destroyed || !go.m_ActiveSelf) return null;
            if (go is T self)
            {
                if (all == null) return self;
                all.Add(self);
            }
            foreach (Component c in go.m_Components)
                if (c is T t && !c.m_Destroyed)
                {
                    if (all == null) return t;
                    all.Add(t);
                }
            foreach (Transform child in go.m_Transform.m_Children)
            {
                if (child.m_GameObject == null) continue;
                T found = FindActive(child.m_GameObject, all);
                if (found != null && all == null) return found;
            }
            return null;
        }
    }
}
