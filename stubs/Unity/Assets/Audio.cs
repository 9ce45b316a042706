// Stand-in for UnityEngine (Unity 6): AudioClip holding its samples, AudioSource keeping its settings and play position (advanced by Time.time); there is no sound device.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }

    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loading = 1,
        Loaded = 2,
        Failed = 3,
    }

    public enum AudioClipLoadType
    {
        DecompressOnLoad = 0,
        CompressedInMemory = 1,
        Streaming = 2,
    }

    public sealed class AudioClip : Object
    {
        private float[] m_Data = new float[0];

        private AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; private set; } = AudioClipLoadType.DecompressOnLoad;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            }
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad,
                m_Data = new float[lengthSamples * channels],
            };
        }

        /// <summary>
        /// The clip counts as loaded at once and the call reports success; in Unity a clip set to
        /// load in the background first passes through Loading.
        /// </summary>
        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        // Interleaved frames from offsetSamples on; reading past the end wraps to the start.
        public bool GetData(float[] data, int offsetSamples)
        {
            // loadType is not checked here, so a Streaming clip gives its samples too, whereas
            // Unity cannot read sample data from a streamed clip.
            if (loadState != AudioDataLoadState.Loaded || m_Data.Length == 0 || offsetSamples < 0 || offsetSamples >= samples)
            {
                return false;
            }
            int at = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = m_Data[(at + i) % m_Data.Length];
            }
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples >= samples)
            {
                return false;
            }
            int at = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
            {
                m_Data[(at + i) % m_Data.Length] = data[i];
            }
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private enum State
        {
            Stopped,
            Playing,
            Paused,
        }

        private State m_State;
        private float m_Pitch = 1f;
        // The play position was m_AnchorPosition seconds at Time.time m_AnchorTime.
        private float m_AnchorPosition;
        private float m_AnchorTime;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public float pitch
        {
            get => m_Pitch;
            set
            {
                Anchor(Position());
                m_Pitch = value;
            }
        }

        private void Anchor(float position)
        {
            m_AnchorPosition = position;
            m_AnchorTime = Time.time;
        }

        private float Position()
        {
            if (m_State != State.Playing)
            {
                return m_AnchorPosition;
            }
            // Negative pitch still moves the position forward here through Math.Abs, whereas Unity
            // plays a clip backwards under negative pitch.
            float pos = m_AnchorPosition + (Time.time - m_AnchorTime) * Math.Abs(m_Pitch);
            float len = clip != null ? clip.length : 0f;
            if (len <= 0f)
            {
                return 0f;
            }
            if (pos < len)
            {
                return pos;
            }
            if (loop)
            {
                return pos % len;
            }
            m_State = State.Stopped;
            Anchor(0f);
            return 0f;
        }

        public float time
        {
            get => Position();
            set
            {
                float len = clip != null ? clip.length : 0f;
                Anchor(Mathf.Clamp(value, 0f, len));
            }
        }

        public bool isPlaying
        {
            get
            {
                Position();
                return m_State == State.Playing && clip != null && isActiveAndEnabled;
            }
        }

        // Plays from the position set while stopped, else from the start.
        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            if (clip == null)
            {
                return;
            }
            float start = m_State == State.Stopped ? m_AnchorPosition : 0f;
            m_State = State.Playing;
            Anchor(start);
        }

        public void Pause()
        {
            if (m_State == State.Playing)
            {
                Anchor(Position());
                if (m_State == State.Playing)
                {
                    m_State = State.Paused;
                }
            }
        }

        public void Stop()
        {
            m_State = State.Stopped;
            Anchor(0f);
        }
    }

    // Where a 3D sound would be heard; nothing is heard here.
    public sealed class AudioListener : Behaviour
    {
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
