/*
 * Computes how far the end camp is raised, raises it with its end wall, and plans boulder steps
 * down from the raised edge. Amount gives the same lift for a seed, from 65 to 85. Lift moves the
 * camp root and stretches the wall upward from its foot, then syncs physics. PlanDescent raycasts
 * the camp's colliders to find their back edge, column by column, and lays staggered rows of
 * boulders below it. Lift and PlanDescent both append their findings to the caller's report list.
 */
using System.Collections.Generic;
using LostCity.Core;
using LostCity.Gen;
using UnityEngine;

namespace LostCity.Game
{
    /// <summary>
    /// The camp follows the peak: the campfire root and the end wall it stands against are lifted
    /// together so camp and wall stay flush at the new height.
    /// </summary>
    public static class EndLift
    {
        /// <summary>
        /// The wall's top ends this far above the lift itself, because the foot stays put while the
        /// wall grows by lift plus this overlap.
        /// </summary>
        const float WallOverlap = 20f;

        /// <summary>Deterministic from the seed, so every player reports the same height.</summary>
        public static float Amount(ulong seed) => Rng.For(seed, "endlift", 0).Range(65f, 85f);

        /// <summary>
        /// The wall may be null, in which case only the camp root moves; campRoot must not be null.
        /// </summary>
        public static void Lift(GameObject campRoot, GameObject wall, float lift, List<string> report)
        {
            campRoot.transform.position += Vector3.up * lift;

            if (wall != null)
            {
                Bounds b = default;
                bool any = false;
                foreach (var r in wall.GetComponentsInChildren<Renderer>(true))
                {
                    // The first renderer seeds the bounds, because encapsulating into a default
                    // Bounds would pull the world origin into the box.
                    if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                }
                // A wall without renderers, or under 1 unit tall, is left unstretched and adds no
                // report line.
                if (any && b.size.y > 1f)
                {
                    float bottom = b.min.y;
                    // For example, a wall 100 tall with lift 70 gives sy = (100 + 70 + 20) / 100 =
                    // 1.9.
                    float sy = (b.size.y + lift + WallOverlap) / b.size.y;
                    Transform t = wall.transform;

                    // World up is expressed in the wall's local space, and the local axis with the
                    // largest component is the one scaled, so a rotated wall still stretches
                    // vertically.
                    Vector3 axis = t.InverseTransformDirection(Vector3.up);
                    int d = Mathf.Abs(axis.x) > Mathf.Abs(axis.y) ? (Mathf.Abs(axis.x) > Mathf.Abs(axis.z) ? 0 : 2)
                                                                  : (Mathf.Abs(axis.y) > Mathf.Abs(axis.z) ? 1 : 2);
                    Vector3 ls = t.localScale;
                    ls[d] *= sy;
                    t.localScale = ls;
                    // The pivot's height above the foot is scaled by the same factor, so the foot
                    // stays fixed: a pivot 10 above the bottom ends up 19 above it at sy 1.9.
                    t.position = new Vector3(t.position.x, bottom + (t.position.y - bottom) * sy, t.position.z);

                    report.Add(
                        $"end lifted by {lift:F1}: campfire root up, end wall '{wall.name}' stretched x{sy:F3} from its foot at {bottom:F0}");
                }
            }

            // This pushes the moved transforms into physics, so raycasts made before the next
            // physics step, such as those in Top, hit the lifted colliders.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Climbers need a path up the lifted height: boulders are planned on the terrain behind the
        /// campfire's back edge, each row lower and further out than the last, offset per row so the
        /// steps wind rather than form a wall.
        /// </summary>
        public static List<Boulder> PlanDescent(SlotFrame f, GameObject campRoot, Vector3 fireLocal,
                                                float lift, ulong seed, List<string> report)
        {
            var list = new List<Boulder>();
            Transform root = campRoot.transform;

            // The back edge of the lifted surface, behind the campfire.
            var col = new List<(float x, float z, float y)>();
            // There are 23 columns, 4 apart and within 44 of the fire on x, and each one steps
            // outward in z by 2, up to 160.
            for (float x = fireLocal.x - 44f; x <= fireLocal.x + 44f; x += 4f)
            {
                float edgeZ = float.NaN, edgeY = 0f;
                int gap = 0;
                for (float z = fireLocal.z; z <= fireLocal.z + 160f; z += 2f)
                {
                    // A miss, or a slope whose normal y is below 0.55, counts as a gap; rays start
                    // 200 above the fire.
                    if (!Top(f, root, x, z, fireLocal.y + 200f, out float y, out float ny) || ny < 0.55f)
                    {
                        // Three gaps in a row after a good hit end the column, leaving edgeZ at
                        // the last good sample; gaps before the first hit never stop the scan.
                        if (++gap > 2 && !float.IsNaN(edgeZ)) break;
                        continue;
                    }
                    gap = 0;
                    edgeZ = z;
                    edgeY = y;
                }
                if (!float.IsNaN(edgeZ)) col.Add((x, edgeZ, edgeY));
            }
            // With fewer than 4 columns, no boulders are planned and an empty list is returned.
            if (col.Count < 4)
            {
                report.Add($"end descent: no back edge found behind the campfire ({col.Count} columns)");
                return list;
            }

            var r = Rng.For(seed, "enddescent", 0);
            int rows = 0;
            // Rows go down 11 at a time from 5 until lift + 14; with lift 70 that gives depths 5,
            // 16 and so on to 82, which is 8 rows.
            for (float dz = 5f; dz <= lift + 14f; dz += 11f, rows++)
            {
                // Odd rows start 12.5 further along x, and boulders sit about 25 apart with
                // jitter, so the rows interleave.
                for (float x = fireLocal.x - 40f + (rows % 2) * 12.5f + r.Range(-3f, 3f);
                          x <= fireLocal.x + 40f; x += 25f + r.Range(-3f, 3f))
                {
                    // Each boulder takes its height and edge position from the column nearest to
                    // it on x.
                    var near = col[0];
                    foreach (var c in col)
                        if (Mathf.Abs(c.x - x) < Mathf.Abs(near.x - x)) near = c;
                    float w = r.Range(8.5f, 12f);
                    // The top sits dz below the edge and 2 plus 2.4 per row further out, so lower
                    // rows also step outward.
                    Vector3 top = new Vector3(x + r.Range(-2f, 2f),
                                              near.y - dz + r.Range(-1.5f, 1.5f),
                                              near.z + 2f + rows * 2.4f + r.Range(-1f, 1f));
                    list.Add(new Boulder
                    {
                        Top = top,
                        Half = new Vector2(w, w),
                        Base = top.y - w * 1.5f,
                        Dry = top.y - w * 1.5f - 1f,
                        MaxRadius = w * 1.25f,
                        Yaw = r.Range(0f, 360f),
                        Variant = r.Range(0, 1000),
                    });
                }
            }

            float zMin = float.MaxValue, zMax = float.MinValue, yMin = float.MaxValue, yMax = float.MinValue;
            foreach (var c in col)
            {
                zMin = Mathf.Min(zMin, c.z); zMax = Mathf.Max(zMax, c.z);
                yMin = Mathf.Min(yMin, c.y); yMax = Mathf.Max(yMax, c.y);
            }
            report.Add($"end descent: back edge z {zMin:F0}..{zMax:F0} at y {yMin:F0}..{yMax:F0} " +
                       $"over {col.Count} columns; {list.Count} boulders down {lift + 14f:F0}");
            return list;
        }

        /// <summary>
        /// Returns the highest hit among root's colliders, as a frame-local height, along with that
        /// hit's normal y; it is false when no collider under root is hit within 600.
        /// </summary>
        static bool Top(SlotFrame f, Transform root, float x, float z, float from, out float y, out float ny)
        {
            y = float.MinValue; ny = 0f;
            Quaternion inv = Quaternion.Inverse(f.Rotation);
            Vector3 o = f.ToWorld(new Vector3(x, from, z));
            foreach (var h in Physics.RaycastAll(o, Vector3.down, 600f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (!h.collider.transform.IsChildOf(root)) continue;
                float ly = (inv * (h.point - f.Start)).y;
                if (ly > y) { y = ly; ny = h.normal.y; }
            }
            return y > float.MinValue;
        }
    }
}
