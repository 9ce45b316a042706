/*
 * On each scene load, this decides whether an island scene gets a generated city in map slot index
 * 1. It reads the session rules, can measure the slot frame between the first two campfires, and,
 * if the city is enabled and no conflicting plugin is loaded, runs TakeOver. TakeOver surveys the
 * slot, generates a layout, builds geometry and props under a new root and points the vanilla
 * segment at that root. The result is kept in Current, which AfterInitializeMap later reads to
 * place the statue, hide the vanilla content and optionally stop the slot's weather. Smaller
 * helpers pick the seed and the climbable layer, clone vines with fixed Photon scene view IDs, and
 * keep a registry of enabled water bodies.
 */
using System.Collections.Generic;
using LC = LostCity;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace LostCity.Game;

/// <summary>
/// Replaces the island's second map slot with the generated city and hides the vanilla content there.
/// </summary>
public static class CityRuntime
{
    /// <summary>
    /// Index into MapHandler.segments. Segment 0 is the start segment, and its campfire gives the
    /// frame's start point.
    /// </summary>
    public const int SlotIndex = 1;

    /// <summary>
    /// Set only by OnSceneLoaded. It stays null when the scene is not an island, the city is off or
    /// blocked, or TakeOver throws.
    /// </summary>
    public static CityState Current { get; private set; }
    /// <summary>
    /// Also false once the root GameObject is destroyed, because Unity's == treats destroyed
    /// objects as null.
    /// </summary>
    public static bool Active => Current != null && Current.Root != null;

    /// <summary>The slot frame of the last measured island.</summary>
    public static SlotFrame LastFrame { get; private set; }

    public static void OnSceneLoaded(Scene scene)
    {
        // Cleared before the island check, so no state from the previous scene survives into any
        // scene.
        Current = null;
        LastFrame = null;
        MissileStrikes.Reset();
        if (!IsIsland(scene.name))
        {
            return;
        }

        // A non-null note is both written to the log and shown to players through
        // Handshake.Notice.
        var rules = SessionRules.ForNewCity(out var note);
        if (note != null)
        {
            Plugin.Log.LogWarning(note);
            Handshake.Notice(note, 20f);
        }

        // The property pattern is true only for non-null rules with Enabled set. Null rules are
        // the "no Lost City in this lobby" case logged below.
        var enabled = rules is { Enabled: true };
        // The frame is captured here only for a survey run or for an island that stays vanilla,
        // because TakeOver captures its own frame. Errors are caught so a failed survey never
        // blocks the takeover.
        if (MapHandler.Instance != null && (Plugin.SurveyIsland.Value || !enabled))
        {
            try
            {
                var vanilla = MapHandler.Instance.segments[SlotIndex];
                LastFrame = SlotFrame.Capture(
                    MapHandler.Instance.segments[0].segmentCampfire.GetComponentInChildren<Campfire>(true),
                    vanilla.segmentCampfire.GetComponentInChildren<Campfire>(true));
                if (Plugin.SurveyIsland.Value)
                {
                    Dev.Survey.Run(LastFrame, vanilla.segmentParent);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Survey failed: " + e);
            }
        }

        if (!enabled)
        {
            Plugin.Log.LogInfo(rules == null ? "No Lost City in this lobby; island stays vanilla." : "Lost City disabled in the (host's) config; island stays vanilla.");
            return;
        }

        if (Plugin.ConflictingPlugin != null)
        {
            Plugin.Log.LogWarning("Not taking over slot 2 because " + Plugin.ConflictingPlugin + " is loaded.");
            Handshake.Notice("Lost City is off: " + Plugin.ConflictingPlugin + " also changes the map.", 20f);
            return;
        }

        var mh = MapHandler.Instance;
        if (mh == null)
        {
            Plugin.Log.LogWarning("Scene " + scene.name + " has no MapHandler; staying vanilla.");
            return;
        }

        try
        {
            // The null-forgiving rules! holds because enabled already required non-null rules. If
            // TakeOver throws, Current stays null, so AfterInitializeMap does nothing and the
            // vanilla content is not hidden.
            Current = TakeOver(scene, mh, Seeds.ForScene(scene.name, rules), rules!);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Lost City generation failed, keeping vanilla slot 2: {e}");
            Current = null;
        }
    }

    /// <summary>
    /// Plain substring test, so any name containing "Level_" or "Island" counts.
    /// </summary>
    public static bool IsIsland(string sceneName)
        => sceneName.Contains("Level_") || sceneName.Contains("Island");

    /// <summary>
    /// Runs the whole build in order: frame and bounds, end survey, layout generation, geometry and
    /// props, and finally the rewiring of the vanilla segment. Timings are taken from one
    /// stopwatch, so each reading is cumulative.
    /// </summary>
    private static CityState TakeOver(Scene scene, MapHandler mh, ulong seed, SessionRules rules)
    {
        var clock = Stopwatch.StartNew();
        var vanilla = mh.segments[SlotIndex];
        var parent = vanilla.segmentParent;
        var camp = vanilla.segmentCampfire;
        var dayNight = vanilla.dayNightProfile;
        var biome = vanilla.biome;
        var startCamp = mh.segments[0].segmentCampfire;
        // All three roots are required: the campfire roots supply the frame's start and end
        // points, and the segment parent is searched for the statue and the end wall.
        if (parent == null || camp == null || startCamp == null)
        {
            throw new System.InvalidOperationException("slot 2 frame incomplete (segment parent or campfire roots missing)");
        }

        var start = startCamp.GetComponentInChildren<Campfire>(true);
        var end = camp.GetComponentInChildren<Campfire>(true);
        if (start == null || end == null)
        {
            throw new System.InvalidOperationException("campfires not found under the campfire roots");
        }

        var frame = SlotFrame.Capture(start, end);
        LastFrame = frame;
        var settings = rules.ToGenSettings();
        // Narrows the default width to the scene's edge walls, in frame-local x.
        EdgeBounds(scene, frame, out var xMin, out var xMax);
        // The statue's size goes into the settings before generation, so the layout can account
        // for it.
        var statue = AmuletStatue.Find(parent, frame);
        if (statue != null)
        {
            settings.StatueSize = statue.Size;
        }

        var wall = SlotSurvey.FindEndWall(parent);
        var ends = default(LC.Gen.SlotEnds);
        var chosen = new System.Collections.Generic.List<string>();
        // A lift is considered only when an end wall exists. EndLift.Amount may still return 0,
        // and then no lift or descent is planned. Notes written into chosen are appended to the
        // report later.
        var lift = wall != null ? EndLift.Amount(seed) : 0f;
        if (lift > 0f)
        {
            EndLift.Lift(camp, wall, lift, chosen);
        }

        if (wall != null)
        {
            try
            {
                // Heights are relative to the frame start. For example, FloodBelowStart 10 and
                // WaterDepth 4 give land at -10 and a water floor at -14, and the usable height
                // grows by the lift.
                var land = -settings.FloodBelowStart;
                ends = SlotSurvey.Measure(frame, wall, camp.transform,
                    new Transform[] { start.transform, mh.segments[0].segmentParent != null ? mh.segments[0].segmentParent.transform : null },
                    xMin, xMax,
                    land,
                    land - settings.WaterDepth,
                    frame.Height + lift);
                // Finding no landing is treated like a failed measurement: null ends tell the
                // generator to build its own dam.
                if (ends.Landings.Count == 0)
                {
                    Plugin.Log.LogWarning("No landing on the end cliff found; building our own dam instead.");
                    ends = null;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Measuring the slot ends failed, building our own harbour wall and dam: " + e.Message);
                ends = null;
            }
        }
        else
        {
            Plugin.Log.LogWarning("No end wall under '" + parent.name + "'; building our own dam.");
        }

        var surveyMs = clock.ElapsedMilliseconds;
        // With a lift, boulders are planned from the end campfire's frame-local position down the
        // lifted end. Without one, an empty list keeps Descent non-null.
        var descent = lift > 0f
            ? EndLift.PlanDescent(frame, camp, frame.ToLocalPoint(end.transform.position), lift, seed, chosen)
            : new System.Collections.Generic.List<LC.Gen.Boulder>();
        var layout = LC.Gen.CityGenerator.Generate(frame.Length, frame.Height + lift, xMin, xMax, settings, seed, ends);
        // layoutMs includes the survey time. BuildMs is stored later as buildMs minus layoutMs.
        var layoutMs = clock.ElapsedMilliseconds;

        var materials = MaterialLibrary.Build();
        var layer = Layers.Map;
        var root = new GameObject("LostCity");
        // The root is created inactive and moved into the island scene rather than the active
        // scene. It is placed at the frame start with the frame rotation, so children built in
        // frame-local coordinates land in the slot.
        root.SetActive(false);
        SceneManager.MoveGameObjectToScene(root, scene);
        root.transform.SetPositionAndRotation(frame.Start, frame.Rotation);

        var builder = new CityBuilder(materials, settings, layer, frame.GroundMaterial);
        builder.Build(layout, root.transform);
        var water = WaterBuilder.Create(root.transform, layout.Water, materials, layer, layout.Hazard);
        // The last entry is null when the start segment has no parent. The same array is passed to
        // both boulder builds.
        var frameParents = new Transform[] { parent.transform, start.transform, mh.segments[0].segmentParent != null ? mh.segments[0].segmentParent.transform : null };
        Boulders.Build(layout, frameParents, root.transform, materials.For(LC.Gen.Surface.Rock), layer, materials.Report);
        // Descent boulders go under the campfire root instead of the city root. The holder copies
        // the frame transform so the planned frame-local positions still apply.
        if (descent.Count > 0)
        {
            var holder = new GameObject("LostCity_EndDescent") { layer = layer };
            holder.transform.SetParent(camp.transform, true);
            holder.transform.SetPositionAndRotation(frame.Start, frame.Rotation);
            Boulders.Build(descent, frameParents, holder.transform, materials.For(LC.Gen.Surface.Rock), layer, materials.Report, "end descent boulders");
        }

        materials.Report.AddRange(chosen);
        var plants = Overgrowth.Build(layout, parent, root.transform, seed, materials.Report,
            mh.segments[0].segmentParent != null ? mh.segments[0].segmentParent.transform : null);
        var luggage = Loot.Build(layout, parent, root.transform, seed, materials.Report);
        var vending = Vending.Build(layout, root.transform, materials, frame.GroundMaterial, layer, materials.Report);
        Fireplaces.Build(layout, root.transform, layer, materials.Report);
        HangBridges.Build(layout, frame, root.transform, mh.segments[0].segmentParent, materials, layer, materials.Report);
        ClimbVines.Build(layout, frame, root.transform, parent, mh.segments[0].segmentParent, materials.Report);
        GiantIvy.Build(layout, frame, root.transform, parent, materials.Report);
        Beehives.Build(layout, root.transform, materials.Report);
        var beacons = Beacons.Build(layout, root.transform);
        Birds.Build(layout, root.transform, materials, seed, materials.Report);

        // Lists every surface index that has triangles, largest count first, named by casting the
        // index to the Surface enum.
        materials.Report.Add($"triangles: {builder.Triangles:N0}; by surface: "
            + string.Join(", ", System.Linq.Enumerable.Range(0, 29).Where(i => builder.TrianglesBySurface[i] > 0)
                .OrderByDescending(i => builder.TrianglesBySurface[i])
                .Select(i => $"{(LC.Gen.Surface)i} {builder.TrianglesBySurface[i]:N0}")));
        // The [^1] index is the last report entry, which is the triangle line just added.
        Plugin.Log.LogInfo(materials.Report[^1]);
        root.AddComponent<CityLod>();
        materials.Report.Add($"landmark beacons: {beacons}");
        var buildMs = clock.ElapsedMilliseconds;

        // The saved biome, campfire and day-night profile are written back, and the parent is
        // swapped to the city root, so anything reading this segment afterwards finds the city.
        // hasVariant is cleared.
        vanilla._biome = biome;
        vanilla._segmentCampfire = camp;
        vanilla._dayNightProfile = dayNight;
        vanilla._segmentParent = root;
        vanilla.hasVariant = false;
        // Only a successfully measured wall is moved under the city root, which AfterInitializeMap
        // does not hide. worldPositionStays keeps its placement unchanged.
        if (ends != null)
        {
            wall.transform.SetParent(root.transform, true);
            materials.Report.Add("borrowed end wall '" + wall.name + "'");
        }

        materials.Report.Add($"slot ends ({surveyMs} ms): " + SlotSurvey.Describe(ends));
        var state = new CityState
        {
            SceneName = scene.name,
            Seed = seed,
            Rules = rules,
            Root = root,
            VanillaParent = parent,
            CampRoot = camp,
            Biome = biome,
            Frame = frame,
            Layout = layout,
            Ends = ends,
            Statue = statue,
            Materials = materials,
            Builder = builder,
            Water = water,
            StartFire = start,
            EndFire = end,
            EndLift = lift,
            Descent = descent,
            LayoutMs = layoutMs,
            BuildMs = buildMs - layoutMs
        };
        BridgeWear.NewRun();
        Plugin.Log.LogInfo($"Lost City built for {scene.name} (biome {biome}, seed {seed:X16}): {layout.MainTowers} route towers, "
            + $"{layout.FillerTowers} fillers, {plants} plants, {luggage} luggage, {vending} vending machines, {builder.Renderers} renderers, {builder.Colliders} colliders, "
            + $"{builder.Triangles} tris, hash {builder.ContentHash:X16}, layout {layoutMs} ms, build {buildMs - layoutMs} ms. "
            + $"Frame: start {frame.Start}, end {frame.End}, length {frame.Length:F1}, height {frame.Height:F1}.");
        return state;
    }

    /// <summary>The edge walls of the scene cap the usable width.</summary>
    private static void EdgeBounds(Scene scene, SlotFrame frame, out float xMin, out float xMax)
    {
        // These defaults stay in place when no wall is found on that side.
        xMin = -140f;
        xMax = 140f;
        var left = float.MinValue;
        var right = float.MaxValue;
        foreach (var root in scene.GetRootGameObjects())
        {
            // Only colliders under root objects named "Misc" whose names contain "EdgeWall" are
            // considered.
            if (root.name != "Misc")
            {
                continue;
            }

            foreach (var col in root.GetComponentsInChildren<Collider>(true))
            {
                if (!col.name.Contains("EdgeWall"))
                {
                    continue;
                }

                var b = col.bounds;
                // Walls wider in x than in z are skipped, so only walls running along z can cap
                // the width.
                if (b.size.z < b.size.x)
                {
                    continue;
                }

                // Walls west of the start take the largest max.x and walls east take the smallest
                // min.x, so the innermost wall wins on each side.
                if (b.center.x < frame.Start.x)
                {
                    left = Mathf.Max(left, b.max.x);
                }
                else
                {
                    right = Mathf.Min(right, b.min.x);
                }
            }
        }

        var inverse = Quaternion.Inverse(frame.Rotation);
        if (left > float.MinValue)
        {
            // Converts the world x to frame-local x, moved 0.5 inward. For example, a start at x 0
            // with no rotation and a left wall at max.x -120 gives xMin -119.5.
            xMin = (inverse * (new Vector3(left, frame.Start.y, frame.Start.z) - frame.Start)).x + 0.5f;
        }
        else
        {
            Plugin.Log.LogWarning("No left edge wall found; using a default city width.");
        }

        if (right < float.MaxValue)
        {
            xMax = (inverse * (new Vector3(right, frame.Start.y, frame.Start.z) - frame.Start)).x - 0.5f;
        }
        else
        {
            Plugin.Log.LogWarning("No right edge wall found; using a default city width.");
        }
    }

    /// <summary>
    /// Places the amulet statue, hides the vanilla slot 2 content and, unless storms are
    /// allowed, switches off the slot's weather.
    /// </summary>
    public static void AfterInitializeMap()
    {
        // Acts only on state that OnSceneLoaded built successfully.
        var state = Current;
        if (state == null || state.VanillaParent == null)
        {
            return;
        }

        AmuletStatue.Place(state, state.Materials?.Report);
        // Deactivates the whole vanilla segment parent. The end wall and the campfire root are
        // unaffected unless they sit beneath it.
        state.VanillaParent.SetActive(false);
        Plugin.Log.LogInfo($"Vanilla slot 2 content '{state.VanillaParent.name}' hidden.");
        if (!state.Rules.Storms)
        {
            StopStorms(state);
        }
    }

    /// <summary>
    /// Deactivates the active siblings of the slot that carry wind or storm zones.
    /// </summary>
    private static void StopStorms(CityState s)
    {
        // The weather objects searched are siblings of the vanilla parent under its own parent.
        // With no such parent, nothing is stopped and nothing is reported.
        var root = s.VanillaParent.transform.parent;
        if (root == null)
        {
            return;
        }

        var stopped = new List<string>();
        foreach (Transform sibling in root)
        {
            // The vanilla parent, the campfire root and siblings that are already inactive are
            // left alone.
            if (sibling == s.VanillaParent.transform || sibling == s.CampRoot.transform || !sibling.gameObject.activeSelf)
            {
                continue;
            }

            // A sibling is switched off as a whole if any descendant, even an inactive one,
            // carries a wind-chill zone or a storm visual.
            if (sibling.GetComponentInChildren<WindChillZone>(true) != null || sibling.GetComponentInChildren<StormVisual>(true) != null)
            {
                sibling.gameObject.SetActive(false);
                stopped.Add(sibling.name);
            }
        }

        s.Materials?.Report.Add("slot weather off: " + (stopped.Count > 0 ? string.Join(", ", stopped) : "none found"));
        Plugin.Log.LogInfo("Slot weather switched off: " + (stopped.Count > 0 ? string.Join(", ", stopped) : "none found") + ".");
    }

}

/// <summary>
/// Everything the session rules, the slot survey and the build produced for one city.
/// </summary>
public sealed class CityState
{
    public string SceneName;
    public ulong Seed;
    public SessionRules Rules;
    public GameObject Root;
    public GameObject VanillaParent;
    public GameObject CampRoot;

    /// <summary>The slot's water body.</summary>
    public GameObject Water;

    public Biome.BiomeType Biome;
    public SlotFrame Frame;
    public LC.Gen.CityLayout Layout;

    /// <summary>
    /// What the end walls told us about the slot's geometry (see <see cref="SlotSurvey"/>), or null
    /// when they were not found or the measuring failed.
    /// </summary>
    public LC.Gen.SlotEnds Ends;

    public AmuletStatue.Found Statue;
    public MaterialLibrary Materials;
    public CityBuilder Builder;
    public Campfire StartFire;
    public Campfire EndFire;
    /// <summary>How far the slot's end has been lifted; 0 without a lift.</summary>
    public float EndLift;
    /// <summary>Boulders planned for the descent at the slot's end; empty without a lift.</summary>
    public List<LC.Gen.Boulder> Descent;
    public long LayoutMs;
    public long BuildMs;

    /// <summary>
    /// Inverse of the frame transform: subtract the start, then undo the rotation, giving a point
    /// in slot coordinates.
    /// </summary>
    public UnityEngine.Vector3 ToLocal(UnityEngine.Vector3 world)
        => UnityEngine.Quaternion.Inverse(Frame.Rotation) * (world - Frame.Start);
}

public static class Seeds
{
    public static ulong ForScene(string sceneName, SessionRules rules)
    {
        // A nonzero seed from the rules is used directly; the cast maps a negative value to a
        // large unsigned one.
        if (rules.Seed != 0)
        {
            return (ulong)rules.Seed;
        }

        // Otherwise the seed is a deterministic hash of the scene name, so the same scene and
        // rules always give the same seed.
        return LC.Core.Hash.Mix(LC.Core.Hash.Fnv1a64(sceneName), LC.Core.Hash.Fnv1a64("LostCity"), 7ul);
    }
}

public static class Layers
{
    /// <summary>
    /// The layer climbable terrain lives on.
    /// </summary>
    public static int Map
    {
        // Looked up on every read. It falls back from "Map" to "Terrain", and then to layer 0 with
        // an error.
        get
        {
            var layer = LayerMask.NameToLayer("Map");
            if (layer < 0)
            {
                layer = LayerMask.NameToLayer("Terrain");
            }

            if (layer < 0)
            {
                Debug.LogError("[LostCity] Neither 'Map' nor 'Terrain' layer exists; climbing will not work.");
                layer = 0;
            }

            return layer;
        }
    }
}

public static class ClimbVines
{
    /// <summary>
    /// Scene view IDs run from FirstViewId to LastViewId inclusive, so at most 500 vines are built
    /// and any further plans are dropped.
    /// </summary>
    public const int FirstViewId = 9500;
    private const int LastViewId = 9999;

    public static int Build(LC.Gen.CityLayout layout, SlotFrame frame, Transform root, GameObject vanillaParent, GameObject shoreParent, System.Collections.Generic.List<string> report)
    {
        if (layout.Vines.Count == 0)
        {
            return 0;
        }

        // The vine template is searched for in the vanilla slot, then the start segment, then the
        // whole hierarchy under the slot's top-level root.
        var anchor = FindVine(vanillaParent) ?? FindVine(shoreParent) ?? FindVine(vanillaParent.transform.root.gameObject);
        var chainPrefab = Resources.Load<GameObject>("ChainShootable");
        // The loaded chain prefab is used only if it carries a JungleVine.
        if (chainPrefab != null && chainPrefab.GetComponent<JungleVine>() == null)
        {
            chainPrefab = null;
        }

        if (anchor == null && chainPrefab == null)
        {
            report.Add("vines: no climbable vine or chain template found");
            return 0;
        }

        var holder = new GameObject("Vines");
        holder.transform.SetParent(root, false);
        var vines = 0;
        var chains = 0;
        DeferredVine.ResetChecks();
        for (var i = 0; i < layout.Vines.Count && FirstViewId + i <= LastViewId; i++)
        {
            var plan = layout.Vines[i];
            // Chain plans use the chain prefab when it exists; every other plan uses the vine
            // template, falling back to the chain prefab. The chain flag follows from which prefab
            // was picked.
            var prefab = (plan.Chain && chainPrefab != null) ? chainPrefab : (anchor ?? chainPrefab);
            var chain = prefab == chainPrefab;
            var go = Object.Instantiate(prefab, holder.transform, true);
            go.name = $"{(chain ? "Chain" : "Vine")}_{i:000}";
            // Strips every MonoBehaviour except JungleVine and PhotonView. DestroyImmediate
            // removes them at once rather than at the end of the frame. Failures are only logged.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null || mb is JungleVine || mb is PhotonView)
                {
                    continue;
                }

                try
                {
                    Object.DestroyImmediate(mb);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogDebug("vine strip " + mb.GetType().Name + ": " + e.Message);
                }
            }

            var views = go.GetComponentsInChildren<PhotonView>(true);
            for (var v = 0; v < views.Length; v++)
            {
                // Only the first PhotonView gets a scene ID, FirstViewId plus the plan index
                // (index 3 gives 9503). The others get 0, and all have synchronization off.
                views[v].sceneViewId = v == 0 ? FirstViewId + i : 0;
                views[v].ObservedComponents?.Clear();
                views[v].Synchronization = ViewSynchronization.Off;
            }

            var from = frame.ToWorld(plan.From);
            var to = frame.ToWorld(plan.To);
            go.transform.SetPositionAndRotation(from, Quaternion.identity);
            go.transform.localScale = Vector3.one;
            // The endpoints are handed to DeferredVine. Pending counts the instances created since
            // ResetChecks was called.
            var deferred = go.AddComponent<DeferredVine>();
            deferred.From = from;
            deferred.To = to;
            deferred.Climb = true;
            deferred.Hang = plan.Hang;
            deferred.Tree = plan.Tree;
            DeferredVine.Pending++;
            vines++;
            if (chain)
            {
                chains++;
            }
        }

        // The reported ID range assumes consecutive IDs, which holds because a vine is built for
        // every index reached.
        report.Add($"vines: {vines - chains} vines ({(anchor != null ? anchor.name : "-")}) and {chains} chains ({(chainPrefab != null ? chainPrefab.name : "-")}), view IDs {FirstViewId}..{FirstViewId + vines - 1}");
        return vines;
    }

    private static GameObject FindVine(GameObject parent)
    {
        if (parent == null)
        {
            return null;
        }

        // Returns the first JungleVine with a capsule collider whose name does not begin with
        // "HangBridge", or null if there is none.
        foreach (var vine in parent.GetComponentsInChildren<JungleVine>(true))
        {
            if (vine.colliderType == JungleVine.ColliderType.Capsule && !vine.name.StartsWith("HangBridge", System.StringComparison.Ordinal))
            {
                return vine.gameObject;
            }
        }

        return null;
    }

}

/// <summary>
/// A body of still water with a level and bounds in its root's local space.
/// </summary>
public sealed class DrownWater : MonoBehaviour
{
    /// <summary>
    /// Holds every enabled instance: OnEnable adds it and OnDisable removes it, so disabled water
    /// is never tested.
    /// </summary>
    internal static readonly System.Collections.Generic.List<DrownWater> Active = new System.Collections.Generic.List<DrownWater>();
    public Transform Root;
    public float Level;
    public Vector2 Min;
    public Vector2 Max;

    private void OnEnable()
    {
        Active.Add(this);
    }

    private void OnDisable()
    {
        Active.Remove(this);
    }

    /// <summary>True while a world point lies below the water level inside the basin's bounds.</summary>
    public bool Covers(Vector3 world)
    {
        var local = Root.InverseTransformPoint(world);
        // Uses root-local coordinates, where Min and Max store x in x and z in y. A point counts
        // as covered only when it is more than 0.05 below the level and strictly inside the
        // bounds.
        return local.y < Level - 0.05f && local.x > Min.x && local.x < Max.x && local.z > Min.y && local.z < Max.y;
    }
}
