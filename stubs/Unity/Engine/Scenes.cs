// Stands in for the Unity engine's scene management (UnityEngine.SceneManagement); it is not the engine.
// Engine scenes are not written: loading a scene creates the named, empty scene, lets a registered
// builder (StandInPlayer.SceneBuilders) populate it, wakes what was built, then raises sceneLoaded.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    internal sealed class SceneData
    {
        internal readonly int handle;
        internal readonly string name;
        internal bool isLoaded;
        internal bool unloading;
        internal readonly List<GameObject> roots = new List<GameObject>();

        internal SceneData(int handle, string name) { this.handle = handle; this.name = name; }
    }

    internal static class Scenes
    {
        static int s_NextHandle;
        static readonly Dictionary<int, SceneData> s_ByHandle = new Dictionary<int, SceneData>();
        internal static readonly List<SceneData> s_Loaded = new List<SceneData>();
        internal static SceneData s_Active;
        internal static SceneData s_Loading;
        static SceneData s_DontDestroy;
        static List<GameObject> s_HookCreated;

        internal static SceneData Get(int handle) => handle != 0 && s_ByHandle.TryGetValue(handle, out SceneData s) ? s : null;

        internal static SceneData DontDestroyOnLoadScene
        {
            get
            {
                if (s_DontDestroy == null)
                {
                    s_DontDestroy = new SceneData(++s_NextHandle, "DontDestroyOnLoad") { isLoaded = true };
                    s_ByHandle[s_DontDestroy.handle] = s_DontDestroy;
                }
                return s_DontDestroy;
            }
        }

        // Where a new GameObject goes: the scene being built, else the active scene.
        internal static SceneData CreationScene()
        {
            if (s_Loading != null) return s_Loading;
            if (s_Active == null)
            {
                s_Active = Create("Untitled");
                s_Active.isLoaded = true;
            }
            return s_Active;
        }

        internal static void AddNewRoot(GameObject go)
        {
            SceneData scene = CreationScene();
            go.m_Scene = scene;
            scene.roots.Add(go);
            if (s_Loading != null) s_HookCreated?.Add(go);
        }

        internal static void SetSceneRecursive(GameObject go, SceneData scene)
        {
            go.m_Scene = scene;
            foreach (Transform child in go.m_Transform.m_Children)
                if (child.m_GameObject != null) SetSceneRecursive(child.m_GameObject, scene);
        }

        internal static IEnumerable<GameObject> AllRoots()
        {
            var result = new List<GameObject>();
            foreach (SceneData s in s_Loaded) result.AddRange(s.roots);
            if (s_DontDestroy != null) result.AddRange(s_DontDestroy.roots);
            return result;
        }

        static SceneData Create(string name)
        {
            var scene = new SceneData(++s_NextHandle, name);
            s_ByHandle[scene.handle] = scene;
            s_Loaded.Add(scene);
            return scene;
        }

        internal static bool InBuild(string name)
        {
            if (string.IsNullOrEmpty(name) || StandInPlayer.BuildScenes == null) return false;
            foreach (string entry in StandInPlayer.BuildScenes)
                if (string.Equals(entry, name, StringComparison.Ordinal)) return true;
            return false;
        }

        // The first scene of a run: created empty and active; Boot runs the hooks around FinishLoad.
        internal static SceneData BeginFirst(string name)
        {
            SceneData scene = Create(name);
            s_Active = scene;
            return scene;
        }

        // Loads a scene now (the asynchronous callers run this on a later frame).
        internal static SceneData LoadNow(string name, SceneManagement.LoadSceneMode mode)
        {
            SceneData scene;
            if (mode == SceneManagement.LoadSceneMode.Single)
            {
                var previous = new List<SceneData>(s_Loaded);
                scene = Create(name);
                s_Active = scene;
                foreach (SceneData old in previous) UnloadNow(old);
            }
            else scene = Create(name);
            FinishLoad(scene, mode);
            return scene;
        }

        internal static void FinishLoad(SceneData scene, SceneManagement.LoadSceneMode mode)
        {
            if (StandInPlayer.SceneBuilders.TryGetValue(scene.name, out Action<SceneManagement.Scene> build) && build != null)
            {
                SceneData previousLoading = s_Loading;
                List<GameObject> previousCreated = s_HookCreated;
                var created = new List<GameObject>();
                s_Loading = scene;
                s_HookCreated = created;
                try { build(new SceneManagement.Scene(scene.handle)); }
                catch (Exception e) { Debug.LogException(e); }
                finally
                {
                    s_Loading = previousLoading;
                    s_HookCreated = previousCreated;
                }
                var roots = new List<GameObject>(scene.roots);
                foreach (GameObject go in created)
                {
                    if (go.m_Destroyed) continue;
                    Transform t = go.m_Transform;
                    while (t.m_Parent != null) t = t.m_Parent;
                    if (!roots.Contains(t.m_GameObject)) roots.Add(t.m_GameObject);
                }
                EngineCore.AwakeLoaded(roots);
            }
            scene.isLoaded = true;
            SceneManagement.SceneManager.RaiseSceneLoaded(new SceneManagement.Scene(scene.handle), mode);
        }

        internal static void UnloadNow(SceneData scene)
        {
            if (!s_Loaded.Remove(scene)) return;
            if (s_Active == scene) s_Active = s_Loaded.Count > 0 ? s_Loaded[0] : null;
            foreach (GameObject root in scene.roots.ToArray()) EngineCore.DestroyNow(root);
            scene.roots.Clear();
            scene.isLoaded = false;
            s_ByHandle.Remove(scene.handle);
        }

        internal static void Reset()
        {
            s_ByHandle.Clear();
            s_Loaded.Clear();
            s_Active = null;
            s_Loading = null;
            s_DontDestroy = null;
            s_HookCreated = null;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        internal int handle => m_Handle;
        internal SceneData Data => Scenes.Get(m_Handle);

        public string name => Data?.name;
        public bool isLoaded => Data != null && Data.isLoaded;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects() => Data != null ? Data.roots.ToArray() : Array.Empty<GameObject>();

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name ?? "(invalid scene)";
    }

    public class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// With no active scene this returns the default Scene, whose handle 0 never resolves, so
        /// IsValid is false; a running Unity player always has an active scene.
        /// </summary>
        public static Scene GetActiveScene() => Scenes.s_Active != null ? new Scene(Scenes.s_Active.handle) : default(Scene);

        public static bool SetActiveScene(Scene scene)
        {
            SceneData data = scene.Data;
            if (data == null || !data.isLoaded || !Scenes.s_Loaded.Contains(data)) return false;
            Scenes.s_Active = data;
            return true;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // Only an exact, ordinal match with a name listed in StandInPlayer.BuildScenes passes
            // here, while Unity also accepts a scene's path.
            if (!Scenes.InBuild(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var operation = new AsyncOperation();
            // The whole load runs as one scheduled action at the start of the next frame, and the
            // operation is marked done only after that action: the builder, Awake and sceneLoaded
            // all happen before m_Done is set, whereas Unity may spread a load over several
            // frames.
            StandInPlayer.Schedule(() =>
            {
                Scenes.LoadNow(sceneName, mode);
                operation.m_Done = true;
            });
            return operation;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData data = scene.Data;
            if (data == null || !data.isLoaded || !Scenes.s_Loaded.Contains(data) || Scenes.s_Loaded.Count < 2) return null;
            var operation = new AsyncOperation();
            if (data.unloading)
            {
                StandInPlayer.Schedule(() => operation.m_Done = true);
                return operation;
            }
            data.unloading = true;
            StandInPlayer.Schedule(() =>
            {
                Scenes.UnloadNow(data);
                operation.m_Done = true;
            });
            return operation;
        }

        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            UnityAction<Scene, LoadSceneMode> handlers = sceneLoaded;
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { ((UnityAction<Scene, LoadSceneMode>)handler)(scene, mode); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void ResetStandIn() { sceneLoaded = null; }
    }
}
