/*
 * Generates the city's sound clips from fixed random seeds, so every load produces the same
 * samples, and turns a game recording into a water loop when that clip can be found. Each public
 * getter creates its clip on first use and caches it in a static field. The synthesis methods
 * return raw sample arrays, which Clip peak-normalizes into mono clips at 44.1 kHz. RecordedWater
 * runs once and returns null on failure, and the caller then uses the Water property.
 */
using UnityEngine;

namespace LostCity.Game;

/// <summary>
/// The city's own sounds, synthesized at load time: timber creaks, rubble settling, a roof collapse
/// and a water loop. For the water the game's own recorded surf is preferred when it is loaded
/// (RecordedWater), and the synthesized loop is the fallback.
/// </summary>
internal static class CityAudio
{
    /// <summary>
    /// The sample rate of every synthesized clip; the recorded water keeps the recording's own
    /// rate.
    /// </summary>
    private const int Rate = 44100;
    private const float TwoPi = 6.2831855f;

    // Three timber groans on different notes, for the shelters to creak with.
    private static readonly AudioClip[] Creaks = new AudioClip[3];
    // The water, looped, and the collapse.
    private static AudioClip _water, _collapse;
    // Two rubble settles, so the same one is not heard every time.
    private static readonly AudioClip[] Debriss = new AudioClip[2];

    /// <summary>
    /// Built on first read and kept for the session.
    /// </summary>
    public static AudioClip Water => _water != null ? _water : (_water = Clip("LostCity_WaterLap", WaterData()));
    /// <summary>
    /// The low-pass applied to the recorded surf, so that it reads as water against the walls
    /// rather than hiss.
    /// </summary>
    public const float WaterCutoff = 1300f;
    /// <summary>
    /// The RMS level the recorded water is scaled to before the player's volume and the city bed's
    /// own mix.
    /// </summary>
    private const float WaterRms = 0.105f;
    // The length of the excerpt taken from the recording, and the crossfade that loops it.
    private const float ExcerptSeconds = 48f;
    private const float LoopFade = 2.5f;
    /// <summary>
    /// Matched by exact, case-sensitive name among the loaded clips.
    /// </summary>
    private const string SurfName = "Au_Ambience_Beach";
    private static AudioClip _flood;
    /// <summary>
    /// Set on the first call whether or not it succeeds, so a missing or unreadable recording is
    /// never looked for again.
    /// </summary>
    private static bool _floodTried;

    /// <summary>
    /// The game's own beach surf made into a loop: an excerpt from a quarter of the way in, mixed to
    /// mono, low-passed at WaterCutoff, crossfaded over its seam and scaled to WaterRms. Tried once;
    /// null when the clip is missing or cannot be read, and the synthesized loop plays instead.
    /// </summary>
    public static AudioClip RecordedWater()
    {
        if (_flood != null || _floodTried) return _flood;
        _floodTried = true;

        AudioClip source = null;
        // FindObjectsOfTypeAll also returns loaded assets that are not part of the scene, so the
        // clip is found without holding a reference to it.
        foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
        {
            if (clip != null && clip.name == SurfName) { source = clip; break; }
        }
        if (source == null)
        {
            Plugin.Log.LogInfo($"City ambience: no '{SurfName}' clip; the synthesized water loop plays.");
            return null;
        }

        try
        {
            // The sample data has to be loaded before GetData can read it.
            if (source.loadState != AudioDataLoadState.Loaded) source.LoadAudioData();

            int rate = source.frequency;
            int channels = source.channels;
            // At most half the recording is taken. Example: a 120 s clip at 48 kHz has 5,760,000
            // samples, so length is the full 48 s, 2,304,000 samples, and the 2.5 s fade adds
            // 120,000 more.
            int length = Mathf.Min((int)(ExcerptSeconds * rate), source.samples / 2);
            int fade = (int)(LoopFade * rate);
            // Starts a quarter of the way in, unless the excerpt and fade would then run past the
            // end. In the example the cap is 3,336,000, so the offset is 1,440,000, 30 s in.
            int offset = Mathf.Clamp(source.samples / 4, 0, source.samples - length - fade);

            // GetData fills interleaved frames, so the buffer is length plus fade frames times the
            // channel count, read from the offset.
            var raw = new float[(length + fade) * channels];
            if (!source.GetData(raw, offset)) throw new System.InvalidOperationException("GetData failed");

            // Down to mono.
            var mono = new float[length + fade];
            for (int i = 0; i < mono.Length; i++)
            {
                float sum = 0f;
                // Frame i's channels sit side by side, starting at i*channels.
                for (int ch = 0; ch < channels; ch++) sum += raw[i * channels + ch];
                mono[i] = sum / channels;
            }

            // Second-order low-pass (Butterworth Q) at the cutoff.
            float omega = TwoPi * WaterCutoff / rate;
            // This is sin(omega)/(2Q) with Q about 0.7071, which gives the flattest passband.
            float alpha = Mathf.Sin(omega) / 1.4142f;
            float cos = Mathf.Cos(omega);
            float a0 = 1f + alpha;
            float b0 = (1f - cos) / 2f / a0;
            float b1 = (1f - cos) / a0;
            float a1 = -2f * cos / a0;
            float a2 = (1f - alpha) / a0;
            float x1 = 0f, x2 = 0f, y1 = 0f, y2 = 0f;
            for (int i = 0; i < mono.Length; i++)
            {
                float x = mono[i];
                // The low-pass numerator is symmetric, so the x2 coefficient equals b0; every
                // coefficient was already divided by a0, so a0 does not appear here.
                float y = b0 * x + b1 * x1 + b0 * x2 - a1 * y1 - a2 * y2;
                x2 = x1;
                x1 = x;
                y2 = y1;
                y1 = y;
                mono[i] = y;
            }

            // Equal-power crossfade of the tail into the head, so the loop has no seam.
            var data = new float[length];
            for (int i = 0; i < length; i++) data[i] = mono[i];
            // The extra frames past the end are laid over the start: at i = 0 the result is all
            // tail, and by the end of the fade it is all head. The tail runs straight on from the
            // last kept sample, so wrapping from the end of data back to data[0] is continuous.
            for (int i = 0; i < fade; i++)
            {
                float u = (float)i / fade;
                // Square-root weights keep the summed power even through the fade, since tail and
                // head are not correlated.
                data[i] = mono[length + i] * Mathf.Sqrt(1f - u) + mono[i] * Mathf.Sqrt(u);
            }

            // Scale to the target RMS, keeping the peak below full scale.
            double sumSquares = 0d;
            foreach (float s in data) sumSquares += s * s;
            float rms = (float)System.Math.Sqrt(sumSquares / data.Length);
            // A silent excerpt keeps a gain of 1 rather than dividing by near zero. Example: an
            // RMS of 0.035 gives a gain of 3.
            float gain = rms > 1e-6f ? WaterRms / rms : 1f;
            float peak = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] *= gain;
                peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            }
            // Example: a peak of 1.2 after the gain scales everything by 0.98/1.2, which leaves
            // the RMS below the target.
            if (peak > 0.98f)
                for (int i = 0; i < data.Length; i++) data[i] *= 0.98f / peak;

            // Mono, at the recording's own sample rate, not streamed.
            _flood = AudioClip.Create("LostCity_FloodWater", data.Length, 1, rate, false);
            _flood.SetData(data, 0);
            Plugin.Log.LogInfo($"City ambience: water from the game's '{SurfName}' ({ExcerptSeconds:F0} s from {(float)offset / rate:F0} s, "
                + $"low-pass {WaterCutoff:F0} Hz, x{gain:F1} to RMS {WaterRms:F3}, peak {Mathf.Min(peak, 0.98f):F2}).");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"City ambience: could not make the water from '{SurfName}' ({e.Message}); the synthesized loop plays.");
            // The tried flag stays set, so later calls return null at once.
            _flood = null;
        }
        return _flood;
    }

    public static AudioClip Collapse => _collapse != null ? _collapse : (_collapse = Clip("LostCity_Collapse", CollapseData()));
    /// <summary>
    /// The index must be 0 to 2 for creaks and 0 or 1 for debris, the array sizes; each variant is
    /// cached separately.
    /// </summary>
    public static AudioClip Creak(int i) => Creaks[i] != null ? Creaks[i] : (Creaks[i] = Clip("LostCity_Creak" + i, CreakData(i)));
    public static AudioClip Debris(int i) => Debriss[i] != null ? Debriss[i] : (Debriss[i] = Clip("LostCity_Debris" + i, DebrisData(i)));

    private static AudioClip Clip(string name, float[] data)
    {
        float peak = 0f;
        foreach (float s in data) peak = Mathf.Max(peak, Mathf.Abs(s));
        // Scales the loudest sample to 0.85, so every clip has the same headroom and the weights
        // inside the synthesis methods only set the balance between their parts. A near-silent
        // array is left unscaled.
        if (peak > 0.0001f)
            for (int i = 0; i < data.Length; i++) data[i] *= 0.85f / peak;

        var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// Uniform in -1 to 1.
    /// </summary>
    private static float Noise(System.Random r) => (float)(r.NextDouble() * 2.0 - 1.0);
    /// <summary>
    /// The coefficient of a one-pole low-pass at hz. Example: 220 Hz gives 1 - exp(-0.0313), about
    /// 0.031, so each sample moves 3% of the way toward the input.
    /// </summary>
    private static float Alpha(float hz) => 1f - Mathf.Exp(-TwoPi * hz / Rate);

    /// <summary>
    /// Water lapping under the walls: noise through one-pole low-passes (a 220 Hz bed, a 900 Hz body
    /// and a 2.6 kHz shelf that gives it hiss), the body and hiss multiplied by a slow swell built
    /// from three detuned sines. Eight seconds long, with its tail crossfaded into its head so the
    /// looping source plays it without a seam click.
    /// </summary>
    private static float[] WaterData()
    {
        // Eight seconds are kept, and one more second is generated to crossfade over the seam.
        const int mix = 8 * Rate;
        const int crossfade = Rate;
        var loop = new float[mix + crossfade];
        // A fixed seed, so the loop is identical on every load.
        var r = new System.Random(2207);
        float bed = 0f, body = 0f, shelf = 0f;
        float bedA = Alpha(220f), bodyA = Alpha(900f), shelfA = Alpha(2600f);
        // The wave: a slow swell, cubed, so it spends most of its time low and then surges.
        float onFreq = 0.31f, offFreq = 0.53f, surfFreq = 0.79f;
        var phase = new[] { 0.3f, 2.1f, 4.4f };

        for (int i = 0; i < mix + crossfade; i++)
        {
            float t = i / (float)Rate;
            float hiss = Noise(r);
            bed += bedA * (hiss - bed);        // body of the water
            body += bodyA * (hiss - body);     // the surf proper
            shelf += shelfA * (hiss - shelf);  // the hiss that makes it not just rumble

            float wave = 0f;
            wave += 0.5f + 0.5f * Mathf.Sin(TwoPi * onFreq * t + phase[0]);
            wave += 0.5f + 0.5f * Mathf.Sin(TwoPi * offFreq * t + phase[1]);
            wave += 0.5f + 0.5f * Mathf.Sin(TwoPi * surfFreq * t + phase[2]);
            wave /= 3f;
            float swell = Mathf.Pow(wave, 3f); // cubed: mostly quiet, then a surge

            // The bed plays at 45% to 100% as the wave rises and falls. The body, with part of the
            // bed taken out, and the band between the 900 Hz and 2.6 kHz filters come in only with
            // the cubed swell. Example: a wave of 0.5 gives a swell of 0.125, so those parts play
            // at an eighth.
            loop[i] = (bed * 2.2f) * (0.45f + 0.55f * wave)
                    + (body - bed * 0.6f) * 0.9f * swell
                    + (shelf - body) * 0.18f * swell;
        }

        var data = new float[mix];
        for (int i = 0; i < mix; i++) data[i] = loop[i];
        // Linear crossfade across the overlap: the tail fades out over the head as the head fades in.
        for (int i = 0; i < crossfade; i++)
        {
            float u = (float)i / crossfade;
            // As with the recorded water, the extra second is laid over the head so the last kept
            // sample runs on into data[0]; here the weights are linear.
            data[i] = loop[mix + i] * (1f - u) + loop[i] * u;
        }

        return data;
    }

    /// <summary>
    /// A wooden beam taking weight: small random spikes rung through four resonators tuned to the
    /// overtones of a bar, under an arch that comes in, groans and lets go, with a low-passed
    /// sawtooth buzz beneath it. Three variants on different notes and lengths.
    /// </summary>
    private static float[] CreakData(int variant)
    {
        // Seeds 911, 948 and 985 give each variant its own fixed spikes; the lengths are 1.6, 2.1
        // and 2.6 s.
        var r = new System.Random(911 + variant * 37);
        float seconds = 1.6f + 0.5f * variant;
        int n = (int)(Rate * seconds);
        var data = new float[n];

        // The ratios are overtone ratios of a bar, not of a string, so it reads as timber.
        float root = new[] { 190f, 260f, 150f }[variant];
        var ratios = new[] { 1f, 2.37f, 4.06f, 6.62f };
        var gains = new[] { 1f, 0.6f, 0.38f, 0.22f };

        // One two-pole resonator per partial: y = x + 2r cos(w) y1 - r^2 y2.
        var y1 = new float[4];
        var y2 = new float[4];

        float spikeTimer = 0f;
        float lpNoise = 0f;
        float h = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float at = t / seconds;
            // Arch over the whole thing: it comes in, it groans, it lets go.
            float arch = Mathf.Pow(Mathf.Sin(Mathf.PI * at), 0.7f);

            // Spikes at a random rate that is highest in the middle of the creak.
            float spike = 0f;
            if (t >= spikeTimer)
            {
                // This value is in spikes per second, since the next spike is 1/value seconds
                // away: about 14 at the ends and 52 in the middle, each ±10 from noise and never
                // below 6. Mid-creak that puts spikes roughly 19 ms apart.
                float interval = 14f + 38f * Mathf.Sin(Mathf.PI * at) + 10f * Noise(r);
                spikeTimer = t + 1f / Mathf.Max(6f, interval);
                // The spike height follows the arch, so spikes near the ends are small as well as
                // sparse.
                spike = arch * (0.6f + 0.4f * (float)r.NextDouble());
            }

            float tone = 0f;
            for (int k = 0; k < 4; k++)
            {
                // The pitch wavers by 4% at 0.7 Hz, which is why w is worked out again on every
                // sample.
                float w = TwoPi * root * ratios[k] * (1f + 0.04f * Mathf.Sin(TwoPi * 0.7f * t)) / Rate;
                // A high Q, so one spike rings out into a note; it tails off up the series.
                float q = 1984.5001f / (1f + k * 0.5f);
                // A pole radius just under 1, so each spike rings for many cycles; a higher
                // partial gets a lower q and dies sooner.
                float rr = Mathf.Exp(-1f / q);
                // y1 and y2 hold each resonator's last two outputs, and the spike is its only
                // input.
                float y = 2f * rr * Mathf.Cos(w) * y1[k] - rr * rr * y2[k] + spike;
                y2[k] = y1[k];
                y1[k] = y;
                tone += y * gains[k] * w; // w too: impulse gain at the note's frequency, per resonator
            }

            // A sawtooth buzz underneath it, sagging in pitch as the creak goes on.
            float rate = (55f + 12f * variant) * (1.1f - 0.2f * at) * (1f + 0.03f * Noise(r));
            h += rate / Rate;
            // h is a phase from 0 to 1 that wraps, so h2 is a sawtooth from -1 to 1.
            if (h > 1f) h -= 1f;
            float h2 = h * 2f - 1f;
            // One-pole low-pass at 420 Hz.
            lpNoise += Alpha(420f) * (h2 - lpNoise);

            // The buzz is weighted by the arch squared, so it drops away faster than the tone near
            // the ends.
            data[i] = tone * 0.8f + lpNoise * 0.35f * arch * arch;
        }

        return data;
    }

    /// <summary>
    /// Rubble settling: a run of small hits, each a short noise burst rung through a resonator at
    /// 600-2800 Hz, coming closer together and quieter as they go, over a dust hiss that swells in.
    /// The second variant has more hits.
    /// </summary>
    private static float[] DebrisData(int variant)
    {
        // Fixed seeds, 4040 and 4141.
        var r = new System.Random(4040 + variant * 101);

        int n = 79380;
        var data = new float[n];

        // 10 hits for variant 0 and 18 for variant 1, unless the 1.6 s limit stops them first.
        int hits = 10 + variant * 8;
        float closing = 0.02f;
        for (int k = 0; k < hits; k++)
        {
            // The gap shrinks from 0.16 s to 0.03 s across the hits, each gap scaled by 0.6 to
            // 1.4. Example: a first draw of 0.5 puts the first hit at 0.02 + 0.16 × 1.0 = 0.18 s.
            closing += Mathf.Lerp(0.16f, 0.03f, (float)k / hits) * (0.6f + 0.8f * (float)r.NextDouble());
            if (closing > 1.6f) break;

            int start = (int)(closing * Rate);
            float carrier = 600f + 2200f * (float)r.NextDouble();
            // A random level from 0.4 to 1, halved by the last hit, so the run gets quieter.
            float degree = (0.4f + 0.6f * (float)r.NextDouble()) * (1f - 0.5f * k / hits);
            // Each hit rings for 30 ms, excited by 4 ms of noise.
            int grain = 1323;
            float x1 = 0f, x2 = 0f;
            float rawDrive = Mathf.Exp(-0.037043724f);
            float w = TwoPi * carrier / Rate;
            // Hits are added into the array, so overlapping rings sum; the bound stops a late hit
            // from writing past the end.
            for (int i = 0; i < grain && start + i < n; i++)
            {
                // Only the first 4 ms are driven by noise; the rest of the grain is the resonator
                // ringing down.
                float tapped = i < 176.4f ? Noise(r) : 0f;
                // The same two-pole resonator as the creaks, with rawDrive as its pole radius, so
                // each hit rings at its carrier and decays.
                float y = 2f * rawDrive * Mathf.Cos(w) * x1 - rawDrive * rawDrive * x2 + tapped;
                x2 = x1;
                x1 = y;
                data[start + i] += y * degree * 0.12f;
            }
        }

        // The dust hiss: low-passed noise swelling in over the clip.
        float hp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            hp += Alpha(3000f) * (Noise(r) - hp);
            // The hiss envelope is sin(π t/1.8): zero at the start, full at 0.9 s, back to zero at
            // 1.8 s and zero after that.
            data[i] += hp * 0.05f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, t / 1.8f));
        }

        return data;
    }

    /// <summary>
    /// A roof falling: a low rumble that swells in over half a second and dies away over a few,
    /// timber cracking in it now and then, and a thud 150 ms in whose pitch drops as it lands.
    /// Seven seconds, faded out over the last half second.
    /// </summary>
    private static float[] CollapseData()
    {
        // A fixed seed, so the collapse is the same on every load.
        var r = new System.Random(6060);

        int n = 308700;
        var data = new float[n];

        float noise1 = 0f, noise2 = 0f, dust = 0f;
        float wobbleT = 0f;
        float h = 0f;

        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float raw = Noise(r);

            noise1 += Alpha(90f) * (raw - noise1);
            // Two 90 Hz one-poles in series roll off twice as steeply as one, leaving only the
            // deep rumble.
            noise2 += Alpha(90f) * (noise1 - noise2);
            dust += Alpha(1200f) * (raw - dust);

            // Timber cracking now and then, each crack dying away.
            if (r.NextDouble() < 0.0015d) h = 1f;
            // At 0.9993 per sample, h halves in about 990 samples, some 22 ms.
            h *= 0.9993f;

            // The rumble's envelope, and the crackle, which fades over the first seconds.
            float crackEnv = Mathf.Min(1f, t / 0.5f) * Mathf.Exp(-Mathf.Max(0f, t - 0.5f) / 2.2f);
            // The crackle takes the band between the 90 Hz rumble and the 1200 Hz dust filter,
            // gated by h and fading with a 3 s time constant.
            float crack = (dust - noise1) * h * Mathf.Exp(-t / 3f) * 0.5f;

            // The thud, 150 ms in, falling from 52 Hz towards 32.
            float pitchEnv = Mathf.Max(0f, t - 0.15f);
            // The frequency glides from 52 Hz at 150 ms to about 39 Hz by 450 ms and settles
            // toward 32; wobbleT accumulates it into a phase.
            wobbleT += TwoPi * (32f + 20f * Mathf.Exp(-pitchEnv / 0.3f)) / Rate;
            // The thud dies with a 0.6 s time constant: by 0.75 s it is at about 37%.
            float thudSwell = t > 0.15f ? Mathf.Sin(wobbleT) * Mathf.Exp(-pitchEnv / 0.6f) : 0f;

            // Faded out over the last half second of the clip.
            float fadeOut = Mathf.Min(1f, (7f - t) / 0.5f);

            // The weights only balance rumble, crackle and thud against each other; Clip sets the
            // final level.
            data[i] = (noise2 * 9f * crackEnv + crack + thudSwell * 0.6f) * fadeOut;
        }

        return data;
    }
}
