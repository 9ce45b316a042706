/*
 * Plans the stepping route from the dock to the entry building. It scores a 2-unit grid over the
 * street bay by how much open water each cell has, then runs Dijkstra with steering rules,
 * relaxing the clearance until the entry is reached. Footings are then laid gap by gap along that
 * route, with sunken spans used as free bridges. Filler rocks close the last stretch to a heap in
 * front of the entry. Loose scenery footings are scattered afterwards, because they must avoid the
 * spine already in _p.Stones, and the layout statistics are written to _p.Notes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LostCity.Core;

namespace LostCity.Gen
{
    // The water path: a chain of footings from the dock to the entry across the flooded street bay.
    public sealed partial class Planner
    {
        private void LayWaterPath()
        {
        // With no entry building there is nothing to route to, so no stones or notes are added.
        if (_entry == null) return;
        // Grid over the street bay, 2-unit cells, each scored by its distance to the nearest standing building,
        // square or terrace wall. Dry centre cells are the streets.
        float gx0 = _xMin + 3f, gz0 = _zStartWall - 2f;
        // The grid starts 3 in from the left side and 2 before the start wall, and spans to 3
        // short of the right side, in 2-unit cells.
        int nx = Mathf.CeilToInt((_xMax - 3f - gx0) / 2f), nz;
        float zTop2 = _zWall;
        // The grid's depth reaches the highest wall found over all columns, so cells in front of a
        // wall that is set further back still exist.
        for (int i = 0; i < nx; i++) zTop2 = Mathf.Max(zTop2, WallAt(gx0 + (i + 0.5f) * 2f, gx0 + (i + 0.5f) * 2f));
        nz = Mathf.CeilToInt((zTop2 - gz0) / 2f);
        int nzFront = Mathf.CeilToInt((_zWall - gz0) / 2f);
        // Each cell holds the distance to the nearest obstacle, capped at 99. The value is
        // negative inside an obstacle, so larger means more open water.
        var near = new float[nx, nz];
        for (int i = 0; i < nx; i++) for (int j = 0; j < nz; j++)
        {
            var c = new Vector2(gx0 + (i + 0.5f) * 2f, gz0 + (j + 0.5f) * 2f);
            float d = 99f;
            foreach (var b in _p.Buildings) if (b.Below == null) d = Mathf.Min(d, DistToRect(c, b.Footprint));
            // Squares count as discs of radius 9 around their centres.
            foreach (var s in _p.Squares) d = Mathf.Min(d, Vector2.Distance(c, s.center) - 9f);
            // The wall ahead counts as an obstacle at its z, measured straight back from the cell
            // centre.
            d = Mathf.Min(d, WallAt(c.x, c.x) - c.y);
            near[i, j] = d;
        }
        // Points outside the grid map to the nearest edge cell, so the dock and the entry foot
        // always get a valid cell.
        Vector2Int Cell(Vector2 q) => new Vector2Int(Mathf.Clamp(Mathf.FloorToInt((q.x - gx0) / 2f), 0, nx - 1), Mathf.Clamp(Mathf.FloorToInt((q.y - gz0) / 2f), 0, nz - 1));
        Vector2 At(Vector2Int v) => new Vector2(gx0 + (v.x + 0.5f) * 2f, gz0 + (v.y + 0.5f) * 2f);
        float Room(Vector2Int v) => near[v.x, v.y];
        // The dock: the slot's own if it has one, else on the seawall.
        float portZ = _zStartWall + RopeAboveRoof;
        float portX = Mathf.Clamp(_entry.Cx * RopeAboveRoof, _xMin + 20f, _xMax - 20f);
        // A slot's own dock position replaces the seawall default entirely.
        if (_ends != null)
        {
            portX = _ends.DockX;
            portZ = _ends.DockZ;
        }
        var start = EntryPoint();
        var n = Building.FaceNormal(_entryFace);
        // The route ends at a point 7 units out from the entry face along its normal.
        var bowFoot = new Vector2(start.x + n.x * 7f, start.z + n.z * 7f);
        // Routing starts 4 units beyond the dock's z, so the first cell lies in front of the dock
        // rather than on it.
        var s0 = Cell(new Vector2(portX, portZ + 4f));
        var g0 = Cell(bowFoot);
        // Dijkstra from the dock cell to the cell in front of the entry. Run again with less clearance
        // while no way is found.
        var cost = new float[nx, nz];
        var from = new Vector2Int[nx, nz];
        float clear = 5f;
        void First()
        {
            // Every cell starts unreached and points to itself. That self link is how the loop
            // below recognises the start cell (fr == v).
            for (int i = 0; i < nx * nz; i++) { cost[i % nx, i / nx] = float.MaxValue; from[i % nx, i / nx] = new Vector2Int(i % nx, i / nx); }
            var done = new bool[nx, nz];
            cost[s0.x, s0.y] = 0f;
            // Hop relaxes one edge and returns true when it lowered the target's cost.
            bool Hop(Vector2Int v, Vector2Int w, EdgeKind k)
            {
                var gw = near[w.x, w.y];
                if (k == EdgeKind.Jump && gw < clear) return false;
                // The cost adds the distance, 1.5 for a jump, and 30 for each clearance shortfall.
                // With clear 5 and a 2-unit step, a landing cell with room 4 adds 32, and one with
                // room -1 adds 62.
                var t = cost[v.x, v.y] + Vector2.Distance(At(v), At(w)) + (k == EdgeKind.Jump ? 1.5f : 0f) + (gw < clear ? 30f : 0f) + (gw + 5f < clear ? 30f : 0f);
                if (t >= cost[w.x, w.y]) return false;
                cost[w.x, w.y] = t; from[w.x, w.y] = v;
                return true;
            }
            // A plain Dijkstra that picks the next cell by a full grid scan. It stops when the
            // goal is settled or no reachable cell is left.
            while (true) {
                var v = new Vector2Int(-1, -1);
                float best = float.MaxValue;
                for (int i = 0; i < nx; i++) for (int j = 0; j < nz; j++)
                    if (!done[i, j] && cost[i, j] < best) { best = cost[i, j]; v = new Vector2Int(i, j); }
                if (v.x < 0 || v == g0) break;
                done[v.x, v.y] = true;
                var fr = from[v.x, v.y];
                // Cells with enough room use the steered neighbour set. Tighter cells instead try
                // every nearby open cell, so the search can squeeze past a narrow point.
                if (Room(v) >= clear)
                {
                    // The arrival direction is normalised. At the start, where fr equals v, it
                    // is +z, straight out from the dock.
                    var dv = fr == v ? Vector2.up : (At(v) - At(fr)).normalized;
                    float[] deg = { 0f, 23f, -23f, 90f, -90f, 45f, -45f, 68f, -68f };
                    foreach (float d in deg)
                    {
                        var ad = Mathf.Abs(d);
                        // Each angle turns the arrival direction counterclockwise and becomes a
                        // grid step by rounding; angles of 70 or more double the step. Heading +z,
                        // 45 gives (-1,1), 68 gives (-1,0), 90 gives (-2,0), and 23 rounds to
                        // (0,1), the same as 0.
                        var w = new Vector2Int(v.x + Mathf.RoundToInt(Turn(dv, d).x) * (ad < 70f ? 1 : 2), v.y + Mathf.RoundToInt(Turn(dv, d).y) * (ad < 70f ? 1 : 2));
                        var k = new Vector2Int(w.x - v.x, w.y - v.y);
                        if (w.x < 0 || w.x >= nx || w.y < 0 || w.y >= nz || done[w.x, w.y]) continue;
                        // A neighbour is allowed if it continues straight on. It is also allowed
                        // if it is a moderate turn that does not move toward higher z and keeps a
                        // dot of at least 0.25 with the arrival direction, or if it is a wide turn
                        // of 60 or more that breaks away from that direction.
                        var ok = (ad < 26f && k == dv)
                            || (ad < 70f && fr != v && w.y <= v.y && dv.x * k.x + dv.y * k.y >= 0.25f
                                && Mathf.Atan2(dv.x * k.y - dv.y * k.x, dv.x * k.x + dv.y * k.y) * Mathf.Rad2Deg * (d - ad) > 0f)
                            || (ad > 60f && fr != v && dv.x * k.x + dv.y * k.y < 0.25f);
                        if (ok) Hop(v, w, EdgeKind.Walk);
                    }
                    // A jump is tried only after a one-cell move along x. It lands along x, with
                    // the offset step.x*3/2 clamped to three cells, and needs room of at least
                    // 5.5.
                    var step = v - fr;
                    var jump = v + new Vector2Int(Mathf.Clamp(step.x * 3 / 2, -3, 3), 0);
                    if (fr != v && step.y == 0 && Mathf.Abs(step.x) == 1 && Room(v) >= 5.5f && jump.x >= 0 && jump.x < nx && !done[jump.x, jump.y])
                        Hop(v, jump, EdgeKind.Jump);
                }
                else
                {
                    // From a tight cell, open cells are reachable within 3 cells along one axis
                    // but only 2 when both offsets exceed 1. The two cells' combined room must
                    // also reach clear - 1.
                    for (int i = 0; i < nx; i++) for (int j = 0; j < nz; j++)
                    {
                        var w = new Vector2Int(i, j) - v;
                        if (!done[i, j] && near[i, j] >= clear && Mathf.Max(Mathf.Abs(w.x), Mathf.Abs(w.y)) <= (Mathf.Abs(w.x) > 1 && Mathf.Abs(w.y) > 1 ? 2 : 3)
                            && Room(v) + near[i, j] >= clear - 1f) Hop(v, new Vector2Int(i, j), EdgeKind.Walk);
                    }
                }
            }
        }
        First();
        // If the entry is unreachable at clearance 5, the search reruns at JumpMax and then at 2.
        // The last clearance used is kept for the report.
        for (int pass = 0; pass < 2 && cost[g0.x, g0.y] == float.MaxValue; pass++) { clear = pass == 0 ? JumpMax : 2f; First(); }
        if (cost[g0.x, g0.y] == float.MaxValue) { _p.Notes.Add("water path: no way through the streets to the entry"); return; }
        var path = new List<Vector2>();
        // Walks the back links from the goal to the start cell. The start cell's centre is left
        // out because the exact dock point replaces it.
        for (var v = g0; v != s0; v = from[v.x, v.y]) path.Add(At(v));
        path.Add(new Vector2(portX, portZ));
        path.Reverse();
        path.Add(bowFoot);
        // cum[i] is the path length up to point i, and L is the total length.
        var cum = new List<float> { 0f };
        for (int i = 1; i < path.Count; i++) cum.Add(cum[i - 1] + Vector2.Distance(path[i - 1], path[i]));
        float L = cum[cum.Count - 1];
        // Along maps a distance along the path to a point and the heading of the segment it falls
        // on. It scans forward to the first cumulative length that reaches x. Distances beyond L
        // land at the path's last point, because the lerp is clamped.
        Vector2 Along(float x, out Vector2 heading)
        {
            int i = 1;
            while (i < path.Count - 1 && cum[i] < x) i++;
            var seg = path[i] - path[i - 1];
            // A zero-length segment yields an upward heading instead of a NaN direction.
            heading = seg.sqrMagnitude > 0f ? seg.normalized : Vector2.up;
            float len = cum[i] - cum[i - 1];
            return Vector2.Lerp(path[i - 1], path[i], len > 0f ? (x - cum[i - 1]) / len : 0f);
        }
        float Space(Vector2 q) => Room(Cell(q));
        // Stones placed along that path, each the wanted gap past the last, pushed sideways as far as the street allows.
        // The dock is the first piece of the spine, just above the flood.
        float docktop = _flood + 0.9f;
        // The dock is a 6 by 4 rock just behind portZ. Later code reads it as _p.Stones[0], which
        // holds only if no stone was added before this point.
        AddStone(StoneKind.Rock, UnityEngine.Rect.MinMaxRect(portX - 3f, portZ, portX + 3f, portZ + 4f), docktop, false, false, true);
        Edge(_p.TerraceSpot, _p.Stones[0].Spot, EdgeKind.Walk, 0f, true);
        // Each sunken span becomes a rect covering its x extent, with its width centred on A.z.
        var SunkenSpans = _p.Sunken.Select(t => UnityEngine.Rect.MinMaxRect(Mathf.Min(t.A.x, t.B.x), t.A.z - t.Width * 0.5f, Mathf.Max(t.A.x, t.B.x), t.A.z + t.Width * 0.5f)).ToList();
        {
            var rng2 = Rng.For(_seed, "water", 0);
            var prev = _p.Stones[0].Rect;
            // o is the path distance reached so far. prev and prevTop describe the last footing or
            // bridge that the next gap is measured from.
            float prevTop = docktop, o = 0f;
            int dir = rng2.Chance(0.5f) ? 1 : -1;
            int nRock = 0, nLong = 0, nTall = 0, nFacade = 0;
            for (int pass = 0; pass < 300; pass++)
            {
                // Spacing runs from short hops over the first 12 units (1.5-2.6) to wider gaps further out (up to 13).
                double roll = rng2.Value();
                // For example, at o = 20 a roll of 0.5 falls in the middle band, so the wanted gap
                // is drawn from 4.5 to 8.5.
                float want = o < 12f ? rng2.Range(1.5f, 2.6f) : roll < 0.3 ? rng2.Range(HookW, 3.3f) : roll < 0.75 ? rng2.Range(4.5f, 8.5f) : rng2.Range(9f, 13f);
                float max = want + 2f;
                // A placement accepts gaps of up to 2 beyond the wanted gap.
                var (kind, sizeL, sizeS) = FootingSize(rng2);
                if (rng2.Chance(0.65f)) dir = -dir;
                // An "anywhere" footing may use the full sideways room with a 0.7 margin.
                // Otherwise it uses 20 to 80 percent of the room with a 2.5 margin.
                bool anywhere = rng2.Chance(0.45f);
                float along = anywhere ? 1f : rng2.Range(0.2f, 0.8f);
                bool done = false, gone = false;
                for (int tries = 0; tries < 14 && !done; tries++)
                {
                    Rect r = default;
                    float bestX = -1f, bestGap = 0f;
                    bool vert = true;
                    // Scans forward in 0.4 steps for the first path position whose footing clears
                    // the wanted gap from prev.
                    for (float x = o; x < L; x += 0.4f)
                    {
                        var p = Along(x, out var heading);
                        // When the heading runs mostly along x, the footing's long side is laid
                        // along x.
                        vert = Mathf.Abs(heading.x) >= Mathf.Abs(heading.y);
                        float half = (vert ? sizeL : sizeS) * 0.5f, halfS = (vert ? sizeS : sizeL) * 0.5f;
                        // The sideways offset is the cell's room minus the footing's larger half
                        // and the margin, never negative. It is applied along the left normal of
                        // the heading, signed by dir.
                        var off = Mathf.Max(0f, Space(p) - Mathf.Max(half, halfS) - (anywhere ? 0.7f : 2.5f));
                        p += new Vector2(-heading.y, heading.x) * (dir * along * off);
                        r = UnityEngine.Rect.MinMaxRect(p.x - half, p.y - halfS, p.x + half, p.y + halfS);
                        var gap = Graph.RectGap(prev, r);
                        if (gap >= want) { bestX = x; bestGap = gap; break; }
                    }
                    // No position clears the gap, or the only one lies within 6 of the path's end,
                    // so the spine stops there.
                    if (bestX < 0f || bestX > L - 6f) { gone = true; break; }
                    var bridge = SunkenSpans.FindIndex(t => t.Overlaps(r));
                    // A candidate over a sunken span places no stone. The span becomes prev at
                    // flood + 1, and the scan resumes just past where the path leaves the span.
                    if (bridge >= 0)
                    {
                        prev = SunkenSpans[bridge]; prevTop = _flood + 1f;
                        while (bestX < L)
                        {
                            var pt = Along(bestX, out _);
                            if (!SunkenSpans[bridge].Overlaps(UnityEngine.Rect.MinMaxRect(pt.x - 1f, pt.y - 1f, pt.x + 1f, pt.y + 1f))) break;
                            bestX += 0.5f;
                        }
                        o = bestX; done = true; break;
                    }
                    // The stone is rejected if it sits too near a facade or stone, or if its gap
                    // overshoots want + 2.
                    if (StoneClear(r, 0.5f) && bestGap <= max)
                    {
                        var top = FootingTop(kind, r, rng2);
                        // After a jumpable gap, a footing is never more than 0.5 above the
                        // previous one. Gaps beyond JumpMax are marked as dives.
                        if (bestGap <= JumpMax) top = Mathf.Min(top, prevTop + 0.5f);
                        AddStone(kind, r, top, vert, bestGap > JumpMax, true);
                        if (top > _flood + 3.4f) nTall++;
                        if (bestGap > 2.5f && bestGap <= JumpMax) nLong++;
                        else if (bestGap <= 2.5f) nRock++;
                        if (FacadeGap(r) < 1.5f) nFacade++;
                        prev = r; o = bestX; prevTop = top; done = true; break;
                    }
                    // Each failed try pulls the footing toward the path centre. It also shrinks
                    // the footing, and tries 4 and 9 force a smaller, squarer rock.
                    along *= 0.6f;
                    if (tries == 4 || tries == 9) { kind = StoneKind.Rock; sizeL = Mathf.Max(5f, sizeL * 0.7f); sizeS = Mathf.Max(4.5f, sizeL * 0.85f); }
                    else { sizeL = Mathf.Max(5f, sizeL * 0.88f); sizeS = Mathf.Max(kind == StoneKind.Rock ? 4.5f : sizeS, sizeS * 0.95f); }
                    // From try 7 on, the wanted gap is at most 3, with 1.5 of slack.
                    if (tries == 7) { want = Mathf.Min(want, 3f); max = want + 1.5f; }
                }
                if (gone) break;
                // If all 14 tries fail, the spine skips 1.5 further along the path and starts a
                // new placement.
                if (!done) o += 1.5f;
            }
            var getTo = new Vector3(start.x, start.y, start.z);
            float McaveLo = 2.6f, McaveHi = 2.8f;
            // Even faces are handled as having their normal along z and odd faces along x. The
            // heap is 5.2 wide across the face and reaches McaveHi + RopeAboveRoof out from it.
            var cave = _entryFace % 2 == 0
                ? UnityEngine.Rect.MinMaxRect(getTo.x - McaveLo, Mathf.Min(getTo.z, getTo.z + n.z * (McaveHi + RopeAboveRoof)), getTo.x + McaveLo, Mathf.Max(getTo.z, getTo.z + n.z * (McaveHi + RopeAboveRoof)))
                : UnityEngine.Rect.MinMaxRect(Mathf.Min(getTo.x, getTo.x + n.x * (McaveHi + RopeAboveRoof)), getTo.z - McaveLo, Mathf.Max(getTo.x, getTo.x + n.x * (McaveHi + RopeAboveRoof)), getTo.z + McaveLo);
            // The heap is pushed a further RopeAboveRoof out from the face.
            cave.position = cave.position + new Vector2(n.x, n.z) * RopeAboveRoof;
            // Adds up to six small rocks while the last footing is more than 6 from the heap.
            for (int i = 0; i < 6 && Graph.RectGap(prev, cave) > 6f; i++)
            {
                var a = prev.center; var b = cave.center;
                var span = Vector2.Distance(a, b);
                var nAB = (b - a); nAB = new Vector2(-nAB.y, nAB.x).normalized;
                Rect r = default; bool ok = false;
                foreach (var outset in new[] { rng2.Range(1.8f, 2.6f), 1.4f, 1.1f })
                {
                    foreach (var side in new[] { 0f, HookW, -1.6f, 3f, -3f })
                    {
                        // Each filler's centre lies its reach along the line toward the heap, so
                        // the gap back to prev is roughly 2 to 4. Sideways offsets are tried if
                        // the direct spot is blocked.
                        var reach = Mathf.Max(prev.width, prev.height) * 0.5f + rng2.Range(2f, 4f) + outset;
                        var c = Vector2.Lerp(a, b, Mathf.Clamp01(reach / span)) + nAB * side;
                        r = UnityEngine.Rect.MinMaxRect(c.x - outset, c.y - outset, c.x + outset, c.y + outset);
                        if (r.Overlaps(cave)) continue;
                        // The smallest size, 1.1, gets a facade clearance of 1.3; larger sizes
                        // need 2.2.
                        if (StoneClear(r, outset < 1.2f ? 1.3f : 2.2f) && Graph.RectGap(prev, r) <= 6f) { ok = true; break; }
                    }
                    if (ok) break;
                }
                if (!ok) break;
                // Filler tops drift randomly from the dock height, staying between flood + 0.5 and
                // flood + HookW.
                docktop = Mathf.Clamp(docktop + rng2.Range(-0.3f, RopeAboveRoof), _flood + 0.5f, _flood + HookW);
                AddStone(StoneKind.Rock, r, docktop, false, Graph.RectGap(prev, r) > JumpMax, true);
                prev = r;
            }
            // The heap at the entry closes the spine. Its dive flag depends on the gap from the
            // last filler or footing.
            AddStone(StoneKind.Heap, cave, _flood + 1.4f, false, Graph.RectGap(prev, cave) > JumpMax, true);
            // Loose footing off the spine over the front of the bay, some pushed up against a facade: scenery only,
            // the spine above is the run.
            int spine = _p.Stones.Count, nextLoose = 0, basin = 0;
            // spine counts only the spine stones placed so far; loose stones are added after it.
            // The candidates are the cells of the front rows up to _zWall.
            var order = new List<int>();
            for (int k = 0; k < nx * nzFront; k++) order.Add(k);
            // A Fisher-Yates shuffle, so loose footings are not biased toward one corner of the
            // bay.
            for (int k = order.Count - 1; k > 0; k--) { int r = rng2.Range(0, k + 1); (order[k], order[r]) = (order[r], order[k]); }
            foreach (int c in order)
            {
                int i = c % nx, j = c / nx;
                var p = At(new Vector2Int(i, j)) + new Vector2(rng2.Range(-0.9f, 0.9f), rng2.Range(-0.9f, 0.9f));
                // Skips points within 13 of the start wall and cells with room under 2.6.
                if (p.y < _zStartWall + 13f || near[i, j] < 2.6f) continue;
                float dd = float.MaxValue, nd = float.MaxValue;
                foreach (var s in _p.Stones) { dd = Mathf.Min(dd, Vector2.Distance(p, s.Rect.center)); nd = Mathf.Min(nd, DistToRect(p, s.Rect)); }
                // A loose footing must stay 6 clear of every stone's edge, and at least 13 to 19
                // (drawn per cell) from every stone's centre.
                if (nd < 6f || dd < rng2.Range(13f, 19f)) continue;
                var fg = FacadeGap(p, out var away);
                bool along = StreetAlongX(p, q => Space(q));
                var mode = rng2.Value();
                StoneKind kind; float sl, ss;
                // Rocks need at least 6.5 of facade gap. Their size is capped so that a rock
                // centred here still stays 0.7 off the nearest facade.
                if (fg >= 6.5f && (mode < 0.6 || p.y < _fieldZ0)) { kind = StoneKind.Rock; sl = 2f * Mathf.Min(fg - 0.7f, rng2.Range(JumpMax, GroundBelowFlood)); ss = sl * rng2.Range(0.75f, 1f); }
                else if (mode < 0.8 || fg < 4f) { kind = StoneKind.Truck; sl = rng2.Range(13.5f, 16.5f); ss = TruckWidth; }
                else { kind = StoneKind.Sign; sl = rng2.Range(9f, 12f); ss = SignWidth; }
                // keep is the half extent along x and far the half extent along z, with the long
                // side laid along the roomier street direction.
                float keep = (along ? sl : ss) * 0.5f, far = (along ? ss : sl) * 0.5f;
                // away points from the facade to the point, so subtracting it slides the footing
                // until about 0.6 separates its matching side from the facade.
                if (rng2.Chance(0.45f) && fg < 40f) p -= away * Mathf.Max(0f, fg - (Mathf.Abs(away.x) > Mathf.Abs(away.y) ? keep : far) - 0.6f);
                var r = UnityEngine.Rect.MinMaxRect(p.x - keep, p.y - far, p.x + keep, p.y + far);
                // A footing moved this way is rechecked for clearance and for the 13-unit band at
                // the start wall.
                if (!StoneClear(r, 0.5f) || r.yMin < _zStartWall + 13f) continue;
                bool taken = false;
                // A final 4-unit spacing test against every stone, including those added in this
                // loop.
                foreach (var s in _p.Stones) if (Graph.RectGap(r, s.Rect) < 4f) { taken = true; break; }
                if (taken) continue;
                AddStone(kind, r, FootingTop(kind, r, rng2), along, false, false);
                nextLoose++;
                if (r.center.y < _fieldZ0) basin++;
            }
            // Counts the open front cells that lie within 9 of any stone. The percentage uses
            // integer division, so 37 of 50 gives 74, and zero open cells gives 0 rather than a
            // division error.
            int open = 0, covered = 0;
            for (int i = 0; i < nx; i++) for (int j = 0; j < nzFront; j++)
            {
                var c = At(new Vector2Int(i, j));
                if (near[i, j] < 2.6f || c.y < _zStartWall + 13f) continue;
                open++;
                foreach (var s in _p.Stones) if (DistToRect(c, s.Rect) <= 9f) { covered++; break; }
            }
            var sizes = _p.Stones.GroupBy(s => s.Kind).OrderBy(g => g.Key)
                .Select(g => g.Count() + " " + g.Key);
            _p.Notes.Add($"footing: {_p.Stones.Count} pieces ({string.Join(", ", sizes)}): spine {spine}, "
                + $"{nextLoose} in the streets ({basin} in the basin before the first row, "
                + $"{_fieldZ0 - _zStartWall:F0} deep); {_p.Stones.Count(s => FacadeGap(s.Rect) < 1.5f)} against a facade; "
                + $"open water within 9 of footing {covered * 100 / Mathf.Max(1, open)}%");
            // Report: a gap a sunken tower bridges counts as the larger of its two halves.
            int dives = 0;
            float maxGap = 0f, wide = 0f;
            for (int i = 1; i < spine; i++)
            {
                // Gaps are measured between consecutive spine stones. Across a sunken bridge,
                // these are the stones on either side of the span.
                float g = Graph.RectGap(_p.Stones[i - 1].Rect, _p.Stones[i].Rect);
                // For example, a direct gap of 14 with halves of 3 and 5 to the tower counts as 5.
                foreach (var t in SunkenSpans) g = Mathf.Min(g, Mathf.Max(Graph.RectGap(_p.Stones[i - 1].Rect, t), Graph.RectGap(t, _p.Stones[i].Rect)));
                if (g > JumpMax) { dives++; maxGap = Mathf.Max(maxGap, g); } else wide = Mathf.Max(wide, g);
            }
            // Only gaps beyond JumpMax count as dives; the widest jump is tracked separately.
            _p.Dives = dives;
            _p.Notes.Add($"water path: spine of {spine} pieces over {L:F0} units to {_entry.Name}: {nRock} hops, {nLong} long jumps, {dives} dives or wall climbs (longest {maxGap:F1}), "
                + $"{nTall} tall rocks, {nFacade} against a facade, widest jump {wide:F1}" + (clear < 5f ? $"; squeezes through water only {clear * 2f:F0} wide" : ""));
        }
        }

        /// <summary>
        /// 55% rocks of 7 to 12 with a near-square short side, 30% trucks and 15% signs, at fixed
        /// widths. The first value is the long side.
        /// </summary>
        private static (StoneKind Kind, float SizeL, float SizeS) FootingSize(Rng rng)
        {
            var roll = rng.Value();
            if (roll < 0.55) { float s = rng.Range(7f, 12f); return (StoneKind.Rock, s, s * rng.Range(0.75f, 1.05f)); }
            if (roll < 0.85) return (StoneKind.Truck, rng.Range(13.5f, 16.5f), TruckWidth);
            return (StoneKind.Sign, rng.Range(9f, 12f), SignWidth);
        }

        // Tops above the flood by kind; next to a front-row facade never more than 4 above it.
        private float FootingTop(StoneKind kind, Rect r, Rng rng)
        {
            // Signs sit lowest and trucks a little higher. Rocks are usually 1 to 3 above the
            // flood, and 15% of them are taller.
            float y = kind == StoneKind.Sign ? _flood + rng.Range(0.9f, 1.7f)
                : kind == StoneKind.Truck ? _flood + rng.Range(1.3f, 2.3f)
                : rng.Chance(0.15f) ? _flood + rng.Range(TruckWidth, 5.5f) : _flood + rng.Range(1f, 3f);
            // Front rows are buildings whose Cz lies before _backZ; only standing buildings (Below
            // == null) count.
            foreach (var b in _p.Buildings)
                if (b.Below == null && b.Cz < _backZ && Graph.RectGap(r, b.Footprint) < 3f) y = Mathf.Min(y, _flood + 4f);
            return y;
        }

        /// <summary>
        /// Returns the gap to the nearest standing building, or float.MaxValue when there is none.
        /// </summary>
        private float FacadeGap(Rect r)
        {
            float d = float.MaxValue;
            foreach (var b in _p.Buildings) if (b.Below == null) d = Mathf.Min(d, Graph.RectGap(r, b.Footprint));
            return d;
        }

        /// <summary>
        /// Measures to the closest point of each standing building's rect. away is the unit vector
        /// from that point to c, and stays up when c is inside a building or no building stands.
        /// </summary>
        private float FacadeGap(Vector2 c, out Vector2 away)
        {
            float d = float.MaxValue;
            away = Vector2.up;
            foreach (var b in _p.Buildings)
            {
                if (b.Below != null) continue;
                var e = new Vector2(Mathf.Clamp(c.x, b.X0, b.X1), Mathf.Clamp(c.y, b.Z0, b.Z1));
                float f = Vector2.Distance(c, e);
                if (f >= d) continue;
                d = f;
                away = f > 0.01f ? (c - e) / f : Vector2.up;
            }
            return d;
        }

        /// <summary>
        /// True when the room 5 units to each side along x, taking the smaller side, is at least
        /// that along z. Ties choose x.
        /// </summary>
        private static bool StreetAlongX(Vector2 c, System.Func<Vector2, float> near)
        {
            return Mathf.Min(near(c + new Vector2(5f, 0f)), near(c - new Vector2(5f, 0f))) >= Mathf.Min(near(c + new Vector2(0f, 5f)), near(c - new Vector2(0f, 5f)));
        }

        /// <summary>
        /// Rotates v counterclockwise by the given angle in degrees.
        /// </summary>
        private static Vector2 Turn(Vector2 v, float degrees)
        {
            float a = degrees * Mathf.Deg2Rad, ca = Mathf.Cos(a), sa = Mathf.Sin(a);
            return new Vector2(v.x * ca - v.y * sa, v.x * sa + v.y * ca);
        }

        /// <summary>
        /// Tests run in order from facades to stones, the side walls and the wall ahead; any
        /// failure returns false.
        /// </summary>
        private bool StoneClear(Rect r, float clearance)
        {
            foreach (var b in _p.Buildings)
                if (b.Below == null && Graph.RectGap(r, b.Footprint) < clearance) return false;
            foreach (var s in _p.Stones) if (s.Rect.Overlaps(r)) return false;
            // The x bounds keep every stone at least 2 in from both side walls.
            if (r.xMin <= _xMin + 2f || r.xMax >= _xMax - 2f) return false; // not into the walls
            // In front of every terrace that the rect's x span crosses, 3 clear, not just the one at its centre.
            return r.yMax < WallAt(r.xMin, r.xMax) - 3f;
        }

        /// <summary>The same tests as StoneClear, one at a time, naming the first that fails.</summary>
        private string StoneWhy(Rect r, float clearance)
        {
            foreach (var b in _p.Buildings)
                if (b.Below == null && Graph.RectGap(r, b.Footprint) < clearance) return $"facade {b.Name} {Graph.RectGap(r, b.Footprint):F1}";
            foreach (var s in _p.Stones) if (s.Rect.Overlaps(r)) return "stone";
            if (r.xMin <= _xMin + 2f || r.xMax >= _xMax - 2f) return "x";
            return r.yMax < WallAt(r.xMin, r.xMax) - 3f ? "ok" : "wall";
        }

        /// <summary>
        /// Registers the stone as a spot at its top height, linked to the water spot, so it can be
        /// reached from the water as well as from the next footing.
        /// </summary>
        private void AddStone(StoneKind kind, Rect r, float top, bool alongX, bool dive, bool spine)
        {
            // The label index is taken before the stone is added, so it matches the stone's index
            // in _p.Stones.
            int id = AddSpot(new Spot { Kind = SpotKind.Stone, Building = -4, Y = top, Center = new Vector3(r.center.x, top, r.center.y), Rect = r, Label = $"stone {_p.Stones.Count} ({kind})" });
            _p.Stones.Add(new Stone { Kind = kind, Rect = r, Top = top, AlongX = alongX, Dive = dive, Spine = spine, Spot = id });
            Edge(id, _p.WaterSpot, EdgeKind.Walk, 0f, true);
        }

        /// <summary>The point on the entry's face at the chosen opening's bay and floor.</summary>
        private Vector3 EntryPoint()
        {
            // The opening's y selects the bay and its z selects the floor.
            var o = _entryOpening;
            return _entry.FacePoint(_entryFace, _entry.BayCenter(_entryFace, o.y), _entry.FloorY(o.z), 0f);
        }

        /// <summary>
        /// Returns 0 for points inside the rect. For example, (5,0) against x 0..3, y 0..1 gives 2.
        /// </summary>
        private static float DistToRect(Vector2 c, Rect r)
        {
            float dx = Mathf.Max(0f, Mathf.Max(r.xMin - c.x, c.x - r.xMax));
            float dz = Mathf.Max(0f, Mathf.Max(r.yMin - c.y, c.y - r.yMax));
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
