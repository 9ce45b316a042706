using System;
using System.Collections.Generic;
using LostCity.Gen;
using UnityEngine;

namespace LostCity.Game
{
    // Scatter across the jungle clear: copies of the jungle map's own boulder meshes (RockFinal,
    // Rock_Round.002, Rock_Lil.001). Each gets a rounded exterior that looks like its own: one oval pebbles,
    // another has a wide flat back, a third one sloped side, skinned by which boulders they really are.
    public static class Boulders
    {
        static readonly string[] Names = { "RockFinal", "Rock_Round.002", "Rock_Lil.001", "RockFinal_End" };

        // One vanilla boulder: its height along its floor, and its highest point and how tall that is.
        sealed class Template
        {
            public GameObject Source;
            public Bounds Local;
            public float[,] Height;
            public Vector2 Peak;
            public float PeakY, RimY;
            public bool Round, Local_;
        }

        const int Grid = 21;

        // The radius of each boulder grew by their footprint's reach, so the heavier ones got heavier still.
        // Measuring the old size is how the effect is shown as a number rather than assumed.
        static float _radii, _oldRadii, _feet;
        const float FootWiden = 1.7f;
        const float FootUnder = 0.35f;
        static int _footed;

        public static int Build(CityLayout layout, Transform[] searchRoots, Transform root, Material fallback, int layer, List<string> report)
        {
            if (layout.Boulders.Count == 0) return 0;
            var host = new GameObject("Boulders");
            host.transform.SetParent(root, false);
            return Build(layout.Boulders, searchRoots, host.transform, fallback, layer, report, "boulders");
        }

        public static int Build(List<Boulder> boulders, Transform[] searchRoots, Transform holder, Material fallback, int layer,
            List<string> report, string what)
        {
            if (boulders.Count == 0) return 0;
            var templates = FindTemplates(searchRoots, what == "boulders" ? report : new List<string>());

            // Round boulders first: a 1x3x3-scaled log as a boulder was the ugliness.
            var round = templates.FindAll(t => t.Round);
            if (round.Count == 0) round = templates;
            var wet = 0;
            var based = 0;
            Material imported = null;
            foreach (var t in templates)
                if (t.Local_)
                {
                    var r = t.Source.GetComponentInChildren<Renderer>(true);
                    if (r != null && r.sharedMaterial != null) { imported = r.sharedMaterial; break; }
                }
            var material = imported != null ? imported : fallback;
            _radii = _oldRadii = _feet = 0f;
            _footed = 0;

            for (var i = 0; i < boulders.Count; i++)
            {
                var b = boulders[i];
                if (round.Count > 0)
                {
                    var t = round[b.Variant % round.Count];
                    var which = Place(t, b, holder, i, t.Local_ ? null : material);
                    if (which < 0) wet++;
                    if (which > 0) based++;
                }
                else Smooth(b, holder, fallback, layer, i);
            }

            report.Add(round.Count > 0
                ? $"{what}: {boulders.Count} from {round.Count} vanilla rocks, material {(material != null ? material.name : "-")} ({based} on a second rock, {wet} could not keep the whole footing dry; " +
                  $"{_footed} with a footing, {(_footed > 0 ? _radii / _footed : 0):F1} wide at their widest on average, {(_footed > 0 ? _oldRadii / _footed : 0):F1} the way 0.5.4 scaled them; " +
                  $"the mounds under them {(_footed > 0 ? _feet / _footed : 0):F1} wide, their tops {FootUnder} under the water)"
                : $"{what}: {boulders.Count} generated (no vanilla rock found)");
            return boulders.Count;
        }

        // Per name and root, the first enabled solid mesh collider whose filter shows the same mesh: measure it.
        static List<Template> FindTemplates(Transform[] roots, List<string> report)
        {
            var found = new List<Template>();
            var used = new HashSet<Mesh>();
            Physics.SyncTransforms();
            foreach (var name in Names)
            {
                foreach (var r in roots)
                {
                    if (r == null) continue;
                    foreach (var mc in r.GetComponentsInChildren<MeshCollider>(false))
                    {
                        if (StripIndex(mc.name) != name || !mc.enabled || mc.sharedMesh == null || mc.isTrigger) continue;
                        var mf = mc.GetComponent<MeshFilter>();
                        if (mf == null || mf.sharedMesh != mc.sharedMesh || used.Contains(mc.sharedMesh)) continue;
                        var t = Measure(mc);
                        if (t == null) continue;
                        t.Round = name != "RockFinal" && name != "RockFinal_End";
                        t.Local_ = r == roots[0];
                        used.Add(mc.sharedMesh);
                        found.Add(t);
                        report.Add($"boulder template {Path(mc.transform)}: mesh {mc.sharedMesh.name} size {t.Local.size}, peak at {t.Peak}, " +
                                   $"dome {t.PeakY - t.RimY:F2} of {t.PeakY - t.Local.min.y:F2} high");
                        break;
                    }
                }
            }
            return found;
        }

        // From above, where the rock answers: its height above the lowest point of its floor, on a Grid x Grid grid - so any rock can be followed at any world spot and size.
        static Template Measure(MeshCollider mc)
        {
            var tf = mc.transform;
            var b = mc.sharedMesh.bounds;
            var t = new Template { Source = mc.gameObject, Local = b, Height = new float[Grid, Grid], PeakY = float.MinValue, RimY = float.MaxValue };
            var hits = 0;
            for (var x = 0; x < Grid; x++)
                for (var z = 0; z < Grid; z++)
                {
                    var lx = Mathf.Lerp(b.min.x, b.max.x, x / (float)(Grid - 1));
                    var lz = Mathf.Lerp(b.min.z, b.max.z, z / (float)(Grid - 1));
                    var from = tf.TransformPoint(new Vector3(lx, b.max.y + b.size.y * 0.1f + 0.5f, lz));
                    var to = tf.TransformPoint(new Vector3(lx, b.min.y - 0.5f, lz));
                    var ray = new Ray(from, (to - from).normalized);
                    t.Height[x, z] = float.NaN;
                    if (mc.Raycast(ray, out var hit, Vector3.Distance(from, to)))
                    {
                        var y = tf.InverseTransformPoint(hit.point).y;
                        t.Height[x, z] = y;
                        hits++;
                        if (y > t.PeakY) { t.PeakY = y; t.Peak = new Vector2(lx, lz); }
                        t.RimY = Mathf.Min(t.RimY, y);
                    }
                }
            return hits >= 88 ? t : null;
        }

        // The template's height above the lowest point of its floor, at a local (x,z) anywhere in its bounds: bilinear on the Grid grid.
        static float HeightAt(Template t, float x, float z)
        {
            var b = t.Local;
            var fx = Mathf.InverseLerp(b.min.x, b.max.x, x) * (Grid - 1);
            var fz = Mathf.InverseLerp(b.min.z, b.max.z, z) * (Grid - 1);
            if (x < b.min.x || x > b.max.x || z < b.min.z || z > b.max.z) return float.NaN;
            var u = Mathf.Min(Grid - 2, (int)fx);
            var v = Mathf.Min(Grid - 2, (int)fz);
            var fu = fx - u;
            var fv = fz - v;
            var v00 = t.Height[u, v];
            var v10 = t.Height[u + 1, v];
            var v01 = t.Height[u, v + 1];
            var v11 = t.Height[u + 1, v + 1];
            if (float.IsNaN(v00) || float.IsNaN(v10) || float.IsNaN(v01) || float.IsNaN(v11))
                return t.Height[Mathf.RoundToInt(fx), Mathf.RoundToInt(fz)];
            return Mathf.Lerp(Mathf.Lerp(v00, v10, fu), Mathf.Lerp(v01, v11, fu), fv);
        }

        // The copy stands on the ground the generator chose. If the definition is dry, the whole mound follows it
        // from the floor up; otherwise the mound is sized so its top stays dry and its edge stays under the water,
        // and a wider base goes under it. Returns -1 when no such size was found, 1 when the mound's foot stands clear of the floor.
        static int Place(Template t, Boulder b, Transform parent, int index, Material material)
        {
            var m = t.Local;
            var top = b.Top;
            var yaw = b.Yaw;
            var water = b.Dry - 0.25f;
            var bh = Mathf.Max(0.5f, t.PeakY - m.min.y);
            var dome = Mathf.Clamp(t.PeakY - t.RimY, bh * FootUnder, bh);

            // How far the mesh reaches out from its peak, and the sideways scales the definition allows.
            var span = Mathf.Max(m.max.x - t.Peak.x, t.Peak.x - m.min.x, m.max.z - t.Peak.y, t.Peak.y - m.min.z);
            var sMin = Mathf.Max(b.Half.x, b.Half.y) * 1.05f / Mathf.Max(0.1f, span);
            var sMax = Mathf.Max(sMin, b.MaxRadius / Mathf.Max(0.1f, span));
            var full = b.Top.y - b.Base;
            float s, sy;
            float yOff;
            bool foots;
            if (!(b.Dry > b.Base))
            {
                // The definition is dry: the mound goes from the dungeon floor up to its own upper plateau.
                sy = Mathf.Max(0.05f, full / bh);
                var s0 = Mathf.Max(b.Half.x, b.Half.y) * 1.3f + 0.3f;
                s = Mathf.Min(s0, b.MaxRadius) / Mathf.Max(0.1f, span);
                Clone(t, parent, $"Boulder_{index:000}", top, yaw, new Vector3(s, sy, s), material);
                return 0;
            }

            var samples = new List<Vector2>();
            for (var x = -2; x <= 2; x++)
                for (var z = -2; z <= 2; z++)
                    if (Mathf.Abs(x) == 2 || Mathf.Abs(z) == 2 || (x == 0 && z == 0))
                        samples.Add(new Vector2(b.Half.x * x * 0.5f, b.Half.y * z * 0.5f));

            // What one pack actually shows: the plateau's edge, then its rim once it has dried.
            var outer = new List<Vector2>();
            for (var cx = -1; cx <= 1; cx++)
                for (var cz = -1; cz <= 1; cz++)
                    if (cx != 0 || cz != 0)
                        outer.Add(new Vector2((b.Half.x + 1.2f) * cx, (b.Half.y + 1.2f) * cz));

            // The rock ends up standing on its own slope of terrain, so the flat under it is measured its own way too.
            var shoulder = new List<Vector2>();
            for (var cx = -1; cx <= 1; cx++)
                for (var cz = -1; cz <= 1; cz++)
                    if (cx != 0 || cz != 0)
                        shoulder.Add(new Vector2((b.Half.x + 3.5f) * cx, (b.Half.y + 3.5f) * cz));

            (s, sy, yOff, foots) = MoundSize(t, dome, full, ref sMin, sMax, water, b.Dry, b.Half, m, top, t.Peak, t.PeakY, samples, outer, shoulder);
            _oldRadii += 2 * MoundSize(t, bh, full, ref sMin, sMax, water, b.Dry, b.Half, m, top, t.Peak, t.PeakY, samples, outer, shoulder).Item1 * span;
            _radii += 2 * s * span;
            _footed++;
            Clone(t, parent, $"Boulder_{index:000}", top, yaw, new Vector3(s, sy, s), material);

            // A wider base under it, from the dungeon floor to just under the water.
            var dryTop = top.y - yOff;
            var floorTop = water - FootUnder;
            var drier = dryTop > b.Base + 0.4f;
            if (floorTop > b.Base + 0.5f)
            {
                var f = (floorTop - b.Base) / dome;
                var r = Mathf.Max(s, Mathf.Min(s * FootWiden, b.MaxRadius / Mathf.Max(0.1f, span)));
                Clone(t, parent, $"Boulder_{index:000}_base", new Vector3(top.x, floorTop, top.z), yaw + 137f, new Vector3(r, f, r), material);
                _feet += 2 * r * span;
            }

            return foots ? (drier ? 1 : 0) : -1;
        }

        // The sideways scale a mound needs for a given height of the mesh above its own floor, used at the full size and at the size the 0.5.4 rule asked.
        static (float s, float sy, float yOff, bool foots) MoundSize(Template t, float span, float full, ref float sMin, float sMax, float water, float dry, Vector2 half, Bounds m, Vector3 top, Vector2 peak, float peakY, List<Vector2> samples, List<Vector2> outer, List<Vector2> shoulder)
        {
            // the definition's size is the floor for what it surrounds, so head for the definition's own answer first,
            // then get a little bigger still
            var s = sMin;
            var clear = Mathf.Max(1.6f, full * 0.3f);
            float[] frac = { 1, 0.75f, 0.55f, 0.4f, 0.3f, 0.22f };
            foreach (var f in frac)
            {
                var yOff = Mathf.Max(1.6f, (full) * f);
                var sy = yOff / span;
                for (var cand = sMin; cand <= sMax * 1.0001f; cand *= 1.06f)
                {
                    var shows = false;
                    foreach (var o in outer)
                    {
                        var d = HeightAt(t, peak.x + o.x / cand, peak.y + o.y / cand);
                        if (!float.IsNaN(d) && top.y + (d - peakY) * sy > water + 0.05f) { shows = true; break; }
                    }
                    if (shows) break; // the edge of the plateau already stands out of the water
                    if (Mathf.Abs(f - 0.3f) < 0.01f) s = cand; // the inner target alone is the smallest size that can still settle

                    var showsAll = true;
                    foreach (var o in samples)
                    {
                        var d = HeightAt(t, peak.x + o.x / cand, peak.y + o.y / cand);
                        if (float.IsNaN(d) || top.y + (d - peakY) * sy < dry) { showsAll = false; break; }
                    }
                    if (!showsAll) continue;

                    while (cand * 1.06f <= sMax * 1.0001f && MoundOk(shoulder, cand * 1.06f, sy)) cand *= 1.06f; // a bigger one still
                    return (cand, sy, yOff, true);
                }
            }
            return (s, clear / span, clear, false);

            bool MoundOk(List<Vector2> ring, float c, float s1) // the whole shoulder ring stays under the water
            {
                foreach (var g in ring)
                {
                    var d = HeightAt(t, peak.x + g.x / c, peak.y + g.y / c);
                    if (!float.IsNaN(d) && top.y + (d - peakY) * s1 > water + 0.05f) return false;
                }
                return true;
            }
        }

        static void Clone(Template t, Transform parent, string name, Vector3 top, float yaw, Vector3 scale, Material material)
        {
            var go = UnityEngine.Object.Instantiate(t.Source, parent, false);
            go.name = name;
            Strip(go); // no game components, only the PhotonViews with their ids cleared
            Overgrowth.CopyPropertyBlocks(t.Source, go);
            if (material != null)
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    var mats = new Material[r.sharedMaterials.Length];
                    for (var i = 0; i < mats.Length; i++) mats[i] = material;
                    r.sharedMaterials = mats;
                }

            // The peak's foot is pinned at 'top' over its own local bounds; yaw and per-axis scale then carry the mesh's ends across too.
            var ofs = new Vector3(t.Peak.x, t.PeakY, t.Peak.y);
            var rot = Quaternion.Euler(0, yaw, 0);
            var world = rot * Vector3.Scale(ofs, scale);
            go.transform.localPosition = top - world;
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
        }

        static void Smooth(Boulder b, Transform parent, Material mat, int layer, int index)
        {
            var go = new GameObject($"Boulder_{index:000}") { layer = layer };
            go.transform.SetParent(parent, false);
            var span = Mathf.Max(b.Half.x, b.Half.y) * 1.6f + 1f;
            var h = b.Top.y - b.Base;
            var mesh = Dome(index);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            go.transform.localPosition = new Vector3(b.Top.x, b.Base, b.Top.z);
            go.transform.localRotation = Quaternion.Euler(0, b.Yaw, 0);
            go.transform.localScale = new Vector3(Mathf.Min(span, b.MaxRadius), h, Mathf.Min(span, b.MaxRadius));
        }

        static Mesh Dome(int seed)
        {
            // stacked rings: full at the bottom, narrowing at the top
            var verts = new List<Vector3>();
            var tris = new List<int>();
            const int segs = 16, rings = 8;
            for (var r = 0; r <= rings; r++)
            {
                var a = r / (float)rings * Mathf.PI * 0.5f;
                for (var s = 0; s < segs; s++)
                {
                    var ang = s / (float)segs * Mathf.PI * 2f;
                    var wobble = 1f + 0.08f * Mathf.Sin(ang * 3f + seed) * Mathf.Cos(a * 2 + seed * 0.7f);
                    verts.Add(new Vector3(
                        Mathf.Cos(a) * Mathf.Cos(ang) * wobble,
                        Mathf.Sin(a) * (0.6f + 0.4f * Mathf.Cos(a)),
                        Mathf.Cos(a) * Mathf.Sin(ang) * wobble));
                }
            }
            for (var r = 0; r < rings; r++)
                for (var s = 0; s < segs; s++)
                {
                    int i0 = r * segs + s, i1 = r * segs + (s + 1) % segs;
                    int j0 = (r + 1) * segs + s, j1 = (r + 1) * segs + (s + 1) % segs;
                    tris.Add(i0); tris.Add(j0); tris.Add(i1);
                    tris.Add(i1); tris.Add(j0); tris.Add(j1);
                }
            var m = new Mesh { name = "LostCity_Dome" };
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        static void Strip(GameObject go)
        {
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (b != null && !(b is Photon.Pun.PhotonView))
                    try { UnityEngine.Object.DestroyImmediate(b); } catch (Exception e) { Plugin.Log.LogDebug("strip " + b.GetType().Name + ": " + e.Message); }
            foreach (var v in go.GetComponentsInChildren<Photon.Pun.PhotonView>(true)) v.sceneViewId = 0; // a view with id 0 does not register
        }

        // "Name (123)" -> "Name"; a collider's own name
        static string StripIndex(string n)
        {
            var i = n.LastIndexOf(" (", StringComparison.Ordinal);
            return i > 0 && n.EndsWith(")", StringComparison.Ordinal) ? n.Substring(0, i) : n;
        }

        static string Path(Transform t)
        {
            var p = t.name;
            while (t.parent != null && p.Length < 160) { p = t.parent.name + "/" + p; t = t.parent; }
            return p;
        }
    }
}
