/*
 * Writes a text dump about any item prefab whose name contains Milk, along with input bindings,
 * matching sounds, constructable preview materials and the local character's measurements, to
 * milk_dump.txt under DevDump.Folder. Run fills one StringBuilder. Each section sits in its own
 * try, so a throwing section leaves a failure line and the later sections still run. With a local
 * character and a milk item present, it spawns the item in hand, waits in real time and shoots
 * three frames around it. Items and UvLayout also write PNGs: textures go through
 * ZiplineLab.SaveIcon, and UV layouts go into a shots subfolder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace LostCity.Dev
{
    /// <summary>
    /// Dumps everything about the milk item: the prefab hierarchy, UIData, meshes with their UV
    /// layouts, materials with their full shader property lists and textures, plus the input
    /// bindings, matching sounds, constructable previews and the local scout's measurements,
    /// then holds the item in hand and photographs it from several sides.
    /// </summary>
    public static class MilkDump
    {
        /// <summary>
        /// Each word is matched as a case-insensitive substring of clip and SFX names. A short word
        /// like "log" therefore also matches any longer name that contains it.
        /// </summary>
        private static readonly string[] SoundWords = { "wood", "plank", "hammer", "build", "place", "thud", "knock", "construct", "crate", "log", "piton", "anchor", "bridge", "shelf", "stick", "board", "impact", "drop", "flag", "milk" };

        public static IEnumerator Run(Action<string> note)
        {
            var sb = new StringBuilder();
            // Each section has its own try, so one failure cannot stop the others or the file
            // write.
            try { Items(sb); } catch (Exception e) { sb.AppendLine("items failed: " + e); }
            try { Inputs(sb); } catch (Exception e) { sb.AppendLine("inputs failed: " + e); }
            try { Sounds(sb); } catch (Exception e) { sb.AppendLine("sounds failed: " + e); }
            try { Previews(sb); } catch (Exception e) { sb.AppendLine("previews failed: " + e); }

            var character = Character.localCharacter;
            // Takes only the first matching prefab for the hand test, while Items lists every
            // match. A null result skips the hand section.
            var milkItem = Resources.LoadAll<Item>("0_Items").FirstOrDefault(i => i.name.IndexOf("Milk", StringComparison.OrdinalIgnoreCase) >= 0);

            // What is under the feet, and the distance from the feet to the head and center.
            if (character != null)
            {
                LayerMask ground = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
                // The ray starts 0.2 above Center and looks down at most 4 units on terrain only,
                // ignoring triggers. A miss yields NaN, which carries into both differences.
                // Example: a center y of 10.0 and a hit at 9.1 print as center 0.90.
                float feet = Physics.Raycast(character.Center + Vector3.up * 0.2f, Vector3.down, out var gh, 4f, ground, QueryTriggerInteraction.Ignore)
                    ? gh.point.y : float.NaN;
                sb.AppendLine($"scout: center {character.Center}, head {character.Head}, feet {feet:F2}: head {character.Head.y - feet:F2} over the feet, center {character.Center.y - feet:F2}");
                // The bounds start as a zero-size box at Center, so Center always lies inside them
                // even when every collider is elsewhere.
                var bounds = new Bounds(character.Center, Vector3.zero);
                foreach (var c in character.GetComponentsInChildren<Collider>())
                {
                    bounds.Encapsulate(c.bounds);
                }

                // Without includeInactive, GetComponentsInChildren skips inactive colliders, so
                // the count, bounds and layers cover active ones only. Layer names are
                // deduplicated.
                sb.AppendLine($"scout colliders: {character.GetComponentsInChildren<Collider>().Length}, bounds {bounds.min} .. {bounds.max} (size {bounds.size}), layers {string.Join(",", character.GetComponentsInChildren<Collider>().Select(x => LayerMask.LayerToName(x.gameObject.layer)).Distinct())}");
            }

            if (character != null && milkItem != null)
            {
                character.refs.items.SpawnItemInHand(milkItem.name);
                // The wait uses real time, so it is not affected by the time scale. currentItem is
                // read only after it ends, and nothing held means no shots.
                yield return new WaitForSecondsRealtime(2.5f);
                var held = character.data.currentItem;
                if (held != null)
                {
                    Vector3 at = held.transform.position;
                    Vector3 lookFlat = character.data.lookDirection_Flat;
                    // right is a horizontal vector perpendicular to the flat look direction. The
                    // first shot sits 0.9 along the look, 0.4 right and 0.2 up, always aimed at
                    // the held item's position.
                    Vector3 right = Vector3.Cross(Vector3.up, lookFlat).normalized;
                    DevTools.Shot("milk_in_hand_3p", at + lookFlat * 0.9f + right * 0.4f + Vector3.up * 0.2f, at, 1600, 900);
                    DevTools.Shot("milk_in_hand_side", at + right * 0.9f + Vector3.up * 0.1f, at, 1600, 900);
                    DevTools.Shot("milk_in_hand_back", at - lookFlat * 0.9f + right * 0.2f + Vector3.up * 0.15f, at, 1600, 900);

                    // The short-circuit reads uses only after TryGetDataEntry succeeds. Missing
                    // data or a missing entry prints none.
                    sb.AppendLine("held milk: '" + held.name + "' uses data " + (held.data != null && held.data.TryGetDataEntry(DataEntryKey.Uses, out OptionableIntItemData uses) ? uses.Value.ToString() : "none"));
                }
            }

            // CreateDirectory does nothing when the folder already exists, so the write below
            // always has a target.
            Directory.CreateDirectory(DevDump.Folder);
            File.WriteAllText(Path.Combine(DevDump.Folder, "milk_dump.txt"), sb.ToString());
            note($"milk dump written ({sb.Length} chars)");
        }

        private static void Items(StringBuilder sb)
        {
            foreach (var item in Resources.LoadAll<Item>("0_Items"))
            {
                if (item.name.IndexOf("Milk", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                sb.AppendLine($"==== item {item.name} id {item.itemID} usingTimePrimary {item.usingTimePrimary} totalUses {item.totalUses} canUseOnFriend {item.canUseOnFriend}");
                ZiplineLab.Hierarchy(item.transform, "", sb);
                sb.AppendLine("UIData:");
                ZiplineLab.Fields(item.UIData, sb, "  ");
                ZiplineLab.SaveIcon(item.UIData.icon, $"milk_icon_{Safe(item.name)}");

                // The index advances once per renderer, including renderers without a mesh, so UV
                // and texture file names stay distinct per renderer.
                int meshIndex = 0;
                foreach (var r in item.GetComponentsInChildren<Renderer>(true))
                {
                    // A skinned renderer holds its own mesh, while any other renderer takes the
                    // mesh from a MeshFilter on the same object.
                    Mesh mesh = r is SkinnedMeshRenderer skinned ? skinned.sharedMesh : r.TryGetComponent(out MeshFilter mf) ? mf.sharedMesh : null;
                    if (mesh != null)
                    {
                        sb.AppendLine($"mesh {mesh.name} on {r.name}: {mesh.vertexCount} verts, {mesh.subMeshCount} submeshes, readable {mesh.isReadable}, bounds {mesh.bounds}");
                        // UvLayout reads uv, vertices, normals and triangles on the CPU, which
                        // requires a readable mesh.
                        if (mesh.isReadable)
                        {
                            UvLayout(mesh, $"milk_uv_{Safe(item.name)}_{meshIndex}_{Safe(r.name)}", sb);
                        }
                    }

                    foreach (var mat in r.sharedMaterials)
                    {
                        if (mat == null)
                        {
                            continue;
                        }

                        Shader shader = mat.shader;
                        sb.AppendLine("material " + mat.name + " [" + shader.name + "] keywords " + string.Join(" ", mat.shaderKeywords));
                        // Walks every shader property and reads it with the getter for its type.
                        // Types not handled below print nothing.
                        for (int i = 0; i < shader.GetPropertyCount(); i++)
                        {
                            string prop = shader.GetPropertyName(i);
                            switch (shader.GetPropertyType(i))
                            {
                                case ShaderPropertyType.Color:
                                    sb.AppendLine($"  {prop} = {mat.GetColor(prop)}");
                                    break;
                                case ShaderPropertyType.Float:
                                case ShaderPropertyType.Range:
                                    sb.AppendLine($"  {prop} = {mat.GetFloat(prop)}");
                                    break;
                                case ShaderPropertyType.Vector:
                                    sb.AppendLine($"  {prop} = {mat.GetVector(prop)}");
                                    break;
                                case ShaderPropertyType.Texture:
                                    Texture tex = mat.GetTexture(prop);
                                    sb.AppendLine($"  {prop} = {(tex != null ? $"{tex.name} {tex.width}x{tex.height} ({tex.GetType().Name}) scale {mat.GetTextureScale(prop)} offset {mat.GetTextureOffset(prop)}" : "null")}");
                                    if (tex != null)
                                    {
                                        // Each non-null texture is saved under the item name, mesh index,
                                        // property name and texture name, all passed through Safe.
                                        ZiplineLab.SaveIcon(tex, $"milk_tex_{Safe(item.name)}_{meshIndex}_{Safe(prop)}_{Safe(tex.name)}");
                                    }

                                    break;
                            }
                        }
                    }

                    meshIndex++;
                }
            }
        }

        /// <summary>
        /// Each submesh's triangles drawn into a UV-space image: which part of the texture belongs
        /// to which submesh.
        /// </summary>
        private static void UvLayout(Mesh mesh, string name, StringBuilder sb)
        {
            const int SIZE = 1024;
            var img = new Color32[SIZE * SIZE];
            for (int i = 0; i < img.Length; i++)
            {
                // Fills a dark grey background so the submesh colours stand out.
                img[i] = new Color32(20, 20, 20, 255);
            }

            Vector2[] uv = mesh.uv;
            Vector3[] positions = mesh.vertices;
            // Submeshes cycle through four colours, so submesh 4 is drawn in the same red as
            // submesh 0.
            var colors = new[] { new Color32(255, 80, 80, 255), new Color32(80, 255, 80, 255), new Color32(90, 140, 255, 255), new Color32(255, 230, 60, 255) };
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                int[] tris = mesh.GetTriangles(sub);
                // The bounds start at the infinities, and an empty submesh prints them unchanged.
                Vector2 lo = Vector2.positiveInfinity, hi = Vector2.negativeInfinity;
                Vector3 plo = Vector3.positiveInfinity, phi = Vector3.negativeInfinity;
                foreach (int t in tris)
                {
                    lo = Vector2.Min(lo, uv[t]);
                    hi = Vector2.Max(hi, uv[t]);
                    plo = Vector3.Min(plo, positions[t]);
                    phi = Vector3.Max(phi, positions[t]);
                }

                sb.AppendLine($"  submesh {sub}: {tris.Length / 3} triangles, uv {lo} .. {hi}, positions {plo} .. {phi}");
                for (int t = 0; t < tris.Length; t += 3)
                {
                    // Rasterize the three edges densely.
                    for (int edge = 0; edge < 3; edge++)
                    {
                        Vector2 p0 = uv[tris[t + edge]], p1 = uv[tris[t + (edge + 1) % 3]];
                        // About one step per pixel of edge length, plus one. An edge from (0,0) to
                        // (0.5,0) spans 512 pixels, giving 513 steps and 514 samples.
                        int steps = Mathf.CeilToInt(Vector2.Distance(p0, p1) * SIZE) + 1;
                        for (int s = 0; s <= steps; s++)
                        {
                            Vector2 p = Vector2.Lerp(p0, p1, s / (float)steps);
                            // Repeat wraps tiled UVs back into 0..1, so an exact 1.0 lands on
                            // pixel 0. Row 0 of the array is the texture's bottom row, which
                            // matches UV space with v up.
                            int x = Mathf.FloorToInt(Mathf.Repeat(p.x, 1f) * (SIZE - 1)), y = Mathf.FloorToInt(Mathf.Repeat(p.y, 1f) * (SIZE - 1));
                            img[y * SIZE + x] = colors[sub % colors.Length];
                        }
                    }
                }
            }

            // Sparse vertex sampling: uv, position and the direction of the surface normal.
            var normals = mesh.normals;
            if (normals != null && normals.Length == uv.Length)
            {
                var samples = new StringBuilder();
                // The stride keeps the samples near sixty. With 1000 vertices the stride is 16,
                // giving 63 samples.
                int stride = Math.Max(1, uv.Length / 60);
                for (int i = 0; i < uv.Length; i += stride)
                {
                    samples.Append($"[uv {uv[i].x:F2},{uv[i].y:F2} pos {positions[i].x:F2},{positions[i].y:F2},{positions[i].z:F2} n {normals[i].x:F1},{normals[i].y:F1},{normals[i].z:F1}] ");
                }

                sb.AppendLine("  samples: " + samples);
            }

            var tex = new Texture2D(SIZE, SIZE, TextureFormat.RGBA32, false);
            tex.SetPixels32(img);
            tex.Apply();
            string frames = Path.Combine(DevDump.Folder, "shots");
            Directory.CreateDirectory(frames);
            File.WriteAllBytes(Path.Combine(frames, name + ".png"), tex.EncodeToPNG());
            // The texture is only a PNG encoder here, so it is destroyed right after the write. It
            // has no mipmaps.
            UnityEngine.Object.Destroy(tex);
        }

        private static void Inputs(StringBuilder sb)
        {
            sb.AppendLine("==== input bindings");
            foreach (var action in UnityEngine.InputSystem.InputSystem.actions)
            {
                // effectivePath includes any override. A group list appears in parentheses only
                // when it is non-empty.
                string bindings = string.Join(", ", action.bindings.Select(b => b.effectivePath + (string.IsNullOrEmpty(b.groups) ? "" : " (" + b.groups + ")")));
                sb.AppendLine($"{action.actionMap?.name}/{action.name}: {bindings}");
            }
        }

        private static void Sounds(StringBuilder sb)
        {
            sb.AppendLine("==== sounds");
            // FindObjectsOfTypeAll also returns loaded assets that are not in a scene. Sorting by
            // name keeps the dump in a stable order.
            foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>().OrderBy(a => a.name))
            {
                if (SoundWords.Any(w => clip.name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    sb.AppendLine($"clip {clip.name} {clip.length:F2}s");
                }
            }

            foreach (var sfx in Resources.FindObjectsOfTypeAll<SFX_Instance>().OrderBy(s => s.name))
            {
                if (SoundWords.Any(w => sfx.name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    // Null entries are dropped from an SFX's clip list, and a missing list prints
                    // a dash.
                    sb.AppendLine("sfx " + sfx.name + ": " + (sfx.clips != null ? string.Join(", ", sfx.clips.Where(c => c != null).Select(c => c.name)) : "-"));
                }
            }
        }

        private static void Previews(StringBuilder sb)
        {
            sb.AppendLine("==== constructables");
            foreach (var item in Resources.LoadAll<Item>("0_Items"))
            {
                var constructable = item.GetComponent<Constructable>();
                // Only items that carry a Constructable with a preview prefab are listed.
                if (constructable == null || constructable.previewPrefab == null)
                {
                    continue;
                }

                sb.AppendLine($"{item.name}: preview {constructable.previewPrefab.name}");
                foreach (var r in constructable.previewPrefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (var mat in r.sharedMaterials)
                    {
                        if (mat != null)
                        {
                            // _Color and _BaseColor are appended only when the material has those
                            // properties.
                            sb.AppendLine($"  {r.name}: {mat.name} [{mat.shader.name}] queue {mat.renderQueue}{(mat.HasProperty("_Color") ? " _Color " + mat.GetColor("_Color") : "")}{(mat.HasProperty("_BaseColor") ? " _BaseColor " + mat.GetColor("_BaseColor") : "")}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces every character that is not a letter or digit, so "Milk Bottle(1)" becomes
        /// "Milk_Bottle_1_".
        /// </summary>
        private static string Safe(string s) => new string(s.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
    }
}
