// Stands in for the Unity engine (GameObject, Component, Behaviour, MonoBehaviour); it is not the engine.
// The lifecycle (Awake, OnEnable, Start, Update, OnDisable, OnDestroy) is driven by EngineCore.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal int m_Layer;
        [NonSerialized] internal string m_Tag = "Untagged";
        [NonSerialized] internal SceneData m_Scene;
        [NonSerialized] internal bool m_Destroying;

        public GameObject(string name) : this(name, (Type[])null) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name ?? string.Empty;
            EngineCore.AttachNewTransform(this, false);
            Scenes.AddNewRoot(this);
            if (components != null)
                foreach (Type type in components)
                    if (type != null) EngineCore.AddComponent(this, type);
        }

        // For clones: no scene and no lifecycle until the cloner places the hierarchy.
        internal GameObject(string name, bool rect)
        {
            this.name = name ?? string.Empty;
            EngineCore.AttachNewTransform(this, rect);
        }

        public Transform transform => m_Transform;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (t.m_GameObject == null || !t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public int layer
        {
            get => m_Layer;
            set => m_Layer = value;
        }

        public string tag
        {
            get => m_Tag;
            set => m_Tag = value ?? "Untagged";
        }

        internal Scene scene => m_Scene != null ? new Scene(m_Scene.handle) : default(Scene);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            if (before != activeInHierarchy) EngineCore.SyncHierarchy(this);
        }

        public T AddComponent<T>() where T : Component => (T)EngineCore.AddComponent(this, typeof(T));

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T t) return t;
            return default(T);
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        internal Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => EngineCore.FirstInChildren<T>(this, includeInactive);

        public T GetComponentInParent<T>() => EngineCore.FirstInParent<T>(this, false);

        public T[] GetComponentsInChildren<T>() => EngineCore.AllInChildren<T>(this, false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => EngineCore.AllInChildren<T>(this, includeInactive);
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject != null ? m_GameObject.m_Transform : null;

        internal override string GetNameCore() => m_GameObject != null ? m_GameObject.name : base.GetNameCore();

        internal override void SetNameCore(string value)
        {
            if (m_GameObject != null) m_GameObject.name = value;
            else base.SetNameCore(value);
        }

        public T GetComponent<T>() => m_GameObject != null ? m_GameObject.GetComponent<T>() : default(T);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => EngineCore.FirstInChildren<T>(m_GameObject, false);

        public T GetComponentInChildren<T>(bool includeInactive) => EngineCore.FirstInChildren<T>(m_GameObject, includeInactive);

        public T GetComponentInParent<T>() => EngineCore.FirstInParent<T>(m_GameObject, false);

        public T[] GetComponentsInChildren<T>() => EngineCore.AllInChildren<T>(m_GameObject, false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => EngineCore.AllInChildren<T>(m_GameObject, includeInactive);

        public T[] GetComponentsInParent<T>() => EngineCore.AllInParent<T>(m_GameObject, false);
    }

    public class Behaviour : Component
    {
        // Serialized (copied by Instantiate), as Unity's enabled flag is.
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                EngineCore.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled
        {
            get
            {
                if (this is MonoBehaviour mb) return mb.m_EnabledState;
                return m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_EnabledState;
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal bool m_StartQueued;
        [NonSerialized] internal int m_Seq;
        [NonSerialized] internal ScriptInfo m_Info;
        [NonSerialized] internal List<Coroutine> m_Coroutines;

        public Coroutine StartCoroutine(IEnumerator routine) => CoroutineRunner.Start(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this) CoroutineRunner.Stop(routine);
        }

        public void StopAllCoroutines() => CoroutineRunner.StopAll(this);
    }
}
