using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LostCity.Game;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;

namespace LostCity.Dev;

/// Frame rate, main-thread time, GPU time, draw calls, set-passes and triangles, measured at viewpoints
/// that bracket the level: Shore (start), the tropics or the City, alpine, and the segment after it.  Every
/// measurement holds the time of day and a FIXED camera, so that stations are comparable with each other.
/// The City is additionally measured with its LOD gate off and on, and with each of its groups hidden in turn.
/// Results go to the note callback and to perf.txt in the dump folder.
public static class PerfProbe
{
    private static bool _hooked;
    private static bool _hold;
    private static Vector3 _eye;
    private static Quaternion _rot;

    private static readonly List<string> Lines = new();

    /// Pins the main camera to the current station while a measurement holds it.
    private static void OnBeginCamera(ScriptableRenderContext ctx, Camera cam)
    {
        if (_hold && cam != null && cam == Camera.main)
            cam.transform.SetPositionAndRotation(_eye, _rot);
    }

    public static IEnumerator Run(Action<string> note)
    {
        if (!_hooked) { RenderPipelineManager.beginCameraRendering += OnBeginCamera; _hooked = true; }
        var vsync = QualitySettings.vSyncCount;
        var fps = Application.targetFrameRate;
        QualitySettings.vSyncCount = 0; Application.targetFrameRate = -1;
        Lines.Clear();

        Lines.Add($"perf: city {(CityRuntime.Active ? "ON" : "off (vanilla)")}, scene {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}, " +
            $"screen {Screen.width}x{Screen.height}, quality '{QualitySettings.names[QualitySettings.GetQualityLevel()]}', {SystemInfo.graphicsDeviceName}, {SystemInfo.processorType}");
        note(Lines[0]);

        var mh = MapHandler.Instance;
        var pCamp1 = Campfire(0, mh); var pPeak1 = Campfire(1, mh); var pCamp2 = Campfire(2, mh); var pPeak2 = Campfire(3, mh);
        var toward = Vector3.ProjectOnPlane(pPeak1 - pCamp1, Vector3.up).normalized;
        var beach = Character.localCharacter != null ? Character.localCharacter.Head : pCamp1 - toward * 150f;

        // The whole level -- shore, city, the unchanged segment and the one after it -- each looked at from its start toward its end.
        var views = new List<(Segment Seg, string Name, Vector3 A, Vector3 B)>
        {
            (Segment.Beach, "Shore", beach, pCamp1),
            (Segment.Tropics, CityRuntime.Active ? "City" : "Tropics/Roots (vanilla)", pCamp1, pPeak1),
            (Segment.Alpine, "Alpine/Mesa", pPeak1, pCamp2),
        };
        if (pPeak2 != Vector3.zero) views.Add((Segment.Caldera, mh.segments[3].biome.ToString(), pCamp2, pPeak2));

        foreach (var (seg, name, A, B) in views)
        {
            if (MapHandler.CurrentSegmentNumber != seg)
            {
                MapHandler.JumpToSegment(seg);                        // Teleport and wait for the segment to actually arrive.
                var t0 = Time.realtimeSinceStartup;
                while (MapHandler.CurrentSegmentNumber != seg && Time.realtimeSinceStartup - t0 < 30f) yield return null;
                yield return new WaitForSecondsRealtime(6f);
            }

            var mid = (A + B) * 0.5f;                                 // Clocked from several directions, because cost is a volume and not a point.
            var right = Vector3.Cross(Vector3.up, toward);
            var stations = new (string View, Vector3 Eye, Vector3 At)[]
            {
                ("forward", A + Vector3.up * 3f, B),
                ("back", B + Vector3.up * 3f - toward * 2f, A),
                ("above", mid + Vector3.up * 70f - right * 40f, mid),
            };
            foreach (var (view, eye, at) in stations)
            {
                string line = null;
                yield return Station($"{name} / {view}", eye, at, s => line = s);
                Lines.Add(line); note(line);
            }

            // The City with its LOD gate off and on, at the standard stations plus the layout's water and landmark views.
            if (seg == Segment.Tropics && CityRuntime.Active)
            {
                var fwd = stations[0];
                var at = CityRuntime.Current.Frame;
                var bd = CityRuntime.Current.Layout.Views;
                var stand = new[] { bd.FirstOrDefault(x => x.Name.StartsWith("water_", StringComparison.Ordinal) && x.Name != "water_1"),
                                    bd.FirstOrDefault(x => x.Name == "landmark_1") };
                var stands = new List<(string View, Vector3 Eye, Vector3 At)>(stations);
                foreach (var w in stand)
                    if (w.Name != null) stands.Add((w.Name, at.ToWorld(w.Eye), at.ToWorld(w.At)));

                foreach (var (view, eye, target) in stands)
                    foreach (var dressed in new[] { false, true })
                    {
                        CityLod.SetEnabled(dressed);
                        string line = null;
                        var tag = dressed ? "after" : "before";
                        yield return Station($"{name} / {view}, LOD {tag}", eye, target, s => line = s);
                        DevTools.Shot($"lod_{view}_{tag}", eye, target, 1600, 900);   // What the gate does to what the player sees.

                        Lines.Add(line); note(line);
                    }
                CityLod.SetEnabled(true);

                // Per group: the forward station again with that group's renderers hidden.
                foreach (var (group, renderers) in CityGroups(CityRuntime.Current))
                {
                    var off = new List<Renderer>();
                    foreach (var rd in renderers)
                        if (rd != null && rd.enabled) { rd.enabled = false; off.Add(rd); }
                    string line = null;
                    yield return Station($"{name} / forward, no {group}", fwd.Eye, fwd.At, s => line = s);
                    foreach (var rd in off) rd.enabled = true;
                    Lines.Add(line + $" ({off.Count} renderers hidden)"); note(line + $" ({off.Count} renderers hidden)");
                }
            }
        }

        if (CityRuntime.Active)
        {
            Lines.Add($"city LOD: {CityLod.Report}");
            note($"city LOD: {CityLod.Report}");
        }

        _hold = false;
        QualitySettings.vSyncCount = vsync; Application.targetFrameRate = fps;
        try { File.WriteAllLines(Path.Combine(DevDump.Folder, "perf.txt"), Lines); } catch (Exception e) { note("perf file: " + e.Message); }
    }

    /// The City's renderers by group -- water, buildings, vines, bridges, plants, rocks and the rest -- taken from the
    /// children of its root, plus the whole City as one last entry.
    private static List<(string, List<Renderer>)> CityGroups(CityState s)
    {
        var groups = new Dictionary<string, List<Renderer>>();
        foreach (Transform child in s.Root.transform)
        {
            var n = child.name;
            var g = s.Water != null && (child.gameObject == s.Water || s.Water.transform.IsChildOf(child)) ? "water"
                  : n.Length > 1 && n[0] == 'B' && char.IsDigit(n[1]) ? "buildings"
                  : n == "Vines" ? "vines"
                  : n == "Bridges" ? "bridges"
                  : n == "Overgrowth" || n == "GiantIvy" ? "plants"
                  : n == "Boulders" ? "rocks" : "rest";
            Add(g, child);
        }
        var all = groups.Values.SelectMany(l => l).ToList();
        var result = groups.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value)).ToList();
        result.Add(("city at all", all));
        return result;

        void Add(string g, Transform t)
        {
            if (!groups.TryGetValue(g, out var list)) groups[g] = list = new List<Renderer>();
            list.AddRange(t.GetComponentsInChildren<Renderer>(true));
        }
    }

    /// One station: hold the camera and the time of day, settle, then sample for 4 s.
    /// Frame time is what the player feels, GPU and main-thread say which side spends it, and the draw call /
    /// set-pass / triangle counts say why.
    private static IEnumerator Station(string name, Vector3 eye, Vector3 target, Action<string> done)
    {
        _eye = eye; _rot = Quaternion.LookRotation(target - eye, Vector3.up); _hold = true;
        if (DayNightManager.instance != null) DayNightManager.instance.timeOfDay = 11f;
        yield return new WaitForSecondsRealtime(2.5f);                // Settle.

        var frames = new List<float>();
        var main = new List<double>(); var gpu = new List<double>();
        var batches = new List<long>(); var setPass = new List<long>(); var tris = new List<long>();

        using var mainRec = ProfilerRecorder.StartNew(ProfilerCategory.Internal, "Main Thread");
        using var batchRec = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Batches Count");
        using var passRec = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count");
        using var triRec = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count");
        var timings = new FrameTiming[1];

        var startT = Time.realtimeSinceStartup;
        yield return null;
        while (Time.realtimeSinceStartup - startT < 4f)
        {
            if (DayNightManager.instance != null) DayNightManager.instance.timeOfDay = 11f;
            frames.Add(Time.unscaledDeltaTime * 1000f);
            if (mainRec.Valid && mainRec.LastValue > 0) main.Add(mainRec.LastValue / 1e6);
            if (batchRec.Valid) batches.Add(batchRec.LastValue);
            if (passRec.Valid) setPass.Add(passRec.LastValue);
            if (triRec.Valid) tris.Add(triRec.LastValue);
            FrameTimingManager.CaptureFrameTimings();
            if (FrameTimingManager.GetLatestTimings(1, timings) > 0 && timings[0].gpuFrameTime > 0) gpu.Add(timings[0].gpuFrameTime);
            yield return null;
        }

        frames.Sort();
        var mean = frames.Average(); var p95 = frames[Mathf.Min(frames.Count - 1, (int)(frames.Count * 0.95f))];
        done($"perf {name,-34}: {1000f / mean,6:F0} fps, frame {mean,5:F1} ms (p95 {p95,5:F1}), main thread {Av(main),5} ms, GPU {Av(gpu),5} ms, " +
             $"batches {Mean(batches)}, set-pass {Mean(setPass)}, triangles {Mean(tris)}");
    }

    /// The position of the campfire in segment i, or zero if that segment has none.
    private static Vector3 Campfire(int i, MapHandler mh)
    {
        var fire = mh.segments[i].segmentCampfire;
        var c = fire != null ? fire.GetComponentInChildren<Campfire>(true) : null;
        return c != null ? c.transform.position : Vector3.zero;
    }

    internal static string Av(List<double> v) => v.Count > 0 ? v.Average().ToString("F1") : "n/a";

    internal static string Mean(List<long> v) => v.Count > 0 ? v.Average().ToString("N0") : "n/a";
}
