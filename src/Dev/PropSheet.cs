/*
 * Builds a reference sheet of scenery props from a vanilla slot's hierarchy. First every transform
 * name containing a keyword is counted after its " (n)" suffix is stripped. Then the first
 * transform matching each candidate is cloned under an inactive sheet object, stripped of all
 * scripts but PhotonViews, placed at the stage point with its world scale, measured, shot from
 * front and side through DevTools.Shot and destroyed again. Counts and measurements end up in
 * propsheet.txt in the dev dump folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LostCity.Dev;

/// <summary>
/// Every distinct foliage-like object in the vanilla slot, counted by name, and the objects on the
/// candidate list with paths, scales, bounds, colliders and materials: each is cloned into a dev
/// sheet (scripts other than PhotonViews removed, scene view ids 0) and shot from the front and the side.
/// </summary>
public static class PropSheet
{
    /// <summary>
    /// Compared with stripped names by exact, case-sensitive equality.
    /// </summary>
    static readonly string[] Candidates =
    {
        "Hanging Moss", "Jungle_HangingVine", "Jungle_HangingVines",
        "moss patch", "Rock_Lil.001",
        "Jungle_PoisonIvy", "Jungle_Thorns", "Jungle_Bush", "Jungle_Weed_1", "Jungle_PalmLeaf",
        "Fern Old", "Mushroom Cluster Glow", "Jungle_Monstera", "Jungle_Willow_Small"
    };
    /// <summary>
    /// Lower-case substrings matched against lower-cased names.
    /// </summary>
    static readonly string[] Keywords =
        { "vine", "moss", "ivy", "hang", "leaf", "weed", "bush", "fern", "root", "branch", "rock_lil", "thorn" };

    public static void Run(GameObject vanillaParent, Vector3 stage)
    {
        if (vanillaParent == null)
        {
            return;
        }
        var report = new List<string>();
        // Ordinal sorting lists the counted names in byte order in the report.
        var seen = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (Transform t in vanillaParent.GetComponentsInChildren<Transform>(true))
        {
            string name = Strip(t.name);
            string lower = name.ToLowerInvariant();
            if (Keywords.Any(k => lower.Contains(k)))
            {
                seen[name] = seen.TryGetValue(name, out int c) ? c + 1 : 1;
            }
        }
        report.Add("== foliage-like names in the vanilla slot");
        foreach (var kv in seen)
        {
            // Counts are right-aligned in six characters before the name.
            report.Add($"{kv.Value,6}  {kv.Key}");
        }

        report.Add("== candidates");
        GameObject sheet = new GameObject("LostCityPropSheet");
        // Clones made under this inactive object start inactive, so none of their scripts wake
        // before they are stripped.
        sheet.SetActive(false);
        foreach (string name in Candidates)
        {
            // The first match in hierarchy order is used, searching inactive transforms too.
            Transform src = vanillaParent.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => Strip(t.name) == name);
            if (src == null)
            {
                report.Add(name + ": not in this slot");
                continue;
            }
            GameObject clone = UnityEngine.Object.Instantiate(src.gameObject, sheet.transform, false);
            foreach (MonoBehaviour m in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (m != null && !(m is PhotonView))
                {
                    // DestroyImmediate is needed because the clone is activated in this same
                    // frame; a deferred Destroy would let the scripts wake first.
                    UnityEngine.Object.DestroyImmediate(m);
                }
            }
            foreach (PhotonView pv in clone.GetComponentsInChildren<PhotonView>(true))
            {
                // Zeroed so the clones don't carry the originals' scene view ids.
                pv.sceneViewId = 0;
            }
            clone.transform.position = stage;
            clone.transform.rotation = Quaternion.identity;
            // The sheet has unit scale, so the source's world scale as local scale makes the clone
            // the source's real size.
            clone.transform.localScale = src.lossyScale;
            clone.SetActive(true);
            sheet.SetActive(true);

            // Without renderers the bounds stay a zero-size box at the stage, reported as offset
            // zero, size zero.
            Bounds b = new Bounds(stage, Vector3.zero);
            bool haveB = false;
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                // The first renderer seeds the bounds, so the stage point itself isn't included.
                if (!haveB) { b = r.bounds; haveB = true; }
                else b.Encapsulate(r.bounds);
            }
            Collider[] cols = clone.GetComponentsInChildren<Collider>(true);
            var mats = clone.GetComponentsInChildren<Renderer>(true)
                .SelectMany(r => r.sharedMaterials).Where(m => m != null).Select(m => m.name).Distinct();
            report.Add($"{name}: path {DevDump.HierarchyPath(src)}, scale {src.lossyScale}, " +
                       $"world bounds centre-offset {b.center - stage} size {b.size}, " +
                       $"colliders {cols.Length} ({string.Join(",", cols.Select(c => c.GetType().Name + "@" + LayerMask.LayerToName(c.gameObject.layer)).Distinct())}), " +
                       $"materials {string.Join(",", mats)}");

            // At least 4 m away, else 2.2 times the bounds' half-diagonal; extents (1, 2, 2) give
            // magnitude 3 and a distance of 6.6 m.
            float dist = Mathf.Max(4f, b.extents.magnitude * 2.2f);
            string safe = name.Replace(' ', '_').Replace('.', '_');
            // The front shot looks from −Z and the side shot from −X, both raised by 30% of the
            // half-height and aimed at the bounds centre.
            DevTools.Shot("prop_" + safe + "_front", b.center + new Vector3(0f, b.extents.y * 0.3f, -dist), b.center, 800, 600);
            DevTools.Shot("prop_" + safe + "_side", b.center + new Vector3(-dist, b.extents.y * 0.3f, 0f), b.center, 800, 600);

            // Hidden again before the next candidate; Destroy only takes effect at the end of the
            // frame.
            sheet.SetActive(false);
            clone.SetActive(false);
            UnityEngine.Object.Destroy(clone);
        }
        UnityEngine.Object.Destroy(sheet);

        // Only the file write is guarded; a failure is logged and the shots already taken remain.
        try
        {
            Directory.CreateDirectory(DevDump.Folder);
            File.WriteAllLines(Path.Combine(DevDump.Folder, "propsheet.txt"), report);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("prop sheet: " + e.Message);
        }
    }

    static string Strip(string n)
    {
        // Cuts a trailing " (…)" suffix, so "Jungle_Bush (12)" becomes "Jungle_Bush"; i > 0 keeps
        // a name that begins with " (" whole.
        int i = n.LastIndexOf(" (", StringComparison.Ordinal);
        return i > 0 && n.EndsWith(")", StringComparison.Ordinal) ? n.Substring(0, i) : n;
    }
}
