/*
 * Builds one tinted material for each Gen.Surface from whatever materials are already loaded, plus
 * a flood-water material, and records in Report which source each one came from. Build is the only
 * entry point that fills the library. It picks a source for each surface by name-prefix
 * preference, falls back to a "W/" shader material, copies and recolours it, then grafts M_Rock's
 * _Top layer onto three surfaces and finally picks a water material. Describe is a separate
 * listing of every loaded material's shader and property names, used to choose the preference
 * names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace LostCity.Game
{
    public sealed class MaterialLibrary
    {
        /// <summary>
        /// Indexed by (int)Gen.Surface, so every enum value must be below 29; entries stay null
        /// until Build fills them, so For on a library made with new returns null.
        /// </summary>
        readonly Material[] _bySurface = new Material[29];
        /// <summary>
        /// One line per surface, one per M_Rock top-layer copy, and one for water, in the order
        /// Build produced them.
        /// </summary>
        public readonly List<string> Report = new List<string>();
        /// <summary>
        /// Either a copy of a loaded water material or the same instance as the Window material; in
        /// the second case, changes to one show up on the other.
        /// </summary>
        public Material Water { get; private set; }
        /// <summary>
        /// Only valid on a library returned by Build.
        /// </summary>
        public Material For(Gen.Surface s) => _bySurface[(int)s];

        /// <summary>First material whose name starts with the pref wins; if none matches,
        /// the surface falls back to a material using a "W/" shader.</summary>
        static readonly Dictionary<Gen.Surface, string[]> Preferences = new Dictionary<Gen.Surface, string[]>
        {
            [Gen.Surface.Concrete] = new[] { "M_BlueRock", "M_Grave Stone", "M_temple_stone_Dagger", "M_Rock" },
            [Gen.Surface.Dam] = new[] { "M_RealSaltRock", "M_temple_stone_Citadel", "M_BlueRock", "M_Rock" },
            [Gen.Surface.Rock] = new[] { "M_Rock", "M_Rock_peak", "M_Forest_rock" },
            [Gen.Surface.Floor] = new[] { "M_BlueRock", "M_temple_stone_Dagger", "M_Rock" },
            [Gen.Surface.Wood] = new[] { "M_RopeBridgeWood", "M_PeakBridge", "M_Wood 1", "M_Deadwood" },
            [Gen.Surface.Metal] = new[] { "M_Metal", "M_Mining_Equipment", "M_MetalSpin" },
            [Gen.Surface.Moss] = new[] { "M_SwampRock_Swampy", "M_Forest_rock", "M_Rock_peak", "M_Rock" },
            [Gen.Surface.Rubble] = new[] { "M_Rock", "M_Rock_staticTopColour", "M_Stones" },
            [Gen.Surface.Window] = new[] { "M_Metal", "M_Rock" },
            [Gen.Surface.Stone] = new[] { "M_Petrified_Stone", "M_SaltRock", "M_temple_stone_Dagger" },
            [Gen.Surface.Brick] = new[] { "M_Petrified_StoneBricks", "M_Rock_staticTopColour", "M_Stones", "M_Rock" },
            [Gen.Surface.Curtain] = new[] { "M_Metal", "M_temple_stone_Dagger" },
            [Gen.Surface.Grime] = new[] { "M_Metal", "M_Rock" },
            [Gen.Surface.Plaster] = new[] { "M_Petrified_Stone", "M_SaltRock", "M_BlueRock" },
            [Gen.Surface.Carpet] = new[] { "M_RopeBridgeWood", "M_PeakBridge", "M_BlueRock" },
            [Gen.Surface.Ceiling] = new[] { "M_BlueRock", "M_Petrified_Stone", "M_Rock" },
            [Gen.Surface.Paint] = new[] { "M_Petrified_Stone", "M_SaltRock", "M_Rock" },
            [Gen.Surface.SignRed] = new[] { "M_Balloon_Red", "M_Apple", "M_Metal" },
            [Gen.Surface.SignBlue] = new[] { "M_Balloon_Blue", "M_BananaBlue", "M_Metal" },
            [Gen.Surface.SignYellow] = new[] { "M_Balloon_Yellow", "M_Banana", "M_Metal" },
            [Gen.Surface.Glass] = new[] { "M_Metal", "M_Rock" },
            [Gen.Surface.Ivy] = new[] { "M_Foliage hanging moss", "M_Foliage Generic", "M_FoliagePack TreeLeaves", "M_jungle_leaves", "M_SwampRock_Swampy" },
            [Gen.Surface.Steel] = new[] { "M_Metal", "M_MetalSpin", "M_Rock" },
            [Gen.Surface.Roof] = new[] { "M_BlueRock", "M_Rock" },
            [Gen.Surface.Ladder] = new[] { "M_Metal", "M_MetalSpin", "M_Rock" },
            [Gen.Surface.TrimConcrete] = new[] { "M_BlueRock", "M_Grave Stone", "M_temple_stone_Dagger", "M_Rock" },
            [Gen.Surface.TrimStone] = new[] { "M_Petrified_Stone", "M_SaltRock", "M_temple_stone_Dagger" },
            [Gen.Surface.TrimBrick] = new[] { "M_Petrified_StoneBricks", "M_Rock_staticTopColour", "M_Stones", "M_Rock" },
            [Gen.Surface.TrimRock] = new[] { "M_Rock", "M_Rock_peak", "M_Forest_rock" },
        };

        /// <summary>
        /// Multiplied into the source colour, channel by channel, rather than replacing it; white
        /// leaves a non-fallback surface's colours untouched. Like Preferences, it needs a key for
        /// every Gen.Surface, or Build throws KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<Gen.Surface, Color> Tints = new Dictionary<Gen.Surface, Color>
        {
            [Gen.Surface.Concrete] = Color.white,
            [Gen.Surface.Dam] = new Color(0.75f, 0.76f, 0.78f),
            [Gen.Surface.Rock] = Color.white,
            [Gen.Surface.Floor] = new Color(0.85f, 0.84f, 0.82f),
            [Gen.Surface.Wood] = Color.white,
            [Gen.Surface.Metal] = new Color(0.75f, 0.45f, 0.3f),
            [Gen.Surface.Moss] = new Color(0.55f, 0.85f, 0.45f),
            [Gen.Surface.Rubble] = new Color(0.85f, 0.83f, 0.8f),
            [Gen.Surface.Window] = new Color(0.12f, 0.14f, 0.17f),
            [Gen.Surface.Stone] = Color.white,
            [Gen.Surface.Brick] = Color.white,
            [Gen.Surface.Curtain] = new Color(0.35f, 0.38f, 0.42f),
            [Gen.Surface.Grime] = new Color(0.3f, 0.29f, 0.25f),
            [Gen.Surface.Plaster] = new Color(0.43f, 0.45f, 0.4f),
            [Gen.Surface.Carpet] = new Color(0.55f, 0.47f, 0.4f),
            [Gen.Surface.Ceiling] = new Color(0.42f, 0.43f, 0.45f),
            [Gen.Surface.Paint] = new Color(1f, 1f, 0.97f),
            [Gen.Surface.SignRed] = Color.white,
            [Gen.Surface.SignBlue] = Color.white,
            [Gen.Surface.SignYellow] = Color.white,
            [Gen.Surface.Glass] = new Color(0.3f, 0.44f, 0.55f),
            [Gen.Surface.Ivy] = Color.white,
            [Gen.Surface.Steel] = new Color(0.62f, 0.64f, 0.67f),
            [Gen.Surface.Roof] = new Color(0.85f, 0.85f, 0.85f),
            [Gen.Surface.Ladder] = new Color(0.55f, 0.36f, 0.26f),
            [Gen.Surface.TrimConcrete] = Color.white,
            [Gen.Surface.TrimStone] = Color.white,
            [Gen.Surface.TrimBrick] = Color.white,
            [Gen.Surface.TrimRock] = Color.white,
        };

        /// <summary>
        /// Searched in order, and only the first property the material actually has is recoloured.
        /// </summary>
        static readonly string[] ColorProps = { "_Tint", "_BaseColor", "_Color", "_Color1" };
        /// <summary>
        /// Used only for Carpet, where every listed property present is recoloured, not just the
        /// first.
        /// </summary>
        static readonly string[] LayerProps = { "_Tint", "_Color1", "_Color21", "_Color3" };

        /// <summary>
        /// Each call makes fresh material copies, so calling it twice doubles the materials created
        /// and leaves the first library's materials unshared.
        /// </summary>
        public static MaterialLibrary Build()
        {
            var lib = new MaterialLibrary();
            // Sorting by ordinal name makes each "first match" below deterministic whatever order
            // Unity returns objects in; for the prefix "M_Rock", "M_Rock" sorts ahead of
            // "M_Rock_peak".
            var all = Resources.FindObjectsOfTypeAll<Material>()
                .Where(m => m != null && m.shader != null && !string.IsNullOrEmpty(m.name))
                .OrderBy(m => m.name, StringComparer.Ordinal).ToArray();

            // Prefers a W/Peak_Rock shader, then any W/ shader, and only if neither is loaded
            // builds a plain URP Lit or Standard material.
            Material wave = all.FirstOrDefault(m => m.shader.name.StartsWith("W/Peak_Rock", StringComparison.Ordinal))
                ?? all.FirstOrDefault(m => m.shader.name.StartsWith("W/", StringComparison.Ordinal))
                ?? new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));

            // Iterates the enum rather than Preferences, so any enum value missing from
            // Preferences or Tints throws here.
            foreach (Gen.Surface s in System.Enum.GetValues(typeof(Gen.Surface)))
            {
                Material src = null;
                string[] pref = Preferences[s];
                // Stops at the first preference that matches anything, so later names are only
                // tried when earlier ones are absent.
                for (int k = 0; k < pref.Length && src == null; k++)
                {
                    string want = pref[k];
                    // The prefix test ignores case and skips any material whose name contains
                    // "(Instance)".
                    src = all.FirstOrDefault(m => m.name.StartsWith(want, StringComparison.OrdinalIgnoreCase)
                                               && !m.name.Contains("(Instance)"));
                }
                // Remembered because fallback changes both the sign colours and whether the
                // material is tinted.
                bool fallback = src == null;
                if (fallback) src = wave;
                // Copying keeps the loaded source asset unchanged; the copy is what gets
                // recoloured.
                var mat = new Material(src) { name = "LostCity_" + s };
                Color tint = Tints[s];
                // Sign tints are white because their preferred sources are already coloured, so a
                // fallback sign would otherwise keep the fallback material's own colour.
                if (fallback && (s == Gen.Surface.SignRed || s == Gen.Surface.SignBlue || s == Gen.Surface.SignYellow))
                {
                    tint = s == Gen.Surface.SignRed ? new Color(0.8f, 0.15f, 0.12f)
                         : s == Gen.Surface.SignBlue ? new Color(0.15f, 0.3f, 0.8f)
                         : new Color(0.95f, 0.8f, 0.15f);
                }
                // Wind off on every surface.
                foreach (string wp in new[] { "_VertexWindAmount", "_UVWindAmount", "_VertexOffsetMaskAmount" })
                    if (mat.HasProperty(wp)) mat.SetFloat(wp, 0f);
                // A fallback with a white tint still enters the loop, but multiplying by 1 leaves
                // it unchanged.
                bool tinted = tint != Color.white || fallback || s == Gen.Surface.Window;
                if (tinted)
                {
                    // For Metal with tint (0.75, 0.45, 0.3) and a source _BaseColor of (0.8, 0.8,
                    // 0.8), the result is (0.6, 0.36, 0.24) with the original alpha.
                    foreach (string p in s == Gen.Surface.Carpet ? LayerProps : ColorProps)
                    {
                        if (!mat.HasProperty(p)) continue;
                        Color c = mat.GetColor(p);
                        mat.SetColor(p, new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a));
                        if (s != Gen.Surface.Carpet) break;   // only recolour the first colour property
                    }
                }

                // Runs after tinting, so Ivy's colour properties end up with Leafy's fixed values,
                // not with tinted ones.
                if (s == Gen.Surface.Ivy) Leafy(mat);
                // Chooses surfaces by their numeric enum range, so reordering Gen.Surface changes
                // which surfaces lose their top layer.
                if (s >= Gen.Surface.Carpet && s <= Gen.Surface.Ceiling) NoTop(mat);
                lib._bySurface[(int)s] = mat;
                lib.Report.Add($"{s,-9} <- {src.name} [{src.shader.name}]{(fallback ? " (fallback)" : "")}");
            }

            // Roof, Floor and Concrete take M_Rock's _Top* moss layer when the shaders match.
            Material moss = all.FirstOrDefault(m => m.name == "M_Rock");
            if (moss != null)
            {
                foreach (Gen.Surface s in new[] { Gen.Surface.Roof, Gen.Surface.Floor, Gen.Surface.Concrete })
                {
                    // Returns 0 and copies nothing unless the target was built from a material
                    // with the very same shader.
                    int n = CopyTopLayer(moss, lib._bySurface[(int)s]);
                    lib.Report.Add($"{s,-9} moss top from M_Rock: {n} properties");
                }
            }

            // Flood water: the first water material found in preference order.
            Material water = null;
            foreach (string pref in new[] { "M_Water_forest", "M_Water_Onsen", "M_Water_swamp", "M_WaterTest" })
            {
                // The first name in the array that matches anything wins, even if a later one
                // sorts earlier.
                water = all.FirstOrDefault(m => m.name.StartsWith(pref, StringComparison.OrdinalIgnoreCase));
                if (water != null) break;
            }
            if (water != null)
            {
                // Must be read before the copy is renamed to LostCity_Flood, which would drop
                // "forest" or "swamp"; the check is case-sensitive.
                bool weedy = water.name.Contains("forest") || water.name.Contains("swamp");
                water = new Material(water) { name = "LostCity_Flood" };
                if (water.HasProperty("_VertexOffset")) water.SetFloat("_VertexOffset", 0f);
                if (water.HasProperty("_UseRadialMask")) water.SetFloat("_UseRadialMask", 0f);
                // Only the non-weedy waters get these murky greens; forest and swamp water keep
                // their own colours.
                if (!weedy)
                    foreach (var kv in new[] { ("_WaterColorPrimary", new Color(0.2f, 0.27f, 0.2f, 1)),
                                               ("_WaterColorSecodary", new Color(0.13f, 0.19f, 0.15f, 1)),
                                               ("_WaterColorShallow", new Color(0.32f, 0.36f, 0.25f, 1)),
                                               ("_WaterTint", new Color(.55f, .6f, .45f, 1)) })
                        if (water.HasProperty(kv.Item1)) water.SetColor(kv.Item1, kv.Item2);
                // Crud is switched on only for forest or swamp water, while its colour is set
                // whenever the property exists.
                if (water.HasProperty("_Crud")) water.SetFloat("_Crud", weedy ? 1 : 0);
                if (water.HasProperty("_CrudColor")) water.SetColor("_CrudColor", new Color(0.33f, 0.3f, 0.2f, 1));
            }
            // With no water material loaded, the flood reuses the Window surface's material
            // itself.
            lib.Water = water ?? lib._bySurface[(int)Gen.Surface.Window];
            // Written whether or not a water material was found, so Report always ends with a
            // water line.
            lib.Report.Add("Water     <- " + (water != null ? water.name + " [" + water.shader.name + "]" : "none (using window material)"));
            return lib;
        }

        /// <summary>
        /// Overwrites the colours outright rather than multiplying them, and resets _Tint to white
        /// so no earlier tint is left on it.
        /// </summary>
        static void Leafy(Material m)
        {
            foreach (var kv in new[] { ("_BaseColor", new Color(0.10f, 0.19f, 0.07f)),
                                       ("_Color1", new Color(0.20f, 0.36f, 0.11f)),
                                       ("_Color2", new Color(0.27f, 0.43f, 0.13f)),
                                       ("_Color21", new Color(0.27f, 0.43f, 0.13f)),
                                       ("_Color3", new Color(0.15f, 0.29f, 0.09f)),
                                       ("_Tint", Color.white) })
                if (m.HasProperty(kv.Item1)) m.SetColor(kv.Item1, kv.Item2);
        }

        /// <summary>
        /// Zeroes the top-layer amounts and also disables every keyword containing "TOP" in any
        /// case, so both the values and the shader variant stop drawing the layer.
        /// </summary>
        static void NoTop(Material m)
        {
            foreach (string p in new[] { "_TopColorAmount", "_TopHueStr", "_TopColorTexInfuence" })
                if (m.HasProperty(p)) m.SetFloat(p, 0f);
            foreach (string kw in m.shaderKeywords)
                if (kw.IndexOf("TOP", StringComparison.OrdinalIgnoreCase) >= 0)
                    m.DisableKeyword(kw);
        }

        /// <summary>
        /// Returns how many _Top properties were copied; 0 means the shaders differ.
        /// </summary>
        static int CopyTopLayer(Material src, Material dst)
        {
            if (src.shader != dst.shader) return 0;
            Shader sh = src.shader;
            int n = 0;
            // Walks the shader's own property list, so only properties it declares are copied.
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                string p = sh.GetPropertyName(i);
                // The prefix test is case-sensitive, unlike the keyword test below.
                if (!p.StartsWith("_Top", StringComparison.Ordinal)) continue;
                switch (sh.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color: dst.SetColor(p, src.GetColor(p)); break;
                    case ShaderPropertyType.Vector: dst.SetVector(p, src.GetVector(p)); break;
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range: dst.SetFloat(p, src.GetFloat(p)); break;
                    case ShaderPropertyType.Int: dst.SetInteger(p, src.GetInteger(p)); break;
                    case ShaderPropertyType.Texture:
                        dst.SetTexture(p, src.GetTexture(p));
                        dst.SetTextureScale(p, src.GetTextureScale(p));
                        dst.SetTextureOffset(p, src.GetTextureOffset(p));
                        break;
                }
                // Counts each _Top property, even one whose type none of the cases handles and so
                // was not copied.
                n++;
            }
            // Enables on dst every keyword in src containing "TOP", so the copied values are
            // actually drawn; keywords already on dst stay on.
            foreach (string kw in src.shaderKeywords)
                if (kw.IndexOf("TOP", StringComparison.OrdinalIgnoreCase) >= 0)
                    dst.EnableKeyword(kw);
            return n;
        }

        /// <summary>
        /// Runs lazily: materials are gathered only when enumeration begins, and one line is
        /// produced per material as the caller iterates.
        /// </summary>
        public static IEnumerable<string> Describe()
        {
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>().Where(m => m != null && m.shader != null)
                                             .OrderBy(m => m.name, StringComparer.Ordinal))
            {
                Shader sh = m.shader;
                var names = new List<string>();
                // At most 40 property names are listed; if the shader throws, the names collected
                // so far are kept and the line is still returned.
                try { for (int i = 0, n = sh.GetPropertyCount(); i < n && i < 40; i++) names.Add(sh.GetPropertyName(i)); }
                catch (Exception) { }
                yield return $"{m.name} | {sh.name} | {string.Join(",", names)}";
            }
        }
    }
}
