/*
 * Coroutine that writes an audio inventory and WAV samples into the dev dump folder. It lists
 * every loaded AudioClip by name and every scene AudioSource, inactive ones included, into
 * sounds.txt. It then writes WAVs of the generated city and strike sounds, the recorded water
 * preview, and game clips with a wanted word in the name. Clips not yet loaded get a load request
 * and one frame before reading. The note callback receives the totals once at the end.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using LostCity.Game;
using UnityEngine;

namespace LostCity.Dev;

/// <summary>
/// Sound lab: lists the audio clips held in memory and the audio sources in the scenes (sounds.txt),
/// and writes our own city and strike sounds plus the loaded game clips with watery names as WAV
/// files next to the rest of the dev dump.
/// </summary>
public static class SoundLab
{
    /// <summary>
    /// Lower-case substrings checked against each lower-cased clip name.
    /// </summary>
    static readonly string[] Wanted =
        { "water", "wave", "ocean", "splash", "drip", "river", "beach", "rain", "bubble",
          "stream", "sea", "lake", "swamp", "wet", "ambience" };

    public static IEnumerator Run(Action<string> note)
    {
        string dir = Path.Combine(DevDump.Folder, "sounds");
        Directory.CreateDirectory(dir);
        StringBuilder sb = new StringBuilder();

        AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>()
            .Where(clip => clip != null).OrderBy(c => c.name).ToArray();
        sb.AppendLine($"==== {clips.Length} audio clips loaded");
        foreach (AudioClip c in clips)
        {
            sb.AppendLine($"{c.name} | {c.length:F2} s | {c.channels} ch | {c.frequency} Hz | {c.loadType} | {c.loadState}");
        }
        sb.AppendLine();
        sb.AppendLine("==== audio sources in the scenes");
        foreach (AudioSource src in UnityEngine.Object.FindObjectsByType<AudioSource>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (src == null)
            {
                continue;
            }
            sb.AppendLine($"{DevDump.HierarchyPath(src.transform)} | clip {(src.clip != null ? src.clip.name : "-")} | loop {src.loop} | vol {src.volume:F2} | spatial {src.spatialBlend:F1} | {src.minDistance:F0}..{src.maxDistance:F0} | active {src.isActiveAndEnabled} playing {src.isPlaying}");
        }
        // The folder exists at this point because creating the sounds subfolder also created its
        // parents.
        File.WriteAllText(Path.Combine(DevDump.Folder, "sounds.txt"), sb.ToString());

        // Counts only files for which Wav returned true, that is, read successfully with a
        // non-zero peak.
        int written = 0;
        written += Wav(dir, "ours_water_loop", CityAudio.Water) ? 1 : 0;
        for (int i = 0; i < 3; i++) written += Wav(dir, "ours_creak" + i, CityAudio.Creak(i)) ? 1 : 0;
        for (int i = 0; i < 2; i++) written += Wav(dir, "ours_debris" + i, CityAudio.Debris(i)) ? 1 : 0;
        written += Wav(dir, "ours_collapse", CityAudio.Collapse) ? 1 : 0;
        written += Wav(dir, "ours_alert_tone", StrikeAudio.Alert) ? 1 : 0;
        written += Wav(dir, "ours_missile_flight", StrikeAudio.Flight(3.4f)) ? 1 : 0;
        written += Wav(dir, "ours_missile_boom", StrikeAudio.Boom) ? 1 : 0;
        written += WaterPreview(dir) ? 1 : 0;
        foreach (AudioClip c in clips)
        {
            string n = c.name.ToLowerInvariant();
            // Clips longer than 90 s are skipped, as are names without a wanted word.
            if (!Wanted.Any(w => n.Contains(w)) || c.length > 90f)
            {
                continue;
            }
            if (c.loadState != AudioDataLoadState.Loaded)
            {
                // Loading is requested and given one frame; if the samples are still out of reach
                // afterwards, Wav returns false and the clip isn't counted.
                c.LoadAudioData();
                yield return null;
            }
            written += Wav(dir, "game_" + Safe(c.name), c) ? 1 : 0;
        }
        note($"sound lab: {clips.Length} clips listed (sounds.txt), {written} WAV files in sounds/");
    }

    /// <summary>The recorded water loop, as a preview WAV.</summary>
    static bool WaterPreview(string dir)
    {
        AudioClip clip = CityAudio.RecordedWater();
        // A null recording writes nothing and counts false.
        return clip != null && Wav(dir, "new_water_loop", clip);
    }

    static string Safe(string s)
    {
        StringBuilder sb = new StringBuilder();
        foreach (char ch in s)
        {
            // Anything but letters, digits, '_' and '-' becomes '_', so "Water Loop.01" becomes
            // "Water_Loop_01".
            sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
        }
        return sb.ToString();
    }

    /// <summary>16-bit PCM WAV from a readable clip; returns false when the samples are out of reach or silent.</summary>
    static bool Wav(string dir, string name, AudioClip c)
    {
        try
        {
            // GetData fills an interleaved buffer, one float per sample per channel.
            float[] s = new float[c.samples * c.channels];
            // When the samples can't be read, no file is created.
            if (!c.GetData(s, 0))
            {
                return false;
            }
            float peak = 0f;
            foreach (float v in s)
            {
                peak = Mathf.Max(peak, Mathf.Abs(v));
            }
            string path = Path.Combine(dir, name + ".wav");
            using (FileStream fs = new FileStream(path, FileMode.Create))
            using (BinaryWriter w = new BinaryWriter(fs))
            {
                // Two bytes per 16-bit sample; one second of mono at 44100 Hz gives 88200 bytes.
                int dataLen = s.Length * 2;
                // The RIFF size counts everything after its own field: "WAVE" (4) + fmt chunk (24)
                // + data header (8) = 36, plus the data, so 88236 for that example.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataLen);
                w.Write(Encoding.ASCII.GetBytes("WAVE")); w.Write(Encoding.ASCII.GetBytes("fmt "));
                // The fmt chunk is 16 bytes long; format 1 means uncompressed PCM.
                w.Write(16); w.Write((short)1); w.Write((short)c.channels); w.Write(c.frequency);
                // The byte rate is frequency × channels × 2, so 88200 for the mono example; the
                // block align is channels × 2 bytes, at 16 bits per sample.
                w.Write(c.frequency * c.channels * 2); w.Write((short)(c.channels * 2)); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataLen);
                foreach (float v in s)
                {
                    // Floats are scaled by 32767 and clamped, so 0.5 becomes 16384 and an
                    // overdriven 1.2 is held at 32767.
                    w.Write((short)Mathf.Clamp(Mathf.RoundToInt(v * 32767f), short.MinValue, short.MaxValue));
                }
            }
            Plugin.Log.LogInfo($"sound lab: {name}.wav ({c.length:F2} s, {c.channels} ch, peak {peak:F2})");
            // A silent clip's file is still written, but it counts as false.
            return peak > 0f;
        }
        catch (Exception e)
        {
            Plugin.Log.LogInfo($"sound lab: {name} not readable ({e.Message})");
            return false;
        }
    }
}
