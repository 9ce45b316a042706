using System;
using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using LostCity.Gen;
using UnityEngine;
using Photon.Pun;

namespace LostCity.Game;

/// <summary>
/// Map vegetation made of clones of vanilla plant objects. Each catalog entry names a vanilla object. Its clone keeps its own children and only the
/// scripts in KeepScripts. The clone is placed on the layout's decor spots, scaled to fit the free space there.
/// </summary>
public static class Overgrowth
{
    private static Grounder _grounder;

    // name of the vanilla object, its size class, its scale range, and whether it is placed by its base instead of its pivot
    private static readonly Entry[] Catalog =
    [
        new("Jungle_Willow_Small",    Size.Tree,  1f, 1f, false),
        new("Jungle_Willow_Medium",   Size.Tree,  1f, 1f, false),
        new("Jungle_PalmTree_Thin",   Size.Tree,  1f, 1f, false),
        new("Jungle_PalmTree_Crook",  Size.Tree,  1f, 1f, false),
        new("Jungle_PalmTree_Thick",  Size.Tree,  1f, 1f, false),
        new("Jungle_Willow_Big",      Size.Tree,  1f, 1f, false),
        new("berrybush Variant",      Size.Bush, 1f, 1f, false),
        new("Jungle_Monstera",        Size.Bush, 1f, 1f, false),
        new("Jungle_Monstera_Thick",  Size.Bush, 1f, 1f, false),
        new("Jungle_SharpPlant",      Size.Bush, 1f, 1f, false),
        new("Jungle_MiniBanana",      Size.Small, 1f, 1f, false),
        new("Jungle_Aleo",            Size.Small, 1f, 1f, false),
        new("Jungle_TreeCrown",       Size.Bush, 0.7f, 1f, true),
        new("Jungle_PalmLeaf",        Size.Bush, 0.35f, 0.5f, true),
        new("Mesh_TreeCrownFlower",   Size.Small, 0.35f, 0.6f, true),
        new("Jungle_Willow_Tall",     Size.Tall,  0.7f, 1.15f, false),
        new("Jungle_GiantTree 1",     Size.Giant, 0.55f, 1f, false),
        new("Fern Old",               Size.Bush, 1f, 1f, false),
        new("Fern",                   Size.Small, 1f, 1f, false),
        new("Mushroom Cluster Glow",  Size.Bush, 1f, 1f, false),
        new("Funky Mushroom Spawner", Size.Bush, 1f, 1f, false),
        new("Mushroom tree Round Variant", Size.Tree, 1f, 1f, false),
        new("Mushroom tree Flat tall",Size.Tree, 0.8f, 1f, false),
        new("Redwood",                Size.Tall,  0.2f, 0.3f, false),
        new("Redwood",                Size.Giant, 0.38f, 0.6f, false),
        new("Hanging Moss",           Size.Hanging, 1f, 1f, false),
        new("moss patch",             Size.Small, 1f, 1f, false),
        new("BushLeaves",             Size.Small, 0.8f, 1.2f, true),
        new("berrybush Beach",        Size.Bush, 1f, 1f, false)
    ];

    private static readonly HashSet<string> FromShore = [ "berrybush Beach" ]; // looked up under the shore instead of the vanilla parent
    private static readonly string[] DropChildren = ["Spider", "Achievement", "Platform Spawns", "Spawn Locations",
        "Shelf Shroom Spawns", "Audio Source"];
    // the only scripts a clone keeps; every other MonoBehaviour except the PhotonView is removed
    private static readonly HashSet<string> KeepScripts =
        ["BerryBush", "GroundPlaceSpawner", "ClimbModifierSurface", "CollisionModifier"];

    private enum Size
    {
        Small,
        Bush,
        Tree,
        Hanging,
        Tall,
        Giant
    }

    private sealed class Entry
    {
        public readonly string Name;
        public readonly Size Size;
        public readonly float ScaleMin;
        public readonly float ScaleMax;
        public readonly bool Ground;

        public Entry(string name, Size size, float scaleMin = 1f, float scaleMax = 1f, bool ground = false)
        {
            Name = name;
            Size = size;
            ScaleMin = scaleMin;
            ScaleMax = scaleMax;
            Ground = ground;
        }
    }

    private sealed class Template
    {
        public GameObject Source;
        public Size Size;
        public float Height;
        public float Radius;
        public float ScaleMin = 1f, ScaleMax = 1f;
        public bool Food;
        public bool Ground;             // the placed spot is where the base lands, up or down, instead of the middle being lifted onto it
        public Bounds Local;            // the source's own visual mesh bounds in its own space, for the placement transforms
        public Quaternion Lay = Quaternion.identity; // stands a lying object up onto its upward axis
    }

    public static int Build(CityLayout layout, GameObject vanillaParent, Transform root, ulong seed, List<string> report, Transform shore = null)
    {
        List<Template> templates = FindTemplates(vanillaParent, shore, report);
        if (templates.Count == 0) return 0;

        GameObject go = new("Overgrowth");
        go.transform.SetParent(root, false);
        _grounder = go.AddComponent<Grounder>();

        Rng rng = Rng.For(seed, "overgrowth", 0);
        int n = 0;
        List<Template> hang = [.. templates.Where(t => t.Size == Size.Hanging)];
        List<Template> plant = [.. templates.Where(t => t.Size != Size.Hanging && t.Size != Size.Tall && t.Size != Size.Giant)];
        int hangs = 0, bigTrees = 0;
        foreach (DecorSpot spot in layout.Decor)
        {
            if (spot.Loot) continue;
            if (spot.Kind == DecorKind.Hanging)
            {
                if (hang.Count > 0 && Hang(hang[rng.Range(0, hang.Count)], spot, go.transform, rng)) { n++; hangs++; }
                continue;
            }
            if (spot.Want == DecorSize.Tall || spot.Want == DecorSize.Giant)
            {
                if (BigTree(templates, spot, go.transform, rng)) { n++; bigTrees++; }
                continue;
            }
            Template t = Choose(plant, spot, rng);
            if (t == null) continue;
            float scale = rng.Range(t.ScaleMin, t.ScaleMax) * rng.Range(0.85f, 1.15f);
            float fit = Mathf.Min(spot.Radius * 1.25f / Mathf.Max(0.1f, t.Radius * scale), (spot.Clearance - 0.3f) / Mathf.Max(0.1f, t.Height * scale));
            if (t.Size != Size.Tree && fit < 1f) scale *= Mathf.Max(0.55f, fit); // trees are not shrunk to fit
            GameObject p = Spawn(t, spot.Position, scale, rng.Range(0f, 360f), go.transform);
            _grounder.Add(p.transform, spot.Position);
            n++;
        }
        report.Add($"overgrowth: {n} clones ({hangs} hanging, {bigTrees} big trees) on {layout.Decor.Count} spots from {templates.Count} templates");
        return n;
    }

    // clone of the source with its children's own local layout intact, placed, turned and scaled; ground entries are set down by their base
    private static GameObject Spawn(Template t, Vector3 at, float k, float yaw, Transform parent)
    {
        GameObject go = UnityEngine.Object.Instantiate(t.Source, parent, false);
        go.name = t.Source.name;
        CopyPropertyBlocks(t.Source, go);
        Quaternion q = Quaternion.Euler(0f, yaw, 0f);
        Quaternion lay = q * t.Lay;
        Vector3 scale = t.Source.transform.lossyScale * k;
        Vector3 pos = at;
        if (t.Ground)
        {
            Vector3 c = Vector3.Scale(t.Local.center, scale);
            pos = at - (q * new Vector3(c.x, 0f, c.z)) + Vector3.up * (-t.Local.min.y * scale.y - 0.15f);
        }
        go.transform.localPosition = pos;
        go.transform.localRotation = lay;
        go.transform.localScale = scale;
        Strip(go);
        return go;
    }

    // a tall or giant tree, placed 1.5 m below the spot and never scaled above what the spot's radius and clearance allow
    private static bool BigTree(List<Template> templates, DecorSpot spot, Transform parent, Rng rng)
    {
        Size want = spot.Want == DecorSize.Giant ? Size.Giant : Size.Tall;
        List<Template> candidates = [.. templates.Where(t => t.Size == want)];
        if (candidates.Count == 0 && want == Size.Giant) candidates = [.. templates.Where(t => t.Size == Size.Tall)];
        if (candidates.Count == 0) return false;
        Template t = candidates[rng.Range(0, candidates.Count)];
        float fit = Mathf.Min(spot.Radius / Mathf.Max(0.1f, t.Radius), spot.Clearance / Mathf.Max(0.1f, t.Height));
        float scale = Mathf.Min(rng.Range(t.ScaleMin, t.ScaleMax), fit);
        if (scale < t.ScaleMin * 0.75f) return false; // the spot only fits a tree too small to be worth placing
        GameObject p = Spawn(t, spot.Position + Vector3.down * 1.5f, scale, rng.Range(0f, 360f), parent);
        _grounder.Add(p.transform, spot.Position);
        return true;
    }

    // hanging clone: scaled so it is at most 9 m wide and ends 1 m above the drop below the spot, turned so its narrow side faces out,
    // and hung with its top just under the spot
    private static bool Hang(Template t, DecorSpot spot, Transform parent, Rng rng)
    {
        Vector3 scale = t.Source.transform.lossyScale;
        Vector3 size = Vector3.Scale(t.Local.size, scale);
        if (size.y < 0.1f) return false;
        float gain = rng.Range(0.8f, 1.2f);
        float wide = Mathf.Max(size.x, size.z);
        if (wide * gain > 9f) gain = 9f / wide;
        if (size.y * gain > spot.Drop - 1f) gain = (spot.Drop - 1f) / size.y;
        if (gain < 0.25f) return false; // the drop wants smaller than is worth having; the spot stays empty
        bool runsX = size.x <= size.z;
        Vector3 into = spot.Facing.normalized;
        Quaternion rot = runsX ? Quaternion.LookRotation(Vector3.Cross(into, Vector3.up), Vector3.up)
                               : Quaternion.LookRotation(into, Vector3.up);
        Vector3 sc = scale * gain;
        Vector3 alignCentre = rot * Vector3.Scale(sc, t.Local.center);
        float reachToWall = (runsX ? size.x : size.z) * gain * 0.5f, halfDone = size.y * gain * 0.5f;
        Vector3 alignTop = spot.Position + into * (0.08f + reachToWall) + Vector3.up * (0.25f - halfDone);
        GameObject go = UnityEngine.Object.Instantiate(t.Source, parent, false);
        go.name = t.Source.name;
        CopyPropertyBlocks(t.Source, go);
        go.transform.localPosition = alignTop - alignCentre;
        go.transform.localRotation = rot;
        go.transform.localScale = sc;
        Strip(go);
        return true;
    }

    // axis-aligned box of a local-space bounds under a rotation
    private static Bounds Turned(Bounds b, Quaternion q)
    {
        Bounds turned = new(q * b.center, Vector3.zero);
        for (int corner = 0; corner < 8; corner++)
            turned.Encapsulate(q * new Vector3((corner & 1) == 0 ? b.min.x : b.max.x, (corner & 2) == 0 ? b.min.y : b.max.y, (corner & 4) == 0 ? b.min.z : b.max.z));
        return turned;
    }

    // the source's own visual mesh bounds, in its own local space (the mesh bounds' corners, through the transforms)
    private static Bounds LocalBounds(GameObject src)
    {
        Matrix4x4 toLocal = src.transform.worldToLocalMatrix;
        bool any = false;
        Bounds bounds = default;
        void Add(Mesh mesh, Transform tr)
        {
            if (mesh == null) return;
            Matrix4x4 m = toLocal * tr.localToWorldMatrix;
            Bounds b = mesh.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 p = new(
                    (corner & 1) == 0 ? b.min.x : b.max.x,
                    (corner & 2) == 0 ? b.min.y : b.max.y,
                    (corner & 4) == 0 ? b.min.z : b.max.z);
                Vector3 w = m.MultiplyPoint3x4(p);
                if (!any) { bounds = new Bounds(w, Vector3.zero); any = true; }
                else bounds.Encapsulate(w);
            }
        }
        foreach (MeshFilter mf in src.GetComponentsInChildren<MeshFilter>(true)) Add(mf.sharedMesh, mf.transform);
        foreach (SkinnedMeshRenderer smr in src.GetComponentsInChildren<SkinnedMeshRenderer>(true)) Add(smr.sharedMesh, smr.transform);
        return bounds;
    }

    private static Template Choose(List<Template> all, DecorSpot spot, Rng rng)
    {
        bool Fits(Template t) => t.Height * t.ScaleMin <= spot.Clearance - 0.3f;
        bool FitsTree(Template t) => t.Size == Size.Tree && t.Radius * t.ScaleMin <= spot.Radius + 2f;
        List<Template> possible = [.. all.Where(Fits)];
        // food spots take a bush with food when one fits
        if (spot.Food)
        {
            List<Template> bushes = [.. possible.Where(t => t.Food && t.Size == Size.Bush)];
            if (bushes.Count > 0) return bushes[rng.Range(0, bushes.Count)];
        }
        List<Template> fits = spot.Want switch
        {
            DecorSize.Small => [.. possible.Where(t => t.Size == Size.Small)],
            DecorSize.Bush  => [.. possible.Where(t => t.Size == Size.Bush || t.Size == Size.Small)],
            DecorSize.Tree  => [.. possible.Where(FitsTree)],
            // floor spots never get a tree here; other spots get one by chance
            _ => spot.Kind != DecorKind.Floor
                && rng.Chance(spot.Kind == DecorKind.Face ? 0.35f : 0.5f)
                    ? [.. possible.Where(t => t.Size == Size.Tree && t.Radius * t.ScaleMin <= spot.Radius * 2f + 3f)]
                    : [.. possible.Where(t => t.Size != Size.Tree)]
        };
        if (fits.Count == 0) fits = [.. possible.Where(t => t.Size == Size.Bush || t.Size == Size.Small)];
        return fits.Count == 0 ? null : fits[rng.Range(0, fits.Count)];
    }

    // find each catalog entry's vanilla object (by name, with Unity's " (n)" duplicate suffix stripped); entries are skipped quietly when the
    // object is missing. The shore names are only looked up under the shore.
    private static List<Template> FindTemplates(GameObject vanillaParent, Transform shore, List<string> report)
    {
        HashSet<string> wanted = [.. Catalog.Select(e => e.Name)];
        Dictionary<string, GameObject> found = [];
        foreach (Transform tr in vanillaParent.GetComponentsInChildren<Transform>(true))
        {
            string probe = StripIndex(tr.name);
            if (!found.ContainsKey(probe) && wanted.Contains(probe)) found[probe] = tr.gameObject;
        }
        if (shore != null)
            foreach (Transform tr in shore.GetComponentsInChildren<Transform>(true))
            {
                string probe = StripIndex(tr.name);
                if (!found.ContainsKey(probe) && FromShore.Contains(probe)) found[probe] = tr.gameObject;
            }
        List<Template> result = [];
        foreach (Entry e in Catalog)
        {
            if (!found.TryGetValue(e.Name, out GameObject src)) continue;
            Bounds local = LocalBounds(src);
            if (local.size == Vector3.zero) continue;
            // the local axis that points most nearly up in the source's placement is turned to stand up
            Quaternion lay = Quaternion.identity;
            Vector3 longAxis = Quaternion.Inverse(src.transform.rotation) * Vector3.up;
            Vector3 lift = Mathf.Abs(longAxis.x) >= Mathf.Abs(longAxis.y) && Mathf.Abs(longAxis.x) >= Mathf.Abs(longAxis.z)
                ? new Vector3(Mathf.Sign(longAxis.x), 0f, 0f)
                : Mathf.Abs(longAxis.y) >= Mathf.Abs(longAxis.z) ? new Vector3(0f, Mathf.Sign(longAxis.y), 0f) : new Vector3(0f, 0f, Mathf.Sign(longAxis.z));
            lay = Quaternion.FromToRotation(lift, Vector3.up);
            local = Turned(local, lay);
            Vector3 liftScale = src.transform.lossyScale;
            Vector3 dims = Vector3.Scale(local.size, liftScale);
            float radius = Mathf.Max(dims.x, dims.z) * 0.5f;
            // ground entries stand on their base, so their whole height counts; the others count the height above their pivot
            float height = e.Ground ? dims.y : local.max.y * liftScale.y;
            float cap = e.Size == Size.Small ? 2.5f : e.Size == Size.Bush ? 5f : e.Size == Size.Hanging ? 25f : e.Size == Size.Tree ? 14f : 60f;
            if (radius * e.ScaleMin > cap) { report.Add($"template {e.Name} ({e.Size}) skipped: radius {radius * e.ScaleMin:F1} > {cap}"); continue; }
            Template t = new()
            {
                Source = src, Size = e.Size, Height = height, Radius = radius,
                Food = src.GetComponentInChildren<Spawner>(true) != null,
                Ground = e.Ground, ScaleMin = e.ScaleMin, ScaleMax = e.ScaleMax, Local = local, Lay = lay
            };
            result.Add(t);
            report.Add($"template {e.Name} ({e.Size}): height {height:F1}, radius {radius:F1} at scale 1, scales {e.ScaleMin:F2}-{e.ScaleMax:F2}, food {t.Food}, local bounds {local.center} size {local.size}, source scale {liftScale}" +
                (lay != Quaternion.identity ? $", stood up by {lay.eulerAngles}" : ""));
        }
        return result;
    }

    private static string StripIndex(string n)
    {
        int i = n.LastIndexOf(" (", StringComparison.Ordinal);
        return i > 0 && n.EndsWith(")", StringComparison.Ordinal) ? n[..i] : n;
    }

    // copies the source renderers' property blocks, renderer by renderer and material slot by slot, onto the clone
    internal static void CopyPropertyBlocks(GameObject source, GameObject clone)
    {
        Renderer[] srs = source.GetComponentsInChildren<Renderer>(true);
        Renderer[] drs = clone.GetComponentsInChildren<Renderer>(true);
        if (srs.Length != drs.Length) return;
        MaterialPropertyBlock mpb = new();
        for (int i = 0; i < srs.Length; i++)
        {
            if (!srs[i].HasPropertyBlock()) continue;
            srs[i].GetPropertyBlock(mpb);
            drs[i].SetPropertyBlock(mpb);
            for (int slot = 0; slot < srs[i].sharedMaterials.Length; slot++)
            {
                srs[i].GetPropertyBlock(mpb, slot);
                if (!mpb.isEmpty) drs[i].SetPropertyBlock(mpb, slot);
            }
        }
    }

    private static void Strip(GameObject go)
    {
        foreach (Transform tr in go.GetComponentsInChildren<Transform>(true))
            if (tr != null && tr != go.transform && DropChildren.Any(p => tr.name.StartsWith(p, StringComparison.Ordinal)))
                UnityEngine.Object.DestroyImmediate(tr.gameObject);
        foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null || mb is PhotonView) continue;
            if (KeepScripts.Contains(mb.GetType().Name)) continue;
            try { UnityEngine.Object.DestroyImmediate(mb); }
            catch (Exception e) { Plugin.Log.LogDebug("strip " + mb.GetType().Name + ": " + e.Message); }
        }
        foreach (PhotonView pv in go.GetComponentsInChildren<PhotonView>(true)) pv.sceneViewId = 0;
    }
}

/// <summary>
/// Sets the placed plants down onto the ground once the level's colliders exist: each plant whose spot has ground more than 0.2 m below it is
/// lowered onto it, and each plant with nothing below it is removed.
/// </summary>
public sealed class Grounder : MonoBehaviour
{
    private bool _done;
    public void Add(Transform t, Vector3 spot) => _items.Add((t, spot));

    private void Start()
    {
        if (_done) return;
        _done = true;
        Physics.SyncTransforms();
        int mask = LayerMask.GetMask("Map", "Terrain", "Default");
        Transform bN = transform.parent;
        int n = 0, cut = 0;
        RaycastHit[] found = new RaycastHit[16];
        foreach ((Transform t, Vector3 spot) in _items)
        {
            if (t == null) continue;
            Vector3 centre = bN.TransformPoint(spot);
            Vector3 up = bN.up;
            int hits = Physics.RaycastNonAlloc(centre + up * 2.5f, -up, found, 9f, mask, QueryTriggerInteraction.Ignore);
            float below = float.MaxValue;
            for (int j = 0; j < hits; j++)
                if (!found[j].collider.transform.IsChildOf(t) && found[j].distance >= 2.2f) // ignore the plant's own children and anything above the spot
                    below = Mathf.Min(below, found[j].distance);
            if (below == float.MaxValue)
            {
                Destroy(t.gameObject);
                cut++;
                continue;
            }
            float surface = below - 2.5f; // how far the ground lies below the spot
            if (surface > 0.2f)
            {
                t.position -= up * surface;
                n++;
            }
        }
        Plugin.Log.LogInfo($"Overgrowth grounded: {n} plants set down onto the surface, {cut} removed (nothing under them).");
    }

    private readonly List<(Transform t, Vector3 spot)> _items = [];
}
