// Stand-in for UnityEngine (Unity 6): Time and Application. Time is the simulated time the host steps (see StandIn.Engine.Step), not the wall clock.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Time
    {
        internal static float s_Time;
        internal static float s_DeltaTime;
        internal static float s_FixedTime;
        internal static float s_UnscaledTime;
        internal static float s_UnscaledDeltaTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;

        public static float time => s_InFixedStep ? s_FixedTime : s_Time;

        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float fixedTime => s_FixedTime;

        public static float unscaledTime => s_UnscaledTime;

        public static float unscaledDeltaTime => s_UnscaledDeltaTime;

        /// <summary>
        /// The simulated unscaled time here, while Unity gives the real wall-clock time since
        /// startup.
        /// </summary>
        public static float realtimeSinceStartup => s_UnscaledTime;

        public static int frameCount => s_FrameCount;

        public static float timeScale { get; set; } = 1f;

        internal static void Reset()
        {
            s_Time = s_DeltaTime = s_FixedTime = s_UnscaledTime = s_UnscaledDeltaTime = 0f;
            s_FrameCount = 0;
            s_InFixedStep = false;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub, while Unity gives false in the Editor outside Play Mode.
        /// </summary>
        public static bool isPlaying => true;

        public static int targetFrameRate { get; set; } = -1;

        public static string version => Engine.Version;

        public static string unityVersion => "6000.0.0f1";

        public static void Quit() => Engine.QuitRequested = true;
    }
}
