/*
 * Scans every Transform under the active object named Map, inactive children included, and picks
 * those whose names mention Thorn, GiantIvy or Giant Ivy, those named with Root that have a
 * MeshCollider below them, and those carrying a CollisionModifier. Matches are grouped by name
 * with any " (" suffix removed and listed with counts and one sample path. Thorn or Ivy groups are
 * then climbed to a root, and each root's subtree is printed with per-component details.
 * Everything goes into one text report returned as a string.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace LostCity.Dev
{
    /// One-shot diagnostic for giant ivy: dumps the `Map` hierarchy subtree that holds the
    /// vines (names, SCALE, components incl. CollisionModifier / ClimbModifierSurface /
    /// MeshCollider / renderer materials) so the "vines must look thick" pass can be a
    /// data-only edit. Call from the debug harness once the map scene is loaded.
    public static class IvyReport
    {
        public static string Describe()
        {
            var sb = new StringBuilder();
            sb.AppendLine("== Giant ivy (thick vines) in the loaded map");
            var map = GameObject.Find("Map");
            // GameObject.Find only sees active objects, so an inactive or missing Map gives just
            // the heading plus "(no map)".
            if (map == null) return sb.AppendLine("  (no map)").ToString();

            // 1. Every object whose name smells like ivy/thorn — any scale, active or not —
            //    grouped by name with one example path per group.
            var groups = new Dictionary<string, List<Transform>>();
            foreach (var t in map.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                bool match = n.IndexOf("Thorn", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("GiantIvy", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Giant Ivy", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || (n.IndexOf("Root", System.StringComparison.OrdinalIgnoreCase) >= 0 && t.GetComponentInChildren<MeshCollider>(true) != null)
                    || t.GetComponent<CollisionModifier>() != null;
                if (!match) continue;
                // Strip lets clones count together: "Thorn (12)" and "Thorn (3)" both key as
                // "Thorn".
                string key = Strip(n);
                if (!groups.TryGetValue(key, out var list)) groups[key] = list = new List<Transform>();
                list.Add(t);
            }
            // A list is created only when a member is added, so every group has a first element to
            // use as the example.
            foreach (var g in groups)
                sb.AppendLine($"  {g.Value.Count,4} x '{g.Key}', e.g. {Path(g.Value[0])} (active {g.Value[0].gameObject.activeInHierarchy})");

            // 2. Shallow roots of every Thorn*/Ivy* group, dump the first 6 distinct subtrees.
            var done = new HashSet<string>();
            foreach (var g in groups)
            {
                // Groups matched only through Root or CollisionModifier are listed above but are
                // not dumped unless their key also contains Thorn or Ivy.
                if (g.Key.IndexOf("Thorn", System.StringComparison.OrdinalIgnoreCase) < 0
                    && g.Key.IndexOf("Ivy", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                var root = g.Value[0];
                // The climb stops at a parent that has a CollisionModifier or whose stripped name
                // lacks Thorn. For example, "Thorn (2)" under "Thorn" under "Map" climbs to
                // "Thorn" and stops there.
                while (root.parent != null && root.parent.GetComponent<CollisionModifier>() == null
                       && Strip(root.parent.name).IndexOf("Thorn", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    root = root.parent; // climb while parents are also part of the thorn set
                // Roots are deduplicated by path, so groups sharing a root print once, and the
                // loop ends after six distinct roots.
                if (!done.Add(Path(root))) continue;
                sb.AppendLine("  -- " + Path(root)); Tree(sb, root, 2);
                if (done.Count >= 6) break;
            }
            return sb.ToString();
        }

        private static void Tree(StringBuilder sb, Transform t, int depth)
        {
            // Tree is called at depth 2 and stops past 7, so at most six levels of each subtree
            // are printed.
            if (depth > 7) return;
            var parts = new List<string>();
            foreach (var c in t.GetComponents<Component>())
            {
                if (c is Transform) continue;
                // MeshCollider is also a Collider, so its case must come before the general
                // Collider case or it would never be reached.
                switch (c)
                {
                    case MeshFilter mf: parts.Add($"mesh '{(mf.sharedMesh != null ? mf.sharedMesh.name : "-")}' {(mf.sharedMesh != null ? mf.sharedMesh.bounds.size.ToString("F1") : "")}"); break;
                    case Renderer r: parts.Add($"{r.GetType().Name} [{string.Join(", ", System.Array.ConvertAll(r.sharedMaterials, m => m != null ? m.name : "null"))}]"); break;
                    case MeshCollider mc: parts.Add($"MeshCollider '{(mc.sharedMesh != null ? mc.sharedMesh.name : "-")}' convex {mc.convex} trigger {mc.isTrigger} layer {LayerMask.LayerToName(t.gameObject.layer)}"); break;
                    case Collider c2: parts.Add($"{c2.GetType().Name} trigger {c2.isTrigger} layer {LayerMask.LayerToName(t.gameObject.layer)}"); break;
                    case CollisionModifier cm: parts.Add($"CollisionModifier effects {cm.applyEffects} status {cm.statusType} damage {cm.damage} cooldown {cm.cooldown} knockback {cm.knockback} standable {cm.standable}"); break;
                    case ClimbModifierSurface cms: parts.Add($"ClimbModifierSurface stamina {cms.staminaUsageMultiplier} speed {cms.speedMultiplier} slip {cms.slipModifier}"); break;
                    case LODGroup lg: parts.Add($"LODGroup {lg.lodCount}"); break;
                    default: parts.Add(c.GetType().Name); break;
                }
            }
            // lossyScale is the world scale, and activeSelf is the object's own flag, unlike the
            // activeInHierarchy shown in the group summary.
            sb.AppendLine(new string(' ', depth * 2) + $"{t.name} (scale {t.lossyScale.ToString("F2")}, active {t.gameObject.activeSelf}): " + string.Join("; ", parts));
            foreach (Transform child in t) Tree(sb, child, depth + 1);
        }

        private static string Strip(string n)
        {
            // The check i > 0 keeps a name that starts with " (" whole instead of cutting it to
            // empty.
            int i = n.IndexOf(" (", System.StringComparison.Ordinal);
            return i > 0 ? n.Substring(0, i) : n;
        }

        private static string Path(Transform t)
        {
            string p = t.name; t = t.parent;
            // The path is built upward from the leaf. Once it reaches 200 characters no more
            // ancestors are prepended, so very deep paths lose their top levels.
            while (t != null && p.Length < 200) { p = t.name + "/" + p; t = t.parent; }
            return p;
        }
    }
}
