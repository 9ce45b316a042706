/*
 * The end of the city: the towers by the cliff. PlanFinale marks the route's exit and, at least
 * FinaleApart from it and from each other, up to two more towers that stand near the wall and
 * raises them to just under the cliff top. LastBridgeEnds places a bridge from a tower's floor (or
 * roof) to the cliff top; LinkFinale gives the other end towers such bridges, and cuts each one
 * that would shorten the route. BridgeClear and BridgeAlong are the clearance tests bridges and the
 * things near them share.
 */
using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen
{
    public sealed partial class Planner
    {
        /// <summary>
        /// Marks the end towers before the steps are laid, so the towers raised here get their
        /// storeys before anything is placed on them. Route buildings are never decoys.
        /// </summary>
        void PlanFinale(Building exit, List<Step> steps)
        {
            _finaleB = exit;
            var rng = Rng.For(_seed, "finale", 0);
            var route = new HashSet<int>(steps.Select(s => RootOf(s.B.Id)));
            var ends = new List<Building> { _p.Buildings.First(b => b.Id == RootOf(exit.Id)) };
            var candidates = _p.Buildings
                .Where(b => !b.IsPseudo && b.Below == null && !b.Broken && !route.Contains(b.Id)
                    && b.Z1 > WallAt(b.X0, b.X1) - 42f && TopTier(b).TopY > _plateau - 45f)
                .OrderBy(b => rng.Value())
                .ToList();
            foreach (var b in candidates)
            {
                if (ends.Count >= 3) break;
                if (ends.Any(e => Graph.RectGap(e.Footprint, b.Footprint) < FinaleApart)) continue;
                RaiseTo(b, _plateau - UnderCliff);
                ends.Add(b);
            }
            foreach (var e in ends)
                foreach (var t in _p.Buildings)
                    if (RootOf(t.Id) == e.Id) _p.FinaleTowers.Add(t.Id);
            _p.Notes.Add($"end towers: {string.Join(", ", ends.Select(e => e.Name))}");
        }

        /// <summary>
        /// A bridge from building `exit` on `floor` (its roof when floor is its top) to the cliff
        /// top: to the landing within 8 of that height nearest the building, else the chosen
        /// landing, or straight back onto the plateau when the city has no slot ends. The face
        /// is the one looking at the landing, the bay the nearest clear one to it.
        /// </summary>
        void LastBridgeEnds(Building exit, int floor, out int face, out int bay, out Vector3 from, out Vector3 to)
        {
            float y = exit.FloorY(floor);
            if (_ends != null)
            {
                to = _landing;
                float best = float.MaxValue;
                foreach (var l in _ends.Landings)
                    if (Mathf.Abs(l.y - y) <= 8f)
                    {
                        float d = DistToRect(new Vector2(l.x, l.z), exit.Footprint);
                        if (d < best) { best = d; to = l; }
                    }
            }
            else
            {
                float x = Mathf.Clamp(exit.Cx, _xMin + 4f, _xMax - 4f);
                to = new Vector3(x, _plateau, WallAt(x - 8f, x + 8f) - _lip + 1f);
            }
            var at = Rect.MinMaxRect(to.x - 0.5f, to.z - 0.5f, to.x + 0.5f, to.z + 0.5f);
            face = FaceToward(exit, at);
            int want = exit.BayAt(face, FaceCoordToward(exit, face, at, 2.5f));
            bay = want;
            from = BridgeEnd(exit, face, want, floor);
            foreach (int d in new[] { 0, 1, -1, 2, -2 })
            {
                int c = want + d;
                if (c < 0 || c >= exit.Bays(face) || (floor < exit.Floors && Blocked(exit, face, c, floor))) continue;
                var p = BridgeEnd(exit, face, c, floor);
                if (!BridgeClear(p, to, exit, _backWall, true)) continue;
                bay = c; from = p;
                break;
            }
        }

        // An opening's sill on a floor, or out on the parapet of a roof.
        static Vector3 BridgeEnd(Building b, int face, int bay, int floor) => floor < b.Floors
            ? b.FacePoint(face, b.BayCenter(face, bay), b.FloorY(floor))
            : b.FacePoint(face, b.BayCenter(face, bay), b.TopY, -0.8f);

        /// <summary>
        /// Bridges from the other end towers to the cliff top, each a trial: one that lets the
        /// route be done in fewer transfers than the crane chains allow is cut again.
        /// </summary>
        void LinkFinale()
        {
            if (_finaleB == null) return;
            int floor = Mathf.Max(4, Mathf.RoundToInt(_chainTransfers * 0.6f));
            int now = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
            if (now >= 0) floor = Mathf.Min(floor, now);
            int exitRoot = RootOf(_finaleB.Id), made = 0;
            foreach (var b in _p.Buildings.Where(x => x.Below == null && IsEnd(x) && x.Id != exitRoot).ToList())
            {
                var top = TopTier(b);
                int k = Mathf.Clamp(Mathf.RoundToInt((_plateau - top.BaseY) / 5.51f), top.FirstFloor + 1, top.Floors);
                LastBridgeEnds(top, k, out int face, out int bay, out var from, out var to);
                if (Vector3.Distance(from, to) > 50f || !BridgeClear(from, to, top, _backWall, false)) continue;
                var state = Snapshot();
                int spot;
                if (k >= top.Floors) spot = RoofSpot(top);
                else
                {
                    top.Open(face, bay, k);
                    top.Doors.Add(new Vector3Int(face, bay, k));
                    spot = FloorSpot(top, k);
                }
                _p.Bridges.Add(new BridgePlan { From = from, To = to, SpotA = spot, SpotB = _p.PlateauSpot, Finale = true });
                Edge(spot, _p.PlateauSpot, EdgeKind.Bridge, 0f);
                int after = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
                if (after >= 0 && after < floor) { Restore(state); _bridgesCut++; continue; }
                if (k >= top.Floors) top.RoofGaps.Add(new Vector2Int(face, bay));
                made++;
            }
            _p.Notes.Add($"finale: {made} more end towers bridged to the cliff top, {_bridgesCut} cut for shortening the route");
        }

        /// <summary>True when both buildings are end towers: no vine joins two of them.</summary>
        bool EndPair(Building a, Building b) => IsEnd(a) && IsEnd(b);

        /// <summary>
        /// True when a bridge hung from `from` to `to` clears every building but the two it joins:
        /// its sagging curve, sampled every half metre outside a metre of each end, stays 0.5 off
        /// each box and over each parapet. A chain bridge, one the route runs on, must also keep
        /// 1.5 off the bridges already strung.
        /// </summary>
        bool BridgeClear(Vector3 from, Vector3 to, Building a, Building b, bool chain)
        {
            float len = Vector3.Distance(from, to);
            var mid = (from + to) * 0.5f + Vector3.down * len * 0.05f;
            int n = Mathf.Max(2, Mathf.CeilToInt(len / 0.5f));
            for (int i = 1; i < n; i++)
            {
                float t = i / (float)n;
                var pt = (1 - t) * (1 - t) * from + 2 * (1 - t) * t * mid + t * t * to;
                if (Vector3.Distance(pt, from) < 1f || Vector3.Distance(pt, to) < 1f) continue;
                foreach (var o in _p.Buildings)
                {
                    if (o == a || o == b) continue;
                    float roof = o.TopY + (o.Broken ? 0.5f : HookW);
                    if (pt.x > o.X0 - 0.5f && pt.x < o.X1 + 0.5f && pt.z > o.Z0 - 0.5f && pt.z < o.Z1 + 0.5f
                        && pt.y < roof && pt.y > o.BaseY - 1f) return false;
                }
                if (chain)
                    foreach (var br in _p.Bridges)
                        if (DistToSegment3(pt, br.From, br.To) < 1.5f) return false;
            }
            return true;
        }

        /// <summary>
        /// True when a bridge runs along this stretch of face from floor k0 to floor k1: within
        /// `clearance` of the span along the face and out from it, and between floor k0 and
        /// floor k1 give or take the clearance.
        /// </summary>
        bool BridgeAlong(Building b, int face, int k0, int k1, float a0, float a1, float clearance)
        {
            float y0 = b.FloorY(k0) - clearance, y1 = b.FloorY(k1) + clearance;
            var n = Building.FaceNormal(face);
            foreach (var br in _p.Bridges)
            {
                int steps = Mathf.Max(2, Mathf.CeilToInt(Vector3.Distance(br.From, br.To) / 0.5f));
                for (int i = 0; i <= steps; i++)
                {
                    var p = Vector3.Lerp(br.From, br.To, i / (float)steps);
                    if (p.y < y0 || p.y > y1) continue;
                    float a = face % 2 == 0 ? p.x : p.z;
                    if (a < a0 - clearance || a > a1 + clearance) continue;
                    float outward = Vector3.Dot(p - b.FacePoint(face, a, p.y), n);
                    if (outward > -1f && outward < clearance) return true;
                }
            }
            return false;
        }
    }
}
