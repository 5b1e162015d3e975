// Stand-in for Unity's profiling API (Unity.Profiling, UnityEngine.Profiling); not the engine. There
// is no profiler: markers measure nothing, recorders are never valid, memory sizes are 0.
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string m_Name;

        ProfilerCategory(string name) { m_Name = name; }

        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Render => new ProfilerCategory("Render");

        public override string ToString() => m_Name ?? string.Empty;
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        WrapAroundWhenCapacityReached = 8,
        SumAllSamplesInFrame = 16,
        Default = 24,
    }

    public struct ProfilerMarker
    {
        readonly string m_Name;

        public ProfilerMarker(string name) { m_Name = name; }

        public AutoScope Auto() => new AutoScope();

        public struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }

    public struct ProfilerRecorder
    {
        /// <summary>
        /// Ignores the category, stat name, capacity and options and records nothing, whereas
        /// Unity's StartNew starts recording the named counter at once.
        /// </summary>
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => new ProfilerRecorder();

        public bool Valid => false;
        public int Count => 0;
        public long LastValue => 0;

        public void Dispose() { }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetRuntimeMemorySizeLong(Object o) => 0;
    }
}
