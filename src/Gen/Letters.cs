/*
 * Letters: the 5 x 7 pixel font the city's signs are written in. Each glyph is seven rows of five
 * ('#' = a pixel), top row first; letters sit 6 pixels apart. Draw raises the text as relief on a
 * Piece, one box per run of pixels in a row, optionally with each letter turned a little off true;
 * OnFace writes it centred on a building's face; Game/AlertScreen paints the same glyphs.
 */
using System.Collections.Generic;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen
{
    public static class Letters
    {
        private static readonly Dictionary<char, string[]> Glyphs = new Dictionary<char, string[]>
        {
            ['A'] = new[] { ".###.", "#...#", "#...#", "#####", "#...#", "#...#", "#...#" },
            ['B'] = new[] { "####.", "#...#", "#...#", "####.", "#...#", "#...#", "####." },
            ['C'] = new[] { ".###.", "#...#", "#....", "#....", "#....", "#...#", ".###." },
            ['D'] = new[] { "####.", "#...#", "#...#", "#...#", "#...#", "#...#", "####." },
            ['E'] = new[] { "#####", "#....", "#....", "####.", "#....", "#....", "#####" },
            ['F'] = new[] { "#####", "#....", "#....", "####.", "#....", "#....", "#...." },
            ['G'] = new[] { ".###.", "#...#", "#....", "#.###", "#...#", "#...#", ".####" },
            ['H'] = new[] { "#...#", "#...#", "#...#", "#####", "#...#", "#...#", "#...#" },
            ['I'] = new[] { ".###.", "..#..", "..#..", "..#..", "..#..", "..#..", ".###." },
            ['J'] = new[] { "..###", "...#.", "...#.", "...#.", "...#.", "#..#.", ".##.." },
            ['K'] = new[] { "#...#", "#..#.", "#.#..", "##...", "#.#..", "#..#.", "#...#" },
            ['L'] = new[] { "#....", "#....", "#....", "#....", "#....", "#....", "#####" },
            ['M'] = new[] { "#...#", "##.##", "#.#.#", "#.#.#", "#...#", "#...#", "#...#" },
            ['N'] = new[] { "#...#", "#...#", "##..#", "#.#.#", "#..##", "#...#", "#...#" },
            ['O'] = new[] { ".###.", "#...#", "#...#", "#...#", "#...#", "#...#", ".###." },
            ['P'] = new[] { "####.", "#...#", "#...#", "####.", "#....", "#....", "#...." },
            ['Q'] = new[] { ".###.", "#...#", "#...#", "#...#", "#.#.#", "#..#.", ".##.#" },
            ['R'] = new[] { "####.", "#...#", "#...#", "####.", "#.#..", "#..#.", "#...#" },
            ['S'] = new[] { ".####", "#....", "#....", ".###.", "....#", "....#", "####." },
            ['T'] = new[] { "#####", "..#..", "..#..", "..#..", "..#..", "..#..", "..#.." },
            ['U'] = new[] { "#...#", "#...#", "#...#", "#...#", "#...#", "#...#", ".###." },
            ['V'] = new[] { "#...#", "#...#", "#...#", "#...#", "#...#", ".#.#.", "..#.." },
            ['W'] = new[] { "#...#", "#...#", "#...#", "#.#.#", "#.#.#", "#.#.#", ".#.#." },
            ['X'] = new[] { "#...#", "#...#", ".#.#.", "..#..", ".#.#.", "#...#", "#...#" },
            ['Y'] = new[] { "#...#", "#...#", ".#.#.", "..#..", "..#..", "..#..", "..#.." },
            ['Z'] = new[] { "#####", "....#", "...#.", "..#..", ".#...", "#....", "#####" },
            ['0'] = new[] { ".###.", "#...#", "#..##", "#.#.#", "##..#", "#...#", ".###." },
            ['1'] = new[] { "..#..", ".##..", "..#..", "..#..", "..#..", "..#..", ".###." },
            ['2'] = new[] { ".###.", "#...#", "....#", "...#.", "..#..", ".#...", "#####" },
            ['3'] = new[] { "####.", "....#", "....#", ".###.", "....#", "....#", "####." },
            ['4'] = new[] { "...#.", "..##.", ".#.#.", "#..#.", "#####", "...#.", "...#." },
            ['5'] = new[] { "#####", "#....", "####.", "....#", "....#", "#...#", ".###." },
            ['6'] = new[] { ".###.", "#....", "#....", "####.", "#...#", "#...#", ".###." },
            ['7'] = new[] { "#####", "....#", "...#.", "..#..", ".#...", ".#...", ".#..." },
            ['8'] = new[] { ".###.", "#...#", "#...#", ".###.", "#...#", "#...#", ".###." },
            ['9'] = new[] { ".###.", "#...#", "#...#", ".####", "....#", "....#", ".###." },
        };

        /// <summary>The rows of a character's glyph, top first; null for a space or a character the font lacks.</summary>
        public static string[] Glyph(char c) => Glyphs.TryGetValue(c, out var rows) ? rows : null;

        /// <summary>How wide a line of text is at the given pixel size: five pixels a letter, one between.</summary>
        public static float Width(string text, float pixel) => (6 * text.Length - 1) * pixel;

        /// <summary>
        /// Raised letters: the text starts at <paramref name="origin"/> (its lower left corner) and runs along
        /// <paramref name="right"/>, seven pixels up <paramref name="up"/>, each pixel standing
        /// <paramref name="depth"/> out along <paramref name="normal"/>. A <paramref name="jitter"/> above zero
        /// turns each letter about its centre by up to that many radians.
        /// </summary>
        public static void Draw(Piece p, Vector3 origin, Vector3 right, Vector3 up, Vector3 normal, string text,
            float pixel, float depth, Surface s, Rng rng, float jitter = 0f)
        {
            Quaternion rot = Quaternion.LookRotation(normal, up);
            for (int i = 0; i < text.Length; i++)
            {
                string[] rows = Glyph(text[i]);
                if (rows == null) continue;
                Vector3 corner = origin + right * (i * 6 * pixel);
                Vector3 centre = corner + right * (2.5f * pixel) + up * (3.5f * pixel);
                Quaternion turn = jitter > 0f
                    ? Quaternion.AngleAxis(rng.Range(-jitter, jitter) * Mathf.Rad2Deg, normal)
                    : Quaternion.identity;
                for (int row = 0; row < 7; row++)
                    for (int col = 0; col < 5; col++)
                    {
                        if (rows[row][col] != '#' || (col > 0 && rows[row][col - 1] == '#')) continue;
                        int end = col;
                        while (end + 1 < 5 && rows[row][end + 1] == '#') end++;
                        float run = (end - col + 1) * pixel;
                        Vector3 at = corner + right * (col * pixel + run * 0.5f) + up * ((6.5f - row) * pixel)
                            + normal * (depth * 0.5f);
                        p.Rotated(centre + turn * (at - centre), new Vector3(run, pixel, depth), turn * rot, s, false, true);
                    }
            }
        }

        /// <summary>
        /// The text on face <paramref name="face"/> of <paramref name="b"/>, centred at <paramref name="along"/>
        /// with its foot at <paramref name="y"/>, read from outside.
        /// </summary>
        public static void OnFace(Piece p, Building b, int face, string text, float along, float y, float pixel,
            float depth, Surface s, Rng rng)
        {
            Vector3 normal = Building.FaceNormal(face);
            Vector3 right = Vector3.Cross(normal, Vector3.up);
            Vector3 origin = b.FacePoint(face, along, y) - right * (Width(text, pixel) * 0.5f);
            Draw(p, origin, right, Vector3.up, normal, text, pixel, depth, s, rng);
        }
    }
}
