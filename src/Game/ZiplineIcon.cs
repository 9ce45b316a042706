/*
 * The zipline shooter's inventory icon: the chain launcher's icon recoloured in the zipline's
 * colours, its coloured parts yellow and the rest near black. Recolour reads any texture through a
 * render target, so icons that are not readable on the CPU work too.
 */
using System;
using UnityEngine;

namespace LostCity.Game
{
    public static class ZiplineIcon
    {
        static readonly Color Yellow = new Color(0.92f, 0.66f, 0.06f);

        /// <summary>Null when there is no icon to start from.</summary>
        public static Texture2D Make(Texture launcherIcon)
            => Recolour(launcherIcon, "LostCity_ZiplineIcon", c =>
            {
                float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                float sat = Mathf.Max(c.r, c.g, c.b) - Mathf.Min(c.r, c.g, c.b);
                Color to = sat > 0.2f ? Yellow * (0.5f + lum) : Color.white * (lum * 0.35f);
                return new Color(Mathf.Clamp01(to.r), Mathf.Clamp01(to.g), Mathf.Clamp01(to.b), c.a);
            });

        /// <summary>A readable copy of src with every pixel passed through map; null for no src.</summary>
        internal static Texture2D Recolour(Texture src, string name, Func<Color, Color> map)
        {
            if (src == null) return null;
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = name };
            copy.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color[] pixels = copy.GetPixels(0, 0, src.width, src.height);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = map(pixels[i]);
            copy.SetPixels(pixels);
            copy.Apply();
            copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return copy;
        }
    }
}
