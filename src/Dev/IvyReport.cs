/*
 * Builds a text report of the vine pieces under the scene object named Map. Describe scans every
 * transform below it, inactive ones included, and keeps those that pass a name or component test.
 * It groups them by name minus the instance suffix and prints one count line per group. For up to
 * six groups naming Thorn or Ivy, it then climbs to the top Thorn-named ancestor and prints that
 * subtree with Tree. Strip supplies the group key and Path the slash-joined path used both for
 * output and for spotting repeats.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace LostCity.Dev
{
    /// <summary>
    /// The giant ivy's anatomy in the loaded map: the report walks the map, groups the pieces whose
    /// names mark them as thorns, ivy or roots (or that carry a collision modifier), and prints one
    /// example of each group's hierarchy with every component on it.
    /// </summary>
    public static class IvyReport
    {
        public static string Describe()
        {
            var sb = new StringBuilder();
            sb.AppendLine("== Giant ivy (thick vines) in the loaded map");
            // GameObject.Find only returns active objects, so an inactive Map is reported as no
            // map.
            var map = GameObject.Find("Map");
            if (map == null)
            {
                return sb.AppendLine("  (no map)").ToString();
            }

            // Group by the name without its instance suffix, so the repeated instances collapse
            // into one line each with a count and one example.
            var groups = new Dictionary<string, List<Transform>>();
            // The true argument includes inactive descendants, and Map's own transform is part of
            // the result.
            foreach (var t in map.GetComponentsInChildren<Transform>(true))
            {
                string raw = t.name;
                // A Root name counts only when a MeshCollider sits on it or below it. A
                // CollisionModifier counts whatever the name is.
                bool looksIvy = raw.IndexOf("Thorn", StringComparison.OrdinalIgnoreCase) >= 0
                    || raw.IndexOf("GiantIvy", StringComparison.OrdinalIgnoreCase) >= 0
                    || raw.IndexOf("Giant Ivy", StringComparison.OrdinalIgnoreCase) >= 0
                    || (raw.IndexOf("Root", StringComparison.OrdinalIgnoreCase) >= 0 && t.GetComponentInChildren<MeshCollider>(true) != null)
                    || t.GetComponent<CollisionModifier>() != null;
                if (!looksIvy)
                {
                    continue;
                }

                // For example, "Thorn (12)" and "Thorn (3)" both fall under the key "Thorn".
                string key = Strip(raw);
                if (!groups.TryGetValue(key, out var list))
                {
                    groups[key] = list = new List<Transform>();
                }
                list.Add(t);
            }

            foreach (var kv in groups)
            {
                // A list is created only when its first transform is added, so index 0 always
                // exists and serves as the example.
                var t = kv.Value[0];
                // The count is right-aligned to a width of four. This line uses activeInHierarchy,
                // while Tree prints activeSelf.
                sb.AppendLine($"  {kv.Value.Count,4} x '{kv.Key}', e.g. {Path(t)} (active {t.gameObject.activeInHierarchy})");
            }

            // One worked example per distinct root, walked to show what actually makes it.
            var examples = new HashSet<string>();
            foreach (var kv in groups)
            {
                // Root-only and modifier-only groups get just their count line and no subtree.
                if (kv.Key.IndexOf("Thorn", StringComparison.OrdinalIgnoreCase) < 0 && kv.Key.IndexOf("Ivy", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                Transform root = kv.Value[0];
                // Climbs while the parent has no CollisionModifier and its stripped name contains
                // Thorn. For Map/Branch/Thorns/Thorn (2), the climb stops at Thorns because Branch
                // fails the name test.
                while (root.parent != null
                    && root.parent.GetComponent<CollisionModifier>() == null
                    && Strip(root.parent.name).IndexOf("Thorn", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    root = root.parent;
                }

                // Several groups can climb to the same ancestor, and the path set prints each
                // subtree once.
                if (!examples.Add(Path(root)))
                {
                    continue;
                }

                sb.AppendLine("  -- " + Path(root));
                Tree(sb, root, 2);
                // Only printed examples count toward the cap of six.
                if (examples.Count >= 6)
                {
                    break;
                }
            }

            return sb.ToString();
        }

        private static void Tree(StringBuilder sb, Transform t, int depth)
        {
            // Describe starts at depth 2, so at most six levels (depths 2 to 7) print, indented by
            // two spaces per level.
            if (depth > 7)
            {
                return;
            }

            var parts = new List<string>();
            foreach (var c in t.GetComponents<Component>())
            {
                if (c is Transform)
                {
                    // Every object has a Transform, so listing it would add nothing.
                    continue;
                }

                // Case order matters. MeshCollider must come before the general Collider case, or
                // it would match there first. Renderer covers both mesh and skinned renderers.
                switch (c)
                {
                    case MeshFilter mf:
                        parts.Add("mesh '" + (mf.sharedMesh != null ? mf.sharedMesh.name : "-") + "' " + (mf.sharedMesh != null ? mf.sharedMesh.bounds.size.ToString("F1") : ""));
                        break;
                    case Renderer r:
                        parts.Add(r.GetType().Name + " [" + string.Join(", ", Array.ConvertAll(r.sharedMaterials, m => m != null ? m.name : "null")) + "]");
                        break;
                    case MeshCollider mc:
                        parts.Add($"MeshCollider '{(mc.sharedMesh != null ? mc.sharedMesh.name : "-")}' convex {mc.convex} trigger {mc.isTrigger} layer {LayerMask.LayerToName(t.gameObject.layer)}");
                        break;
                    case Collider col:
                        parts.Add($"{col.GetType().Name} trigger {col.isTrigger} layer {LayerMask.LayerToName(t.gameObject.layer)}");
                        break;
                    case CollisionModifier cm:
                        parts.Add($"CollisionModifier effects {cm.applyEffects} status {cm.statusType} damage {cm.damage} cooldown {cm.cooldown} knockback {cm.knockback} standable {cm.standable}");
                        break;
                    case ClimbModifierSurface ck:
                        parts.Add($"ClimbModifierSurface stamina {ck.staminaUsageMultiplier} speed {ck.speedMultiplier} slip {ck.slipModifier}");
                        break;
                    case LODGroup lg:
                        parts.Add($"LODGroup {lg.lodCount}");
                        break;
                    default:
                        parts.Add(c.GetType().Name);
                        break;
                }
            }

            sb.AppendLine($"{new string(' ', depth * 2)}{t.name} (scale {t.lossyScale.ToString("F2")}, active {t.gameObject.activeSelf}): {string.Join("; ", parts)}");
            foreach (Transform child in t)
            {
                Tree(sb, child, depth + 1);
            }
        }

        private static string Strip(string n)
        {
            // Cuts at the first " (" only when it is past position 0. A name that starts with " ("
            // is kept whole.
            int i = n.IndexOf(" (", StringComparison.Ordinal);
            return i > 0 ? n.Substring(0, i) : n;
        }

        private static string Path(Transform t)
        {
            string p = t.name;
            Transform c = t.parent;
            // Prepending stops once the path reaches 200 characters, so very deep paths lose their
            // top ancestors.
            while (c != null && p.Length < 200)
            {
                p = c.name + "/" + p;
                c = c.parent;
            }

            return p;
        }
    }
}
