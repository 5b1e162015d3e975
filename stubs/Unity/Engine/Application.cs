// Stands in for the Unity engine (Application, Time, Debug, the runtime attributes and enums); it is
// not the engine. Time follows a real clock since the player booted, multiplied by the host's clock rate.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        LinuxPlayer = 13,
        WebGLPlayer = 17,
    }

    public enum ThreadPriority
    {
        Low = 0,
        BelowNormal = 1,
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1,
        SubsystemRegistration = 4,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        internal readonly RuntimeInitializeLoadType m_LoadType;

        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }

        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { m_LoadType = loadType; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        internal readonly int m_Order;

        public DefaultExecutionOrder(int order) { m_Order = order; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] Types;

        public RequireComponent(Type requiredComponent) { Types = new[] { requiredComponent }; }

        public RequireComponent(Type requiredComponent, Type requiredComponent2) { Types = new[] { requiredComponent, requiredComponent2 }; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    public static class Application
    {
        public delegate void LowMemoryCallback();

        static ThreadPriority s_Priority = ThreadPriority.BelowNormal;

        public static string absoluteURL => string.Empty;

        public static ThreadPriority backgroundLoadingPriority
        {
            get => s_Priority;
            set => s_Priority = value;
        }

        /// <summary>
        /// Both are fixed here, isEditor false and isPlaying true, unlike Unity, where isEditor is
        /// true inside the Editor and isPlaying is false in Edit Mode.
        /// </summary>
        public static bool isEditor => false;

        public static bool isPlaying => true;

        /// <summary>
        /// This is always LinuxPlayer, whatever the host, unlike Unity, which reports the platform
        /// the player runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        public static string unityVersion => "6000.2.0f1";

        /// <summary>
        /// This event is raised only through RaiseLowMemory and never by real memory pressure,
        /// unlike Unity, where the operating system's low-memory warning on mobile players raises
        /// it.
        /// </summary>
        public static event LowMemoryCallback lowMemory;

        public static bool CanStreamedLevelBeLoaded(string levelName) => Scenes.InBuild(levelName);

        /// <summary>
        /// The URL is only recorded in StandInPlayer.OpenedUrls, under that list's lock, unlike
        /// Unity, which hands the URL to the system to open.
        /// </summary>
        public static void OpenURL(string url)
        {
            lock (StandInPlayer.OpenedUrls) StandInPlayer.OpenedUrls.Add(url);
        }

        public static void Quit() => StandInPlayer.RequestQuit();

        internal static void RaiseLowMemory() => lowMemory?.Invoke();

        internal static void ResetStandIn()
        {
            lowMemory = null;
            s_Priority = ThreadPriority.BelowNormal;
        }
    }

    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_BaseReal;       // clock seconds at the last rebase
        static double s_BaseVirtual;    // engine seconds at the last rebase
        static double s_Rate = 1.0;
        static int s_FrameCount;
        static double s_FrameTime;
        static double s_Delta;

        internal static double Now
        {
            get
            {
                lock (s_Clock) return s_BaseVirtual + (s_Clock.Elapsed.TotalSeconds - s_BaseReal) * s_Rate;
            }
        }

        public static int frameCount => s_FrameCount;

        public static float realtimeSinceStartup => (float)Now;

        public static double realtimeSinceStartupAsDouble => Now;

        public static float unscaledDeltaTime => (float)s_Delta;

        public static float unscaledTime => (float)s_FrameTime;

        internal static double Rate
        {
            get => s_Rate;
            set
            {
                if (!(value > 0)) throw new ArgumentOutOfRangeException(nameof(value), "The clock rate must be positive.");
                lock (s_Clock)
                {
                    double now = s_BaseVirtual + (s_Clock.Elapsed.TotalSeconds - s_BaseReal) * s_Rate;
                    s_BaseReal = s_Clock.Elapsed.TotalSeconds;
                    s_BaseVirtual = now;
                    s_Rate = value;
                }
            }
        }

        internal static void BeginFrame()
        {
            double now = Now;
            s_FrameCount++;
            s_Delta = s_FrameCount == 1 ? Math.Min(now, 1.0 / 60.0) : Math.Max(0.0, now - s_FrameTime);
            s_FrameTime = now;
        }

        internal static void Reset()
        {
            lock (s_Clock)
            {
                s_BaseReal = s_Clock.Elapsed.TotalSeconds;
                s_BaseVirtual = 0;
            }
            s_FrameCount = 0;
            s_FrameTime = 0;
            s_Delta = 0;
        }
    }

    public static class Debug
    {
        // Every message the stand-in prints: kind ("Log", "Warning", "Error", "Exception") and text.
        internal static event Action<string, string> Logged;

        /// <summary>
        /// This is always true, unlike Unity, where a non-development player build gives false.
        /// </summary>
        public static bool isDebugBuild => true;

        public static void LogError(object message) => Write("Error", Text(message));

        public static void LogWarning(object message) => Write("Warning", Text(message));

        internal static void Log(object message) => Write("Log", Text(message));

        internal static void LogException(Exception exception) => Write("Exception", exception == null ? "Null" : exception.ToString());

        static string Text(object message) => message == null ? "Null" : message.ToString();

        static void Write(string kind, string text)
        {
            if (kind == "Log") Console.Out.WriteLine(text);
            else Console.Error.WriteLine(text);
            Action<string, string> logged = Logged;
            if (logged == null) return;
            try { logged(kind, text); }
            catch (Exception) { }
        }
    }
}
