/*
 * Paints the alert picture into a private 48 × 96 pixel array in top-down coordinates and uploads
 * it to a point-filtered texture shared by two unlit materials, one depth-tested and one drawn
 * over everything. Show turns the seconds left, the total and the elapsed time into a displayed
 * count, a bar length and a flash phase, and repaints only when that combination changes. Draw
 * layers the picture back to front through Fill, Frame, Text and Set, and all of them clip at the
 * texture edge. Destroy frees the texture and both materials.
 */
using System.Collections.Generic;
using LostCity.Gen;
using UnityEngine;

namespace LostCity.Game
{
    /// <summary>What every evacuation phone shows, drawn into a 48 × 96
    /// texture: a status bar, a yellow ALERT band, a missile falling on a
    /// night skyline, SEEK SHELTER, the seconds left and a bar running down
    /// with them, flashing between red and dark.</summary>
    public sealed class AlertScreen
    {
        public const int Width = 48, Height = 96;
        public readonly Texture2D Texture;
        public readonly Material World, Overlay;
        /// <summary>
        /// Pixels in texture order with the bottom row first; Set flips y from top-down.
        /// </summary>
        private readonly Color32[] _px = new Color32[Width * Height];
        /// <summary>
        /// Key of the last painted state; -1 makes the first Show draw.
        /// </summary>
        private int _shown = -1;

        private static readonly Color32 Red = new Color32(196, 0, 0, 255);
        private static readonly Color32 Night = new Color32(14, 10, 14, 255);
        private static readonly Color32 Black = new Color32(6, 6, 8, 255);
        private static readonly Color32 White = new Color32(255, 255, 255, 255);
        private static readonly Color32 Yellow = new Color32(252, 204, 24, 255);
        private static readonly Color32 Alarm = new Color32(255, 58, 46, 255);
        private static readonly Color32 SkyTop = new Color32(10, 12, 32, 255);
        private static readonly Color32 SkyLow = new Color32(30, 36, 74, 255);
        private static readonly Color32 House = new Color32(58, 62, 84, 255);
        private static readonly Color32 Lit = new Color32(255, 214, 90, 255);
        private static readonly Color32 Dim = new Color32(70, 70, 78, 255);
        private static readonly Color32 Star = new Color32(150, 160, 200, 255);
        private static readonly Color32 Streak = new Color32(110, 150, 220, 255);

        // A missile falling nose down, smoke and flame above it; '.' leaves
        // the sky as it is.
        private static readonly string[] Sprite =
        {
            "....S..S...",
            "..S..S.....",
            ".....S..S..",
            ".....O.....",
            "....OYO....",
            "....OYO....",
            "...OYYYO...",
            "...ODDDO...",
            ".D.LWWWG.D.",
            ".DDLWWWGDD.",
            "DDDLWWWGDDD",
            "D..LWWWG..D",
            "...LWWWG...",
            "...RRRRR...",
            "...RRRRR...",
            "...LWWWG...",
            "...LWWWG...",
            "...LWWWG...",
            "...LWWWG...",
            "....WWG....",
            "....RRR....",
            "....RRR....",
            ".....R.....",
        };

        private static readonly Dictionary<char, Color32> SpriteInk = new Dictionary<char, Color32>
        {
            ['S'] = new Color32(150, 150, 166, 255),
            ['O'] = new Color32(255, 136, 28, 255),
            ['Y'] = new Color32(255, 232, 120, 255),
            ['D'] = new Color32(92, 96, 110, 255),
            ['L'] = new Color32(250, 250, 252, 255),
            ['W'] = new Color32(206, 210, 220, 255),
            ['G'] = new Color32(132, 136, 150, 255),
            ['R'] = new Color32(222, 32, 30, 255),
        };

        private static readonly Dictionary<char, string[]> Digits = new Dictionary<char, string[]>
        {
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

        public AlertScreen()
        {
            // No mipmaps, with point filtering and clamping, keeps each screen pixel a hard-edged
            // block.
            Texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
                { name = "LostCity_AlertScreen" };
            Texture.filterMode = FilterMode.Point;
            Texture.wrapMode = TextureWrapMode.Clamp;
            // Queues one above the phone body's (3000 and 3100), so the screen draws after the
            // body it sits on.
            World = AlertPhone.Unlit(Texture, false, 3001, "LostCity_PhoneScreen");
            Overlay = AlertPhone.Unlit(Texture, true, 3101, "LostCity_PhoneScreenOverlay");
            // Paints a full-bar state at once, so the texture starts with a picture.
            Show(10, 10, 0);
        }

        public void Show(float left, float total, float elapsed)
        {
            // Switches every quarter second: elapsed 0 to 0.25 is the red phase, 0.25 to 0.5 the
            // dark one.
            bool flash = (int)(elapsed * 4) % 2 == 0;
            // Rounds up, so 7.4 shows 8 while exactly 7 shows 7; the 0.001 offset keeps 7.0004 at
            // 7; clamped to two digits.
            var shown = Mathf.Clamp(Mathf.CeilToInt(left - .001f), 0, 99);
            // Bar length out of 38 pixels, with total floored at 0.1; 7.4 of 10 gives 28.12,
            // rounded to 28.
            int bar = Mathf.RoundToInt(Mathf.Clamp01(left / Mathf.Max(.1f, total)) * 38);

            // The bar fits in 0 to 38, below 64, so each state gets its own key; 8 s, bar 28 and
            // flash give (512 + 28) × 2 + 1 = 1081.
            int stage = (shown * 64 + bar) * 2 + (flash ? 1 : 0);
            if (stage == _shown) return;
            _shown = stage;
            Draw(flash, shown, bar);
            Texture.SetPixels32(_px);
            Texture.Apply(false);
        }

        /// <summary>Writes the screen in both flash states side by side as a
        /// PNG, each pixel an 8 × 8 block.</summary>
        public static void DevPng(string path)
        {
            // S is the enlargement per pixel and gap the number of grey columns between the two
            // copies.
            const int S = 8, gap = 4;
            var red = new AlertScreen();
            var dark = new AlertScreen();
            red.Show(7.4f, 10, .1f);
            dark.Show(7.4f, 10, .3f);
            var sheet = new Texture2D((Width * 2 + gap) * S, Height * S, TextureFormat.RGBA32, false);
            var px = new Color32[sheet.width * sheet.height];
            for (int y = 0; y < sheet.height; y++)
            {
                for (int x = 0; x < sheet.width; x++)
                {
                    // Sheet rows and _px rows both start at the bottom, so no flip is needed.
                    int col = x / S, row = y / S;
                    var c = new Color32(40, 40, 40, 255);
                    if (col < Width) c = red._px[row * Width + col];
                    else if (col >= Width + gap) c = dark._px[row * Width + col - Width - gap];
                    px[y * sheet.width + x] = c;
                }
            }
            sheet.SetPixels32(px);
            sheet.Apply(false);
            System.IO.File.WriteAllBytes(path, sheet.EncodeToPNG());
            UnityEngine.Object.Destroy(sheet);
            red.Destroy();
            dark.Destroy();
        }

        public void Destroy()
        {
            UnityEngine.Object.Destroy(World);
            UnityEngine.Object.Destroy(Overlay);
            UnityEngine.Object.Destroy(Texture);
        }

        private void Draw(bool flash, int secs, int bar)
        {
            // Background in the flash colour; each later step paints over earlier ones, so order
            // decides what is in front.
            Fill(0, 0, Width, Height, flash ? Red : Night);

            // Status bar: signal, and a battery running low.
            Fill(0, 0, Width, 7, Black);
            // Four signal bars, each one taller, all ending on row 5: bar 0 is row 5 alone, bar 3
            // covers rows 2 to 5.
            for (int i = 0; i < 4; i++) Fill(2 + i * 2, 5 - i, 1, i + 1, White);
            // Battery outline, then its tip and a short red charge inside.
            Frame(36, 2, 8, 4, White);
            Fill(44, 3, 1, 2, White);
            Fill(37, 3, 3, 2, Alarm);

            Fill(0, 8, Width, 11, Yellow);
            Text("ALERT", 10, Black, 1);

            // Gradient over rows 21 to 51, reaching SkyLow exactly at row 51, since (51 - 21) / 30
            // = 1.
            for (int y = 21; y < 52; y++)
                Fill(3, y, 42, 1, Color32.Lerp(SkyTop, SkyLow, (y - 21) / 30f));
            foreach (var (x, y) in new[] { (6, 24), (11, 29), (38, 23), (42, 30), (34, 27), (8, 34) })
                Set(x, y, Star);
            // Skyline first, so the missile is drawn over it.
            Skyline();
            Missile(19, 22);

            var word = flash ? White : Alarm;
            Text("SEEK", 56, word, 1);
            Text("SHELTER", 65, word, 1);
            // Double scale: two digits are 2 × 12 - 2 = 22 pixels wide, starting at x = 13.
            Text(secs.ToString(), 75, flash ? Yellow : White, 2);
            // Dim track first, then the yellow part from its left end; a bar of 0 draws nothing.
            Fill(5, 90, 38, 3, Dim);
            Fill(5, 90, bar, 3, Yellow);
            Fill(18, 94, 12, 1, flash ? White : Dim);
        }

        private void Skyline()
        {
            // x, width and height of each house, all reaching down to row 51.
            int[,] houses = { { 3, 8, 13 }, { 11, 6, 9 }, { 17, 13, 5 }, { 30, 6, 11 }, { 36, 9, 16 } };
            for (int i = 0; i < houses.GetLength(0); i++)
            {
                int x = houses[i, 0], w = houses[i, 1], h = houses[i, 2];
                // Each house ends on row 51, whatever its height.
                int top = 52 - h;
                Fill(x, top, w, h, House);
                // Windows sit on every other row from two below the roof and every other column
                // inside the walls; the formula leaves some dark in a fixed pattern that changes
                // per house through i.
                for (int y = top + 2; y < 51; y += 2)
                    for (int wx = x + 1; wx < x + w - 1; wx += 2)
                        if ((wx * 7 + y * 13 + i) % 5 != 0)
                            Set(wx, y, Lit);
            }
        }

        private void Missile(int x, int y)
        {
            // Characters with no ink, such as '.', are skipped, so the sky shows through.
            for (int row = 0; row < Sprite.Length; row++)
                for (int col = 0; col < Sprite[row].Length; col++)
                    if (SpriteInk.TryGetValue(Sprite[row][col], out var ink))
                        Set(x + col, y + row, ink);
            // Streaks are placed relative to the sprite's top-left corner, on both sides of it.
            Fill(x - 3, y + 9, 1, 4, Streak);
            Fill(x - 2, y + 16, 1, 3, Streak);
            Fill(x + 13, y + 11, 1, 4, Streak);
            Fill(x + 12, y + 16, 1, 3, Streak);
        }

        /// <summary>A line of 5 × 7 glyphs, centred, <paramref name="scale"/>
        /// pixels to a glyph cell.</summary>
        private void Text(string s, int top, Color32 c, int scale)
        {
            // Each glyph takes 5 columns plus a 1-column space, scaled, and the last space is
            // dropped before centring; ALERT at scale 1 is 29 wide and starts at x = 9.
            int x = (Width - (s.Length * 6 * scale - scale)) / 2;
            foreach (char ch in s)
            {
                // Digits come from the local table and other characters from Letters; a null glyph
                // leaves a blank cell but still advances.
                var glyph = Digits.TryGetValue(ch, out var digit) ? digit : Letters.Glyph(ch);
                if (glyph != null)
                {
                    for (int row = 0; row < 7; row++)
                        for (int col = 0; col < 5; col++)
                            if (glyph[row][col] == '#')
                                Fill(x + col * scale, top + row * scale, scale, scale, c);
                }
                x += 6 * scale;
            }
        }

        private void Frame(int x, int y, int w, int h, Color32 c)
        {
            Fill(x, y, w, 1, c);
            Fill(x, y + h - 1, w, 1, c);
            Fill(x, y, 1, h, c);
            Fill(x + w - 1, y, 1, h, c);
        }

        private void Fill(int x, int y, int w, int h, Color32 c)
        {
            // A zero or negative width or height draws nothing.
            for (int py = y; py < y + h; py++)
                for (int px = x; px < x + w; px++)
                    Set(px, py, c);
        }

        private void Set(int x, int y, Color32 c)
        {
            // Clips silently, so shapes may run past the edge.
            if (x < 0 || x >= Width || y < 0 || y >= Height) return;
            // y counts down from the top; row 0 of the texture is the bottom.
            _px[(Height - 1 - y) * Width + x] = c;
        }
    }
}
