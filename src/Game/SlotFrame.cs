using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LostCity.Game;

// A local frame for one slot: origin = the terrain surface under the start fire (ray-hit),
// Z along the horizontal displacement between the two fires' ground points, Y = world up.
public sealed class SlotFrame
{
    public Vector3 Start;
    public Vector3 End;
    public Vector3 Forward; // horizontal unit vector End - Start
    public float Length;    // horizontal length
    public float Height;    // End.y - Start.y
    public PhysicsMaterial GroundMaterial; // the material of the footing under the start fire

    // Audit: what each fire stood on when measured.
    public string StartGroundName, EndGroundName;

    public Quaternion Rotation => Quaternion.LookRotation(Forward, Vector3.up);
    public Vector3 ToWorld(Vector3 local) => Start + Rotation * local;
    public Vector3 ToLocalPoint(Vector3 world) => Quaternion.Inverse(Rotation) * (world - Start);

    public static SlotFrame Capture(Campfire startFire, Campfire endFire)
    {
        Physics.SyncTransforms();
        var f = new SlotFrame();
        f.Start = Ground(startFire, out var startHit);
        f.End = Ground(endFire, out var endHit);
        f.StartGroundName = startHit != null ? startHit.name : "(none)";
        f.EndGroundName = endHit != null ? endHit.name : "(none)";
        f.GroundMaterial = startHit != null ? startHit.sharedMaterial : null;
        var d = f.End - f.Start;
        var h = new Vector3(d.x, 0, d.z);
        f.Length = h.magnitude;
        f.Forward = f.Length > 0.01f ? h / f.Length : Vector3.forward;
        f.Height = d.y;
        return f;
    }

    // The footing under a fire: the nearest hit below it that isn't part of this fire, another
    // fire or a character.
    static Vector3 Ground(Campfire fire, out Collider hitCollider)
    {
        hitCollider = null;
        var origin = fire.transform.position + Vector3.up * 4f;
        var hits = Physics.RaycastAll(origin, Vector3.down, 40f, ~0, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var h in hits)
        {
            if (h.collider.transform.IsChildOf(fire.transform)) continue;
            if (h.collider.GetComponentInParent<Campfire>() != null || h.collider.GetComponentInParent<Character>() != null) continue;
            hitCollider = h.collider;
            return h.point;
        }
        return fire.transform.position; // fallback: no downward hit found
    }
}

// Measures the vanilla edges of a slot in slot-local metres: the shore's front and the wall's
// front per x column, the waterline, the dock spot and the landings on the wall.
// Method: vertical and forward raycast scans that only count the shore's and wall's own colliders.
public static class SlotSurvey
{
    // The vanilla end wall: the first direct child named "Wall" or "Wall (...)".
    public static GameObject FindEndWall(GameObject vanillaParent)
    {
        foreach (Transform t in vanillaParent.transform)
        {
            if (t.name == "Wall" || t.name.StartsWith("Wall (", StringComparison.Ordinal)) return t.gameObject;
        }
        return null;
    }

    public static LostCity.Gen.SlotEnds Measure(SlotFrame f, GameObject wall, Transform endRoot,
                                                Transform[] shoreRoots, float xMin, float xMax,
                                                float flood, float bed, float height)
    {
        Physics.SyncTransforms();
        var inv = Quaternion.Inverse(f.Rotation);
        Vector3 ToLocal(Vector3 w) => inv * (w - f.Start);
        bool isShore(Collider c) { foreach (var r in shoreRoots) if (r != null && c.transform.IsChildOf(r)) return true; return false; }
        bool isWallEnd(Collider c) => c.transform.IsChildOf(wall.transform) || (endRoot != null && c.transform.IsChildOf(endRoot));

        float top = height + 150f, step = 4f;
        Vector3 down = Vector3.down;
        var e = new LostCity.Gen.SlotEnds { X0 = xMin, Step = step };
        int count = Mathf.CeilToInt((xMax - xMin) / step) + 1;
        e.ShoreFront = new float[count]; e.WallFront = new float[count];
        var shoreTop = new float[count];

        // Highest hit of a set along a vertical ray, in local height.
        float Surface(float x, float z, Func<Collider, bool> group, out Vector3 normal)
        {
            normal = Vector3.up;
            float best = float.MinValue;
            foreach (var h in Physics.RaycastAll(f.ToWorld(new Vector3(x, top, z)), down, top - bed + 40f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (!group(h.collider)) continue;
                var l = ToLocal(h.point);
                if (l.y > best) { best = l.y; normal = inv * h.normal; }
            }
            return best;
        }

        // First line position, walking from `from` toward the front, whose shore surface reaches
        // `level`; the interval behind it is then bisected. NaN if no such position is found.
        float WaterEdge(float x, float from, float level, out float y)
        {
            y = float.NaN;
            for (float z = from; z >= -20f; z -= 2f)
            {
                float h = Surface(x, z, isShore, out _);
                if (h < level) continue;
                float waterZ = z, landZ = z + 2f; y = h;
                if (z < from)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        float m = (waterZ + landZ) * 0.5f;
                        float hm = Surface(x, m, isShore, out _);
                        if (hm >= level) { waterZ = m; y = hm; } else landZ = m;
                    }
                }
                return waterZ;
            }
            return float.NaN;
        }

        for (int i = 0; i < count; i++)
        {
            float x = xMin + i * step;
            e.ShoreFront[i] = 0; shoreTop[i] = float.MaxValue;
            for (float z = 150f; z >= -20f; z -= 2f) // first shore surface above the bed, scanning from inland toward the front
            {
                float y = Surface(x, z, isShore, out _);
                if (y <= bed) continue;
                e.ShoreFront[i] = z; shoreTop[i] = y; break;
            }
            float wf = float.MaxValue;
            for (float y = bed; y <= height + 100f; y += 5f)
                foreach (var h in Physics.RaycastAll(f.ToWorld(new Vector3(x, y, 100f)), f.Rotation * Vector3.forward, 500f, ~0, QueryTriggerInteraction.Ignore))
                    if (isWallEnd(h.collider)) wf = Mathf.Min(wf, ToLocal(h.point).z);
            e.WallFront[i] = wf == float.MaxValue ? f.Length - 12f : wf;
        }

        // Waterline and dry line per water step, starting a little inland of the nearby shore front.
        int wCount = Mathf.CeilToInt((xMax - xMin) / e.WaterStep) + 1;
        e.WaterLine = new float[wCount]; e.WaterLineY = new float[wCount]; e.DryLine = new float[wCount];
        for (int i = 0; i < wCount; i++)
        {
            float x = xMin + i * e.WaterStep;
            e.WaterLine[i] = e.WaterLineY[i] = e.DryLine[i] = float.NaN;
            float sh = float.MinValue;
            int a = Mathf.Clamp((int)((x - xMin) / step), 0, count - 1), b = Mathf.Min(count - 1, a + 1);
            foreach (var k in new[] { a, b })
                if (shoreTop[k] != float.MaxValue) sh = Mathf.Max(sh, e.ShoreFront[k]);
            if (sh == float.MinValue) continue; // no footing surface here
            float shFrom = Mathf.Min(150f, sh + 6f);
            e.WaterLine[i] = WaterEdge(x, shFrom, flood, out e.WaterLineY[i]);
            if (!float.IsNaN(e.WaterLine[i])) e.DryLine[i] = WaterEdge(x, e.WaterLine[i], flood + 3f, out _);
        }

        // Dock: the shore column in the middle 60 % of the span whose top sits nearest 2 m above
        // the flood level, pulled toward the middle, just inland of its shore front.
        float bestSpan = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            float x = xMin + i * step;
            if (x < xMin + (xMax - xMin) * 0.2f || x > xMax - (xMax - xMin) * 0.2f) continue;
            if (shoreTop[i] == float.MaxValue) continue;
            float s = Mathf.Abs(shoreTop[i] - (flood + 2f)) + Mathf.Abs(x - (xMin + xMax) * 0.5f) * 0.05f;
            if (s < bestSpan) { bestSpan = s; e.DockX = x; e.DockZ = e.ShoreFront[i] + 1.5f; }
        }
        if (bestSpan == float.MaxValue) { e.DockX = (xMin + xMax) * 0.5f; e.DockZ = 20f; } // fallback

        for (int i = 0; i < count; i++)
        {
            float wf = xMin + i * step;
            if (wf < xMin + 10f || wf > xMax - 10f) continue;
            for (float z = e.WallFront[i]; z < e.WallFront[i] + 80f; z += 2f)
            {
                float h = Surface(wf, z, isWallEnd, out Vector3 n);
                if (h < height - 45f || n.y < 0.8f) continue;
                float h2 = Surface(wf, z + 2f, isWallEnd, out Vector3 n2);
                if (Mathf.Abs(h2 - h) > 1.2f || n2.y < 0.7f) continue;
                e.Landings.Add(new Vector3(wf, h + 0.1f, z + 0.5f));
                break;
            }
        }
        return e;
    }

    // One printable summary: where the surfaces sit and how many landings were measured.
    public static string Describe(LostCity.Gen.SlotEnds e)
    {
        if (e == null) return "no vanilla ends";
        var marks = new System.Collections.Generic.List<string>();
        foreach (var l in e.Landings) marks.Add($"({l.x:F0},{l.y:F0},{l.z:F0})");
        // Only the dock's own neighbourhood: count + a local sample.
        var nearDock = new System.Collections.Generic.List<string>();
        int reachable = 0;
        for (int i = 0; e.WaterLine != null && i < e.WaterLine.Length; i++)
        {
            bool seen = e.Shoreline(i, out float x, out float z, out float y);
            if (seen) reachable++;
            float wx = e.X0 + i * e.WaterStep;
            if (Mathf.Abs(wx - e.DockX) <= 70f) nearDock.Add(seen ? $"{wx:F0}:{x:F1}/{y:F1}@{z:F1}" : $"{wx:F0}:-");
        }
        return $"shore front max z {e.ShoreMax:F0}, wall front min z {e.WallMin:F0} typical {e.WallTypical:F0}, " +
               $"dock ({e.DockX:F0},{e.DockZ:F0}), " +
               $"waterline {reachable}/{e.WaterLine?.Length ?? 0} ({string.Join(" ", nearDock)}), " +
               $"landings {e.Landings.Count}: {string.Join(" ", marks)}";
    }
}
