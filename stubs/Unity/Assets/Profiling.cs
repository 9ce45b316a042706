// Stand-in for Unity.Profiling (Unity 6): there is no profiler here, so every recorder is invalid and reads zero.
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        private readonly string m_Name;

        private ProfilerCategory(string name)
        {
            m_Name = name;
        }

        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
    }

    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1)
        {
            return new ProfilerRecorder();
        }

        public bool Valid => false;

        public long LastValue => 0;

        public void Dispose()
        {
        }
    }
}
