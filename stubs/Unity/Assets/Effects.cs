// Stand-in for UnityEngine (Unity 6): Light and ParticleSystem as data; nothing is lit or emitted.
namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2,
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public class ParticleSystem : Component
    {
        private ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        private bool m_Playing;

        public struct MainModule
        {
            private readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system)
            {
                m_System = system;
            }

            public ParticleSystemScalingMode scalingMode
            {
                get => m_System.m_ScalingMode;
                set => m_System.m_ScalingMode = value;
            }
        }

        public MainModule main => new MainModule(this);

        /// <summary>
        /// Once set by Play the flag is never cleared, whereas a non-looping Unity system stops
        /// once its duration and particles run out.
        /// </summary>
        public bool isPlaying => m_Playing && gameObject.activeInHierarchy;

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            m_Playing = true;
            if (withChildren)
            {
                foreach (var child in GetComponentsInChildren<ParticleSystem>())
                {
                    child.m_Playing = true;
                }
            }
        }
    }
}
