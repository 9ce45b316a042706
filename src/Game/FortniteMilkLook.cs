/*
 * The Fortnite milk's look: its icon and its carton texture are the fortified milk's, with every
 * coloured part turned into a purple-to-blue shade by its brightness and the white left white.
 */
using UnityEngine;

namespace LostCity.Game
{
    public static class FortniteMilkLook
    {
        static readonly Color Purple = new Color(0.45f, 0.15f, 0.75f);
        static readonly Color Blue = new Color(0.15f, 0.55f, 1f);

        public static Texture2D Icon(Texture milkIcon) => ZiplineIcon.Recolour(milkIcon, "LostCity_FortniteMilkIcon", Shade);

        public static Texture2D Label(Texture baseTexture) => ZiplineIcon.Recolour(baseTexture, "LostCity_FortniteMilkLabel", Shade);

        static Color Shade(Color c)
        {
            float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            float sat = Mathf.Max(c.r, c.g, c.b) - Mathf.Min(c.r, c.g, c.b);
            if (sat <= 0.15f) return c;
            Color to = Color.Lerp(Purple, Blue, lum) * (0.6f + 0.6f * lum);
            return new Color(Mathf.Clamp01(to.r), Mathf.Clamp01(to.g), Mathf.Clamp01(to.b), c.a);
        }
    }
}
