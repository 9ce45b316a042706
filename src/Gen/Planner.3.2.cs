/*
 * Lays out the climbing route step by step and then adds optional set pieces to the plan. LayStep
 * opens entry and exit bays on the buildings a step joins and links the previous step's spot to
 * the new one with a bridge or a jump edge. It then climbs to the step's exit floor through
 * shafts, floor holes or outside wall climbs, adding each landing spot to _p.SolutionSpots. The
 * static helpers work out face coordinates and lateral offsets for those climbs. AddSetPieces
 * tries cranes and a sunken tower, and rolls each back when it would cut the terrace-to-plateau
 * transfer count too far.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LostCity.Core;

namespace LostCity.Gen
{
    public sealed partial class Planner
    {
        // One climb step. Returns the spot you stand on after climbing to st.Out.
        // prev is the step before this one (null for the start).
        private int LayStep(Step st, Step? prev, Step? next, int prevSpot, Rng rng)
        {
            // Gives a bridge end on a face at along-coordinate @in. Below the top floor it sits at
            // that floor's FloorY with a zero offset argument. At or above Floors it sits at TopY
            // with an offset argument of -0.8.
            Vector3 End(Building dr, int face, float @in, int floor)
            {
                // Above the top floor the height is the roof plane, NOT the bottom of the top
                // floor's box.
                return floor < dr.Floors
                    ? dr.FacePoint(face, @in, dr.FloorY(floor), 0f)
                    : dr.FacePoint(face, @in, dr.TopY, -0.8f);
            }

            var b = st.B;
            // Start within the tier at the floor we enter on.
            var cur = TierAt(b, b.FloorY(st.In));
            int curSpot;
            float enterA;
            // First step of the route: there is no earlier tier to aim at, so the entry goes in
            // the middle bay of the face.
            if (prev == null)
            {
                // Even faces run along X and use Cx, and odd faces use Cz. The bay under the
                // building's centre is found and its centre is taken as the entry coordinate.
                float tAlong = cur.BayCenter(st.InFace, cur.BayAt(st.InFace, st.InFace % 2 == 0 ? cur.Cx : cur.Cz));
                int tBay0 = cur.BayAt(st.InFace, tAlong);
                cur.Open(st.InFace, tBay0, st.In);
                _entryOpening = new Vector3Int(st.InFace, tBay0, st.In);
                enterA = tAlong;
                cur.Doors.Add(new Vector3Int(st.InFace, tBay0, st.In));
                curSpot = FloorSpot(cur, st.In);
                // The solution list starts as terrace, water, then the first floor spot, so later
                // steps only append.
                _p.SolutionSpots.Add(_p.TerraceSpot);
                _p.SolutionSpots.Add(_p.WaterSpot);
                _p.SolutionSpots.Add(curSpot);
            }
            else
            {
                var from = TierAt(prev.B, prev.B.FloorY(prev.Out));
                // Clamping to Floors turns any entry at or above the top into a roof entry, which
                // the check below relies on.
                if (st.In > cur.Floors) st.In = cur.Floors;
                // Aims the entry at the previous tier's footprint, then snaps it to the centre of
                // the bay it falls in, so doors and bridge ends line up with bays.
                enterA = FaceCoordToward(cur, st.InFace, from.Footprint, 2.5f);
                int inBay = cur.BayAt(st.InFace, enterA);
                enterA = cur.BayCenter(st.InFace, inBay);
                if (st.In >= cur.Floors) { curSpot = RoofSpot(cur); }
                else { cur.Open(st.InFace, inBay, st.In); cur.Doors.Add(new Vector3Int(st.InFace, inBay, st.In)); curSpot = FloorSpot(cur, st.In); }

                // Mirrors the entry side on the previous tier's exit face. The prevSpot argument
                // survives only when that exit is on the roof. Otherwise it is replaced by from's
                // floor spot at prev.Out.
                float outA = FaceCoordToward(from, prev.OutFace, cur.Footprint, 2.5f);
                int outBay = from.BayAt(prev.OutFace, outA);
                outA = from.BayCenter(prev.OutFace, outBay);
                if (prev.Out >= from.Floors) { from.RoofGaps.Add(new Vector2Int(prev.OutFace, outBay)); }
                else { from.Open(prev.OutFace, outBay, prev.Out); from.Doors.Add(new Vector3Int(prev.OutFace, outBay, prev.Out)); prevSpot = FloorSpot(from, prev.Out); }

                if (st.BridgeIn)
                {
                    Vector3 outEnd = End(from, prev.OutFace, outA, prev.Out);
                    Vector3 inEnd = End(cur, st.InFace, enterA, st.In);
                    // The straight bay pair is tested first. A neighbour search follows only when
                    // that pair clips something.
                    if (!BridgeClear(outEnd, inEnd, from, cur, true))
                    {
                        // The straight bridge clips a neighbour: try nearby bay pairs.
                        bool found = false;
                        // Tries up to 20 pairs, nearest offsets first. Every pair moves the exit
                        // bay, because dOut never takes the value 0.
                        foreach (int dOut in new[] { 1, -1, 2, -2 })
                            foreach (int dIn in new[] { 0, 1, -1, 2, -2 })
                            {
                                // This break leaves only the inner loop. Once found is set, each
                                // further outer pass breaks straight away, so the first clear pair
                                // wins.
                                if (found) break;
                                int ob = outBay + dOut;
                                int ib = inBay + dIn;
                                // Offsets that fall outside either face's bay range are skipped.
                                if (ob < 0 || ob >= from.Bays(prev.OutFace) || ib < 0 || ib >= cur.Bays(st.InFace)) continue;
                                Vector3 o = End(from, prev.OutFace, from.BayCenter(prev.OutFace, ob), prev.Out);
                                Vector3 i = End(cur, st.InFace, cur.BayCenter(st.InFace, ib), st.In);
                                if (!BridgeClear(o, i, from, cur, true)) continue;
                                found = true;
                                outEnd = o; inEnd = i; outBay = ob; inBay = ib;
                                // Doors go on the new bays only for floor ends. Roof ends get
                                // their gap after the search.
                                if (prev.Out < from.Floors)
                                {
                                    from.Open(prev.OutFace, ob, prev.Out);
                                    from.Doors.Add(new Vector3Int(prev.OutFace, ob, prev.Out));
                                }
                                if (st.In < cur.Floors)
                                {
                                    cur.Open(st.InFace, ib, st.In);
                                    cur.Doors.Add(new Vector3Int(st.InFace, ib, st.In));
                                }
                            }
                        // With no clear pair the straight bridge is still laid, and only a note is
                        // left.
                        if (!found) _p.Notes.Add("bridge " + from.Name + " -> " + cur.Name + " clips a neighbour (no clear bays)");
                    }
                    _p.Bridges.Add(new BridgePlan { From = outEnd, To = inEnd, SpotA = prevSpot, SpotB = curSpot, Chain = true });
                    Edge(prevSpot, curSpot, EdgeKind.Bridge, 0f, true);
                    // Roof ends need a gap at the final bay chosen, which may differ from the bay
                    // first tried.
                    if (prev.Out >= from.Floors) from.RoofGaps.Add(new Vector2Int(prev.OutFace, outBay));
                    if (st.In >= cur.Floors) cur.RoofGaps.Add(new Vector2Int(st.InFace, inBay));
                }
                else
                {
                    // Without a bridge the two spots are joined by a jump edge instead.
                    Edge(prevSpot, curSpot, EdgeKind.Jump, 0f, false);
                }
                _p.SolutionSpots.Add(curSpot);
            }

            // Climb from the entry floor to st.Out, one hop at a time.
            int floor = st.In;
            int face = st.InFace;
            float along = enterA;
            int spot = curSpot;
            Building tier = cur;
            bool inNiche = false;
            // Each floor is 5.51 high, and 3 is kept back from Budget. For example, Budget 25
            // gives floor(22 / 5.51) = 3 floors per hop at most. Small budgets still allow 1.
            int maxHop = Mathf.Max(1, Mathf.FloorToInt((Budget - 3f) / 5.51f));
            // Caps the loop at 65 passes so a layout that never reaches st.Out still ends.
            int guard = 0;
            while (floor < st.Out)
            {
                if (guard > 64)
                {
                    _p.Notes.Add(string.Format("climb layout gave up in {0} at floor {1} (target {2})", b.Name, floor, st.Out));
                    break;
                }
                int left = st.Out - floor;
                // The tier is sampled half a unit above the floor's base, so a floor that begins a
                // new tier maps to that tier.
                Building here = TierAt(b, b.FloorY(floor) + 0.5f);
                // Floor has reached or passed the current tier's top, and a different tier sits
                // above, so the climb moves up.
                if (here != tier && floor >= tier.Floors)
                {
                    // Topped out a lower tier: continue from its roof on the tier above.
                    int roof = RoofSpot(tier);
                    tier = here;
                    _p.SolutionSpots.Add(roof);
                    spot = roof;
                    inNiche = false;
                    // Restarts on a random face and bay of the upper tier, since the climb
                    // continues from the roof.
                    face = rng.Range(0, 4);
                    along = tier.BayCenter(face, rng.Range(0, tier.Bays(face)));
                }
                else
                {
                    tier = here;
                    // Draws a random hop length, then caps it by the floors left in the step and
                    // by the tier's top.
                    int hop = Mathf.Min(left, rng.Range(2, maxHop + 1));
                    if (floor + hop > tier.Floors) hop = tier.Floors - floor;
                    // A hop of zero or less means this tier has no floors left above the current
                    // one.
                    if (hop <= 0)
                    {
                        if (TierAt(b, b.FloorY(floor) + 0.5f) == tier)
                        {
                            Trace?.Invoke(string.Format("    {0}: top reached at floor {1} (tier {2} floors {3}, first {4}) before target {5}; tiers: {6}",
                                b.Name, floor, tier.Name, tier.Floors, tier.FirstFloor, st.Out,
                                string.Join(",", _p.Buildings.Where(x => x.Below == b).Select(x => x.Name + ":" + x.FirstFloor + "-" + x.Floors))));
                            break;
                        }
                        floor = tier.Floors;
                    }
                    else
                    {
                        int to = floor + hop;
                        // For example, a hop of 3 floors climbs 16.53.
                        float climb = hop * 5.51f;
                        double roll = rng.Value();
                        // Inner routes need solid floors above the tier's first floor and cannot
                        // start from a niche.
                        bool canInner = !inNiche && floor > tier.FirstFloor;
                        // A shaft needs a tier at least 28 by 28 with no shaft yet, a hop of 3 to
                        // 5 floors, and a top below the roof.
                        bool canShaft = canInner && tier.W >= 28f && tier.D >= 28f && tier.Shafts.Count == 0 && to < tier.Floors && hop >= 3 && hop <= 5;
                        if (canShaft && roll < 0.3)
                        {
                            Shaft shaft = MakeShaft(tier, floor, to, rng);
                            tier.Shafts.Add(shaft);
                            int top = FloorSpot(tier, to);
                            // Inner edges must leave from the floor spot, so a roof or niche start
                            // is swapped for it.
                            if (spot != FloorSpot(tier, floor)) EnsureFloorEntry(tier, floor, ref spot);
                            Edge(spot, top, EdgeKind.Shaft, climb, true);
                            spot = top;
                        }
                        else if (canInner && hop == 1 && roll < 0.45 && to < tier.Floors)
                        {
                            tier.Holes.Add(new Vector2Int(floor, rng.Range(0, 4)));
                            int top = FloorSpot(tier, to);
                            if (spot != FloorSpot(tier, floor)) EnsureFloorEntry(tier, floor, ref spot);
                            Edge(spot, top, EdgeKind.Hole, climb, true);
                            spot = top;
                        }
                        else
                        {
                            // Outside wall climb, possibly round a corner onto the next face.
                            int fromFace = face;
                            // A bay at the foot is opened only when standing inside on a mid
                            // floor. Climbs from the roof spot or a niche leave the wall shut.
                            if (spot != _roofSpot.GetValueOrDefault(tier.Id, -1) && !inNiche)
                            {
                                int footBay = tier.BayAt(fromFace, along);
                                if (floor > tier.FirstFloor && floor < tier.Floors) tier.Open(fromFace, footBay, floor);
                            }
                            // Sideways reach is the budget left after the climb, less 2. For
                            // example, Budget 25 with an 11.02 climb leaves 11.98.
                            float lateral = Mathf.Max(0f, Budget - 2f - climb);
                            int toFace = fromFace;
                            float toA;
                            if (rng.Chance(LonelyLedge) && lateral > 6f)
                            {
                                // Adding 1 or 3, mod 4, always picks one of the two adjacent
                                // faces.
                                toFace = (fromFace + (rng.Chance(0.5f) ? 1 : 3)) % 4;
                                float toCorner = Mathf.Abs(along - EndCoord(tier, fromFace, toFace));
                                float rest = lateral - toCorner;
                                // If less than 1 unit of reach is left after rounding the corner,
                                // the climb stays on its own face.
                                if (rest < 1f)
                                {
                                    toFace = fromFace;
                                    toA = OffsetAlong(tier, fromFace, along, lateral, rng);
                                }
                                else
                                {
                                    // Lands 1 to min(rest, 10) in from the shared corner on the
                                    // new face.
                                    toA = InsetFromCorner(tier, fromFace, toFace, rng.Range(1f, Mathf.Min(rest, 10f)));
                                }
                            }
                            else
                            {
                                toA = OffsetAlong(tier, fromFace, along, lateral, rng);
                            }
                            int toBay = tier.BayAt(toFace, toA);
                            inNiche = false;
                            // Reaching the tier's top floor puts the climb on the roof spot, so no
                            // door is opened.
                            if (to >= tier.Floors)
                            {
                                spot = RoofSpot(tier);
                            }
                            else
                            {
                                // A niche is tried only for intermediate landings, on 45% of them.
                                // 30% of those aim one bay over. A negative result means none was
                                // made.
                                int niche = to < st.Out && rng.Chance(0.45f) ? TryNiche(tier, toFace, toBay, rng.Chance(0.3f) ? toBay + 1 : toBay, to, rng) : -1;
                                if (niche >= 0)
                                {
                                    spot = niche;
                                    inNiche = true;
                                }
                                else
                                {
                                    tier.Open(toFace, toBay, to);
                                    spot = FloorSpot(tier, to);
                                }
                            }
                            face = toFace;
                            // The next hop starts from the centre of the landing bay, not the raw
                            // toA.
                            along = tier.BayCenter(toFace, toBay);
                        }
                        _p.SolutionSpots.Add(spot);
                        floor = to;
                    }
                }
                guard++;
            }
            // This is the spot at st.Out, or where the climb stopped. The next step gets it as
            // prevSpot.
            return spot;
        }

        /// <summary>
        /// Moves the caller's spot onto floor k of b, so the next edge starts from that floor.
        /// </summary>
        private void EnsureFloorEntry(Building b, int k, ref int cur)
        {
            cur = FloorSpot(b, k);
        }

        // The end of face's span that lies toward the neighbouring face.
        private static float EndCoord(Building b, int face, int toward)
        {
            // next is true when toward is the clockwise neighbour, face + 1. For example, face 0
            // toward face 1 gives X1, and face 0 toward face 3 gives X0.
            bool next = (face + 1) % 4 == toward;
            switch (face)
            {
                case 0: return next ? b.X1 : b.X0;
                case 1: return next ? b.Z1 : b.Z0;
                case 2: return next ? b.X0 : b.X1;
                default: return next ? b.Z0 : b.Z1;
            }
        }

        // A coordinate on face, inset from the corner shared with the face we came from.
        private static float InsetFromCorner(Building b, int from, int face, float inset)
        {
            // Matches EndCoord's corners. For example, coming from face 0 onto face 1 measures
            // from Z0, which is the corner EndCoord gives face 1 toward face 0.
            bool next = (from + 1) % 4 == face;
            switch (face)
            {
                case 0: return next ? b.X0 + inset : b.X1 - inset;
                case 1: return next ? b.Z0 + inset : b.Z1 - inset;
                case 2: return next ? b.X1 - inset : b.X0 + inset;
                default: return next ? b.Z1 - inset : b.Z0 + inset;
            }
        }

        /// <summary>
        /// Picks a point one shift away along the face, kept at least 1.5 from each end.
        /// </summary>
        private static float OffsetAlong(Building b, int face, float a, float maxLateral, Rng rng)
        {
            float lo = (face % 2 == 0 ? b.X0 : b.Z0) + 1.5f;
            float hi = (face % 2 == 0 ? b.X1 : b.Z1) - 1.5f;
            // The shift is drawn between the bay width and maxLateral, whichever is smaller first.
            // The next line caps it at maxLateral.
            float shift = rng.Range(Mathf.Min(b.BayWidth(face), maxLateral), Mathf.Max(b.BayWidth(face), maxLateral));
            shift = Mathf.Min(shift, maxLateral);
            float to = rng.Chance(0.5f) ? a + shift : a - shift;
            // If the random side overshoots, the other side is used. For example, with a = 5, lo =
            // 1.5 and shift 6, the -1 becomes 11, and the clamp then holds it within hi.
            if (to < lo || to > hi) to = a + (to < lo ? shift : -shift);
            return Mathf.Clamp(to, lo, hi);
        }

        private static Shaft MakeShaft(Building b, int from, int to, Rng rng)
        {
            // The shaft is a fixed square of 3.48.
            float w = 3.4800003f;
            float d = 3.4800003f;
            // Its centre is jittered up to 15% of the tier's width or depth from the middle. The
            // door face is random.
            float cx = b.Cx + rng.Range(-0.15f, 0.15f) * b.W;
            float cz = b.Cz + rng.Range(-0.15f, 0.15f) * b.D;
            return new Shaft
            {
                X0 = cx - w * 0.5f, X1 = cx + w * 0.5f,
                Z0 = cz - d * 0.5f, Z1 = cz + d * 0.5f,
                From = from, To = to, DoorFace = rng.Range(0, 4)
            };
        }

        private void AddSetPieces()
        {
            // The generator is seeded from the level seed with its own label, so set pieces stay
            // the same for a given seed.
            var rng = Rng.For(_seed, "setpieces", 0);
            // The route must keep at least 60% of the chain's transfers, and never fewer than 4.
            // For example, 10 transfers gives 6.
            int threshold = Mathf.Max(4, Mathf.RoundToInt(_chainTransfers * 0.6f));
            // Makes a random number of crane attempts from Range(2, 5), then one sunken-tower
            // attempt.
            for (int n = rng.Range(2, 5), i = 0; i < n; i++)
                TryCrane(rng, threshold);
            TrySunkenTower(rng, threshold);
        }

        private static Vector3 Normal(int f) => Building.FaceNormal(f);

        // Distance from face f of b out to the rect, along that face's normal.
        private static float AxisGap(Building b, int f, Rect r)
        {
            // Face 0 faces -Z, face 1 +X, face 2 +Z and face 3 -X, and the rect's y holds world Z.
            // The result is positive when the rect lies wholly beyond the face.
            switch (f)
            {
                case 0: return b.Z0 - r.yMax;
                case 1: return r.xMin - b.X1;
                case 2: return r.yMin - b.Z1;
                default: return b.X0 - r.xMax;
            }
        }

        private static Rect StripRect(Vector3 a, Vector3 b, float halfWidth)
        {
            // An XZ box around the segment, grown by halfWidth on every side. Heights are ignored.
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x) - halfWidth, Mathf.Min(a.z, b.z) - halfWidth,
                                   Mathf.Max(a.x, b.x) + halfWidth, Mathf.Max(a.z, b.z) + halfWidth);
        }

        // A roof crane whose jib reaches over to a lower neighbour. Kept only if it does not
        // shorten the route below threshold.
        private bool TryCrane(Rng rng, int threshold)
        {
            // Only unbroken buildings that are their own top tier and whose roofs stand more than
            // 20 above the flood qualify.
            var roofs = _p.Buildings.Where(b => !b.Broken && TopTier(b) == b && b.TopY > _flood + 20f).ToList();
            var candidates = new List<(Building from, Building to, float score)>();
            foreach (var a in roofs)
            {
                // The mast building must be at least 18 by 18 and not already used by a crane at
                // either end.
                if (a.W < 18f || a.D < 18f || _p.Cranes.Any(c => c.Building == a.Id || c.Target == a.Id)) continue;
                foreach (var t in roofs)
                {
                    if (t == a || _p.Cranes.Any(c => c.Building == t.Id)) continue;
                    float gap = Graph.RectGap(a.Footprint, t.Footprint);
                    float rise = t.TopY - a.TopY;
                    // The target must be 8 to 38 away and between 20 below and 2 above the mast
                    // roof.
                    if (gap < 8f || gap > 38f || rise < -20f || rise > 2f) continue;
                    // Scores are random, minus 0.02 per unit away from an 18 gap. For example, a
                    // 28 gap loses 0.2.
                    candidates.Add((a, t, rng.Value() - Mathf.Abs(gap - 18f) * 0.02f));
                }
            }
            int now = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
            // When no route is found now, the threshold alone is used. Otherwise a crane may not
            // lower the count below its current value either.
            int keep = now < 0 ? threshold : Mathf.Min(threshold, now);
            foreach (var cand in candidates.OrderByDescending(o => o.score).Take(16))
            {
                Building m = cand.from;
                Building n = cand.to;
                int face = FaceToward(m, n.Footprint);
                bool alongX = face % 2 == 0;
                float along = FaceCoordToward(m, face, n.Footprint, 4f);
                float lo = alongX ? n.X0 : n.Z0;
                float hi = alongX ? n.X1 : n.Z1;
                // The jib's line must land at least 2.5 inside the target's span along the face.
                if (along < lo + 2.5f || along > hi - 2.5f) continue;
                float gap = AxisGap(m, face, n.Footprint);
                float targetDepth = alongX ? n.D : n.W;
                float ownDepth = alongX ? m.D : m.W;
                if (gap < 8f || targetDepth < 9f) continue;
                // Covers a 4.5 inset of the foot on the roof, the gap, and 5 over the target. For
                // example, a 20 gap gives 29.5.
                float length = 4.5f + gap + 5f;
                if (length > 50f) continue;
                // The jib is 6 to 9 above the mast roof and at least 2.5 above the target roof. A
                // mast outside 5 to 11 rejects the candidate.
                float jibY = m.TopY + rng.Range(6f, 9f);
                jibY = Mathf.Max(jibY, n.TopY + 2.5f);
                if (jibY - n.TopY <= 8.5f) jibY = Mathf.Min(jibY, n.TopY + 8.5f);
                float mast = jibY - m.TopY;
                if (mast < 5f || mast > 11f) continue;

                Vector3 dir = Normal(face);
                // The foot sits 4.5 back from the face, which is the inset counted in length.
                Vector3 foot = m.FacePoint(face, along, m.TopY, -4.5f);
                Vector3 tip = foot + dir * length;
                Rect jibRect = StripRect(foot, tip, 0.7f);
                // The wider 2.4 strip is used for clearance tests, and the 0.7 strip is the jib's
                // walkable rect.
                Rect clearRect = StripRect(foot, tip, 2.4f);
                bool blocked = false;
                foreach (var other in _p.Buildings)
                {
                    if (other == m || other == n) continue;
                    // Any other building under the strip whose top plus 1.6 reaches within 4 of
                    // the jib blocks it.
                    if (other.Footprint.Overlaps(clearRect) && other.TopY + 1.6f > jibY - 4f) { blocked = true; break; }
                }
                // Each bridge is sampled at 11 points. One inside the strip and within 5 of the
                // jib height blocks it.
                foreach (var br in _p.Bridges)
                    for (int k = 0; k <= 10 && !blocked; k++)
                    {
                        Vector3 p = Vector3.Lerp(br.From, br.To, k / 10f);
                        if (clearRect.Contains(new Vector2(p.x, p.z)) && Mathf.Abs(p.y - jibY) < 5f) blocked = true;
                    }
                if (blocked) continue;

                // Taken before any spot or edge is added, so a rejected crane can be undone.
                var state = Snapshot();
                var crane = new Crane
                {
                    Building = m.Id, Target = n.Id, Mast = foot, Dir = dir, JibY = jibY, Length = length,
                    CounterLength = Mathf.Clamp(Mathf.Min(length * 0.32f, ownDepth - 4.5f - 3f), 0f, 14f)
                };
                int jibSpot = AddSpot(new Spot
                {
                    Kind = SpotKind.Rim, Y = jibY, Center = (foot + tip) * 0.5f + Vector3.up * (jibY - m.TopY),
                    Rect = jibRect, Label = "crane jib " + m.Name + "->" + n.Name
                });
                crane.Spot = jibSpot;
                int roof = RoofSpot(m);
                // Climbing up costs the mast height. Going back down costs mast times LonelyLedge.
                Edge(roof, jibSpot, EdgeKind.Climb, mast, false);
                Edge(jibSpot, roof, EdgeKind.Climb, mast * LonelyLedge, false);
                _p.Cranes.Add(crane);
                // A jib more than 7 above the target roof gets a vine from 2 short of the tip down
                // to that roof.
                if (jibY - n.TopY > 7f)
                {
                    Vector3 hang = tip - dir * 2f;
                    hang.y = jibY - LonelyLedge;
                    StringVine(hang, new Vector3(hang.x, n.TopY + 0.05f, hang.z), jibSpot, RoofSpot(n), true, rng, 0.02f);
                }
                int after = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
                // Undoes the crane when it makes a route shorter than allowed. The crane list is
                // cleared separately after Restore.
                if (after >= 0 && after < keep)
                {
                    Restore(state);
                    _p.Cranes.Remove(crane);
                    continue;
                }
                _p.Notes.Add(string.Format("crane on {0} reaching over {1}: jib {2:F0} long at y {3:F0} (mast {4:F1} above the roof)", m.Name, n.Name, length, jibY, mast));
                // Returns after the first crane kept, so one call adds at most one crane.
                return true;
            }
            return false;
        }

        // A toppled tower lying in a street between the block rows, just above the water.
        private bool TrySunkenTower(Rng rng, int threshold)
        {
            // Gets the Z spans of ground-level buildings, sorted by their start.
            var spans = _p.Buildings.Where(b => b.Below == null).Select(b => new Vector2(b.Z0, b.Z1)).OrderBy(v => v.x).ToList();
            var streets = new List<Vector2>();
            float edge = _fieldZ0;
            foreach (var span in spans)
            {
                // A street is a gap of more than 11 between merged spans. The gap before the first
                // building is skipped, because edge has not yet moved off _fieldZ0.
                if (span.x > edge + 11f && edge > _fieldZ0 + 1f) streets.Add(new Vector2(edge, span.x));
                edge = Mathf.Max(edge, span.y);
            }
            if (streets.Count == 0) return false;

            // Picks the widest street, with up to 4 of random jitter.
            Vector2 street = streets.OrderByDescending(g => g.y - g.x + rng.Range(0f, 4f)).First();
            float room = street.y - street.x;
            // For example, a 25 gap gives 14, and a 15 gap gives 12.8. The clamp keeps narrow gaps
            // at 8.5 or more, and the check below rejects a tower that would leave under 1 per
            // side.
            float width = room >= 21f ? room - 11f : Mathf.Clamp(room - 2.2f, 8.5f, 16f);
            if (width < 8.5f || width > room - 2f) return false;
            float length = rng.Range(55f, 105f);
            float x0 = _xMin + 10f;
            float x1 = _xMax - 10f;
            // The tower keeps 10 clear of each field end and shrinks if the field is shorter.
            if (x1 - x0 < length) length = x1 - x0;
            float start = rng.Range(x0, x1 - length);
            float z = (street.x + street.y) * 0.5f + rng.Range(-0.3f, 0.3f);
            // One end rests 1.3 to 2.6 above the flood and the other 0.3 to 1.1. flip picks which
            // end is high.
            float highY = _flood + rng.Range(1.3f, 2.6f);
            float lowY = _flood + rng.Range(0.3f, 1.1f);
            bool flip = rng.Chance(0.5f);
            var tower = new SunkenTower
            {
                A = new Vector3(flip ? start + length : start, highY, z),
                B = new Vector3(flip ? start : start + length, lowY, z),
                Width = width,
                Roll = rng.Range(-4f, 4f)
            };
            var state = Snapshot();
            int spot = AddSpot(new Spot
            {
                Kind = SpotKind.Rim, Building = -4, Y = (highY + lowY) * 0.5f, Center = (tower.A + tower.B) * 0.5f,
                Rect = Rect.MinMaxRect(start, z - width * 0.5f, start + length, z + width * 0.5f), Label = "sunken tower"
            });
            tower.Spot = spot;
            // The tower is reached by walking from the water spot.
            Edge(spot, _p.WaterSpot, EdgeKind.Walk, 0f, true);
            _p.Sunken.Add(tower);
            int after = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
            // Compared with the threshold only, unlike cranes, which also compare with the current
            // count.
            if (after >= 0 && after < threshold)
            {
                Restore(state);
                _p.Sunken.Remove(tower);
                return false;
            }
            _p.Notes.Add(string.Format("sunken tower in the street at z {0:F0}: {1:F0} long, {2:F1} wide", z, length, width));
            return true;
        }
    }
}
