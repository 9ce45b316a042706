/*
 * Plans the inside of each building: it opens floors that have at least MinWindows street-facing
 * window bays, sometimes shrinks a floor to a room along one face, and links floors with stairs,
 * holes and shafts. It also gives the top floor a way up and adds niches and ledges to floors with
 * few tall neighbours. Each placed link records floor nodes through FloorSpot or RoofSpot and
 * joins them with Edge. Stairs, holes and shafts keep apart by testing their footprints through
 * ClearInside. FitRoomsToEntries widens recorded rooms so every door, balcony, stair, hole and
 * shaft reaching a floor lies inside its room. The _rate, _lonely and roof-access counters tally
 * how many candidates pass each check.
 */
using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen
{
    public sealed partial class Planner
    {
        private const int MinWindows = 3;
        private const float FloorChance = 0.36f;
        private const float RoomChance = 0.85f;
        private const float StairChance = 0.69f;
        private const float LonelyLedge = 0.4f;
        private const float LonelyNiche = 0.25f;
        private int _bridgesCut;
        private const int ShaftMinFloors = 3;
        private const int ShaftMaxFloors = 5;
        private const int ShaftTarget = 18;
        private const int ShaftsPerBuilding = 3;
        private const float LedgeKeep = 1.45f;
        private readonly GenSettings _s;
        private readonly ulong _seed;
        private readonly float _l;
        private readonly float _h;
        private readonly float _xMin;
        private readonly float _xMax;
        private readonly float _flood;
        private readonly float _bed;
        private readonly float _ground;
        private readonly float _plateau;
        private readonly float _zStartWall;
        private readonly float _zWall;
        private readonly float _lip;
        private const float GroundBelowFlood = 6.5f;
        private readonly SlotEnds _ends;
        private Vector3 _landing;
        private float _fieldZ0;
        private float _fieldZ1;
        private float _backZ;
        private Building _entry;
        private int _entryFace;
        private Vector3Int _entryOpening;
        private Building _startWall;
        private Building _backWall;
        private int _chainTransfers;
        public const float WaterLock = 40f;
        private const float WallClearance = 8f;
        public static System.Action<string> Trace;
        private const float MinTowerGap = 7.25f;
        private const float HarbourWater = 13f;
        public const float TruckWidth = 3.6f;
        public const float SignWidth = 4.6f;
        private const float JumpMax = 3.5f;
        private const float DeadEndDepth = 1f;
        private const float MaxSkew = 35f;
        private int _crowded;
        private const float FinaleApart = 40f;
        private const float UnderCliff = 3f;
        private Building _finaleB;

        // Towers close by that reach above this floor of b.
        private int Neighbours(Building b, int k)
        {
            float y = b.FloorY(k);
            int root = RootOf(b.Id);
            int n = 0;
            // First throws when no building has the root id, so RootOf must return an id that is
            // present in _p.Buildings.
            Building home = _p.Buildings.First(x => x.Id == root);
            // Counts only non-pseudo towers with no Below, other than b's own root, whose top tier
            // ends at least 2 above the floor and whose footprint is within 30 of the root's
            // footprint. With the floor at y 20, a tower topping out at 21.9 is not counted, but
            // one at 22 is.
            foreach (var g in _p.Buildings)
                if (!g.IsPseudo && g.Below == null && g.Id != root && TopTier(g).TopY >= y + 2f && Graph.RectGap(home.Footprint, g.Footprint) < 30f)
                    n++;
            return n;
        }

        /// <summary>
        /// Gives floors with at most one tall neighbour a chance of a niche and, in a separate
        /// pass, a ledge, so isolated towers still offer holds.
        /// </summary>
        private void AddLonelyHolds(Building b, Rng rng)
        {
            if (b.IsPseudo) return;
            // The first candidate floor is the higher of FirstFloor + 1 and the rounded-up (flood
            // + 2 - BaseY) / 5.51. With flood 10 and BaseY 0, 12 / 5.51 = 2.18 becomes floor 3.
            int k0 = Mathf.Max(b.FirstFloor + 1, Mathf.CeilToInt((_flood + 2f - b.BaseY) / 5.51f));
            var open = new List<(int k, float f)>();
            for (int k = k0; k < b.Floors; k++)
            {
                int nb = Neighbours(b, k);
                // A floor with no neighbours keeps the full chance (weight 1), and one with a
                // single neighbour gets half (0.5).
                if (nb <= 1) open.Add((k, nb == 0 ? 1f : 0.5f));
            }
            // _lonely[0] counts candidate floors, _lonely[1] counts niches made and _lonely[2]
            // counts ledge passes that added at least one ledge.
            _lonely[0] += open.Count;
            foreach (var (k, f) in open)
            {
                // The niche chance is 0.25 on a floor with no neighbours and 0.125 on a floor with
                // one.
                if (!rng.Chance(LonelyNiche * f)) continue;
                int face = rng.Range(0, 4);
                int span = rng.Chance(0.6f) ? 1 : 2;
                // The niche covers one bay (60%) or two. The upper bound is kept at least 1 so a
                // face with fewer bays than the span still yields bay 0.
                int bay = rng.Range(0, Mathf.Max(1, b.Bays(face) - span + 1));
                float a0 = b.BayCenter(face, bay) - b.BayWidth(face) * 0.5f;
                float a1 = a0 + span * b.BayWidth(face);
                // a0..a1 is the along-face extent of the chosen bays. A ledge on this face at
                // floor k or k+1 that overlaps it rules the niche out.
                bool clear = !b.Ledges.Any(l => l.Face == face && (l.Floor == k || l.Floor == k + 1) && l.A0 < a1 && l.A1 > a0);
                if (clear && TryNiche(b, face, bay, bay + span - 1, k, rng) >= 0) _lonely[1]++;
            }
            foreach (var (k, f) in open)
            {
                if (!rng.Chance(LonelyLedge * f)) continue;
                int face = rng.Range(0, 4);
                int before = b.Ledges.Count;
                // Even faces run along X and odd faces along Z. Ends are inset 0.3 so a ledge
                // never reaches the corner.
                float lo = (face % 2 == 0 ? b.X0 : b.Z0) + 0.3f, hi = (face % 2 == 0 ? b.X1 : b.Z1) - 0.3f;
                // 35% of ledges are short (3 to 6); the rest run from 8 up to the face length less
                // 1, with at least 9 as the upper limit. The result is capped at the usable span
                // hi - lo.
                float w = Mathf.Min(rng.Chance(0.35f) ? rng.Range(3f, 6f) : rng.Range(8f, Mathf.Max(9f, b.FaceLength(face) - 1f)), hi - lo);
                float a0 = rng.Range(lo, hi - w);
                LedgeRun(b, face, k, a0, a0 + w, rng);
                // LedgeRun may add nothing, so success is judged by the ledge count growing.
                if (b.Ledges.Count > before) _lonely[2]++;
            }
        }

        /// <summary>
        /// Every room is recorded, but a door, a balcony, a stair, a hole or a
        /// shaft can reach into it. Each entry adds the part of the floor it
        /// needs: a strip across the opening's bay (two bays for a balcony), the
        /// grown stair well or hole below it, and any shaft the room touches.
        /// Only grows, never outgrows its own building; a room that comes out
        /// close to the whole floor is made a whole floor.
        /// </summary>
        private void FitRoomsToEntries()
        {
            int grown = 0, dropped = 0;
            // The keys are copied first because the loop removes and replaces entries in b.Rooms.
            foreach (var b in _p.Buildings) if (!b.IsPseudo) foreach (int k in b.Rooms.Keys.ToList())
            {
                // old keeps the room as it was; edge is the union that grows as each entry is
                // taken.
                UnityEngine.Rect old = b.Rooms[k], edge = old;
                float y = b.FloorY(k);
                void Take(Rect r) => edge = Rect.MinMaxRect(Mathf.Min(edge.xMin, r.xMin), Mathf.Min(edge.yMin, r.yMin),
                    Mathf.Max(edge.xMax, r.xMax), Mathf.Max(edge.yMax, r.yMax));
                // Builds a 5-deep strip behind bays bay0..bay1 of face x. With X0 10 and bay width
                // 4, bays 2..2 give the along-face range 18 to 22.
                Rect Strip(int x, int bay0, int bay1)
                {
                    float a = (x % 2 == 0 ? b.X0 : b.Z0) + bay0 * b.BayWidth(x);
                    float e = (x % 2 == 0 ? b.X0 : b.Z0) + (bay1 + 1) * b.BayWidth(x);
                    Vector3 p = b.FacePoint(x, a, y, 0f), q = b.FacePoint(x, e, y, -5f);
                    return Rect.MinMaxRect(Mathf.Min(p.x, q.x), Mathf.Min(p.z, q.z), Mathf.Max(p.x, q.x), Mathf.Max(p.z, q.z));
                }
                // A door only widens the room when the point 1 inside behind its bay centre is not
                // already in the room.
                foreach (var o in b.Openings) if (o.z == k && !InRoomAt(old, b.FacePoint(o.x, b.BayCenter(o.x, o.y), y, -1f)))
                    Take(Strip(o.x, o.y, o.y));
                foreach (var ba in b.Balconies) if (ba.z == k)
                    Take(Strip(ba.x, ba.y, Mathf.Min(ba.y + 1, b.Bays(ba.x) - 1)));
                // Stairs and holes starting on the floor below arrive on floor k, so their grown
                // well or hole must lie in this room.
                foreach (var s in b.Stairs) if (s.Floor + 1 == k) Take(Grow(s.Well, 1.5f));
                foreach (var h in b.Holes) if (h.x + 1 == k) Take(Grow(b.HoleRect(h.y), 1.2f));
                for (int f = 0; f < 4; f++) foreach (var sh in b.Shafts)
                    if (k >= sh.From && k <= sh.To)
                    {
                        UnityEngine.Rect rr = Grow(UnityEngine.Rect.MinMaxRect(sh.X0, sh.Z0, sh.X1, sh.Z1), 0.6f);
                        // A shaft spanning this floor is taken when the room, padded by 0.5,
                        // touches it but does not already cover it. Because edge grows as entries
                        // are taken, later checks see the larger room.
                        if (Grow(edge, 0.5f).Overlaps(rr) && !Covers(edge, rr)) Take(rr);
                    }
                // Clamps the union to the building footprint, so a strip reaching past a face
                // cannot push the room outside.
                edge = Rect.MinMaxRect(Mathf.Max(edge.xMin, b.X0), Mathf.Max(edge.yMin, b.Z0),
                    Mathf.Min(edge.xMax, b.X1), Mathf.Min(edge.yMax, b.Z1));
                // This exact comparison skips rooms that no entry changed.
                if (edge == old) continue;
                // At 70% or more of the footprint the record is removed. On a 20 by 20 building
                // that threshold is 280.
                if (edge.width * edge.height >= 0.7f * b.W * b.D) { b.Rooms.Remove(k); dropped++; }
                else { b.Rooms[k] = edge; grown++; }
            }
            _p.Notes.Add($"rooms fitted to their entries: {grown} grown, {dropped} made whole floors");
        }
        private static bool InRoomAt(Rect room, Vector3 inside) => room.Contains(new Vector2(inside.x, inside.z));
        /// <summary>
        /// The 0.01 slack keeps float rounding at shared edges from counting as not covered.
        /// </summary>
        private static bool Covers(Rect outer, Rect inner) => inner.xMin >= outer.xMin - 0.01f &&
            inner.xMax <= outer.xMax + 0.01f && inner.yMin >= outer.yMin - 0.01f && inner.yMax <= outer.yMax + 0.01f;

        /// <summary>
        /// Opens closed floors from LockFloor upward. _rate[0] counts candidates, _rate[1] counts
        /// those passing FloorChance, and _rate[2] counts floors actually opened.
        /// </summary>
        private void AddFloors(Building b, Rng rng)
        {
            if (b.IsPseudo) return;
            for (int k = LockFloor(b); k < b.Floors; k++)
            {
                if (b.OpenFloors.Contains(k)) continue;
                _rate[0]++;
                if (!rng.Chance(FloorChance)) continue;
                _rate[1]++;
                // Up to four room shapes are tried; the first that still leaves MinWindows window
                // bays is kept.
                if (rng.Chance(RoomChance))
                    for (int tries = 0; tries < 4; tries++)
                    {
                        if (!TryRoom(b, k, rng, out var area)) continue;
                        b.Rooms[k] = area;
                        if (WindowCandidates(b, k).Count >= MinWindows) break;
                        b.Rooms.Remove(k); // a room with too few windows to enter by ends up looking closed in
                    }
                var free = WindowCandidates(b, k);
                // If a room is still recorded but leaves too few windows, it is dropped and the
                // whole floor is checked again.
                if (free.Count < MinWindows && b.Rooms.Remove(k)) free = WindowCandidates(b, k);
                if (free.Count < MinWindows) continue;
                _rate[2]++;
                // The floor node is registered before windows are opened on it.
                FloorSpot(b, k);
                OpenWindows(b, k, free, rng);
            }
        }

        /// <summary>
        /// Proposes a room against one face, spanning 2 to 5 of its bays but never all of them,
        /// with a depth from 6 up to 12 or 0.6 of len, whichever is smaller. The len of 10 or more
        /// guarantees that upper limit is at least 6.
        /// </summary>
        private bool TryRoom(Building b, int k, Rng rng, out Rect area)
        {
            area = default;
            int face = rng.Range(0, 4);
            int bays = b.Bays(face);
            float bay = b.BayWidth(face);
            // lo is the along-face start; len is the building size across the face, which bounds
            // the depth.
            float lo = face % 2 == 0 ? b.X0 : b.Z0, len = face % 2 == 0 ? b.D : b.W;
            if (bays < 3 || len < 10f) return false;
            int span = rng.Range(2, Mathf.Min(bays, 5) + 1);
            if (span >= bays) return false;
            int start = rng.Range(0, bays - span + 1);
            // With bay width 4, span 3 and start 1 on a face starting at 0, the room runs from 4
            // to 16 along the face.
            float andt = lo + start * bay, and = andt + span * bay;
            float depth = rng.Range(6f, Mathf.Min(12f, len * 0.6f));
            // Faces 0 and 2 put the room against the Z0 and Z1 sides, face 1 against X1 and face 3
            // against X0.
            switch (face)
            {
                case 0: area = Rect.MinMaxRect(andt, b.Z0, and, b.Z0 + depth); break;
                case 2: area = Rect.MinMaxRect(andt, b.Z1 - depth, and, b.Z1); break;
                case 1: area = Rect.MinMaxRect(b.X1 - depth, andt, b.X1, and); break;
                default: area = Rect.MinMaxRect(b.X0, andt, b.X0 + depth, and); break;
            }
            foreach (var s in b.Shafts) // shafts keep to themselves, rooms included
                if (k >= s.From && k <= s.To && Rect.MinMaxRect(s.X0 - 0.5f, s.Z0 - 0.5f, s.X1 + 0.5f, s.Z1 + 0.5f).Overlaps(area))
                    return false;
            return true;
        }

        // Spots where a window would look out on a street, not into the wall of
        // another building. Three of them count as "reachable": a floor with
        // fewer to look out of ends up looking closed in.
        private List<(int f, int bay)> WindowCandidates(Building b, int k)
        {
            var free = new List<(int f, int bay)>();
            Rect inside = b.Area(k);
            // Window points are tested 1.5 above the floor.
            float wy = b.FloorY(k) + 1.5f;
            for (int face = 0; face < 4; face++)
                for (int bay = 0; bay < b.Bays(face); bay++)
                {
                    if (b.HasOpening(face, bay, k) || Blocked(b, face, bay, k)) continue;
                    float c = b.BayCenter(face, bay), hw = b.BayWidth(face) * 0.5f;
                    Vector3 inP = b.FacePoint(face, c, wy, -1f);
                    // The bay centre 1 inside the face must fall in the floor's area, which is the
                    // room when one is recorded.
                    if (!inside.Contains(new Vector2(inP.x, inP.z))) continue;
                    // Both bay edges, inset 0.2, must also be inside, so a window never straddles
                    // a room boundary.
                    if (!inside.Contains(new Vector2(b.FacePoint(face, c - hw + 0.2f, wy, -1f).x, b.FacePoint(face, c - hw + 0.2f, wy, -1f).z))
                        || !inside.Contains(new Vector2(b.FacePoint(face, c + hw - 0.2f, wy, -1f).x, b.FacePoint(face, c + hw - 0.2f, wy, -1f).z))) continue;
                    if (b.Balconies.Any(o => o.z == k && o.x == face && Mathf.Abs(bay - o.y) <= 1)) continue; // balconies own their own bays
                    // Ledges at this floor or the next one that overlap the bay also block it.
                    if (b.Ledges.Any(l => l.Face == face && (l.Floor == k || l.Floor == k + 1) && l.A0 < c + hw && l.A1 > c - hw)) continue;
                    Vector3 outP = b.FacePoint(face, c, wy, 1.2f);
                    if (Inside(outP, b)) continue; // another building starts here, not a street
                    free.Add((face, bay));
                }
            return free;
        }

        private bool Inside(Vector3 p, Building except)
        {
            // Tests real and pseudo buildings, excluding except both by reference and by Id. Each
            // box is padded by 1 horizontally and spans from BaseY - 1 to TopY + 2.
            foreach (var b in _p.Buildings.Concat(_pseudo)) if (b != except && b.Id != except.Id &&
                p.x > b.X0 - 1f && p.x < b.X1 + 1f && p.z > b.Z0 - 1f && p.z < b.Z1 + 1f &&
                p.y > b.BaseY - 1f && p.y < b.TopY + 2f) return true;
            return false;
        }

        /// <summary>
        /// Opens windows until floor k has MinWindows openings, counting ones it already has. It
        /// returns how many it opened; a floor with one opening gets at most two more.
        /// </summary>
        private int OpenWindows(Building b, int k, List<(int f, int bay)> free, Rng rng)
        {
            int have = b.Openings.Count(o => o.z == k);
            int bought = 0;
            // Fisher–Yates shuffle of the caller's list, done in place.
            for (int i = free.Count - 1; i > 0; i--) { int j = rng.Range(0, i + 1); (free[i], free[j]) = (free[j], free[i]); }
            // The first pass skips bays next to an opening on the same face, to spread windows
            // out. The second pass fills any remaining gap without that rule.
            foreach (bool spaced in new[] { true, false }) foreach (var (f, bay) in free)
            {
                // This break ends only the inner loop; the second pass then stops at its first bay
                // for the same reason.
                if (have >= MinWindows) break;
                if (b.HasOpening(f, bay, k)) continue;
                if (spaced && (b.HasOpening(f, bay - 1, k) || b.HasOpening(f, bay + 1, k))) continue;
                b.Open(f, bay, k);
                have++;
                bought++;
            }
            return bought;
        }

        private void EnoughWindows(Building b, Rng rng)
        {
            // Walks a snapshot of OpenFloors and tops up any floor from LockFloor upward that has
            // fewer than MinWindows openings.
            foreach (int k in b.OpenFloors.ToList())
            {
                if (k < LockFloor(b) || k >= b.Floors) continue;
                if (b.Openings.Count(o => o.z == k) >= MinWindows) continue;
                OpenWindows(b, k, WindowCandidates(b, k), rng);
            }
        }

        private bool ClearInside(Building b, int k, Rect r)
        {
            // A shaft also blocks the floor just below its start (k + 1 >= From), with 2 of
            // padding.
            foreach (var s in b.Shafts)
                if (k + 1 >= s.From && k <= s.To && Rect.MinMaxRect(s.X0 - 2f, s.Z0 - 2f,
                    s.X1 + 2f, s.Z1 + 2f).Overlaps(r)) return false;
            foreach (var s in b.Stairs)
                if (Mathf.Abs(s.Floor - k) <= 1 && Grow(s.Well, 1.5f).Overlaps(r)) return false;
            foreach (var h in b.Holes)
                if (Mathf.Abs(h.x - k) <= 1 && Grow(b.HoleRect(h.y), 1.5f).Overlaps(r)) return false;
            return true;
        }

        private static Rect Grow(Rect r, float m) => Rect.MinMaxRect(r.xMin - m, r.yMin - m, r.xMax + m, r.yMax + m);
        private static bool Within(Rect outer, Rect inner, float margin) => inner.xMin >= outer.xMin + margin &&
            inner.xMax <= outer.xMax - margin && inner.yMin >= outer.yMin + margin && inner.yMax <= outer.yMax - margin;

        /// <summary>
        /// Tries to link each open floor to the next one up, stopping below the top floor. _rate[3]
        /// counts candidates, _rate[4] upper floors opened for a link and _rate[5] overlaps big
        /// enough.
        /// </summary>
        private void AddStairsAndHoles(Building b, Rng rng)
        {
            if (b.IsPseudo) return;
            for (int k = b.FirstFloor + 1; k + 1 < b.Floors; k++)
            {
                if (!b.OpenFloors.Contains(k)) continue;
                bool upOpen = b.OpenFloors.Contains(k + 1);
                // A closed floor above is skipped only when it lies under LockFloor; otherwise it
                // may be opened below.
                if (!upOpen && k + 1 < LockFloor(b)) continue;
                _rate[3]++;
                if (!rng.Chance(StairChance)) continue;
                // No floor above yet? It gets one now: going up has to lead somewhere.
                if (!upOpen)
                {
                    var free = WindowCandidates(b, k + 1);
                    if (free.Count < MinWindows) continue;
                    FloorSpot(b, k + 1);
                    OpenWindows(b, k + 1, free, rng);
                    _rate[4]++;
                }
                // The link must fit where both floors' areas overlap. Disjoint areas give a
                // negative size, which the 6 by 6 test rejects.
                Rect lower = Intersect(b.Area(k), b.Area(k + 1));
                if (lower.width < 6f || lower.height < 6f) continue;
                _rate[5]++;
                // The kind follows what the floor below already has (a stair or a
                // hole); only when it has neither is the other kind tried as well.
                bool stair = StairKind(b, k) ?? rng.Chance(0.15f);
                bool placed = stair ? TryStair(b, k, lower, rng) : TryHole(b, k, lower, rng);
                if (!placed && StairKind(b, k) == null) { stair = !stair; placed = stair ? TryStair(b, k, lower, rng) : TryHole(b, k, lower, rng); }
                // Slots 6 and 7 count placed stairs and holes, and slots 8 and 9 count failures.
                // After a swap, stair describes the second kind tried.
                _rate[placed ? (stair ? 6 : 7) : (stair ? 8 : 9)]++;
            }
        }

        // What the floor below already was: a stairwell to come up from, or a
        // hole to climb into. Null when neither came to it.
        private static bool? StairKind(Building b, int k)
        {
            if (b.Stairs.Any(s => s.Floor == k - 1)) return true;
            if (b.Holes.Any(h => h.x == k - 1)) return false;
            return null;
        }

        private static Rect Intersect(Rect a, Rect b) => Rect.MinMaxRect(
            Mathf.Max(a.xMin, b.xMin), Mathf.Max(a.yMin, b.yMin), Mathf.Min(a.xMax, b.xMax), Mathf.Min(a.yMax, b.yMax));

        private int Above(Building b, int k) => k + 1 < b.Floors ? FloorSpot(b, k + 1) : RoofSpot(b);

        /// <summary>
        /// Makes up to 10 random attempts at a 1.9 by 7.5 well, turned by direction. Success adds a
        /// two-way Walk edge of cost 0.5 from floor k to the spot above.
        /// </summary>
        private bool TryStair(Building b, int k, Rect area, Rng rng)
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
                int dir = rng.Range(0, 4);
                bool alongX = dir % 2 == 0;
                float w = alongX ? 1.9f : 7.5f;
                float h = alongX ? 7.5f : 1.9f;
                float x = rng.Range(area.xMin + 1.6f, area.xMax - 1.6f - w);
                float z = rng.Range(area.yMin + 1.6f, area.yMax - 1.6f - h);
                var well = new Rect(x, z, w, h);
                // This rejects wells too close to the area edge. That happens when the area is too
                // small for the random range to stay inside it.
                if (!Within(area, well, 1.5f)) continue;
                if (!ClearInside(b, k, well)) continue;
                // The roof-gap test applies only to the top floor, where the spot above is the
                // roof.
                if (k + 1 >= b.Floors && b.RoofGaps.Count > 0 && RoofGapNear(b, well)) continue; // don't walk into the void
                b.Stairs.Add(new Stair { Floor = k, Well = well, Dir = dir });
                Edge(FloorSpot(b, k), Above(b, k), EdgeKind.Walk, 0.5f, both: true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts at a random face and tries all four. The footprint checked is the hole extended
        /// 2.6 toward lower Z. Success adds a two-way Hole edge of cost 5.51.
        /// </summary>
        private bool TryHole(Building b, int k, Rect area, Rng rng)
        {
            int face = rng.Range(0, 4);
            for (int rot = 0; rot < 4; rot++)
            {
                int f = (face + rot) % 4;
                Rect hole = b.HoleRect(f);
                var foot = Rect.MinMaxRect(hole.xMin, hole.yMin - 2.6f, hole.xMax, hole.yMax);
                if (!Within(area, foot, 1.2f)) continue;
                if (!ClearInside(b, k, foot)) continue;
                if (k + 1 >= b.Floors && b.RoofGaps.Count > 0 && RoofGapNear(b, hole)) continue;
                b.Holes.Add(new Vector2Int(k, f));
                Edge(FloorSpot(b, k), Above(b, k), EdgeKind.Hole, 5.51f, both: true);
                return true;
            }
            return false;
        }

        private static bool RoofGapNear(Building b, Rect r)
        {
            foreach (var g in b.RoofGaps)
            {
                // Each gap is located at its bay centre, 2 inside the face. A link whose rect,
                // grown by 4, contains that point is refused.
                Vector3 p = b.FacePoint(g.x, b.BayCenter(g.x, g.y), 0f, -2f);
                if (Grow(r, 4f).Contains(new Vector2(p.x, p.z))) return true;
            }
            return false;
        }

        private int _roofAccess, _roofAccessMissed;

        /// <summary>
        /// Gives the top floor a stair or hole to the roof. End buildings always try; others try
        /// with a chance of 0.8. It is skipped when the top floor already has either kind.
        /// </summary>
        private void AddRoofAccess(Building b, Rng rng)
        {
            if (b.IsPseudo || b.Broken) return;
            int k = b.Floors - 1;
            if (k <= b.FirstFloor || k < LockFloor(b)) return;
            if (!IsEnd(b) && !rng.Chance(0.8f)) return;
            if (b.Stairs.Any(s => s.Floor == k) || b.Holes.Any(h => h.x == k)) return;
            bool freshTop = false;
            if (!b.OpenFloors.Contains(k))
            {
                var free = WindowCandidates(b, k);
                if (free.Count < MinWindows) return;
                FloorSpot(b, k);
                OpenWindows(b, k, free, rng);
                freshTop = true;
            }
            Rect area = b.Area(k);
            if (area.width < 6f || area.height < 6f) return;
            // The kind follows the floor below. When there is none, a coin flip picks which kind
            // to try first, and || falls back to the other.
            bool placed = StairKind(b, k) switch { true => TryStair(b, k, area, rng), false => TryHole(b, k, area, rng), _ => rng.Chance(0.5f) ? TryStair(b, k, area, rng) || TryHole(b, k, area, rng) : TryHole(b, k, area, rng) || TryStair(b, k, area, rng) };
            if (placed) _roofAccess++;
            else if (freshTop) _roofAccessMissed++;
        }

        /// <summary>
        /// Adds at most one shaft, and only to buildings at least 28 by 28. It starts on a roomless
        /// open floor and rises to the next floors, capped at the top floor.
        /// </summary>
        private void AddShaft(Building b, Rng rng)
        {
            if (b.IsPseudo || b.W < 28f || b.D < 28f || b.Shafts.Count > 0) return;
            var open = b.OpenFloors.Where(k => k >= LockFloor(b) && !b.Rooms.ContainsKey(k)).ToList();
            if (open.Count == 0) return;
            int from = open[rng.Range(0, open.Count)];
            int to = Mathf.Min(from + rng.Range(3, 6), b.Floors - 1);
            // The rise must be at least 3 floors. For example, from floor 4 with Floors 6, to is
            // capped at 5 and the shaft is dropped.
            if (to - from < 3 || b.Rooms.ContainsKey(to)) return;
            Shaft s = MakeShaft(b, from, to, rng);
            Rect area = Rect.MinMaxRect(s.X0, s.Z0, s.X1, s.Z1);
            // Every floor the shaft passes through must be clear of stairs and holes, and of any
            // room padded by 0.5.
            for (int k = from; k <= to; k++)
            {
                if (!ClearInside(b, k, area)) return;
                if (b.Rooms.TryGetValue(k, out var r) && Grow(area, 0.5f).Overlaps(r)) return;
            }
            if (!b.OpenFloors.Contains(to)) // the shaft cannot lead to a blind floor
            {
                var free = WindowCandidates(b, to);
                if (free.Count < MinWindows) return;
                FloorSpot(b, to);
                OpenWindows(b, to, free, rng);
            }
            b.Shafts.Add(s);
            // The edge costs 5.51 per floor climbed, so a shaft from floor 2 to floor 6 costs
            // 22.04.
            Edge(FloorSpot(b, from), FloorSpot(b, to), EdgeKind.Shaft, cost: (to - from) * 5.51f, both: true);
        }
    }
}
