/*
 * Holds shore and wall distance samples along the x axis, plus a finer waterline, its height and a
 * dry line, together with landing points and a dock position. The shore and wall arrays share one
 * grid starting at X0 with spacing Step, while the water arrays are sampled every WaterStep.
 * Index-based queries return NaN or false outside the arrays, and range queries fall back to the
 * overall minimum. Synthetic fills every field with a fixed smooth layout over a given x span.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LostCity.Gen
{
    public sealed class SlotEnds
    {
        /// <summary>
        /// Sample i of ShoreFront and WallFront sits at x = X0 + i * Step.
        /// </summary>
        public float X0, Step;
        public float[] ShoreFront, WallFront;
        public float DockX, DockZ;

        public readonly List<Vector3> Landings = new List<Vector3>();
        public float[] WaterLine;
        public float[] WaterLineY;
        public float[] DryLine;
        public float WaterStep = 2f;
        public const float DryRise = 3f;

        /// <summary>The waterline at sample i, or NaN past either end of the
        /// measured shoreline.</summary>
        public float WaterAt(int i)
        {
            if (WaterLine == null || i < 0 || i >= WaterLine.Length) return float.NaN;
            return WaterLine[i];
        }

        /// <summary>The waterline, its height and the dry line at sample i.
        /// False past either end of the measurement, where a value is missing,
        /// or where the dry line lies beyond the waterline.</summary>
        public bool Shoreline(int i, out float water, out float waterY, out float dry)
        {
            water = waterY = dry = float.NaN;
            if (WaterLine == null || WaterLineY == null || DryLine == null ||
                i < 0 || i >= WaterLine.Length || i >= WaterLineY.Length || i >= DryLine.Length) return false;
            water = WaterLine[i];
            waterY = WaterLineY[i];
            dry = DryLine[i];
            // A sample is valid only when all three values are present and the dry line is not
            // beyond the waterline.
            return !float.IsNaN(water) && !float.IsNaN(waterY) && !float.IsNaN(dry) && dry <= water;
        }

        public float ShoreMax
        {
            get
            {
                // With no samples this returns float.MinValue.
                float m = float.MinValue;
                foreach (var v in ShoreFront) m = Mathf.Max(m, v);
                return m;
            }
        }

        /// <summary>
        /// The full float range admits every sample, so this is the minimum over all walls.
        /// </summary>
        public float WallMin => WallAt(float.MinValue, float.MaxValue);

        /// <summary>The nearest wall over a spine-x range, widened by one step
        /// on each side; the overall minimum if no sample falls in it.</summary>
        public float WallAt(float x0, float x1)
        {
            float m = float.MaxValue;
            for (int i = 0; i < WallFront.Length; i++)
            {
                float sx = X0 + i * Step;
                // With X0 0 and Step 4, a range of 10 to 12 accepts samples at x 8, 12 and 16.
                if (sx >= x0 - Step && sx <= x1 + Step) m = Mathf.Min(m, WallFront[i]);
            }
            // If WallFront is empty, this fallback also returns float.MaxValue.
            return m != float.MaxValue ? m : WallMinAll();
        }

        /// <summary>A representative wall: the 70th percentile of the wall
        /// samples.</summary>
        public float WallTypical
        {
            get
            {
                var sorted = new List<float>(WallFront);
                sorted.Sort();
                // With 10 samples the index is round(7) = 7, the eighth smallest. With one sample,
                // round(0.7) = 1 is clamped to 0.
                return sorted[Mathf.Clamp(Mathf.RoundToInt(sorted.Count * 0.7f), 0, sorted.Count - 1)];
            }
        }

        float WallMinAll()
        {
            float m = float.MaxValue;
            foreach (var v in WallFront) m = Mathf.Min(m, v);
            return m;
        }


        public static SlotEnds Synthetic(float xMin, float xMax, float plateau, float flood = -50f)
        {
            var E = new SlotEnds { X0 = xMin, Step = 4f };
            // For xMin -80 and xMax 90, the count is ceil(42.5) + 1 = 44 samples, the last at x
            // 92.
            int n = Mathf.CeilToInt((xMax - xMin) / E.Step) + 1;
            E.ShoreFront = new float[n];
            E.WallFront = new float[n];
            for (int i = 0; i < n; i++)
            {
                float x = xMin + i * E.Step;
                // The shore peaks at 68 at x = -30 and falls linearly to 56 at 90 or more away.
                E.ShoreFront[i] = 56f + 12f * Mathf.Clamp01(1f - Mathf.Abs(x + 30f) / 90f);
                E.WallFront[i] = 292f + 0.12f * Mathf.Abs(x) + 8f * Mathf.Sin(x * 0.07f);
            }

            // the waterline, sampled every WaterStep
            int m = Mathf.CeilToInt((xMax - xMin) / E.WaterStep) + 1;
            E.WaterLine = new float[m];
            E.WaterLineY = new float[m];
            E.DryLine = new float[m];
            for (int i = 0; i < m; i++)
            {
                float x = xMin + i * E.WaterStep;
                // These are narrow bands within 3 of x = -40 and x = 8.
                bool westOrEast = Mathf.Abs(x + 40f) < 3f || Mathf.Abs(x - 8f) < 3f;
                E.WaterLine[i] = 54.5f + 12f * Mathf.Clamp01(1f - Mathf.Abs(x + 30f) / 90f) + 2f * Mathf.Sin(x * 0.37f) - (westOrEast ? 2f : 0f);
                // Inside the bands the water sits 0.6 above flood; elsewhere it sits 12 above,
                // plus or minus 4.
                E.WaterLineY[i] = flood + (westOrEast ? 0.6f : 12f + 4f * Mathf.Sin(x * 0.13f));
                // The dry line lies 0.4 in front inside the bands and equals the waterline
                // elsewhere, so Shoreline's dry <= water check holds.
                E.DryLine[i] = E.WaterLine[i] - (westOrEast ? 0.4f : 0f);
            }
            // The 42 landings from x -76 to 88 are fixed and do not follow xMin or xMax.
            for (float x = -76f; x <= 88f; x += 4f)
            {
                bool valley = x >= -60f && x <= 60f;
                // Inside x -60 to 60 a landing lies 21 to 29 below the plateau; outside that span
                // it lies 43 below.
                E.Landings.Add(new Vector3(x, plateau - (valley ? 25f - 4f * Mathf.Sin(x * 0.11f) : 43f),
                    335f + 6f * Mathf.Abs(Mathf.Sin(x * 0.05f))));
            }
            E.DockX = -40f;
            // The index rounds DockX to the nearest shore sample, so xMin must be at most -40. For
            // example, xMin -80 gives index 10 and a DockZ one beyond that sample.
            E.DockZ = E.ShoreFront[Mathf.RoundToInt((E.DockX - xMin) / E.Step)] + 1f;
            return E;
        }
    }
}
