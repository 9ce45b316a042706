/*
 * Copies the island's own jungle root objects and turns them into giant roots sized and placed to
 * each planned root in the layout. Build picks a template per root, and Place measures it with
 * LocalBounds, scales and turns it, strips its behaviours and, for plain roots, swaps in inflated
 * meshes from Thicker. Thicker copies a mesh through FromCpu, which moves each vertex along a
 * pooled normal from Pushes. The Thick cache and ThickNotes are static, so a mesh thickened in an
 * earlier build is reused and its note stays in every later report.
 */
using System;
using System.Collections.Generic;
using LostCity.Gen;
using UnityEngine;

namespace LostCity.Game;

/// <summary>
/// Giant roots copied from the island's own jungle templates and scaled to the planned length.
/// Two templates are looked for: the thorny one ("Jungle_Thorns") and a plain one ("Jungle_GiantIvy",
/// "Jungle_Roots" and similar names). A root falls back to the other template when its own is missing.
/// Copies lose their behaviours except ClimbModifierSurface (and CollisionModifier on thorny roots);
/// plain roots also lose their spike meshes and get thickened meshes.
/// </summary>
public static class GiantIvy
{
    static readonly string[] ThornyNames = { "Jungle_Thorns" };
    /// <summary>
    /// Searched in this order by Find, so an earlier name wins whenever several exist.
    /// </summary>
    static readonly string[] PlainNames = { "Jungle_GiantIvy", "Jungle_Roots", "Jungle_Root", "GiantIvy", "Giant Ivy" };
    /// <summary>
    /// Distance in world-mesh units that each vertex moves outward before the root's scale is
    /// applied.
    /// </summary>
    const float Inflate = 0.03f;
    /// <summary>
    /// Also stores null for meshes that could not be thickened, so each source mesh is tried once.
    /// </summary>
    static readonly Dictionary<Mesh, Mesh> Thick = new Dictionary<Mesh, Mesh>();
    static readonly List<string> ThickNotes = new List<string>();

    public static int Build(CityLayout layout, SlotFrame frame, Transform root, GameObject vanillaParent, List<string> report)
    {
        if (layout.Ivy.Count == 0)
        {
            return 0;
        }
        // Each template is looked for under the given parent first, then across the whole
        // hierarchy that parent sits in.
        var thorny = Find(vanillaParent, ThornyNames) ?? Find(vanillaParent.transform.root.gameObject, ThornyNames);
        var plain = Find(vanillaParent, PlainNames) ?? Find(vanillaParent.transform.root.gameObject, PlainNames);
        if (thorny == null && plain == null)
        {
            report.Add("giant ivy: no template on this island");
            return 0;
        }
        var holder = new GameObject("GiantIvy");
        holder.transform.SetParent(root, false);
        int placed = 0;
        int thornyPlaced = 0;
        for (int i = 0; i < layout.Ivy.Count; i++)
        {
            var v = layout.Ivy[i];
            // A root whose own template is missing takes the other one.
            var template = v.Thorny ? (thorny ?? plain) : (plain ?? thorny);
            // A thorny root built from the plain template counts as plain, and so does a plain
            // root built from the thorny one; plain means spikes stripped, meshes thickened and
            // CollisionModifier removed.
            bool plainRoot = !v.Thorny || template == plain;
            if (template == null)
            {
                continue;
            }
            if (Place(template, v, plainRoot, frame, holder.transform, i))
            {
                placed++;
                if (!plainRoot)
                {
                    thornyPlaced++;
                }
            }
        }
        report.Add($"giant ivy: {placed} of {layout.Ivy.Count} roots ({thornyPlaced} thorny); "
            + $"templates thorny '{(thorny != null ? Path(thorny.transform) : "-")}', plain '{(plain != null ? Path(plain.transform) : "-")}'; "
            + $"thickened meshes: {(ThickNotes.Count > 0 ? string.Join(", ", ThickNotes) : "none")}");
        return placed;
    }

    /// <summary>
    /// A new mesh with every vertex pushed out along its normal by <see cref="Inflate"/>. Vertices that
    /// share a position move the same way, so seams stay shut. Cached per source mesh: many roots of one
    /// mesh allocate one.
    /// </summary>
    static Mesh Thicker(Mesh src)
    {
        if (src == null)
        {
            return null;
        }
        if (Thick.TryGetValue(src, out var done))
        {
            return done;
        }
        Mesh made = null;

        {
            try
            {
                if (src.isReadable)
                {
                    made = FromCpu(src);
                    ThickNotes.Add($"{src.name} ({src.vertexCount} vertices)");
                }
                else
                    ThickNotes.Add($"{src.name} not readable");
            }
            catch (Exception e)
            {
                ThickNotes.Add($"{src.name} failed ({e.GetType().Name}: {e.Message})");
                made = null;
            }
        }
        // Failures cache as null too, so Place falls back to another mesh rather than retrying.
        Thick[src] = made;
        return made;
    }

    /// <summary>
    /// Seams and normals straight off the asset.
    /// </summary>
    static Mesh FromCpu(Mesh src)
    {
        // Works on a copy, so the shared asset the island still uses keeps its shape.
        var mesh = UnityEngine.Object.Instantiate(src);
        mesh.name = src.name + "_thick";
        var vertices = mesh.vertices;
        var normals = mesh.normals;
        if (normals == null || normals.Length != vertices.Length)
        {
            // Caught in Thicker, which records the failure in the report notes.
            throw new InvalidOperationException("no normals");
        }
        var pushes = Pushes(vertices, normals);
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] += pushes[i];
        }
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Seams found from the vertices themselves: each vertex contributes its normalized normal to a table
    /// keyed by quantized position, and every user of a position is pushed along the pooled normal by
    /// <see cref="Inflate"/>.
    /// </summary>
    static Vector3[] Pushes(Vector3[] v, Vector3[] n)
    {
        // Rounds to a ten-thousandth of a unit: x values 1.00001 and 1.00004 both give 10000, so
        // the two vertices share one key.
        Vector3Int Key(Vector3 p) =>
            new Vector3Int(Mathf.RoundToInt(p.x * 10000f), Mathf.RoundToInt(p.y * 10000f), Mathf.RoundToInt(p.z * 10000f));
        var pool = new Dictionary<Vector3Int, Vector3>();
        for (int i = 0; i < v.Length; i++)
        {
            var key = Key(v[i]);
            // Normals are summed per position: (1,0,0) and (0,1,0) pool to (1,1,0), which later
            // normalizes to about (0.707,0.707,0) and, times 0.03, pushes by about
            // (0.021,0.021,0).
            pool[key] = (pool.TryGetValue(key, out var agg) ? agg : Vector3.zero) + n[i].normalized;
        }
        var pushes = new Vector3[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            // If the normals at a position cancel out, the sum is zero and Unity's normalized
            // gives zero, so those vertices stay put.
            pushes[i] = pool[Key(v[i])].normalized * Inflate;
        }
        return pushes;
    }

    static GameObject Find(GameObject parent, string[] names)
    {
        if (parent == null)
        {
            return null;
        }
        foreach (var want in names)
        {
            foreach (var t in parent.GetComponentsInChildren<Transform>(true))
            {
                // Matches an exact name or Unity's duplicate form such as "Jungle_Thorns (2)", and
                // only objects with a collider somewhere under them qualify.
                if ((t.name == want || t.name.StartsWith(want + " (", StringComparison.Ordinal))
                    && t.GetComponentInChildren<Collider>(true) != null)
                {
                    return t.gameObject;
                }
            }
        }
        return null;
    }

    static bool Place(GameObject template, IvyPlan v, bool plain, SlotFrame frame, Transform parent, int index)
    {
        var bounds = LocalBounds(template.transform);
        // Empty or tiny bounds (diagonal under 0.1) mean there is nothing to size from, so the
        // root is skipped and not counted.
        if (bounds.size.sqrMagnitude < 0.01f)
        {
            return false;
        }
        // The longer horizontal side of the template is taken as its length.
        bool alongX = bounds.size.x >= bounds.size.z;
        float forward = alongX ? bounds.size.x : bounds.size.z;
        // Example: a template 8 long on x with a planned length of 20 gives s = 2.5; a square
        // template gets 2.5 × 0.85 = 2.125 on its other two axes.
        float s = v.Length / Mathf.Max(0.1f, forward);
        float na = Square(template.transform) ? 0.85f : 1f;
        var scale = alongX ? new Vector3(s, s * na, s * na) : new Vector3(s * na, s * na, s);
        var along = (frame.Rotation * v.Dir).normalized;
        // With Across set the length runs along the planned direction; otherwise it runs
        // horizontally at right angles to it.
        var across = v.Across ? along : Vector3.Cross(Vector3.up, along).normalized;
        var rot = Quaternion.LookRotation(across, Vector3.up)
            * Quaternion.Euler(v.Tilt, v.Variant, v.Roll)
            * (alongX ? Quaternion.Euler(0f, -90f, 0f) : Quaternion.identity);
        // The root's middle lands a quarter of its length past the planned anchor, in the planned
        // direction.
        var anchor = frame.ToWorld(v.Anchor) + along * (v.Length * 0.25f);
        var g = UnityEngine.Object.Instantiate(template, parent, true);
        g.name = $"GiantIvy_{index:00}_{(plain ? "plain" : "thorny")}";
        // Behaviours go, except ClimbModifierSurface; a thorny root keeps its CollisionModifier, a plain
        // root never gets it.
        foreach (var m in g.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (m == null)
            {
                continue;
            }
            // CollisionModifier survives only on thorny roots.
            if (!plain && m is CollisionModifier)
            {
                continue;
            }
            if (m is ClimbModifierSurface)
            {
                continue;
            }
            try
            {
                UnityEngine.Object.DestroyImmediate(m);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"ivy strip {m.GetType().Name}: {e.Message}");
            }
        }
        if (plain)
        {
            foreach (var mf in g.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf != null && mf.sharedMesh != null && mf.sharedMesh.name.StartsWith("Spikes", StringComparison.Ordinal))
                {
                    // Removes the whole object holding a spike mesh, with its children, so the
                    // filters are gathered again afterwards.
                    UnityEngine.Object.DestroyImmediate(mf.gameObject);
                }
            }
            var filters = g.GetComponentsInChildren<MeshFilter>(true);
            var colliders = g.GetComponentsInChildren<MeshCollider>(true);
            Mesh shared = null;
            // The thickened mesh with the most vertices becomes the fallback for any mesh that
            // could not be thickened.
            foreach (var mf in filters)
            {
                var mesh = mf != null ? Thicker(mf.sharedMesh) : null;
                if (mesh != null && (shared == null || mesh.vertexCount > shared.vertexCount))
                {
                    shared = mesh;
                }
            }
            if (shared != null)
            {
                foreach (var mf in filters)
                {
                    if (mf != null && mf.sharedMesh != null)
                    {
                        // Every visible mesh is replaced, by its own thick copy or by the
                        // fallback; if nothing thickened, all keep their original meshes.
                        mf.sharedMesh = Thicker(mf.sharedMesh) ?? shared;
                    }
                }
                foreach (var mc in colliders)
                {
                    if (mc != null && mc.sharedMesh != null)
                    {
                        // Colliders get the same treatment, so the climbable shape matches the
                        // drawn one.
                        mc.sharedMesh = Thicker(mc.sharedMesh) ?? shared;
                    }
                }
            }
        }
        g.transform.localScale = scale;
        g.transform.rotation = rot;
        // Position comes last because it uses both scale and rotation: it shifts the copy so the
        // scaled, rotated bounds centre sits on the anchor.
        g.transform.position = anchor - rot * Vector3.Scale(bounds.center, scale);
        // The copy may come from an inactive template, so it is switched on explicitly.
        g.SetActive(true);
        return true;
    }

    /// <summary>
    /// True only when every rotation in the hierarchy is axis-aligned with the root; such templates get
    /// their cross-section scaled by 0.85.
    /// </summary>
    static bool Square(Transform t)
    {
        foreach (var c in t.GetComponentsInChildren<Transform>(true))
        {
            // Rotation of each child relative to the root; the root itself compares as identity.
            var rr = Quaternion.Inverse(t.rotation) * c.rotation;
            foreach (var col in new[] { rr * Vector3.right, rr * Vector3.up, rr * Vector3.forward })
            {
                // An axis whose largest component is under 0.999 is more than about 2.6 degrees
                // off every root axis.
                if (Mathf.Max(Mathf.Abs(col.x), Mathf.Abs(col.y), Mathf.Abs(col.z)) < 0.999f)
                {
                    return false;
                }
            }
        }
        return true;
    }

    static Bounds LocalBounds(Transform t)
    {
        var lodHidden = new HashSet<Renderer>();
        // Renderers in LOD levels 1 and up are left out, so only the full-detail and non-LOD
        // meshes are measured.
        foreach (var lod in t.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = lod.GetLODs();
            for (int i = 1; i < lods.Length; i++)
            {
                foreach (var r in lods[i].renderers)
                {
                    if (r != null)
                    {
                        lodHidden.Add(r);
                    }
                }
            }
        }
        bool have = false;
        var min = Vector3.zero;
        var max = Vector3.zero;
        // Maps world points into the template root's unscaled local space, so the bounds are in
        // the units the scale in Place multiplies.
        var inverse = Matrix4x4.TRS(t.position, t.rotation, t.lossyScale).inverse;
        foreach (var mf in t.GetComponentsInChildren<MeshFilter>(true))
        {
            var r = mf.GetComponent<Renderer>();
            if (mf.sharedMesh == null || r == null || lodHidden.Contains(r))
            {
                continue;
            }
            var b = mf.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose min or max on x, y and z, giving the eight corners
                // of the mesh bounds.
                var world = mf.transform.TransformPoint(new Vector3(
                    ((i & 1) == 0 ? b.min.x : b.max.x),
                    ((i & 2) == 0 ? b.min.y : b.max.y),
                    ((i & 4) == 0 ? b.min.z : b.max.z)));
                var p = inverse.MultiplyPoint3x4(world);
                if (!have)
                {
                    min = max = p;
                    have = true;
                }
                else
                {
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            }
        }
        // With no measured mesh this returns zero-size bounds, which Place rejects.
        return have ? new Bounds((min + max) * 0.5f, max - min) : default;
    }

    static string Path(Transform t)
    {
        var s = t.name;
        // Stops adding parents once the text reaches 160 characters, so the topmost names of a
        // deep path may be missing.
        for (var p = t.parent; p != null && s.Length < 160; p = p.parent)
        {
            s = p.name + "/" + s;
        }
        return s;
    }
}
