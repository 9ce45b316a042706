/*
 * Dev.Survey: on island load, before the city replaces it, a height map of the vanilla slot. A
 * grid of vertical rays in slot-local metres (the SlotFrame: x across, z along the slot, y up from
 * the start fire's ground) over the slot's collider bounds keeps the highest hit on the slot's own
 * colliders in each cell. Written to BepInEx/LostCity/survey as <scene>_slot.txt (the heights,
 * one line per z row) and <scene>_slot.png (grey from lowest to highest, black where nothing is).
 */
using System.Globalization;
using System.IO;
using System.Text;
using LostCity.Game;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LostCity.Dev;

/// <summary>
/// Reads the vanilla slot's shape through physics alone: one box in slot-local space is grown
/// around the corners of every collider, and a grid of downward rays over its x and z keeps the
/// highest hit on the slot in each cell. The grid is then written twice, as numbers and as grey,
/// under the active scene's name.
/// </summary>
public static class Survey
{
    private const float Step = 2f;

    public static void Run(SlotFrame frame, GameObject vanillaParent)
    {
        // Moved transforms reach the physics scene only on a sync; without it the bounds and rays
        // could see colliders where they stood before.
        Physics.SyncTransforms();
        Collider[] colliders = vanillaParent.GetComponentsInChildren<Collider>();
        if (colliders.Length == 0)
        {
            Plugin.Log.LogWarning("Survey: no active collider under '" + vanillaParent.name + "'.");
            return;
        }
        Bounds local = new Bounds(frame.ToLocalPoint(colliders[0].bounds.center), Vector3.zero);
        foreach (Collider c in colliders)
        {
            Bounds wb = c.bounds;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick min or max on x, y and z, so all eight corners of each
                // world box reach the frame and a turned frame still holds every collider.
                local.Encapsulate(frame.ToLocalPoint(new Vector3((i & 1) == 0 ? wb.min.x : wb.max.x,
                    (i & 2) == 0 ? wb.min.y : wb.max.y, (i & 4) == 0 ? wb.min.z : wb.max.z)));
            }
        }

        // Samples sit Step apart from the local minimum: a width of 37 m gives floor(18.5) + 1 =
        // 19 columns, at 0 to 36 m.
        int nx = Mathf.FloorToInt(local.size.x / Step) + 1;
        int nz = Mathf.FloorToInt(local.size.z / Step) + 1;
        float top = local.max.y + 10f;
        float reach = local.size.y + 20f;
        var heights = new float[nx, nz];
        float lo = float.MaxValue, hi = float.MinValue;
        for (int iz = 0; iz < nz; iz++)
        {
            for (int ix = 0; ix < nx; ix++)
            {
                Vector3 w = frame.ToWorld(new Vector3(local.min.x + ix * Step, top, local.min.z + iz * Step));
                float best = float.NaN;
                // RaycastAll returns hits on every layer in no set order, so each hit is checked
                // for belonging to the slot and the highest is kept.
                foreach (RaycastHit h in Physics.RaycastAll(w, Vector3.down, reach, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (!h.collider.transform.IsChildOf(vanillaParent.transform))
                    {
                        continue;
                    }
                    float y = frame.ToLocalPoint(h.point).y;
                    if (float.IsNaN(best) || y > best)
                    {
                        best = y;
                    }
                }
                heights[ix, iz] = best;
                // Cells with no hit stay NaN and are left out of lo and hi; if nothing was hit, lo
                // stays above hi and the header says none.
                if (!float.IsNaN(best))
                {
                    lo = Mathf.Min(lo, best);
                    hi = Mathf.Max(hi, best);
                }
            }
        }

        string dir = Path.Combine(DevDump.Folder, "survey");
        Directory.CreateDirectory(dir);
        string scene = SceneManager.GetActiveScene().name;
        var txt = new StringBuilder();
        txt.AppendLine($"survey of '{vanillaParent.name}' in {scene}: frame start {frame.Start}, forward {frame.Forward}, length {frame.Length:F1}, height {frame.Height:F1}");
        txt.AppendLine($"local x {local.min.x:F1}..{local.min.x + (nx - 1) * Step:F1}, z {local.min.z:F1}..{local.min.z + (nz - 1) * Step:F1}, step {Step}; " +
            $"heights {(lo <= hi ? $"{lo:F1}..{hi:F1}" : "none")}; one line per z, '.' = no slot collider");
        var tex = new Texture2D(nx, nz, TextureFormat.RGBA32, false);
        var pixels = new Color32[nx * nz];
        for (int iz = 0; iz < nz; iz++)
        {
            txt.Append((local.min.z + iz * Step).ToString("F1", CultureInfo.InvariantCulture)).Append(':');
            for (int ix = 0; ix < nx; ix++)
            {
                float y = heights[ix, iz];
                txt.Append(' ').Append(float.IsNaN(y) ? "." : y.ToString("F1", CultureInfo.InvariantCulture));
                // Hit cells span grey 40 to 255 and empty cells stay 0: with lo 0 and hi 20, a
                // height of 10 gives 147.5, stored as 147.
                byte g = float.IsNaN(y) ? (byte)0 : (byte)(40 + 215 * (hi > lo ? (y - lo) / (hi - lo) : 1f));
                pixels[iz * nx + ix] = new Color32(g, g, g, 255);
            }
            txt.AppendLine();
        }
        tex.SetPixels32(pixels);
        tex.Apply();
        File.WriteAllText(Path.Combine(dir, scene + "_slot.txt"), txt.ToString());
        File.WriteAllBytes(Path.Combine(dir, scene + "_slot.png"), tex.EncodeToPNG());
        Object.Destroy(tex);
        Plugin.Log.LogInfo($"Survey of '{vanillaParent.name}' written to {dir} ({nx}x{nz} cells, step {Step}).");
    }
}
