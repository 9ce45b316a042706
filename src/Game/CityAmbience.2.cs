using LostCity.Gen;
using UnityEngine;

namespace LostCity.Game
{
    /// <summary>
    /// The city's ambient sound: a water loop at the water's level under the player, and creaks,
    /// debris and the odd collapse from building walls around them. It fades in as the player
    /// enters the city and out as they leave, and the game's own day and night ambience beds are
    /// turned down while it plays.
    /// </summary>
    public sealed class CityAmbience : MonoBehaviour
    {
        private readonly System.Random _rnd = new System.Random();
        private readonly System.Collections.Generic.List<AudioSource> _pool = new System.Collections.Generic.List<AudioSource>();
        private readonly System.Collections.Generic.List<(AudioSource src, float volume, float pitch)> _beds
            = new System.Collections.Generic.List<(AudioSource, float, float)>();
        private AudioSource _water;
        private float _gain;
        private float _nextCreak, _nextDebris, _nextCollapse;
        private CityState _city;

        /// <summary>One-line report of what the ambience is doing.</summary>
        public static string Status = "not started";
        private AmbienceAudio _ambience;
        private const float Mix = 0.8f;
        private const float Spacing = 3f;
        private int _played;
        private float Now { get { return Time.time; } }

        private void Update()
        {
            CityState s = CityRuntime.Current;
            Character ch = Character.localCharacter;
            if (s != _city) Reset(s);
            if (s == null || !CityRuntime.Active || ch == null || !Plugin.Ambience.Value
                || !s.Root.activeInHierarchy) { Fade(0f); return; }

            Vector3 local = s.ToLocal(ch.Center);
            LostCity.Gen.CityLayout L = s.Layout;
            bool inCity = local.x > L.XMin - 30f && local.x < L.XMax + 30f
                && local.z > L.ZStart - 10f && local.z < L.WallZ + 10f
                && local.y < L.PlateauTop + 20f;
            Fade(inCity ? 1f : 0f);
            if (_gain <= 0.001f) return;

            float vol = Plugin.AmbienceVolume.Value * _gain * Mix;

            float w = L.Water.Level;
            // The water: the game's recorded beach clip ('Au_Ambience_Beach') when it can be
            // found, the synthesized loop when not, kept at the water's level under the player
            // with a 4-45 m rolloff.
            if (_water == null)
            {
                AudioClip recorded = CityAudio.RecordedWater();
                _water = MakeSource("CityAmbience_Water", recorded != null ? recorded : CityAudio.Water,
                    true, 4f, 45f);
                if (recorded != null) _water.time = (float)_rnd.NextDouble() * recorded.length * 0.9f;
            }
            _water.transform.position = s.Frame.ToWorld(new Vector3(local.x, w, local.z));
            _water.volume = 0.55f * vol;
            if (!_water.isPlaying) _water.Play();
            bool covered = UnderCover(L, local);

            Status = string.Format(
                "in the city (gain {0:F2}), water loop {1} {2:F0} away, ",
                _gain, _water.isPlaying ? "playing" : "silent",
                Vector3.Distance(_water.transform.position, ch.Center))
                + string.Format(
                "{0} one-shots so far, {1} game beds turned down to {2:F2}, under cover {3}",
                _played, _beds.Count, Plugin.JungleBedVolume.Value, covered);

            // Creaks, debris and (rarely) a collapse, each from a point on a building wall within
            // the given distance of the player.
            if (Now >= _nextCreak)
            {
                _nextCreak = Now + Range(6f, 16f) * Spacing;
                Vector3 at;
                if (FacadePoint(s, local, 15f, 90f, out at))
                    Play(CityAudio.Creak(_rnd.Next(3)), at, Mix * vol, Range(0.75f, 1.2f), 8f, 140f);
            }
            if (Now >= _nextDebris)
            {
                _nextDebris = Now + Range(14f, 40f) * Spacing;
                Vector3 at;
                if (FacadePoint(s, local, 20f, 80f, out at))
                    Play(CityAudio.Debris(_rnd.Next(2)), at, 0.75f * vol, Range(0.85f, 1.15f), 6f, 110f);
            }
            if (Now >= _nextCollapse)
            {
                _nextCollapse = Now + Range(80f, 200f) * Spacing;
                Vector3 at;
                if (FacadePoint(s, local, 140f, 320f, out at))
                    Play(CityAudio.Collapse, at, 1f * vol, Range(Mix, 1.05f), 60f, 700f);
            }
        }

        /// <summary>
        /// While the player is in the city, the game's ambience beds come down toward the
        /// configured level, following the fade. The beds are looked up again whenever the local
        /// character's root changes.
        /// </summary>
        private void LateUpdate()
        {
            Character ch = Character.localCharacter;
            if (ch == null) return;
            if (_ambience == null || _ambience.transform.root != ch.transform.root)
                FindBeds(ch);
            float f = Mathf.Lerp(1f, Mathf.Clamp01(Plugin.JungleBedVolume.Value), _gain);
            for (int i = 0; i < _beds.Count; i++)
            {
                var b = _beds[i];
                AudioSource a = b.src;
                if (a == null) continue;
                // A bed that still reads the volume set last time starts again from its remembered
                // original; one the game has changed since starts from the game's new value.
                float volume = Mathf.Abs(a.volume - b.volume) < 0.0001f ? b.pitch : a.volume;
                float want = volume * f;
                a.volume = want;
                _beds[i] = (a, want, volume);
            }
        }

        /// <summary>
        /// The audio sources under the character's AmbienceAudio whose objects are named "Day*"
        /// or "Night*", leaving out its stinger source and main music.
        /// </summary>
        private void FindBeds(Character ch)
        {
            _beds.Clear();
            _ambience = ch.GetComponentInChildren<AmbienceAudio>(true);
            if (_ambience == null) return;
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            foreach (AudioSource a in _ambience.GetComponentsInChildren<AudioSource>(true))
            {
                if (a == _ambience.stingerSource || a == _ambience.mainMusic) continue;
                string nm = a.gameObject.name;
                if (!nm.StartsWith("Day", System.StringComparison.OrdinalIgnoreCase)
                    && !nm.StartsWith("Night", System.StringComparison.OrdinalIgnoreCase)) continue;
                _beds.Add((a, -1f, a.volume));
                names.Add(nm + " (" + (a.clip != null ? a.clip.name : "no clip") + ")");
            }
            Plugin.Log.LogInfo("City ambience: turning down the game's beds "
                + string.Join(", ", names) + " in the city.");
        }

        private void Reset(CityState s)
        {
            _city = s;
            _gain = 0f;
            _nextCreak = Now + Range(3f, 8f) * Spacing;
            _nextDebris = Now + Range(10f, 25f) * Spacing;
            _nextCollapse = Now + Range(40f, 90f) * Spacing;
            if (_water != null) _water.Stop();
        }

        private void Fade(float target)
        {
            _gain = Mathf.MoveTowards(_gain, target, Time.deltaTime * 0.5f);
            if (_gain <= 0.001f && _water != null && _water.isPlaying) _water.Stop();
        }

        private float Range(float a, float b) { return a + (float)_rnd.NextDouble() * (b - a); }

        private static bool UnderCover(LostCity.Gen.CityLayout lay, Vector3 local)
        {
            foreach (ShelterBox b in lay.Shelters)
                if (b.Contains(local)) return true;
            return false;
        }

        /// <summary>
        /// A point on a random building's wall - the face toward the player - within
        /// [min, max] of them. The height is kept between the building's bottom (and above the
        /// water) and its top.
        /// </summary>
        private bool FacadePoint(CityState s, Vector3 local, float min, float max, out Vector3 world)
        {
            world = default(Vector3);
            System.Collections.Generic.List<ShelterBox> buildings = s.Layout.Shelters;
            if (buildings.Count == 0) return false;
            for (int attempt = 0; attempt < 12; attempt++)
            {
                ShelterBox b = buildings[_rnd.Next(buildings.Count)];
                Vector3 c = (b.Min + b.Max) * 0.5f;
                Vector3 d = local - c;
                Vector3 p;
                if (Mathf.Abs(d.x) / Mathf.Max(1f, b.Max.x - b.Min.x)
                    > Mathf.Abs(d.z) / Mathf.Max(1f, b.Max.z - b.Min.z))
                    p = new Vector3(d.x > 0f ? b.Max.x : b.Min.x, 0f, Range(b.Min.z, b.Max.z));
                else
                    p = new Vector3(Range(b.Min.x, b.Max.x), 0f, d.z > 0f ? b.Max.z : b.Min.z);
                p.y = Mathf.Clamp(local.y + Range(-15f, 25f),
                    Mathf.Max(b.Min.y, s.Layout.Water.Level + 1f), b.Max.y);
                float dist = Vector3.Distance(p, local);
                if (dist < min || dist > max) continue;
                world = s.Frame.ToWorld(p);
                return true;
            }
            return false;
        }

        private AudioSource MakeSource(string name, AudioClip clip, bool loop, float minDistance, float maxDistance)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            AudioSource src = StrikeAudio.Source(go, clip, 0f, true, minDistance, maxDistance, 0f);
            src.loop = loop;
            src.priority = 120;
            src.rolloffMode = AudioRolloffMode.Linear;
            return src;
        }

        private void Play(AudioClip clip, Vector3 at, float volume, float pitch, float minDistance, float maxDistance)
        {
            AudioSource src = null;
            foreach (AudioSource p in _pool)
                if (!p.isPlaying) { src = p; break; }
            if (src == null)
            {
                if (_pool.Count >= 8) return; // at most eight one-shots at once
                src = MakeSource("CityAmbience_OneShot", clip, false, minDistance, maxDistance);
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                _pool.Add(src);
            }
            src.transform.position = at;
            src.clip = clip;
            src.volume = volume;
            src.pitch = pitch;
            src.minDistance = minDistance;
            src.maxDistance = maxDistance;
            src.Play();
            _played++;
        }
    }

    /// <summary>
    /// The city's sounds, synthesized on first use and kept for the session - filtered noise and
    /// ringing modes. The water comes from the game's own 'Au_Ambience_Beach' clip when it can be
    /// found (see RecordedWater); the synthesized water is the fallback.
    /// </summary>
    internal static class CityAudio
    {
        private const int Rate = 44100;
        private const float TwoPi = 6.2831855f;

        private static AudioClip _water, _collapse;
        private static readonly AudioClip[] Creaks = new AudioClip[3];
        private static readonly AudioClip[] Debriss = new AudioClip[2];

        /// <summary>Cutoff of the low-pass the recorded water goes through.</summary>
        public const float WaterCutoff = 1300f;
        private const float WaterRms = 0.105f;
        private const float ExcerptSeconds = 48f;
        private const float LoopFade = 2.5f;
        private const string SurfName = "Au_Ambience_Beach";

        private static AudioClip _flood;
        private static bool _floodTried;

        public static AudioClip Water
        {
            get
            {
                if (_water == null) _water = Clip("LostCity_WaterLap", WaterData());
                return _water;
            }
        }

        /// <summary>
        /// A looping excerpt of the game's beach clip, mixed to mono, low-passed, crossfaded at
        /// the join and levelled to a set RMS. Tried once; null when the clip is missing or
        /// cannot be read.
        /// </summary>
        public static AudioClip RecordedWater()
        {
            if (_flood != null || _floodTried) return _flood;
            _floodTried = true;
            AudioClip surf = null;
            foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
                if (c != null && c.name == SurfName) { surf = c; break; }
            if (surf == null)
            {
                Plugin.Log.LogInfo("City ambience: no '" + SurfName + "' clip; the synthesized water loop plays.");
                return null;
            }
            try
            {
                if (surf.loadState != AudioDataLoadState.Loaded) surf.LoadAudioData();
                int hz = surf.frequency, ch = surf.channels;
                // Up to 48 s (at most half the clip) from a quarter of the way in, plus the
                // crossfade, mixed down to the channel average.
                int excerpt = Mathf.Min((int)(ExcerptSeconds * hz), surf.samples / 2);
                int fade = (int)(LoopFade * hz);
                int start = Mathf.Clamp(surf.samples / 4, 0, surf.samples - excerpt - fade);
                float[] all = new float[(excerpt + fade) * ch];
                if (!surf.GetData(all, start)) throw new System.InvalidOperationException("GetData failed");
                var raw = new float[excerpt + fade];
                for (int i = 0; i < raw.Length; i++)
                {
                    float sum = 0f;
                    for (int c = 0; c < ch; c++) sum += all[i * ch + c];
                    raw[i] = sum / ch;
                }
                // Two-pole (Butterworth) low-pass at WaterCutoff, at the clip's own sample rate.
                float w = TwoPi * WaterCutoff / hz;
                float alpha = Mathf.Sin(w) / 1.4142f, cosw = Mathf.Cos(w), a0 = 1f + alpha;
                float b0 = (1f - cosw) / 2f / a0, b1 = (1f - cosw) / a0, a1 = -2f * cosw / a0, a2 = (1f - alpha) / a0;
                float x1 = 0f, x2 = 0f, y1 = 0f, y2 = 0f;
                for (int i = 0; i < raw.Length; i++)
                {
                    float x = raw[i], y = b0 * x + b1 * x1 + b0 * x2 - a1 * y1 - a2 * y2;
                    x2 = x1; x1 = x; y2 = y1; y1 = y;
                    raw[i] = y;
                }
                // The loop: an equal-power crossfade of the excerpt's end into its start.
                var mono = new float[excerpt];
                for (int i = 0; i < excerpt; i++) mono[i] = raw[i];
                for (int i = 0; i < fade; i++)
                {
                    float p = i / (float)fade;
                    mono[i] = raw[excerpt + i] * Mathf.Sqrt(1f - p) + raw[i] * Mathf.Sqrt(p);
                }
                double sumSq = 0;
                foreach (float v in mono) sumSq += v * v;
                float rms = (float)System.Math.Sqrt(sumSq / mono.Length);
                float gain = rms > 1e-6f ? WaterRms / rms : 1f;
                float peak = 0f;
                for (int i = 0; i < mono.Length; i++)
                {
                    mono[i] *= gain;
                    peak = Mathf.Max(peak, Mathf.Abs(mono[i]));
                }
                if (peak > 0.98f) for (int i = 0; i < mono.Length; i++) mono[i] *= 0.98f / peak;
                _flood = AudioClip.Create("LostCity_FloodWater", mono.Length, 1, hz, false);
                _flood.SetData(mono, 0);
                Plugin.Log.LogInfo(string.Format("City ambience: water from the game's '{0}' ({1:F0} s from {2:F0} s, ",
                        SurfName, ExcerptSeconds, (float)start / hz)
                    + string.Format("low-pass {0:F0} Hz, x{1:F1} to RMS {2:F3}, peak {3:F2}).",
                        WaterCutoff, gain, WaterRms, Mathf.Min(peak, 0.98f)));
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("City ambience: could not make the water from '" + SurfName
                    + "' (" + ex.Message + "); the synthesized loop plays.");
                _flood = null;
            }
            return _flood;
        }

        public static AudioClip Collapse
        {
            get
            {
                if (_collapse == null) _collapse = Clip("LostCity_Collapse", CollapseData());
                return _collapse;
            }
        }

        public static AudioClip Creak(int i)
        {
            if (Creaks[i] == null) Creaks[i] = Clip("LostCity_Creak" + i, CreakData(i));
            return Creaks[i];
        }

        public static AudioClip Debris(int i)
        {
            if (Debriss[i] == null) Debriss[i] = Clip("LostCity_Debris" + i, DebrisData(i));
            return Debriss[i];
        }

        private static AudioClip Clip(string name, float[] data)
        {
            // Normalised to a peak of 0.85. Gain only.
            float peak = 0f;
            foreach (float v in data) peak = Mathf.Max(peak, Mathf.Abs(v));
            if (peak > 1e-4f)
                for (int i = 0; i < data.Length; i++) data[i] *= 0.85f / peak;
            AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static float Noise(System.Random r) { return (float)(r.NextDouble() * 2d - 1d); }

        private static float Alpha(float hz) { return 1f - Mathf.Exp(-TwoPi * hz / Rate); }

        /// <summary>
        /// Water: noise through one-pole low-passes at 220, 900 and 2600 Hz, swelling with three
        /// slow sines, as an 8 s loop.
        /// </summary>
        private static float[] WaterData()
        {
            // 8 s of wash plus 1 s more, whose end is crossfaded linearly into the start so the
            // loop has no seam.
            int bake = 8 * Rate, total = bake + Rate;
            var o = new float[total];
            var rnd = new System.Random(2207);
            float lp1 = 0, lp2 = 0, lp3 = 0;
            float k1 = Alpha(220f), k2 = Alpha(900f), k3 = Alpha(2600f);
            float[] fw = { 0.31f, 0.53f, 0.79f };    // wash swell rates
            float[] pw = { 0.3f, 2.1f, 4.4f };       // their phases
            for (int i = 0; i < total; i++)
            {
                float t = i / (float)Rate;
                float n = Noise(rnd);
                lp1 += k1 * (n - lp1);          // low rumble
                lp2 += k2 * (n - lp2);          // surge body
                lp3 += k3 * (n - lp3);          // fizz over the wash
                // the wash: the average of three slow swells, between a whisper and a swell
                float wash = 0f;
                for (int w = 0; w < 3; w++) wash += 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * fw[w] * t + pw[w]);
                wash /= 3f;
                float sq = Mathf.Pow(wash, 3f);
                o[i] = lp1 * 2.2f * (0.45f + 0.55f * wash)
                    + (lp2 - lp1 * 0.6f) * 0.9f * sq        // the surge only where it is loudest
                    + (lp3 - lp2) * 0.18f * sq;
            }
            var mono = new float[bake];
            for (int i = 0; i < bake; i++) mono[i] = o[i];
            for (int i = 0; i < Rate; i++)
            {
                float p = i / (float)Rate;
                mono[i] = o[bake + i] * (1f - p) + o[i] * p;
            }
            return mono;
        }

        /// <summary>
        /// Creak: impulses (denser mid-clip) ringing four two-pole modes at 1, 2.37, 4.06 and
        /// 6.62 times 190/260/150 Hz for the three variants, over a low filtered sawtooth that
        /// sags across the 1.6-2.6 s clip.
        /// </summary>
        private static float[] CreakData(int variant)
        {
            var rnd = new System.Random(911 + variant * 37);
            float dur = 1.6f + 0.5f * variant;
            int n = (int)(Rate * dur);
            var o = new float[n];
            float baseHz = new[] { 190f, 260f, 150f }[variant];
            float[] ratio = { 1f, 2.37f, 4.06f, 6.62f };
            float[] gain = { 1f, 0.6f, 0.38f, 0.22f };
            float[] y1 = new float[4], y2 = new float[4];
            float next = 0f, nextRod = 0f, noise = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float progress = t / dur;
                float env = Mathf.Pow(Mathf.Sin(Mathf.PI * progress), 0.7f);
                float ex = 0f;
                if (t >= next)
                {
                    float gap = 14f + 38f * Mathf.Sin(Mathf.PI * progress) + 10f * Noise(rnd);
                    next = t + 1f / Mathf.Max(6f, gap);
                    ex = env * (0.6f + 0.4f * (float)rnd.NextDouble());
                }
                float sum = 0f;
                for (int m = 0; m < 4; m++)
                {
                    float hz = baseHz * ratio[m] * (1f + 0.04f * Mathf.Sin(2f * Mathf.PI * 0.7f * t));
                    float w = 2f * Mathf.PI * hz / Rate;
                    float r = Mathf.Exp(-1f / (0.045f * Rate / (1f + m * 0.5f)));
                    float next_ = 2f * r * Mathf.Cos(w) * y1[m] - r * r * y2[m] + ex;
                    y2[m] = y1[m]; y1[m] = next_;
                    sum += next_ * gain[m] * w;
                }
                // the timber itself: a low sawtooth, sagging over the clip, filtered
                float rodHz = (55f + 12f * variant) * (1.1f - 0.2f * progress)
                    * (1f + 0.03f * Noise(rnd));
                nextRod += rodHz / Rate;
                if (nextRod > 1f) nextRod -= 1f;
                float pulse = nextRod * 2f - 1f;
                noise += Alpha(420f) * (pulse - noise);
                o[i] = sum * 0.8f + noise * 0.35f * env * env;
            }
            return o;
        }

        /// <summary>
        /// Debris: 10 + 8*variant short metallic pings (600-2800 Hz, each kicked by a burst of
        /// noise) coming faster over up to 1.6 s, over a faint high noise hiss; 1.8 s.
        /// </summary>
        private static float[] DebrisData(int variant)
        {
            var rnd = new System.Random(4040 + variant * 101);
            int n = (int)(Rate * 1.8f);
            var o = new float[n];
            int clatters = 10 + variant * 8;
            float t = 0.02f;
            for (int i = 0; i < clatters; i++)
            {
                // a piece landing: a gap shrinking from 0.16 to 0.03 s over the run, then a 30 ms
                // ping kicked by 4 ms of noise, getting quieter toward the end.
                float gap = Mathf.Lerp(0.16f, 0.03f, i / (float)clatters) * (0.6f + 0.8f * (float)rnd.NextDouble());
                t += gap;
                if (t > 1.6f) break; // keep the tail shape
                int at = (int)(t * Rate);
                float f = 600f + 2200f * (float)rnd.NextDouble();
                float amp = (0.4f + 0.6f * (float)rnd.NextDouble()) * (1f - 0.5f * i / clatters);
                float r = Mathf.Exp(-TwoPi * 260f / Rate);
                float w = 2f * Mathf.PI * f / Rate;
                float y1 = 0f, y2 = 0f;
                for (int j = 0; j < (int)(0.03f * Rate) && at + j < n; j++)
                {
                    float x = j < 0.004f * Rate ? Noise(rnd) : 0f;
                    float y = 2f * r * Mathf.Cos(w) * y1 - r * r * y2 + x;
                    y2 = y1; y1 = y;
                    o[at + j] += y * amp * 0.12f;
                }
            }
            float state = 0f;
            for (int i = 0; i < n; i++)
            {
                float tt = i / (float)Rate;
                state += Alpha(3000f) * (Noise(rnd) - state);
                o[i] += state * 0.05f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, tt / 1.8f));
            }
            return o;
        }

        /// <summary>
        /// Collapse: a deep rumble (noise through two 90 Hz one-poles) rising over 0.5 s and
        /// dying away, random crashes of mid-band noise, and a thud falling from 52 to 32 Hz
        /// from 0.15 s on; 7 s with a 0.5 s fade at the end.
        /// </summary>
        private static float[] CollapseData()
        {
            var rnd = new System.Random(6060);
            int n = 44100 * 7;
            var o = new float[n];
            float deep = 0f, deep2 = 0f, hit = 0f, ring = 0f, crashEnv = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float noise = Noise(rnd);
                deep += Alpha(90f) * (noise - deep);
                deep2 += Alpha(90f) * (deep - deep2);   // a second pass -> -12 dB/oct
                hit += Alpha(1200f) * (noise - hit);
                if (rnd.NextDouble() < 0.0015) crashEnv = 1f;
                crashEnv *= 0.9993f;
                float env = Mathf.Min(1f, t / 0.5f) * Mathf.Exp(-Mathf.Max(0f, t - 0.5f) / 2.2f);
                float crash = (hit - deep) * crashEnv * Mathf.Exp(-t / 3f) * 0.5f;
                float frequency = 32f + 20f * Mathf.Exp(-Mathf.Max(0f, t - 0.15f) / 0.3f);
                ring += 2f * Mathf.PI * frequency / Rate;
                float tone = t > 0.15f ? Mathf.Sin(ring) * Mathf.Exp(-Mathf.Max(0f, t - 0.15f) / 0.6f) : 0f;
                float fade = Mathf.Min(1f, (7f - t) / 0.5f);
                o[i] = (deep2 * 9f * env + crash + tone * 0.6f) * fade;
            }
            return o;
        }
    }
}
