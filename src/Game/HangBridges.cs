/*
 * Builds a city's rope bridges. It clones the game's box-collider HangBridge when one is found
 * under the shore parent, and otherwise builds plank bridges from boxes. Each clone loses its
 * breaking, syncing and berry scripts, gets wear when its plan sets a capacity, and gets a
 * DeferredVine that stretches it between its world ends once it starts. DeferredVine also rebuilds
 * climbing ropes and tree vines, pulling tree vines onto overgrowth trunks. It counts in static
 * fields how many rope ends rest on something and logs that summary when a decrement brings
 * Pending to exactly zero.
 */
using System;
using System.Collections.Generic;
using LostCity.Core;
using LostCity.Gen;
using Photon.Pun;
using UnityEngine;

namespace LostCity.Game;

public static class HangBridges
{
    // Deck width and collider strip of a rope bridge.
    public const float Width = 2.4f;
    /// <summary>
    /// Start in DeferredVine divides this strip by the bridge's stretch to set the collider box
    /// width in mesh units.
    /// </summary>
    public const float Strip = 2.8f;

    /// <summary>
    /// Returns the number of bridges built and adds one summary line to the report. The template is
    /// looked up once, so every bridge in a layout is the same kind.
    /// </summary>
    public static int Build(CityLayout layout, SlotFrame frame, Transform root,
        GameObject shoreParent, MaterialLibrary materials, int layer, List<string> report)
    {
        // With no planned bridges, no holder object is created and nothing is reported.
        if (layout.Bridges.Count == 0) return 0;
        var template = FindTemplate(shoreParent);
        var holder = new GameObject("Bridges");
        holder.transform.SetParent(root, false);
        var made = 0;
        foreach (var plan in layout.Bridges)
        {
            var from = frame.ToWorld(plan.From);
            var to = frame.ToWorld(plan.To);
            // The running count is the index, so bridges are numbered 00, 01, … in plan order.
            if (template != null) Clone(template, holder.transform, from, to, made, plan.Capacity, plan.Finale);
            else Planks(holder.transform, from, to, materials, layer, made);
            made++;
        }
        var worn = 0; var onTop = 0;
        // Worn and cliff-top bridges are counted whichever kind was built, but only the template
        // branch reports them.
        foreach (var plan in layout.Bridges) { if (plan.Capacity > 0) worn++; if (plan.Finale) onTop++; }
        report.Add(template != null
            ? $"bridges: {made} vanilla rope bridges, {worn} of them worn, {onTop} onto the cliff top (never break)"
            : $"bridges: {made} plank bridges (no HangBridge template found)");
        return made;
    }

    // The game's own box-collider HangBridge somewhere under the shore parent.
    private static GameObject FindTemplate(GameObject shoreParent)
    {
        // Without a shore parent there is no template, so Build falls back to planks.
        if (shoreParent == null) return null;
        // Inactive children are searched too, and the first match in hierarchy order wins.
        foreach (var vine in shoreParent.GetComponentsInChildren<JungleVine>(true))
        {
            // Accepts the plain name or a numbered duplicate such as "HangBridge (2)". Vines with
            // any other collider type are skipped.
            if ((vine.name == "HangBridge" || vine.name.StartsWith("HangBridge (", StringComparison.Ordinal)) &&
                vine.colliderType == JungleVine.ColliderType.Box)
                return vine.gameObject;
        }
        return null;
    }

    private static void Clone(GameObject template, Transform parent, Vector3 from, Vector3 to, int index,
        int capacity, bool finale)
    {
        var bridge = UnityEngine.Object.Instantiate(template, parent, true);
        // Capacity takes precedence over finale: index 3 with capacity 2 gives
        // "RopeBridge_03_holds2" even on a finale bridge.
        bridge.name = capacity > 0 ? $"RopeBridge_{index:00}_holds{capacity}" :
            finale ? $"RopeBridge_{index:00}_end" : $"RopeBridge_{index:00}";
        BridgeWear wear = null;
        if (capacity > 0)
        {
            wear = bridge.AddComponent<BridgeWear>();
            wear.Index = index;
            wear.Capacity = capacity;
            // The breakable script's sound and effects are copied before the strip loop below
            // destroys that script, so this step must come first.
            var breakable = bridge.GetComponentInChildren<BreakableBridge>(true);
            if (breakable != null)
            {
                // Falls back to an AudioSource on the bridge root when the breakable script has no
                // source.
                wear.Creak = breakable.source != null ? breakable.source : bridge.GetComponent<AudioSource>();
                wear.BreakSfx = breakable.breakSfx;
                wear.BreakParticles = breakable.breakParticles;
            }
            else wear.Creak = bridge.GetComponent<AudioSource>();
        }

        // Strip the scripts that break, move or dress the vanilla bridge; the photon views stay,
        // with their scene view ids cleared.
        foreach (var comp in bridge.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // The vine, the photon views and the newly added wear survive the strip.
            if (comp == null || comp is JungleVine || comp is PhotonView || comp is BridgeWear) continue;
            var type = comp.GetType().Name;
            // Types are matched by name, so only these three script types are destroyed. Any other
            // behaviour stays.
            if (type == "BreakableBridge" || type == "PhotonTransformView" || type == "BerryVine")
                UnityEngine.Object.DestroyImmediate(comp);
        }
        // Every clone's views get scene view id 0, so none reuses the template's id.
        foreach (var view in bridge.GetComponentsInChildren<PhotonView>(true)) view.sceneViewId = 0;

        // Only placed at its start here; DeferredVine stretches it between the ends when it
        // starts.
        bridge.transform.SetPositionAndRotation(from, Quaternion.identity);
        bridge.transform.localScale = Vector3.one;
        var deferred = bridge.AddComponent<DeferredVine>();
        deferred.From = from;
        deferred.To = to;
    }

    // Fallback without a template: twelve box planks along a sagging curve, one collider each.
    private static void Planks(Transform parent, Vector3 from, Vector3 to, MaterialLibrary materials, int layer, int index)
    {
        var bridge = new GameObject($"PlankBridge_{index:00}") { layer = layer };
        bridge.transform.SetParent(parent, true);
        // The bridge sits at the world origin, so world-space plank centres serve directly as mesh
        // coordinates.
        bridge.transform.position = Vector3.zero;
        float length = Vector3.Distance(from, to);
        // Control point of a quadratic Bezier, 5% of the span below the chord midpoint. For a 20 m
        // span that is 1 m below, so the deck's middle hangs 0.5 m low.
        var sag = (from + to) * 0.5f + Vector3.down * length * 0.05f;
        var builder = new MeshBuilder();
        var previous = from;
        // Twelve segments, each spanning the chord between consecutive curve points.
        for (int step = 1; step <= 12; step++)
        {
            float t = step / 12f;
            var point = (1f - t) * (1f - t) * from + 2f * (1f - t) * t * sag + t * t * to;
            var span = point - previous;
            var rotation = Quaternion.LookRotation(span.normalized, Vector3.up);
            // Lowered half the plank thickness along the plank's own up, so the top face lies on
            // the curve.
            var center = (point + previous) * 0.5f + rotation * new Vector3(0f, -0.15f, 0f);
            // Each plank is 0.1 m longer than its chord, so neighbours overlap instead of leaving
            // gaps at bends.
            var size = new Vector3(Width, 0.3f, span.magnitude + 0.1f);
            builder.Box(0, center, size, rotation, new Color32(255, 255, 255, 255), false, false);
            var plank = new GameObject("Plank") { layer = layer };
            plank.transform.SetParent(bridge.transform, false);
            plank.transform.SetPositionAndRotation(center, rotation);
            // Each plank's collider matches its mesh box exactly.
            plank.AddComponent<BoxCollider>().size = size;
            previous = point;
        }
        bridge.AddComponent<MeshFilter>().sharedMesh = builder.ToMesh(bridge.name, 1);
        bridge.AddComponent<MeshRenderer>().sharedMaterial = materials.For(Surface.Wood);
    }
}

// Builds a cloned vine once it has started: rope bridges are stretched between their ends,
// climbing ropes and tree vines are rebuilt and their ends checked.
public sealed class DeferredVine : MonoBehaviour
{
    public Vector3 From;
    public Vector3 To;
    public bool Climb;
    public float Hang;
    public bool Tree;

    /// <summary>
    /// Shared tallies for the vine end check. ResetChecks clears them, and Done reports them.
    /// </summary>
    internal static int Pending;
    internal static int Ends;
    internal static int Floating;
    internal static int Snapped;
    internal static int Dropped;
    internal static readonly List<string> FloatingNames = new List<string>();

    /// <summary>
    /// Static and untouched by ResetChecks, so the deck fit is logged only once.
    /// </summary>
    private static bool _deckLogged;

    internal static void ResetChecks()
    {
        Pending = Ends = Floating = Snapped = Dropped = 0;
        FloatingNames.Clear();
    }

    private void Start()
    {
        // Objects without a JungleVine are left untouched.
        var vine = GetComponent<JungleVine>();
        if (vine == null) return;
        if (Climb)
        {
            BuildClimb(vine);
            return;
        }
        float length = Vector3.Distance(From, To);
        // The mesh length is floored at 1. A 30 m span on a 10 m mesh gives a stretch of 3, so the
        // box width becomes 2.8 / 3 ≈ 0.93.
        float stretch = length / Mathf.Max(1f, vine.meshLength);
        vine.boxShape = new Vector2(HangBridges.Strip / Mathf.Max(0.05f, stretch), vine.boxShape.y);
        // The rope bridge sags 8% of its length: 2.4 m for a 30 m span.
        float hang = -length * 0.08f;
        var mid = (From + To) * 0.5f + Vector3.up * hang;
        try
        {
            vine.ForceBuildVine(From, To, hang, mid);
            var renderer = GetComponentInChildren<Renderer>();
            // Accessing Renderer.material gives this renderer its own material instance before the
            // length scale is set.
            if (renderer != null && renderer.material.HasProperty("_LengthScale")) renderer.material.SetFloat("_LengthScale", 1f);
            var mesh = transform.Find("Mesh");
            if (mesh != null) FitDeck(mesh);
            vine.SetRendererBounds();
            // Wear is hooked only after the vine is built, and only on bridges that received it in
            // Clone.
            GetComponent<BridgeWear>()?.Hook(vine);
        }
        catch (Exception e)
        {
            // On failure the bridge stays in place, unbuilt, and only a warning is logged.
            Plugin.Log.LogWarning($"Rope bridge {name} failed to build: {e.Message}");
        }
    }

    // Plank meshes are those named as planks (by object or mesh name).
    internal static bool IsPlank(MeshFilter m) => m.name.IndexOf("Plank", StringComparison.OrdinalIgnoreCase) >= 0 ||
        m.sharedMesh.name.IndexOf("Plank", StringComparison.OrdinalIgnoreCase) >= 0;

    // Fits the deck's width to the planks (or the whole mesh if none is named as a plank) and
    // centres it on the collider line.
    private void FitDeck(Transform mesh)
    {
        var filters = mesh.GetComponentsInChildren<MeshFilter>(true);
        // Once any plank is found, other meshes such as ropes are ignored in the width
        // measurement.
        bool anyPlank = Array.Exists(filters, m => m.sharedMesh != null && IsPlank(m));
        float left = float.MaxValue, right = float.MinValue;
        foreach (var filter in filters)
        {
            if (filter.sharedMesh == null || (anyPlank && !IsPlank(filter))) continue;
            var bounds = filter.sharedMesh.bounds;
            // All eight corners of each local bound are mapped into the Mesh transform's space,
            // because child meshes may be rotated or scaled.
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (i & 2) == 0 ? bounds.min.y : bounds.max.y, (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                float x = mesh.InverseTransformPoint(filter.transform.TransformPoint(corner)).x;
                left = Mathf.Min(left, x); right = Mathf.Max(right, x);
            }
        }
        // Below 5 cm of width there is nothing to fit to.
        if (right - left < 0.05f) return;
        var scale = mesh.localScale;
        // For planks 1.2 wide, fit is 2.4 / 1.2 = 2. Height scale is forced to 1 and length scale
        // is kept.
        float fit = HangBridges.Width / (right - left);
        mesh.localScale = new Vector3(fit, 1f, scale.z);
        // Horizontal axis across the bridge. Drift is how far the deck's centre lies sideways of
        // the line from From, and it is removed.
        var axis = Vector3.Cross(Vector3.up, To - From).normalized;
        float drift = Vector3.Dot(mesh.TransformPoint(new Vector3((left + right) * 0.5f, 0f, 0f)) - From, axis);
        mesh.position -= axis * drift;
        if (_deckLogged) return;
        _deckLogged = true;
        Plugin.Log.LogInfo($"Rope bridge deck: {(anyPlank ? "planks" : "whole mesh")} {right - left:F2} wide in the mesh ({left:F2}..{right:F2}), " +
            $"{drift:F2} off the collider line; now {HangBridges.Width} wide over a {HangBridges.Strip} strip, centred, height scale 1 " +
            $"(the game's was {scale.y:F2}: length {Vector3.Distance(From, To):F1}, mesh length {GetComponent<JungleVine>().meshLength:F1})");
    }

    // Climbing ropes and tree vines: rebuilt between their ends with their own hang, then each
    // end is checked for something to rest on.
    private void BuildClimb(JungleVine vine)
    {
        // A tree vine without a trunk within reach is counted as dropped, reported to Done, and
        // destroyed.
        if (Tree && !SnapToTrunk())
        {
            Dropped++;
            Done();
            UnityEngine.Object.Destroy(gameObject);
            return;
        }
        try
        {
            var mat = GetComponentInChildren<Renderer>();
            if (mat != null && mat.material.HasProperty("_LengthScale")) mat.material.SetFloat("_LengthScale", 1f);
            // Climbing vines use their own Hang rather than the 8% bridge sag.
            var mid = (From + To) * 0.5f + Vector3.up * Hang;
            vine.ForceBuildVine(From, To, Hang, mid);
            // Move the end caps onto the rope's ends.
            if (vine.startPoint != null) vine.startPoint.transform.position = From;
            if (vine.endcap != null) vine.endcap.transform.position = To;
            vine.SetRendererBounds();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Vine {name} failed to build: {e.Message}");
        }
        // Both ends are checked even if the build threw an exception.
        foreach (var end in new[] { From, To })
        {
            Ends++;
            if (!Touches(end))
            {
                Floating++;
                // At most 12 floating ends are named in the log.
                if (FloatingNames.Count < 12) FloatingNames.Add($"{name} at {end}");
            }
        }
        Done();
    }

    // Tree vines end on an overgrowth trunk near their far end; without one in reach the vine
    // is left out.
    private bool SnapToTrunk()
    {
        var flat = To - From;
        flat.y = 0f;
        float length = flat.magnitude;
        // Vines less than 1 m long horizontally are left out.
        if (length < 1f) return false;
        var dir = flat / length;
        // Starts 7 m short of the far end, at its height. For a 10 m vine the 14 m ray covers 3 m
        // to 17 m out from From.
        var start = new Vector3(From.x, To.y, From.z) + dir * Mathf.Max(0f, length - 7f);
        var hits = Physics.RaycastAll(start, dir, 14f, ~0, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order, so they are sorted to take the nearest trunk.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            if (hit.collider.transform.IsChildOf(transform)) continue;
            bool overgrowth = false;
            // Counts as overgrowth if any ancestor is named "Overgrowth".
            for (var t = hit.collider.transform; t != null; t = t.parent) if (t.name == "Overgrowth") { overgrowth = true; break; }
            if (!overgrowth || Vector3.Distance(hit.point, To) > 6f) continue;
            // The end is pulled back 5 cm toward the start so it rests just outside the trunk.
            To = hit.point - dir * 0.05f;
            Snapped++;
            return true;
        }
        return false;
    }

    private bool Touches(Vector3 p)
    {
        // A 0.5 m sphere ignoring triggers. The vine's own colliders and any character do not
        // count as support.
        foreach (var c in Physics.OverlapSphere(p, 0.5f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (c.transform.IsChildOf(transform)) continue;
            if (c.GetComponentInParent<Character>() != null) continue;
            return true;
        }
        return false;
    }

    private static void Done()
    {
        // Logs only when this decrement brings Pending to exactly zero.
        if (--Pending != 0) return;
        Plugin.Log.LogInfo($"Vine ends: {Ends - Floating} of {Ends} rest on something; tree vines snapped {Snapped}, left out {Dropped}" +
            (Floating > 0 ? "; floating: " + string.Join("; ", FloatingNames) : ""));
    }
}
