/*
 * Synthesizes the strike's sound cues at 44.1 kHz and caches them as mono Unity clips. Alert and
 * boom are built once, on first access, while the flight roar is rebuilt whenever a caller asks
 * for a different length. Each generator fills a float sample array that Clip wraps into an
 * AudioClip. Source attaches an AudioSource that doesn't play on awake and is routed to the SFX
 * mixer group when one exists. Fixed random seeds make the noise in each cue the same on every
 * build.
 */
using System;
using UnityEngine;

namespace LostCity.Game;

// The strike's three cues, synthesized as mono clips (no assets):
//   alert: a soft-clipped two-tone siren with a pulsing low buzz, 3.5 s.
//   flight: the missile's roar (filtered noise + a falling whine), length-matched to the cue.
//   boom: the blast: a noise burst with a falling low body and a long tail.
internal static class StrikeAudio
{
    const int Rate = 44100;
    const float TwoPi = 2f * Mathf.PI;

    static AudioClip _alert, _flight, _boom;
    static float _flightSeconds;

    /// <summary>
    /// Unity's object truthiness treats a destroyed clip as false, so a destroyed clip is recreated
    /// on the next access.
    /// </summary>
    public static AudioClip Alert => _alert ? _alert : (_alert = Clip("LostCity_AlertTone", AlertData()));
    public static AudioClip Boom => _boom ? _boom : (_boom = Clip("LostCity_Boom", BoomData()));

    /// <summary>A flight roar of the given length, rebuilt only when the length changes.</summary>
    public static AudioClip Flight(float seconds)
    {
        // Lengths within 0.01 s reuse the cached clip: asking for 2.50 and then 2.505 reuses it,
        // while 2.50 and then 2.60 rebuilds it.
        if (_flight == null || Mathf.Abs(_flightSeconds - seconds) > 0.01f)
        {
            // The replaced clip is destroyed so repeated length changes don't pile up clips.
            if (_flight != null) UnityEngine.Object.Destroy(_flight);
            _flight = Clip("LostCity_MissileFlight", FlightData(seconds));
            _flightSeconds = seconds;
        }
        return _flight;
    }

    public static AudioSource Source(GameObject go, AudioClip clip, float volume, bool spatial,
                                     float minDistance = 10f, float maxDistance = 400f, float doppler = 0f)
    {
        var s = go.AddComponent<AudioSource>();
        s.clip = clip;
        s.volume = volume;
        s.playOnAwake = false;
        s.spatialBlend = spatial ? 1f : 0f;
        s.rolloffMode = AudioRolloffMode.Logarithmic;
        s.minDistance = minDistance;
        s.maxDistance = maxDistance;
        s.dopplerLevel = doppler;
        s.priority = 40;
        var bus = SFX_Player.instance;
        // Without the SFX bus or its default group, the source keeps Unity's default output.
        if (bus != null && bus.defaultMixerGroup != null) s.outputAudioMixerGroup = bus.defaultMixerGroup;
        return s;
    }

    static AudioClip Clip(string name, float[] data)
    {
        var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    static float Tanh(float x) => (float)Math.Tanh(x);
    /// <summary>
    /// A window over [a, b) with 8 ms linear ramps at both edges to avoid clicks; for example, t =
    /// a + 0.004 gives 0.5.
    /// </summary>
    static float Gate(float t, float a, float b) => t < a || t >= b ? 0f : Mathf.Min(1f, Mathf.Min((t - a) / 0.008f, (b - t) / 0.008f));

    static float[] AlertData()
    {
        float[] data = new float[(int)(Rate * 3.5f)];
        for (int n = 0; n < data.Length; n++)
        {
            float t = n / (float)Rate;
            // The tone sounds from 0 to 2 s and from 2.5 to 3.5 s; the buzz below keeps running
            // through the gap.
            float window = Gate(t, 0, 2) + Gate(t, 2.5f, 3.5f);
            double p = (double)TwoPi * t;
            float tone = (float)(Math.Sin(p * 853) + Math.Sin(p * 960) + 0.3 * (Math.Sin(p * 2559) + Math.Sin(p * 2880)));
            tone = Tanh(1.6f * tone) * 0.8f;
            // The buzz switches between full and quarter level every 1/6 s and fades in over the
            // first 20 ms.
            float buzz = 0.1f * (float)Math.Sin(p * 160) * ((int)(t * 6f) % 2 == 0 ? 1f : 0.25f) * Mathf.Min(1f, t / 0.02f);
            data[n] = tone * window + buzz;
        }
        return data;
    }

    static float[] FlightData(float seconds)
    {
        int total = (int)(Rate * seconds);
        float[] data = new float[total];
        var rng = new System.Random(0x1267);
        float z1 = 0, z2 = 0, phase2 = 0;
        // One-pole low-pass coefficients a = 1 − exp(−2π·fc/Rate); z1 cuts at 650 Hz and z2 at
        // 2600 Hz, so z2 − z1 keeps the band between them.
        float a1 = 1f - Mathf.Exp(-2f * Mathf.PI * 650f / Rate);
        float a2 = 1f - Mathf.Exp(-2f * Mathf.PI * 2600f / Rate);
        for (int n = 0; n < total; n++)
        {
            float t = n / (float)Rate, u = t / seconds;
            double w = rng.NextDouble() * 2 - 1;
            z1 += a1 * ((float)w - z1);
            z2 += a2 * ((float)w - z2);
            float crack = rng.NextDouble() < 0.0025 ? (float)(rng.NextDouble() * 2 - 1) * 0.7f : 0; // exhaust transient
            float noise = z1 * 2.4f + (z2 - z1) * 0.45f + crack;
            // The whine falls from 1500 Hz at the start to 1500 × 0.43 = 645 Hz at the end.
            float f2 = 1500f * (1f - 0.57f * Mathf.Pow(u, 1.3f));
            phase2 += TwoPi * f2 / Rate;
            if (phase2 > TwoPi) phase2 -= TwoPi;
            float whine = Mathf.Sin(phase2) * (0.22f + 0.38f * u) * (1f + 0.04f * Mathf.Sin(TwoPi * 7f * t));
            // A 0.25 s fade-in, a level rising from 0.6 to 1 over the cue, and a 10 ms fade-out at
            // the end.
            float env = Mathf.Min(1f, t / 0.25f) * (0.6f + 0.4f * u) * Mathf.Min(1f, (seconds - t) / 0.01f);
            data[n] = Tanh((noise * 0.75f + whine) * env * 1.3f) * 0.85f;
        }
        return data;
    }

    static float[] BoomData()
    {
        // 44100 × 3.2 = 141120 samples.
        const int total = 141120; // 3.2 s: the tail ends in a 0.4 s fade
        float[] data = new float[total];
        var rng = new System.Random(1312);
        float z = 0, phase = 0;
        for (int n = 0; n < total; n++)
        {
            float t = n / (float)Rate;
            double w = rng.NextDouble() * 2 - 1;
            // The noise cutoff sweeps from 3940 Hz at t = 0 toward 140 Hz with a 0.16 s time
            // constant.
            float fc = 140f + 3800f * Mathf.Exp(-t / 0.16f), a = 1f - Mathf.Exp(-TwoPi * fc / Rate);
            z += a * ((float)w - z);
            float env = Mathf.Min(1f, t / 0.004f) * (Mathf.Exp(-t / 0.32f) + 0.32f * Mathf.Exp(-t / 1.2f));
            float crack = t < 0.035f ? (float)w * (1f - t / 0.035f) : 0; // the blast's initial crack, over the body
            // The body's pitch starts at 96 Hz and decays toward 34 Hz.
            float fPitch = 34f + 62f * Mathf.Exp(-t / 0.22f);
            phase += TwoPi * fPitch / Rate;
            if (phase > TwoPi) phase -= TwoPi;
            float body = Mathf.Sin(phase) * Mathf.Exp(-t / 0.55f);
            float fade = Mathf.Min(1f, (3.2f - t) / 0.4f); // fades the last 0.4 s to silence
            // Tanh soft-clips the sum into (−1, 1) before scaling, so peaks never reach full
            // scale.
            data[n] = Tanh(z * 2.8f * env + crack * 0.8f + body * 0.95f) * 0.92f * fade;
        }
        return data;
    }
}
