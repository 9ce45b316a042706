/*
 * Holds a sampled terrain profile. Shore and wall fronts are sampled every Step from X0, and the
 * water line, water level and dry line every WaterStep, alongside landing points and a dock
 * position. WallAt, Shoreline, ShoreMax, WallMin and WallTypical read these arrays. Synthetic
 * builds a complete profile from fixed curves, which needs no terrain.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LostCity.Gen
{
    /// <summary>
    /// What the terrain tells the plan: its shore, wall and water line profiles.
    /// </summary>
    public sealed class SlotEnds
    {
        /// <summary>
        /// Sample i of ShoreFront and WallFront sits at X0 + i * Step.
        /// </summary>
        public float X0, Step;
        public float[] ShoreFront;
        public float[] WallFront;
        public float DockX, DockZ;
        /// <summary>
        /// Spacing of the water line samples.
        /// </summary>
        public float WaterStep = 2f;
        /// Where the water line is. The arrays hold samples from <c>X0</c> every
        /// <c>WaterStep</c>; NaN where there is none.
        public float[] WaterLine;
        /// Water level at each sample; NaN off the band.
        public float[] WaterLineY;
        /// The dry line, at or below <see cref="WaterLine"/> where the shore holds.
        public float[] DryLine;
        public const float DryRise = 3f;
        /// Lowest wall front among the stations within a step of [x0, x1]; the
        /// minimum of the whole wall when none lie there.
        public float WallAt(float x0, float x1)
        {
            // MaxValue is a sentinel meaning no station fell in the window.
            float m = float.MaxValue;
            for (int i = 0; i < WallFront.Length; i++)
            {
                float x = X0 + i * Step;
                // The window is widened by one Step on each side. With X0 0, Step 4 and a range of
                // [10, 12], stations 8, 12 and 16 qualify.
                if (x >= x0 - Step && x <= x1 + Step) m = Mathf.Min(m, WallFront[i]);
            }
            // When no station matches, this falls back to the minimum of the whole wall.
            return m == float.MaxValue ? WallMinAll() : m;
        }
        /// <summary>
        /// A missing array or an out-of-range index yields NaN instead of throwing.
        /// </summary>
        public float WaterAt(int i) =>
            (WaterLine != null && i >= 0 && i < WaterLine.Length) ? WaterLine[i] : float.NaN;
        /// The full read at one sample, or false when it has none or the dry line
        /// lies above the water line.
        public bool Shoreline(int i, out float water, out float waterY, out float dry)
        {
            // All outputs are set to NaN first, so they are defined on every false return.
            water = waterY = dry = float.NaN;
            // Each array's own length is checked, since the three arrays are not required to
            // match.
            if (WaterLine == null || WaterLineY == null || DryLine == null ||
                i < 0 || i >= WaterLine.Length || i >= WaterLineY.Length ||
                i >= DryLine.Length) return false;
            water = WaterLine[i]; waterY = WaterLineY[i]; dry = DryLine[i];
            // Returns false when any of the three values is NaN.
            return !float.IsNaN(water) && !float.IsNaN(waterY) && !float.IsNaN(dry) && dry <= water;
        }
        /// Highest shore front.
        public float ShoreMax { get { float m = float.MinValue; foreach (float v in ShoreFront) m = Mathf.Max(m, v); return m; } }
        /// Plain minimum over the whole wall.
        public float WallMin => WallAt(float.MinValue, float.MaxValue);
        /// The wall front at its 70th percentile.
        public float WallTypical
        {
            get
            {
                // Sorting a copy leaves the order of WallFront untouched.
                var s = new List<float>(WallFront);
                s.Sort();
                // The index is the rounded 70% position. With ten stations that is index 7, the
                // eighth lowest, and a single station clamps to 0.
                return s[Mathf.Clamp(Mathf.RoundToInt(s.Count * 0.7f), 0, s.Count - 1)];
            }
        }
        /// <summary>
        /// Returns float.MaxValue when WallFront is empty.
        /// </summary>
        float WallMinAll() { float m = float.MaxValue; foreach (float v in WallFront) m = Mathf.Min(m, v); return m; }

        /// Synthetic terrain profile between xMin and xMax.
        public static SlotEnds Synthetic(float xMin, float xMax, float plateau,
                                         float flood = -50f)
        {
            var e = new SlotEnds { X0 = xMin, Step = 4f };
            // The count covers the span and may overshoot it. For xMin -80 and xMax 90, 170/4
            // rounds up to 43, giving 44 stations, and the last one sits at 92.
            int n = Mathf.CeilToInt((xMax - xMin) / e.Step) + 1;
            e.ShoreFront = new float[n];
            e.WallFront = new float[n];
            for (int i = 0; i < n; i++)
            {
                float x = xMin + i * e.Step;
                // The shore peaks at 68 at x = -30 and falls linearly to 56 at 90 or more away.
                e.ShoreFront[i] = 56f + 12f * Mathf.Clamp01(1f - Mathf.Abs(x + 30f) / 90f);
                // The wall grows with distance from x = 0, and a sine ripple adds up to ±8.
                e.WallFront[i] = 292f + 0.12f * Mathf.Abs(x) + 8f * Mathf.Sin(x * 0.07f);
            }
            // The water profile, sampled every WaterStep, with two gaps where the
            // water line drops and the dry line falls below it.
            int m = Mathf.CeilToInt((xMax - xMin) / e.WaterStep) + 1;
            e.WaterLine = new float[m]; e.WaterLineY = new float[m]; e.DryLine = new float[m];
            for (int i = 0; i < m; i++)
            {
                float x = xMin + i * e.WaterStep;
                // Gaps lie within 3 of x = -40 and of x = 8.
                bool gap = Mathf.Abs(x + 40f) < 3f || Mathf.Abs(x - 8f) < 3f;
                e.WaterLine[i] = 54.5f +
                                 12f * Mathf.Clamp01(1f - Mathf.Abs(x + 30f) / 90f) +
                                 2f * Mathf.Sin(x * 0.37f) - (gap ? 2f : 0f);
                // Inside a gap the water level sits 0.6 above flood. Elsewhere it is flood + 12,
                // varying by ±4.
                e.WaterLineY[i] = flood + (gap ? 0.6f : 12f + 4f * Mathf.Sin(x * 0.13f));
                // In gaps the dry line is 0.4 below the water line, so Shoreline still reports a
                // valid read there.
                e.DryLine[i] = e.WaterLine[i] - (gap ? 0.4f : 0f);
            }
            // Landings span a fixed -76 to 88 whatever xMin and xMax are. They can be added here
            // because the Landings initializer runs at construction.
            for (float x = -76f; x <= 88f; x += 4f)
            {
                bool island = x >= -60f && x <= 60f;
                // Inside the island band, landings sit 21 to 29 below the plateau. Outside it they
                // sit 43 below.
                e.Landings.Add(new Vector3(x, plateau - (island ? 25f - 4f * Mathf.Sin(x * 0.11f) : 43f), 335f + 6f * Mathf.Abs(Mathf.Sin(x * 0.05f))));
            }
            e.DockX = -40f;
            // Uses the shore station nearest DockX, so xMin and xMax must bracket -40 or the index
            // falls outside ShoreFront.
            e.DockZ = e.ShoreFront[Mathf.RoundToInt((e.DockX - xMin) / e.Step)] + 1f;
            return e;
        }

        /// Landing points, one every four metres.
        public readonly List<Vector3> Landings = new List<Vector3>();
    }
}
