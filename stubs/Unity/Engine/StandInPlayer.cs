// Stands in for the Unity player (the host that boots the engine and drives frames); it is not the
// engine. Internal: the example start and the tests configure it, Boot it, then run frames.
//
// One frame: finish asynchronous operations requested in earlier frames (scene loads and unloads,
// Addressables, late Completed handlers), Start pass, Update, coroutines, Tick (DOTween), LateUpdate,
// end-of-frame destruction, then Application.Quit handling (OnApplicationQuit, PlayerPrefs.Save).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class StandInPlayer
    {
        static readonly List<KeyValuePair<int, Action>> s_Scheduled = new List<KeyValuePair<int, Action>>();
        static bool s_InFrame;
        static bool s_QuitRequested;
        static bool s_QuitHandled;
        static int s_ScreenWidth, s_ScreenHeight;

        // The client's packaged data folder that Resources and Addressables read.
        internal static string ResourcesRoot { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        // Application.persistentDataPath of the player; PlayerPrefs.txt lives here.
        internal static string PersistentDataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "PersistentData");

        // Scene names in the build settings (CanStreamedLevelBeLoaded, scene loads).
        internal static string[] BuildScenes { get; set; } = Array.Empty<string>();

        // Engine time runs this many times faster than the real clock (tests raise it to finish animations).
        internal static double ClockRate
        {
            get => Time.Rate;
            set => Time.Rate = value;
        }

        // Builds a scene's content when it loads, as the scene file would: objects created inside are put
        // into that scene and get Awake/OnEnable after the builder returns (in execution order), just before
        // sceneLoaded. Configuration: Boot does not clear it.
        internal static readonly Dictionary<string, Action<Scene>> SceneBuilders = new Dictionary<string, Action<Scene>>(StringComparer.Ordinal);

        // URLs passed to Application.OpenURL.
        internal static readonly List<string> OpenedUrls = new List<string>();

        // Raised once per frame after Update and coroutines, before LateUpdate (DOTween advances here).
        internal static event Action Tick;

        // Raised at the start of every Boot, before the engine state is cleared (for other stand-in resets).
        internal static event Action Resetting;

        internal static bool QuitRequested => s_QuitRequested;

        // Milliseconds Run() aims to spend per frame (it sleeps the rest).
        internal static int FrameMilliseconds { get; set; } = 16;

        internal static void Boot(string firstSceneName, params Assembly[] assemblies)
        {
            if (s_InFrame) throw new InvalidOperationException("Boot cannot run inside a frame.");
            RaiseSafely(Resetting);
            ResetEngine();

            var hooks = new List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>>();
            foreach (Assembly assembly in assemblies ?? Array.Empty<Assembly>())
                if (assembly != null) CollectHooks(assembly, hooks);

            SceneData first = Scenes.BeginFirst(firstSceneName);
            RunHooks(hooks, RuntimeInitializeLoadType.SubsystemRegistration);
            RunHooks(hooks, RuntimeInitializeLoadType.BeforeSceneLoad);
            Scenes.FinishLoad(first, LoadSceneMode.Single);
            RunHooks(hooks, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void ResetEngine()
        {
            EngineCore.ResetSilently();
            CoroutineRunner.Reset();
            Scenes.Reset();
            lock (s_Scheduled) s_Scheduled.Clear();
            SceneManager.ResetStandIn();
            Application.ResetStandIn();
            Resources.ResetStandIn();
            PlayerPrefs.ResetCache();
            lock (OpenedUrls) OpenedUrls.Clear();
            Time.Reset();
            s_QuitRequested = false;
            s_QuitHandled = false;
            s_ScreenWidth = Screen.width;
            s_ScreenHeight = Screen.height;
        }

        static void CollectHooks(Assembly assembly, List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>> hooks)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            foreach (Type type in types)
            {
                if (type == null || type.ContainsGenericParameters) continue;
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(false);
                    if (attribute == null || method.GetParameters().Length != 0 || method.ContainsGenericParameters) continue;
                    hooks.Add(new KeyValuePair<RuntimeInitializeLoadType, MethodInfo>(attribute.m_LoadType, method));
                }
            }
        }

        static void RunHooks(List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>> hooks, RuntimeInitializeLoadType when)
        {
            foreach (var hook in hooks)
            {
                if (hook.Key != when) continue;
                try { hook.Value.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Runs the action at the start of the next frame (work requested now completes on a later frame).
        internal static void Schedule(Action action)
        {
            lock (s_Scheduled) s_Scheduled.Add(new KeyValuePair<int, Action>(Time.frameCount, action));
        }

        static void RunScheduled()
        {
            List<Action> due = new List<Action>();
            lock (s_Scheduled)
            {
                int frame = Time.frameCount;
                for (int i = 0; i < s_Scheduled.Count; i++)
                    if (s_Scheduled[i].Key < frame) { due.Add(s_Scheduled[i].Value); s_Scheduled.RemoveAt(i); i--; }
            }
            foreach (Action action in due)
            {
                try { action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void RunFrame()
        {
            if (s_InFrame) throw new InvalidOperationException("RunFrame cannot run inside a frame.");
            s_InFrame = true;
            try
            {
                Time.BeginFrame();
                RunScheduled();
                CheckScreenSize();
                EngineCore.StartPass();
                EngineCore.UpdatePass(false);
                CoroutineRunner.ResumePass();
                RaiseSafely(Tick);
                EngineCore.UpdatePass(true);
                EngineCore.ProcessDestroyQueue();
                if (s_QuitRequested && !s_QuitHandled)
                {
                    s_QuitHandled = true;
                    EngineCore.SendApplicationQuit();
                    PlayerPrefs.Save();
                }
            }
            finally { s_InFrame = false; }
        }

        // Runs frames until the condition holds (checked before each frame), the real-time timeout passes
        // or the player quits; returns the condition's last value.
        internal static bool RunUntil(Func<bool> condition, float realSecondsTimeout)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                if (condition()) return true;
                if (clock.Elapsed.TotalSeconds >= realSecondsTimeout || s_QuitHandled) return condition();
                RunFrame();
                Thread.Sleep(1);
            }
        }

        // Runs frames at about FrameMilliseconds each until Application.Quit has been handled.
        internal static void Run()
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!s_QuitHandled)
            {
                double start = clock.Elapsed.TotalMilliseconds;
                RunFrame();
                int rest = (int)(FrameMilliseconds - (clock.Elapsed.TotalMilliseconds - start));
                Thread.Sleep(Math.Max(1, rest));
            }
        }

        internal static void RequestQuit() => s_QuitRequested = true;

        static void CheckScreenSize()
        {
            if (Screen.width == s_ScreenWidth && Screen.height == s_ScreenHeight) return;
            s_ScreenWidth = Screen.width;
            s_ScreenHeight = Screen.height;
            foreach (GameObject root in Scenes.AllRoots())
                if (root.m_Transform is RectTransform rt) rt.NotifyDimensions();
        }

        static void RaiseSafely(Action handlers)
        {
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { ((Action)handler)(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
