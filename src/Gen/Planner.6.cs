using System;
using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using UnityEngine;
using Random = LostCity.Core.Rng;

namespace LostCity.Gen
{
    public sealed partial class Planner
    {
        /// <summary>Can the route get from cell `s0` to cell `g0`? A cheapest
        /// walk over the cell grid through cells with enough room to the
        /// nearest wall, never past the grid edge.
        /// <paramref name="near"/> is the distance field to the nearest wall.
        /// Cells close to a wall are walkable but cost more; diagonal steps
        /// cost more than straight ones.</summary>
        sealed partial class MazeTest
        {
            internal Vector2 Wp(Vector2Int c)
            {
                return new Vector2(gx0 + (c.x + 0.5f) * 2f, gz0 + (c.y + 0.5f) * 2f);
            }

            internal bool Free(int i, int j)
            {
                // Cells within two of the start or the goal are walkable
                // whatever the field says.
                if (near[i, j] >= clear) return true;
                return Mathf.Abs(i - g0.x) <= 2 && Mathf.Abs(j - g0.y) <= 2 ||
                       Mathf.Abs(i - s0.x) <= 2 && Mathf.Abs(j - s0.y) <= 2;
            }

            public void Dijkstra()
            {
                for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                    cost[i, j] = float.MaxValue;
                var pq = new SortedSet<(float, int, int)>();
                cost[s0.x, s0.y] = 0f;
                pq.Add((0f, s0.x, s0.y));
                while (pq.Count > 0)
                {
                    var (d, i, j) = pq.Min;
                    pq.Remove(pq.Min);
                    if (i == g0.x && j == g0.y) break;
                    for (int di = -1; di <= 1; di++)
                    for (int dj = -1; dj <= 1; dj++)
                    {
                        if (di == 0 && dj == 0) continue;
                        int ni = i + di, nj = j + dj;
                        if (ni < 0 || nj < 0 || ni >= nx || nj >= nz || !Free(ni, nj)) continue;
                        float step = (di != 0 && dj != 0 ? 1.414f : 1f) *
                                     (1f + Mathf.Max(0f, 7f - near[ni, nj]) * 0.12f +
                                      ((ni * 73856093 ^ nj * 19349663) & 7) * 0.02f);
                        float nd = cost[i, j] + step;
                        if (nd >= cost[ni, nj]) continue;
                        if (cost[ni, nj] != float.MaxValue)
                            // the distance term is fixed per cell, so the
                            // old key is exactly recomputable: O(1) per update
                            // instead of a scan of the whole frontier
                            pq.Remove((cost[ni, nj] + Vector2Int.Distance(new Vector2Int(ni, nj), g0), ni, nj));
                        cost[ni, nj] = nd;
                        from[ni, nj] = new Vector2Int(i, j);
                        pq.Add((nd + Vector2Int.Distance(new Vector2Int(ni, nj), g0), ni, nj));
                    }
                }
            }

            public Vector2 At(float sArc, out Vector2 dir)
            {
                int k = 1;
                while (k < path.Count - 1 && cum[k] < sArc) k++;
                float seg = Mathf.InverseLerp(cum[k - 1], cum[k], sArc);
                dir = (path[k] - path[k - 1]).normalized;
                return Vector2.Lerp(path[k - 1], path[k], seg);
            }

            public float At(Vector2 q)
            {
                var c = Cell(q);
                return near[c.x, c.y];
            }

            /// <summary>The same, but with the row clamped to the front part
            /// of the grid (below nzFront).</summary>
            public float FrontAt(Vector2 q)
            {
                var c = Cell(q);
                return near[c.x, Mathf.Min(c.y, nzFront - 1)];
            }

            public bool Clears(Stone st)
            {
                return vz.FacadeGap(st.Rect) < 1.5f;
            }
        }

        enum Move
        {
            Hop,
            Long,
            Dive,
            Climb
        }
    }
}
