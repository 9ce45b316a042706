/*
 * Builds a plain-text diagnostic report by running a fixed sequence of section writers against one
 * shared StringBuilder, then saves it under the BepInEx root and saves a separate material listing
 * next to it. Each section is a static method that takes the builder. Section wraps each one with
 * a heading and turns any exception into an inline error line, so a section that fails does not
 * stop the sections after it. Several sections read the active city through CityRuntime.Current
 * and convert world positions into the city's local frame by applying the inverse frame rotation
 * to the offset from the frame start. They then sample colliders with grids of RaycastAll calls
 * and print ASCII maps of heights and categories.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LostCity.Game;
using LostCity.Gen;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace LostCity.Dev
{
    /// <summary>
    /// Writes a detailed report of the current scene, the placed city and the
    /// relevant vanilla game state to <c>BepInEx/LostCity/dump_&lt;scene&gt;_&lt;tag&gt;.txt</c>.
    /// </summary>
    public static class DevDump
    {
        /// <summary>
        /// Recomputed on every access from the BepInEx root path. Write creates the folder before
        /// saving, so it does not have to exist yet.
        /// </summary>
        public static string Folder
            => System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "LostCity");

        /// <summary>
        /// Sections appear in the report in the order they are called here. The tag goes into the
        /// file name unchanged, so a second dump with the same scene and tag overwrites the first
        /// one. The returned path is the report file, not the materials file.
        /// </summary>
        public static string Write(string tag)
        {
            var sb = new StringBuilder();
            string scene = SceneManager.GetActiveScene().name;
            // The header line records the tag, the local time, the scene name and the game and
            // engine versions, so that saved dumps can be told apart.
            sb.AppendLine($"Lost City dump '{tag}' {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}  scene={scene}  game={Application.version}  unity={Application.unityVersion}");

            Section(sb, "City", City);
            Section(sb, "Layers", Layers);
            Section(sb, "Segments", Segments);
            Section(sb, "Fog", Fog);
            Section(sb, "Progress points", Progress);
            Section(sb, "Kill planes / water / status fields", Hazards);
            Section(sb, "Local character", LocalCharacter);
            Section(sb, "Vanilla slot contents (by name)", VanillaNames);
            Section(sb, "Foreign geometry inside the city volume", Intruders);
            Section(sb, "Vanilla wall profiles", WallProfiles);
            // This section is inline. When there is no city it writes only its heading, with
            // nothing under it.
            Section(sb, "Materials chosen", s =>
            {
                if (CityRuntime.Current != null)
                {
                    foreach (string line in CityRuntime.Current.Materials.Report)
                    {
                        s.AppendLine("  " + line);
                    }
                }
            });

            // CreateDirectory does nothing when the folder already exists. The report write is not
            // inside a try, so an IO exception reaches the caller, and the materials file and the
            // log line are then skipped.
            System.IO.Directory.CreateDirectory(Folder);
            string path = System.IO.Path.Combine(Folder, $"dump_{scene}_{tag}.txt");
            System.IO.File.WriteAllText(path, sb.ToString());
            // The materials listing gets one file per scene, whatever the tag. If it fails, only a
            // warning is logged, so Write still returns the report path.
            try
            {
                System.IO.File.WriteAllLines(System.IO.Path.Combine(Folder, $"materials_{scene}.txt"), MaterialLibrary.Describe());
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"material dump failed: {ex.Message}");
            }
            Plugin.Log.LogInfo($"Dump written: {path}");
            return path;
        }

        /// <summary>
        /// Appends a blank line and a "== title" heading, then runs body. An exception is written
        /// under the heading as "  !! TypeName: message". Any lines the body appended before it
        /// threw stay in the report.
        /// </summary>
        private static void Section(StringBuilder sb, string title, System.Action<StringBuilder> body)
        {
            sb.AppendLine();
            sb.AppendLine("== " + title);
            try
            {
                body(sb);
            }
            catch (System.Exception ex)
            {
                sb.AppendLine("  !! " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Prints one decimal place per axis, so a vector of (12.34, 0, -3.06) prints as (12.3,
        /// 0.0, -3.1).
        /// </summary>
        private static string V(Vector3 v) => $"({v.x:F1}, {v.y:F1}, {v.z:F1})";

        /// <summary>
        /// The min and max corners are printed together with center and size, so extents can be
        /// read directly without adding half the size.
        /// </summary>
        private static string B(Bounds b) => $"center {V(b.center)} size {V(b.size)} min {V(b.min)} max {V(b.max)}";

        /// <summary>
        /// Walks up the parents to the scene root, collecting names, then reverses them. For
        /// example, 'Rock' under 'Wall' under 'Segment' gives "Segment/Wall/Rock". Siblings with
        /// the same name produce the same path.
        /// </summary>
        public static string HierarchyPath(Transform t)
        {
            var parts = new List<string>();
            for (Transform c = t; c != null; c = c.parent)
            {
                parts.Add(c.name);
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Combines the world-space bounds of every Renderer on the object and its children,
        /// inactive ones included. Returns null for a null object or for one with no renderers.
        /// </summary>
        private static Bounds? RenderBounds(GameObject go)
        {
            if (go == null)
            {
                return null;
            }
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            if (rs.Length == 0)
            {
                return null;
            }
            // The union starts from the first renderer's bounds rather than a default Bounds, so
            // the world origin is not pulled into the result. Encapsulating that first renderer
            // again in the loop changes nothing.
            Bounds b = rs[0].bounds;
            foreach (Renderer r in rs)
            {
                b.Encapsulate(r.bounds);
            }
            return b;
        }

        /// <summary>
        /// Does the same as RenderBounds, but over Collider bounds, so that physical extents can be
        /// compared with visual ones.
        /// </summary>
        private static Bounds? ColliderBounds(GameObject go)
        {
            if (go == null)
            {
                return null;
            }
            Collider[] cs = go.GetComponentsInChildren<Collider>(true);
            if (cs.Length == 0)
            {
                return null;
            }
            Bounds b = cs[0].bounds;
            foreach (Collider c in cs)
            {
                b.Encapsulate(c.bounds);
            }
            return b;
        }

        /// <summary>
        /// Prints the city's seed, frame, layout counts, timings, notes and route edges. It then
        /// describes the vanilla slot parent, its direct children, and every direct child of that
        /// parent's own parent.
        /// </summary>
        private static void City(StringBuilder sb)
        {
            CityState s = CityRuntime.Current;
            if (s == null)
            {
                sb.AppendLine("  (no city on this island)");
                return;
            }
            SlotFrame f = s.Frame;
            // Seed and content hash are printed as zero-padded 16-digit hex, so two dumps can be
            // compared column by column.
            sb.AppendLine($"  seed {s.Seed:X16}  biome {s.Biome}  hash {s.Builder.ContentHash:X16}");
            sb.AppendLine($"  start {V(f.Start)} on '{f.StartGroundName}'  end {V(f.End)} on '{f.EndGroundName}'");
            sb.AppendLine($"  forward {V(f.Forward)}  length {f.Length:F1}  height {f.Height:F1}  ground material {(f.GroundMaterial != null ? f.GroundMaterial.name : "none")}");
            sb.AppendLine($"  towers: {s.Layout.MainTowers} route + {s.Layout.FillerTowers} filler; renderers {s.Builder.Renderers}, colliders {s.Builder.Colliders}, tris {s.Builder.Triangles}");
            sb.AppendLine($"  layout {s.LayoutMs} ms, build {s.BuildMs} ms");
            foreach (string note in s.Layout.Notes)
            {
                sb.AppendLine("  note: " + note);
            }
            // Layout points are stored in the frame's local space. ToWorld converts them so they
            // can be compared with the world positions printed by other sections.
            sb.AppendLine("  world: start point " + V(f.ToWorld(s.Layout.StartPoint)) + ", dock " + V(f.ToWorld(s.Layout.DockPoint)) + ", end point " + V(f.ToWorld(s.Layout.EndPoint)));
            sb.AppendLine($"  route edges ({s.Layout.Route.Count}):");
            foreach (RouteEdge edge in s.Layout.Route)
            {
                // Kind is left-aligned to 7 characters. dy is the vertical rise of the edge and
                // dist is its straight-line length. For example, From (0,10,0) To (0,14,3) gives
                // dy 4.0 and dist 5.0.
                sb.AppendLine($"    {edge.Kind,-7} {V(edge.From)} -> {V(edge.To)}  (dy {edge.To.y - edge.From.y:F1}, dist {Vector3.Distance(edge.From, edge.To):F1})");
            }
            Bounds? vb = RenderBounds(s.VanillaParent);
            // VanillaParent is dereferenced here. If it throws, Section ends this section after
            // the lines already appended.
            sb.AppendLine($"  vanilla slot parent '{HierarchyPath(s.VanillaParent.transform)}' active={s.VanillaParent.activeSelf} renderers {(vb.HasValue ? B(vb.Value) : "none")}");
            sb.AppendLine($"  vanilla counts: renderers {s.VanillaParent.GetComponentsInChildren<Renderer>(true).Length}, colliders {s.VanillaParent.GetComponentsInChildren<Collider>(true).Length}");
            // Append rather than AppendLine: the text from PerfReport and IvyReport goes in as
            // returned, so their own line breaks shape the output.
            sb.Append(PerfReport.Describe(s.Root != null ? s.Root.transform : null));
            sb.Append(IvyReport.Describe());
            // Iterating a Transform visits only its direct children, so grandchildren are counted
            // in childCount but not listed.
            foreach (Transform child in s.VanillaParent.transform)
            {
                sb.AppendLine($"    child '{child.name}' active={child.gameObject.activeSelf} children={child.childCount}");
            }
            // This sibling list includes the vanilla parent itself, since it is one of its
            // parent's children.
            Transform parent = s.VanillaParent.transform.parent;
            if (parent != null)
            {
                foreach (Transform child in parent)
                {
                    sb.AppendLine($"    sibling '{child.name}' active={child.gameObject.activeSelf} children={child.childCount}");
                }
            }
        }

        /// <summary>
        /// Checks all 32 layer indices and lists only the ones with names, with the index
        /// right-aligned in two characters.
        /// </summary>
        private static void Layers(StringBuilder sb)
        {
            for (int i = 0; i < 32; i++)
            {
                string n = LayerMask.LayerToName(i);
                if (!string.IsNullOrEmpty(n))
                {
                    sb.AppendLine($"  {i,2} {n}");
                }
            }
        }

        /// <summary>
        /// Prints the MapHandler's biome list and current segment, then every normal segment and
        /// every variant segment in array order.
        /// </summary>
        private static void Segments(StringBuilder sb)
        {
            MapHandler mh = Singleton<MapHandler>.Instance;
            if (mh == null)
            {
                sb.AppendLine("  no MapHandler");
                return;
            }
            sb.AppendLine($"  biomes: {string.Join(", ", mh.biomes)}  current segment {mh.currentSegment}");

            // Local helper that captures sb. It prints one segment's biome and variant flags, its
            // parent and campfire, every Campfire under it, and both wall objects.
            void One(string label, MapHandler.MapSegment seg)
            {
                sb.AppendLine($"  {label}: _biome={seg._biome} hasVariant={seg.hasVariant} variantIdx={seg.variantBiomeIndex} isVariant={seg.isVariant}");
                sb.AppendLine("     _parent=" + (seg._segmentParent != null ? HierarchyPath(seg._segmentParent.transform) + " active=" + seg._segmentParent.activeSelf : "null"));
                sb.AppendLine("     _campfire=" + (seg._segmentCampfire != null ? HierarchyPath(seg._segmentCampfire.transform) + " pos " + V(seg._segmentCampfire.transform.position) : "null"));
                if (seg._segmentCampfire != null)
                {
                    foreach (Campfire c in seg._segmentCampfire.GetComponentsInChildren<Campfire>(true))
                    {
                        sb.AppendLine($"     campfire '{c.name}' pos {V(c.transform.position)} advanceTo={c.advanceToSegment}");
                    }
                }
                // A tuple array lets the two wall fields share one printing path while keeping
                // their field names as labels.
                foreach ((string name, GameObject go) in new[] { ("wallNext", seg.wallNext), ("wallPrevious", seg.wallPrevious) })
                {
                    if (go == null)
                    {
                        sb.AppendLine("     " + name + "=null");
                        continue;
                    }
                    Bounds? cb = ColliderBounds(go);
                    Bounds? rb = RenderBounds(go);
                    // LayerToName returns an empty string for an unnamed layer, so "layer="
                    // followed by nothing means the layer has no name, not that it is missing.
                    sb.AppendLine($"     {name}='{HierarchyPath(go.transform)}' layer={LayerMask.LayerToName(go.layer)} active={go.activeSelf} colliders {(cb.HasValue ? B(cb.Value) : "none")} renderers {(rb.HasValue ? B(rb.Value) : "none")}");
                }
            }

            // Labels include the array name and index, so a segment and its variant at the same
            // index can be matched up.
            for (int i = 0; i < mh.segments.Length; i++)
            {
                One($"segments[{i}]", mh.segments[i]);
            }
            for (int i = 0; i < mh.variantSegments.Length; i++)
            {
                One($"variantSegments[{i}]", mh.variantSegments[i]);
            }
        }

        /// <summary>
        /// Includes inactive objects. With FindObjectsSortMode.None the order is not guaranteed, so
        /// the order of lines may differ between runs.
        /// </summary>
        private static void Fog(StringBuilder sb)
        {
            FogSphereOrigin[] origins = Object.FindObjectsByType<FogSphereOrigin>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (FogSphereOrigin o in origins)
            {
                sb.AppendLine($"  origin '{HierarchyPath(o.transform)}' pos {V(o.transform.position)} size {o.size} moveOnHeight {o.moveOnHeight} moveOnForward {o.moveOnForward} disable {o.disableFog} activeInHierarchy {o.gameObject.activeInHierarchy}");
            }
            // The handler's own origins array is printed by index, so its entries can be matched
            // by path against the scene-wide list above.
            OrbFogHandler handler = Singleton<OrbFogHandler>.Instance;
            if (handler != null)
            {
                sb.AppendLine($"  handler currentID {handler.currentID} size {handler.currentSize:F1} moving {handler.isMoving} arrived {handler.hasArrived}");
                if (handler.origins != null)
                {
                    for (int i = 0; i < handler.origins.Length; i++)
                    {
                        sb.AppendLine($"    origins[{i}] = {(handler.origins[i] != null ? HierarchyPath(handler.origins[i].transform) : "null")}");
                    }
                }
            }
        }

        /// <summary>
        /// Lists each progress point's title, localized title, biome and world position, printing
        /// "-" where the point has no transform.
        /// </summary>
        private static void Progress(StringBuilder sb)
        {
            MountainProgressHandler mph = Singleton<MountainProgressHandler>.Instance;
            if (mph == null)
            {
                sb.AppendLine("  none");
                return;
            }
            foreach (MountainProgressHandler.ProgressPoint p in mph.progressPoints)
            {
                sb.AppendLine($"  '{p.title}' -> '{p.localizedTitle}' biome {p.biome} pos {(p.transform != null ? V(p.transform.position) : "-")}");
            }
        }

        /// <summary>
        /// Edge walls are looked for only under root objects named exactly "Misc". A collider
        /// counts when its own name, or its direct parent's name, contains "Edge" (case-sensitive).
        /// Kill planes, water zones and status fields are then searched scene-wide, inactive ones
        /// included.
        /// </summary>
        private static void Hazards(StringBuilder sb)
        {
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (root.name != "Misc")
                {
                    continue;
                }
                foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
                {
                    if (c.name.Contains("Edge") || (c.transform.parent != null && c.transform.parent.name.Contains("Edge")))
                    {
                        sb.AppendLine($"  EdgeWall '{HierarchyPath(c.transform)}' layer {LayerMask.LayerToName(c.gameObject.layer)} trigger {c.isTrigger} active {c.gameObject.activeInHierarchy} {B(c.bounds)} rot {c.transform.rotation.eulerAngles}");
                    }
                }
            }
            foreach (KillPlane kp in Object.FindObjectsByType<KillPlane>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                Bounds? b = ColliderBounds(kp.gameObject);
                sb.AppendLine("  KillPlane '" + HierarchyPath(kp.transform) + "' layer " + LayerMask.LayerToName(kp.gameObject.layer) + " " + (b.HasValue ? B(b.Value) : "no collider"));
            }
            foreach (WaterZone w in Object.FindObjectsByType<WaterZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                Bounds? b = ColliderBounds(w.gameObject);
                sb.AppendLine($"  WaterZone '{HierarchyPath(w.transform)}' layer {LayerMask.LayerToName(w.gameObject.layer)} active {w.gameObject.activeInHierarchy} colliders {(b.HasValue ? B(b.Value) : "none")}");
                // JsonUtility.ToJson writes the component's serializable fields, giving a full
                // field dump without naming each field here.
                sb.AppendLine("    " + JsonUtility.ToJson(w));
            }
            foreach (StatusField sf in Object.FindObjectsByType<StatusField>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                sb.AppendLine("  StatusField '" + HierarchyPath(sf.transform) + "' " + JsonUtility.ToJson(sf));
            }
        }

        /// <summary>
        /// Groups every transform under the vanilla parent, the parent included, by name with a
        /// trailing " (n)" suffix removed. Each group is described by its first instance: its
        /// components, collider layer, trigger flag and rendered size.
        /// </summary>
        private static void VanillaNames(StringBuilder sb)
        {
            CityState s = CityRuntime.Current;
            if (s == null || s.VanillaParent == null)
            {
                return;
            }
            var counts = new Dictionary<string, (int count, string sample, string parts)>();
            foreach (Transform t in s.VanillaParent.GetComponentsInChildren<Transform>(true))
            {
                // "Prefab (2)" and "Prefab (3)" are instances of the same asset
                string key = Regex.Replace(t.name, @"\s*\(\d+\)$", "");
                // Later instances only increase the count. The sample path and the component
                // summary stay those of the first instance found.
                if (counts.TryGetValue(key, out (int count, string sample, string parts) v))
                {
                    counts[key] = (v.count + 1, v.sample, v.parts);
                }
                else
                {
                    var parts = new List<string>();
                    // Component flags are short tags: "mesh", "lod", "col:<layer>" with
                    // "(trigger)" for triggers, and "PV" for a Photon view. These are followed by
                    // every MonoBehaviour type name.
                    if (t.GetComponent<MeshRenderer>() != null)
                    {
                        parts.Add("mesh");
                    }
                    if (t.GetComponent<LODGroup>() != null)
                    {
                        parts.Add("lod");
                    }
                    Collider c = t.GetComponent<Collider>();
                    if (c != null)
                    {
                        parts.Add("col:" + LayerMask.LayerToName(t.gameObject.layer) + (c.isTrigger ? "(trigger)" : ""));
                    }
                    if (t.GetComponent<PhotonView>() != null)
                    {
                        parts.Add("PV");
                    }
                    foreach (MonoBehaviour m in t.GetComponents<MonoBehaviour>())
                    {
                        // GetComponents can return null entries, for example where a script
                        // reference is missing. These entries are skipped instead of printed.
                        if (m != null)
                        {
                            parts.Add(m.GetType().Name);
                        }
                    }
                    // RenderBounds includes the children, so a parent's size covers its whole
                    // subtree, not only its own mesh.
                    Bounds? b = RenderBounds(t.gameObject);
                    if (b.HasValue)
                    {
                        // Whole units only. A subtree 12.4 by 3.6 by 40.2 prints as "size
                        // 12x4x40".
                        parts.Add($"size {b.Value.size.x:F0}x{b.Value.size.y:F0}x{b.Value.size.z:F0}");
                    }
                    counts[key] = (1, HierarchyPath(t), string.Join(" ", parts));
                }
            }
            // Most frequent first, then by name, and at most 220 groups. Any groups beyond that
            // are not printed.
            foreach (KeyValuePair<string, (int count, string sample, string parts)> kv in counts.OrderByDescending(k => k.Value.count).ThenBy(k => k.Key).Take(220))
            {
                sb.AppendLine($"  {kv.Value.count,5}  {kv.Key}  [{kv.Value.parts}]  e.g. {kv.Value.sample}");
            }
        }

        /// <summary>
        /// Finds colliders that do not belong to the city but rise above the flood level over the
        /// city's local area. It prints a category and height map, a list of the colliders it hit
        /// with their local bounds, height profiles around the start and end campfires, and the
        /// children of the end campfire root.
        /// </summary>
        private static void Intruders(StringBuilder sb)
        {
            CityState s = CityRuntime.Current;
            if (s == null || s.Root == null)
            {
                sb.AppendLine("  (no city)");
                return;
            }
            // Updates physics with the current transforms so that the raycasts below see objects
            // moved since the last physics step.
            Physics.SyncTransforms();
            SlotFrame f = s.Frame;
            CityLayout lay = s.Layout;
            Quaternion inv = Quaternion.Inverse(f.Rotation);
            // Converts a world point to frame-local coordinates: the offset from the frame start,
            // rotated by the inverse frame rotation.
            Vector3 L(Vector3 w) => inv * (w - f.Start);
            // Rays start 120 units above the plateau top in local space, so everything up to that
            // height is sampled.
            float top = lay.PlateauTop + 120f;
            float flood = lay.Water.Level;
            // The shore campfire is segment 0's campfire. Its subtree is reported as category B
            // and profiled by the "start" heights.
            Transform shore = Singleton<MapHandler>.Instance != null ? Singleton<MapHandler>.Instance.segments[0].segmentCampfire?.transform : null;
            // Category order matters. The end campfire root (C) is checked before the shore
            // campfire (B). Everything else is classified by substrings of its hierarchy path: S
            // for Biome_1, N for Biome_3 or Biome_4, and '?' otherwise.
            char Cat(Collider c)
            {
                Transform t = c.transform;
                if (s.CampRoot != null && t.IsChildOf(s.CampRoot.transform))
                {
                    return 'C';
                }
                if (shore != null && t.IsChildOf(shore))
                {
                    return 'B';
                }
                string n = HierarchyPath(t);
                return n.Contains("Biome_1") ? 'S' : (n.Contains("Biome_3") || n.Contains("Biome_4") ? 'N' : '?');
            }

            // profile of a root: the highest collider top of that root under each grid point
            void Heights(string label, Transform rootT, float z0, float z1, float refY)
            {
                if (rootT == null)
                {
                    return;
                }
                // Each header states the reference height subtracted from the values, and the x
                // range sampled at 8-unit steps.
                sb.AppendLine($"  {label}: top of '{rootT.name}' colliders minus {refY:F0}, x {lay.XMin:F0}..{lay.XMax:F0} step 8 ('  .' none)");
                // Rows step 6 units in z while columns step 8 in x, so cells are not square.
                for (float z = z0; z <= z1; z += 6f)
                {
                    var line = new System.Text.StringBuilder();
                    for (float x = lay.XMin; x <= lay.XMax; x += 8f)
                    {
                        Vector3 w = f.ToWorld(new Vector3(x, top, z));
                        float best = float.MinValue;
                        // The ray reaches from the start height down to 300 units below the water
                        // bed, which covers deep terrain.
                        foreach (RaycastHit h in Physics.RaycastAll(w, Vector3.down, top - lay.Water.BedY + 300f, ~0, QueryTriggerInteraction.Ignore))
                        {
                            if (h.collider.transform.IsChildOf(rootT))
                            {
                                // Keeps the highest hit that belongs to rootT, measured in local
                                // y. Hits on other objects are ignored, even when they are higher.
                                best = Mathf.Max(best, L(h.point).y);
                            }
                        }
                        // Each cell is four characters wide. A best height of 37.6 with refY 0
                        // prints as "  38"; a column with no hit prints "   .".
                        line.Append(best == float.MinValue ? "   ." : $"{Mathf.RoundToInt(best - refY),4}");
                    }
                    sb.AppendLine($"  z {z,4:F0} |{line}");
                }
            }

            // Keeps the world bounds of each foreign collider the first time it is hit above the
            // flood. These feed the list printed after the map.
            var colliders = new Dictionary<Collider, Bounds>();
            sb.AppendLine($"  local x {lay.XMin:F0}..{lay.XMax:F0} step 8, z from 0 to {lay.WallZ + 40f:F0}; letter = highest foreign hit above the flood (C end campfire root, B shore campfire root, S shore segment, N next segments, ? other), digit = that hit's height above the flood / 20");
            // Rows run from local z 0 to 40 units past the wall, in 8-unit steps.
            for (float z = 0f; z <= lay.WallZ + 40f; z += 8f)
            {
                var row = new StringBuilder();
                for (float x = lay.XMin; x <= lay.XMax; x += 8f)
                {
                    Vector3 w = f.ToWorld(new Vector3(x, top, z));
                    // The ray length is measured from the start height down to 2 units below the
                    // flood level.
                    RaycastHit[] hits = Physics.RaycastAll(w, Vector3.down, top - flood + 2f, ~0, QueryTriggerInteraction.Ignore);
                    Collider best = null;
                    float bestY = float.MinValue;
                    foreach (RaycastHit h in hits)
                    {
                        // Skips the city's own colliders, any character, and colliders on the
                        // InvisWall layer, so that only foreign geometry is scored.
                        if (h.collider.transform.IsChildOf(s.Root.transform) || h.collider.GetComponentInParent<Character>() != null || h.collider.gameObject.layer == LayerMask.NameToLayer("InvisWall"))
                        {
                            continue;
                        }
                        float y = L(h.point).y;
                        if (y < flood)
                        {
                            continue; // under the water line: not visible above it
                        }
                        if (!colliders.ContainsKey(h.collider))
                        {
                            colliders[h.collider] = h.collider.bounds;
                        }
                        // Keeps the highest qualifying hit. Its collider decides the letter and
                        // its height decides the digit.
                        if (y > bestY)
                        {
                            bestY = y;
                            best = h.collider;
                        }
                    }
                    if (best == null)
                    {
                        row.Append(" .");
                    }
                    else
                    {
                        row.Append(Cat(best));
                        // The digit counts 20-unit steps above the flood, clamped to the range 0
                        // to 9. For example, a hit 47 units up on a Biome_3 object gives "N2", and
                        // anything 180 or more units up gives 9.
                        row.Append(Mathf.Clamp(Mathf.FloorToInt((bestY - flood) / 20f), 0, 9));
                    }
                }
                sb.AppendLine($"  z {z,4:F0} |{row}");
            }
            sb.AppendLine("  colliders hit (local bounds):");
            // Colliders are sorted by hierarchy path, so related objects appear next to each
            // other.
            foreach (KeyValuePair<Collider, Bounds> kv in colliders.OrderBy(k => HierarchyPath(k.Key.transform)))
            {
                Bounds wb = kv.Value;
                // A world-aligned box is no longer axis-aligned in the rotated frame. Its local
                // bounds are therefore built from all eight corners, starting from the center with
                // zero size.
                var corners = new Bounds(L(wb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick min or max for x, y and z. For example, i = 5
                    // (binary 101) gives max x, min y and max z.
                    corners.Encapsulate(L(new Vector3((i & 1) == 0 ? wb.min.x : wb.max.x, (i & 2) == 0 ? wb.min.y : wb.max.y, (i & 4) == 0 ? wb.min.z : wb.max.z)));
                }
                sb.AppendLine($"    [{Cat(kv.Key)}] {HierarchyPath(kv.Key.transform)}  layer {LayerMask.LayerToName(kv.Key.gameObject.layer)}  {kv.Key.GetType().Name}  local min {V(corners.min)} max {V(corners.max)}");
            }
            // Start heights are absolute local y around the shore campfire. End heights are
            // relative to the plateau top, over a band that reaches from 110 units before the wall
            // to 60 units past it.
            Heights("start", shore, -10f, 80f, 0f);
            Heights("end", s.CampRoot != null ? s.CampRoot.transform : null, lay.WallZ - 110f, lay.WallZ + 60f, lay.PlateauTop);
            if (s.CampRoot != null)
            {
                sb.AppendLine("  end campfire root '" + HierarchyPath(s.CampRoot.transform) + "' children:");
                foreach (Transform t in s.CampRoot.transform)
                {
                    // Lists every component type on the child except Transform. Null entries are
                    // dropped.
                    string parts = string.Join(" ", t.GetComponents<Component>().Where(x => x != null && !(x is Transform)).Select(x => x.GetType().Name));
                    sb.AppendLine($"    '{t.name}' active={t.gameObject.activeSelf} layer={LayerMask.LayerToName(t.gameObject.layer)} children={t.childCount} [{parts}] colliders {t.GetComponentsInChildren<Collider>(true).Length} renderers {t.GetComponentsInChildren<Renderer>(true).Length}");
                }
            }
        }

        /// <summary>
        /// Uses CityRuntime.LastFrame instead of the current city state. It then casts horizontal
        /// rays through segments 0 and 1 to print where their walls, rocks, ground and campfires
        /// begin at each height, and samples walkable points on the slot's wall.
        /// </summary>
        private static void WallProfiles(StringBuilder sb)
        {
            SlotFrame f = CityRuntime.LastFrame;
            MapHandler mh = Singleton<MapHandler>.Instance;
            if (f == null || mh == null)
            {
                sb.AppendLine("  (no frame)");
                return;
            }
            Physics.SyncTransforms();
            // Segment 1 provides the slot parent and campfire. Segment 0 provides the shore parent
            // and campfire used by the "start" profile.
            Transform seg = mh.segments[1].segmentParent != null ? mh.segments[1].segmentParent.transform : null;
            Transform camp = mh.segments[1].segmentCampfire != null ? mh.segments[1].segmentCampfire.transform : null;
            Transform shoreSeg = mh.segments[0].segmentParent != null ? mh.segments[0].segmentParent.transform : null;
            Transform shoreCamp = mh.segments[0].segmentCampfire != null ? mh.segments[0].segmentCampfire.transform : null;
            // C, B and S are checked before the slot's children. Anything outside these four
            // subtrees returns '\0', which does not occur in either category string passed to
            // Profile, so those hits are ignored.
            char Cat(Transform t)
            {
                if (camp != null && t.IsChildOf(camp))
                {
                    return 'C';
                }
                if (shoreCamp != null && t.IsChildOf(shoreCamp))
                {
                    return 'B';
                }
                if (shoreSeg != null && t.IsChildOf(shoreSeg))
                {
                    return 'S';
                }
                if (seg != null && t.IsChildOf(seg))
                {
                    // Climbs up to the direct child of the slot parent, so the letter comes from
                    // that child's name. "WallRocks" is tested before "Wall" because it also
                    // starts with "Wall".
                    Transform top = t;
                    while (top.parent != null && top.parent != seg)
                    {
                        top = top.parent;
                    }
                    string n = top.name;
                    return n.StartsWith("WallRocks") ? 'R' : (n.StartsWith("Wall") ? 'W' : (n.StartsWith("Ground") ? 'G' : (n.StartsWith("Plateau") ? 'P' : 'o')));
                }
                return '\0';
            }
            // For each local height from 290 down to -80 (step 10) and each x from -128 to 152
            // (step 8), casts one ray from local z 200 along the frame's ±z axis. It prints the
            // nearest hit among the given categories as its letter plus that hit's local z.
            void Profile(string label, float dir, string cats)
            {
                sb.AppendLine("  " + label + ": first hit z (local) of categories [" + cats + "] per height, x -128..152 step 8 (rays from z 200 towards " + (dir > 0 ? "+z" : "-z") + ")");
                for (float y = 290f; y >= -80f; y -= 10f)
                {
                    var row = new StringBuilder();
                    for (float x = -128f; x <= 152f; x += 8f)
                    {
                        Vector3 from = f.ToWorld(new Vector3(x, y, 200f));
                        // The direction is rotated into the frame, so rays follow the frame's
                        // forward axis rather than world z.
                        Vector3 dir3 = f.Rotation * new Vector3(0f, 0f, dir);
                        float best = float.MaxValue;
                        char bc = ' ';
                        foreach (RaycastHit h in Physics.RaycastAll(from, dir3, 400f, ~0, QueryTriggerInteraction.Ignore))
                        {
                            char c = Cat(h.collider.transform);
                            if (cats.IndexOf(c) >= 0 && h.distance < best)
                            {
                                best = h.distance;
                                bc = c;
                            }
                        }
                        // The ray runs along local z, so the hit's local z is 200 + dir ×
                        // distance. For example, a ray going -z that hits at distance 150 prints z
                        // 50.
                        row.Append(best == float.MaxValue ? "    ." : $"{bc}{Mathf.RoundToInt(200f + dir * best),4}");
                    }
                    sb.AppendLine($"  y {y,4:F0} |{row}");
                }
            }
            sb.AppendLine($"  slot parent '{(seg != null ? HierarchyPath(seg) : "-")}' active {(seg != null && seg.gameObject.activeInHierarchy)}; shore parent active {(shoreSeg != null && shoreSeg.gameObject.activeInHierarchy)}");
            if (seg != null)
            {
                foreach (Transform t in seg)
                {
                    // For each direct child, reports the frame-local box around its mesh bounds
                    // and how many mesh vertices lie outside the bounds stored with the mesh.
                    Bounds? mb = MeshBounds(t, f);
                    int bad = VerticesOutsideBounds(t);
                    sb.AppendLine($"    child '{t.name}' active={t.gameObject.activeSelf} colliders {t.GetComponentsInChildren<Collider>(true).Length} local mesh bounds {(mb.HasValue ? $"min {V(mb.Value.min)} max {V(mb.Value.max)}" : "none")}" + (bad > 0 ? $" ({bad} vertices outside the mesh bounds: culled wrongly!)" : ""));
                }
            }
            Quaternion inv = Quaternion.Inverse(f.Rotation);
            // The "end" profile looks toward +z for the end campfire, walls and rocks. The "start"
            // profile below looks toward -z for the shore campfire, shore segment, ground and
            // other slot children.
            Profile("end", 1f, "CWR");
            if (seg != null)
            {
                Transform wallT = null;
                foreach (Transform t in seg)
                {
                    // Takes the first child named exactly "Wall" or starting with "Wall (".
                    // "WallRocks" children do not match.
                    if (t.name == "Wall" || t.name.StartsWith("Wall (", System.StringComparison.Ordinal))
                    {
                        wallT = t;
                        break;
                    }
                }
                if (wallT != null)
                {
                    var hist = new SortedDictionary<int, int>();
                    var first = new List<string>();
                    // A 3-unit grid over local x from -136 to 160 and z from 200 to 360. Each
                    // point casts a ray straight down from local height 320 for 420 units.
                    for (float x = -136f; x <= 160f; x += 3f)
                    {
                        for (float z = 200f; z <= 360f; z += 3f)
                        {
                            Vector3 from = f.ToWorld(new Vector3(x, 320f, z));
                            foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, 420f, ~0, QueryTriggerInteraction.Ignore))
                            {
                                // Keeps only hits on the wall whose world normal has y of at least
                                // 0.7, meaning surfaces tilted no more than about 45.6 degrees
                                // from level.
                                if (!h.collider.transform.IsChildOf(wallT) || h.normal.y < 0.7f)
                                {
                                    continue;
                                }
                                Vector3 l = inv * (h.point - f.Start);
                                // Floors to the 10-unit band below. For example, a local y of 27
                                // goes in band 20, and a local y of -3 goes in band -10.
                                int band = Mathf.FloorToInt(l.y / 10f) * 10;
                                hist[band] = hist.TryGetValue(band, out int v) ? v + 1 : 1;
                                // Records only the first 400 points in full, so the sample line
                                // stays bounded. The histogram still counts every hit.
                                if (first.Count < 400)
                                {
                                    first.Add($"({l.x:F0},{l.y:F0},{l.z:F0})");
                                }
                            }
                        }
                    }
                    sb.AppendLine("  walkable points on '" + wallT.name + "' (normal.y >= 0.7, grid 3x3) per 10-unit height band: " + string.Join(", ", hist.Select(kv => $"{kv.Key}:{kv.Value}")));
                    sb.AppendLine("    " + string.Join(" ", first));
                }
            }
            Profile("start", -1f, "BSGo");
        }

        /// <summary>
        /// Counts, across every mesh under t, the vertices lying outside the mesh's stored bounds
        /// padded by 0.02, plus any vertex with a NaN coordinate. Meshes that are missing or not
        /// CPU-readable are skipped. A mesh shared by several filters is counted once per filter.
        /// </summary>
        private static int VerticesOutsideBounds(Transform t)
        {
            int count = 0;
            foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh m = mf.sharedMesh;
                if (m == null || !m.isReadable)
                {
                    continue;
                }
                Bounds pad = m.bounds;
                pad.Expand(0.02f);
                foreach (Vector3 v in m.vertices)
                {
                    if (!pad.Contains(v) || float.IsNaN(v.x + v.y + v.z))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Takes the eight corners of each mesh's local bounds, moves them to world space with the
        /// filter's transform, and then into frame-local space. It returns the box around all of
        /// them, or null when no filter has a mesh. The result is a box around box corners, so it
        /// can be larger than the actual vertices.
        /// </summary>
        private static Bounds? MeshBounds(Transform t, SlotFrame f)
        {
            Quaternion inv = Quaternion.Inverse(f.Rotation);
            bool any = false;
            Bounds b = default;
            foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null)
                {
                    continue;
                }
                Bounds mb = mf.sharedMesh.bounds;
                Matrix4x4 m = mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? mb.min.x : mb.max.x, (i & 2) == 0 ? mb.min.y : mb.max.y, (i & 4) == 0 ? mb.min.z : mb.max.z));
                    Vector3 l = inv * (corner - f.Start);
                    // The first corner seeds the box, so the default Bounds value, centered at the
                    // origin, is never part of the result.
                    if (!any)
                    {
                        b = new Bounds(l, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(l);
                    }
                }
            }
            return any ? b : (Bounds?)null;
        }

        /// <summary>
        /// Prints the local character's center and head positions, its renderer and collider
        /// bounds, and the current segment number, or "not spawned" when there is no local
        /// character.
        /// </summary>
        private static void LocalCharacter(StringBuilder sb)
        {
            Character c = Character.localCharacter;
            if (c == null)
            {
                sb.AppendLine("  not spawned");
                return;
            }
            Bounds? b = RenderBounds(c.gameObject);
            Bounds? cb = ColliderBounds(c.gameObject);
            sb.AppendLine("  center " + V(c.Center) + " head " + V(c.Head));
            sb.AppendLine("  renderers " + (b.HasValue ? B(b.Value) : "none"));
            sb.AppendLine("  colliders " + (cb.HasValue ? B(cb.Value) : "none"));
            // Reads the segment number from MapHandler's static property rather than from a
            // singleton instance.
            sb.AppendLine($"  segment {MapHandler.CurrentSegmentNumber}");
        }
    }
}
