/*
 * Adds ropes and crane chains to a building plan held entirely in lists, then finishes the plan
 * with bridge wear, bridge-end checks and a solvability report. Each vine is tested by StringVine,
 * which samples its sagging curve against the flood and the building boxes. When the two ends are
 * spots, it adds one vine edge each way. Crane chains run as trials: Snapshot records list counts,
 * a chain is strung, and Restore truncates everything back if the fewest-transfer route gets too
 * short. Finish must run after all links exist, because it wears the bridges, checks their ends
 * and then solves the route graph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen
{
    /// The city, planned in data (no scene objects).
    public sealed partial class Planner
    {
        /// <summary>
        /// True when the building's id is listed among the finale towers.
        /// </summary>
        bool IsEnd(Building b) => _p.FinaleTowers.Contains(b.Id);
        /// <summary>
        /// Highest usable top, kept 3 units under the plateau height.
        /// </summary>
        float MaxTop => _plateau - 3f;

        /// Strings from this building's spot-anchored ends to the other buildings.
        void VineAcross(Building b, Rng rng)
        {
            // Candidates are bottom buildings (Below is null), other than b and not an EndPair
            // with it, whose footprints lie strictly between 7 and 34 apart; one is chosen
            // uniformly.
            var options = _p.Buildings
                .Where(o => o.Below == null && !ReferenceEquals(o, b) && !EndPair(b, o))
                .Select(o => (o, gap: Graph.RectGap(b.Footprint, o.Footprint)))
                .Where(t => t.gap > 7f && t.gap < 34f)
                .ToList();
            if (options.Count == 0) return;
            var (other, gap) = options[rng.Range(0, options.Count)];
            // Both sides offer only ends at least 4 above the flood, facing the other building's
            // footprint.
            var ours = VineEnds(b, other.Footprint, _flood + 4f, rng);
            var theirs = VineEnds(other, b.Footprint, _flood + 4f, rng);
            if (ours.Count == 0 || theirs.Count == 0) return;
            var (sa, p) = ours[rng.Range(0, ours.Count)];
            // The target height wanders up to 21 either way from our end. Their ends must differ
            // from ours in height by less than the gap plus 8. The closest to the target wins,
            // after up to 6 of random jitter, so near ties are broken by chance.
            float want = p.y + rng.Range(-21f, 21f);
            var to = theirs
                .Where(t => Mathf.Abs(t.Item2.y - p.y) < gap + 8f)
                .OrderBy(t => Mathf.Abs(t.Item2.y - want) + rng.Range(0f, 6f))
                .Take(1)
                .ToList();
            if (to.Count == 0) return;
            StringVine(p, to[0].Item2, sa, to[0].Item1, rng.Chance(RopeAboveRoof), rng);
        }

        /// A vine from this building down onto a nearby stone.
        void VineDown(Building b, Rng rng)
        {
            // Logs and buses are never vine targets here; a stone qualifies when its centre is
            // more than 4 and less than 22 from the footprint.
            var near = _p.Stones
                .Where(st => st.Kind != StoneKind.Log && st.Kind != StoneKind.Bus)
                .Select(st => (st, dist: DistToRect(st.Rect.center, b.Footprint)))
                .Where(t => t.dist > 4f && t.dist < 22f)
                .ToList();
            if (near.Count == 0) return;
            var stone = near[rng.Range(0, near.Count)].st;
            // Ends must sit at least 6 above the stone's top and less than 60 above it.
            var ends = VineEnds(b, stone.Rect, stone.Top + 6f, rng).Where(t => t.Item2.y < stone.Top + 60f).ToList();
            if (ends.Count == 0) return;
            var (sa, p) = ends[rng.Range(0, ends.Count)];
            // The vine lands 0.15 below the stone's top at its centre, with a fixed shallow sag of
            // 0.05 of its length.
            var q = new Vector3(stone.Rect.center.x, stone.Top - 0.15f, stone.Rect.center.y);
            StringVine(p, q, sa, stone.Spot, false, rng, 0.05f);
        }

        /// A vine from this building to a tree on a square; it has no spot at the tree end.
        void VineToTree(Building b, Rng rng)
        {
            if (_p.Squares.Count == 0) return;
            var square = _p.Squares[rng.Range(0, _p.Squares.Count)];
            float dist = DistToRect(square.center, b.Footprint);
            // Only one square is tried; if it lies nearer than 9 or farther than 40, no vine is
            // made.
            if (dist < 9f || dist > 40f) return;
            float y = _flood + rng.Range(8f, 18f);
            var trunk = Rect.MinMaxRect(square.center.x - 1f, square.center.y - 1f, square.center.x + 1f, square.center.y + 1f);
            var ends = VineEnds(b, trunk, y + 3f, rng);
            if (ends.Count == 0) return;
            var (sa, p) = ends[rng.Range(0, ends.Count)];
            Vector2 dir = (new Vector2(p.x, p.z) - square.center).normalized;
            // The tree end sits 1.4 out from the square's centre, on the side facing the building
            // end, just outside the 2 by 2 trunk rectangle.
            var q = new Vector3(square.center.x + dir.x * 1.4f, y, square.center.y + dir.y * 1.4f);
            // A tree end passes spot -1, so StringVine adds no edges. On success the vine it just
            // appended is the list's last one, which is the one flagged.
            if (StringVine(p, q, sa, -1, false, rng, 0.08f)) _p.Vines[_p.Vines.Count - 1].Tree = true;
        }

        /// One or two chains from each crane's jib down to a building or a stone. A chain that makes the
        /// route too short (fewer transfers than the floor) is taken back.
        void AddCraneChains(Rng rng)
        {
            // For example, 12 planned transfers give a floor of max(4, 7) = 7. If the route
            // already needs only 5, the floor drops to 5, so chains are judged only against the
            // current length. A negative result leaves the floor as it is.
            int floor = Mathf.Max(4, Mathf.RoundToInt(_chainTransfers * 0.6f));
            int now = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
            if (now >= 0) floor = Mathf.Min(floor, now);
            foreach (var cr in _p.Cranes)
            {
                for (int n = rng.Range(1, 3); n > 0; n--)
                {
                    // The snapshot must come before anything is added; Restore cuts lists back to
                    // these counts.
                    var before = Snapshot();
                    // The hook hangs from a point between 45% and 95% of the way along the jib.
                    Vector3 hook = cr.Mast + cr.Dir * cr.Length * rng.Range(0.45f, 0.95f);
                    hook.y = cr.JibY - LonelyLedge;
                    var hookRect = Rect.MinMaxRect(hook.x - 0.5f, hook.z - 0.5f, hook.x + 0.5f, hook.z + 0.5f);
                    if (rng.Chance(0.6f))
                    {
                        // A 60% chance picks a building end. Buildings on the crane's own stack
                        // are skipped by comparing roots. Ends must be within 26 of the hook and
                        // at least 3 below it.
                        var ends = _p.Buildings
                            .Where(o => o.Below == null && o.Id != RootOf(cr.Building)
                                && DistToRect(new Vector2(hook.x, hook.z), o.Footprint) < 26f)
                            .SelectMany(o => VineEnds(o, hookRect, _flood + 4f, rng))
                            .Where(t => t.Item2.y < hook.y - 3f)
                            .ToList();
                        // Skipping here adds nothing, so no restore is needed.
                        if (ends.Count == 0) continue;
                        var (sb, q) = ends[rng.Range(0, ends.Count)];
                        StringVine(hook, q, cr.Spot, sb, true, rng, 0.06f);
                    }
                    else
                    {
                        // Unlike vines, crane chains may drop onto buses; only logs are excluded.
                        var stones = _p.Stones
                            .Where(st => st.Kind != StoneKind.Log && DistToRect(new Vector2(hook.x, hook.z), st.Rect) < CraneRopeMax)
                            .ToList();
                        if (stones.Count == 0) continue;
                        var stone = stones[rng.Range(0, stones.Count)];
                        StringVine(hook, new Vector3(stone.Rect.center.x, stone.Top - 0.15f, stone.Rect.center.y), cr.Spot, stone.Spot, true, rng, 0.04f);
                    }
                    int after = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
                    // A chain that lets the route be done in fewer transfers than the floor is
                    // undone, along with everything added since the snapshot.
                    if (after >= 0 && after < floor) Restore(before);
                }
            }
        }

        /// Strings a vine (or chain) from p to q if its sag clears the flood and every building,
        /// and links the spots it joins both ways.
        bool StringVine(Vector3 p, Vector3 q, int sa, int sb, bool chain, Rng rng, float sag = -1f)
        {
            float len = Vector3.Distance(p, q);
            // Vines shorter than 6 or longer than 64 are refused, as are ones steeper than
            // VineSidewaysPerRise sideways per unit of rise.
            if (len < 6f || len > 64f) return false;
            Vector3 d = q - p;
            if (new Vector2(d.x, d.z).magnitude < VineSidewaysPerRise * Mathf.Abs(d.y)) return false;
            // Where there is no room the tie is refused: no rope.
            if (Crowded(p, q, out var far)) { if (far || !rng.Chance(0.06f)) { _crowded++; return false; } }
            // Without a given sag, the control point drops 12% to 22% of the length. Since the
            // curve passes halfway to the control point, a 20-long vine at 0.15 has hang -3 and
            // dips 1.5 below its chord in the middle.
            float hang = -len * (sag >= 0 ? sag : rng.Range(0.12f, 0.22f));
            var mid = (p + q) * 0.5f + Vector3.up * hang;
            // Fifteen points on the quadratic curve are sampled. The two nearest q are exempt from
            // the flood test, so a vine may dip low as it lands on a stone.
            for (int i = 1; i < 16; i++)
            {
                float t = i / 16f;
                var pt = (1 - t) * (1 - t) * p + 2 * (1 - t) * t * mid + t * t * q;
                if (pt.y < _flood + 0.2f && i < 14) return false;
                // Points within 1.3 of an end skip the building test, so the anchor's own wall
                // does not block its vine.
                if (Vector3.Distance(pt, p) < 1.3f || Vector3.Distance(pt, q) < 1.3f) continue;
                // Each building is a box padded 0.6 on every side, from 1 below its base to 0.5
                // above its top.
                foreach (var b in _p.Buildings)
                    if (pt.x > b.X0 - 0.6f && pt.x < b.X1 + 0.6f && pt.z > b.Z0 - 0.6f && pt.z < b.Z1 + 0.6f
                        && pt.y < b.TopY + 0.5f && pt.y > b.BaseY - 1f) return false;
            }
            _p.Vines.Add(new VinePlan { From = p, To = q, Hang = hang, Chain = chain, SpotA = sa, SpotB = sb });
            if (sb >= 0)
            {
                // Going up costs 0.45 per unit and going down 0.18. A spot 10 higher costs 4.5 to
                // reach and 1.8 to come back from.
                float rise = _p.Spots[sb].Y - _p.Spots[sa].Y;
                float climbC = 0.45f, descend = 0.18f;
                _p.Edges.Add(new PlanEdge { From = sa, To = sb, Kind = EdgeKind.Vine, Cost = rise > 0 ? rise * climbC : -rise * descend });
                _p.Edges.Add(new PlanEdge { From = sb, To = sa, Kind = EdgeKind.Vine, Cost = rise < 0 ? -rise * climbC : rise * descend });
            }
            return true;
        }

        /// The front line of big slabs is meant to be crossed by rope high in the air, not lowered to
        /// and climbed from below. Such vines and chains are taken out with their edges, and counted in a note.
        void NoBottomLinksAtTheFront()
        {
            float lockY = _flood + 40f;
            // Chains are cut when their lower end is more than 3 under the lock height and their
            // start lies beyond _backZ. Vines are cut when both ends are under the lock height.
            var cut = _p.Vines.Where(v => v.Chain ? v.To.y < lockY - 3f && v.From.z > _backZ : v.From.y < lockY && v.To.y < lockY).ToList();
            // Edges are matched by their spot pair in either direction, since StringVine added one
            // each way.
            foreach (var v in cut) { _p.Vines.Remove(v); _p.Edges.RemoveAll(e => e.Kind == EdgeKind.Vine && ((e.From == v.SpotA && e.To == v.SpotB) || (e.From == v.SpotB && e.To == v.SpotA))); }
            _p.Notes.Add($"front buildings: {cut.Count(v => !v.Chain)} vines and {cut.Count(v => v.Chain)} chains to the bottom taken out");
        }

        /// <summary>
        /// Follows Below down to the bottom of a stack. An unknown id is returned unchanged.
        /// </summary>
        int RootOf(int id)
        {
            var r = _p.Buildings.FirstOrDefault(x => x.Id == id);
            if (r == null) return id;
            while (r.Below != null) r = r.Below;
            return r.Id;
        }

        /// <summary>
        /// Counts and copies needed to undo a trial. Restore only truncates lists, so it is correct
        /// only if a trial appends to them and never removes from or reorders them. A count above
        /// the current size makes RemoveRange throw.
        /// </summary>
        sealed class State
        {
            public int Spots, Edges, Bridges, Vines;
            /// <summary>
            /// Per building: openings, balconies, open floors, niches and doors.
            /// </summary>
            public Dictionary<int, (int o, int b, int[] f, int n, int d)> Buildings;
            public int WaterEntries;
            public Dictionary<long, int> FloorSpots;
            public Dictionary<int, int> Ledges;
            /// <summary>
            /// Per building: holes, stairs, shafts and the keys of the rooms found so far.
            /// </summary>
            public Dictionary<int, (int h, int s, int sh, int[] r)> Inside;
            public Dictionary<int, int> FireStairs;
        }

        /// <summary>
        /// The floor-spot map, open floors and room keys are copied, because they change by
        /// insertion rather than by appending.
        /// </summary>
        State Snapshot() => new State
        {
            Spots = _p.Spots.Count, Edges = _p.Edges.Count, Bridges = _p.Bridges.Count, Vines = _p.Vines.Count,
            Buildings = _p.Buildings.ToDictionary(b => b.Id,
                b => (b.Openings.Count, b.Balconies.Count, b.OpenFloors.ToArray(), b.Niches.Count, b.Doors.Count)),
            WaterEntries = _waterEntries.Count,
            FloorSpots = new Dictionary<long, int>(_floorSpot),
            Ledges = _p.Buildings.ToDictionary(b => b.Id, b => b.Ledges.Count),
            Inside = _p.Buildings.ToDictionary(b => b.Id, b => (b.Holes.Count, b.Stairs.Count, b.Shafts.Count, b.Rooms.Keys.ToArray())),
            FireStairs = _p.Buildings.ToDictionary(b => b.Id, b => b.FireStairs.Count)
        };

        void Restore(State s)
        {
            _p.Spots.RemoveRange(s.Spots, _p.Spots.Count - s.Spots);
            _p.Edges.RemoveRange(s.Edges, _p.Edges.Count - s.Edges);
            _p.Bridges.RemoveRange(s.Bridges, _p.Bridges.Count - s.Bridges);
            _p.Vines.RemoveRange(s.Vines, _p.Vines.Count - s.Vines);
            // Buildings absent from the snapshot have no entry and are left untouched.
            foreach (var b in _p.Buildings)
                if (s.Buildings.TryGetValue(b.Id, out var o))
                {
                    b.Openings.RemoveRange(o.o, b.Openings.Count - o.o);
                    b.Balconies.RemoveRange(o.b, b.Balconies.Count - o.b);
                    b.Niches.RemoveRange(o.n, b.Niches.Count - o.n);
                    if (s.Ledges.TryGetValue(b.Id, out var ld)) b.Ledges.RemoveRange(ld, b.Ledges.Count - ld);
                    b.Doors.RemoveRange(o.d, b.Doors.Count - o.d);
                    // Open floors are rebuilt from the saved copy instead of being truncated.
                    b.OpenFloors.Clear();
                    foreach (int f in o.f) b.OpenFloors.Add(f);
                    // A floor a trial opened inside, and a room it found, belong to the trial that made them.
                    if (s.Inside.TryGetValue(b.Id, out var i))
                    {
                        b.Holes.RemoveRange(i.h, b.Holes.Count - i.h);
                        b.Stairs.RemoveRange(i.s, b.Stairs.Count - i.s);
                        b.Shafts.RemoveRange(i.sh, b.Shafts.Count - i.sh);
                        foreach (int z in b.Rooms.Keys.Except(i.r).ToList()) b.Rooms.Remove(z);
                    }
                    if (s.FireStairs.TryGetValue(b.Id, out var fs)) b.FireStairs.RemoveRange(fs, b.FireStairs.Count - fs);
                }
            // The floor-spot map is replaced wholesale, so any keys a trial added disappear.
            _floorSpot.Clear();
            foreach (var kv in s.FloorSpots) _floorSpot[kv.Key] = kv.Value;
            _waterEntries.RemoveRange(s.WaterEntries, _waterEntries.Count - s.WaterEntries);
        }

        /// Checks that every bridge end at a floor spot sits at one of that floor's openings, and notes
        /// the ends that do not, the dead ends, the low bridges in the back and the bridge lengths.
        void BridgeDoors()
        {
            int bays = 0, atWindow = 0;
            var oddEnds = new List<string>();
            foreach (var br in _p.Bridges)
            {
                var ends = new[] { (br.SpotA, br.From), (br.SpotB, br.To) };
                for (int k = 0; k < 2; k++)
                {
                    var (sid, p) = ends[k];
                    // Only ends at a valid floor spot are checked; ledge, stone and negative spots
                    // are skipped.
                    if (sid < 0 || sid >= _p.Spots.Count || _p.Spots[sid].Kind != SpotKind.Floor) continue;
                    var s = _p.Spots[sid];
                    var b = _p.Buildings.FirstOrDefault(o => o.Id == s.Building);
                    if (b == null) continue;
                    bays++;
                    // An end counts as at an opening when it is within half the bay width plus
                    // RopeAboveRoof of the face point of an opening on that floor.
                    bool any = b.Openings.Any(o => o.z == s.Floor
                        && Vector3.Distance(b.FacePoint(o.x, b.BayCenter(o.x, o.y), b.FloorY(o.z), 0), p) < b.BayWidth(o.x) * 0.5f + RopeAboveRoof);
                    // Only the first 6 misplaced ends are named in the note; all are counted.
                    if (!any) { atWindow++; if (oddEnds.Count < 6) oddEnds.Add($"{b.Name} floor {s.Floor} at {p}"); }
                }
            }
            // A bridge whose far end is a ledge spot is a dead end.
            int orphan = _p.Bridges.Count(br => br.SpotB >= 0 && br.SpotB < _p.Spots.Count && _p.Spots[br.SpotB].Kind == SpotKind.Ledge);
            // A bridge below the lock height in the back of the city.
            int back = _p.Bridges.Count(br => Mathf.Max(br.From.y, br.To.y) < _flood + 40f && (br.From.z + br.To.z) * 0.5f >= _backZ);
            _p.Notes.Add($"bridge ends at floors: {bays}, {atWindow} of them at a closed window; {orphan} dead ends " +
                $"(at a closed window, on a broken slab); {back} low in the back (under the lock height); " +
                $"lengths {Lengths()}" + (oddEnds.Count > 0 ? ": " + string.Join("; ", oddEnds) : ""));
            _p.Notes.Add(Variety());
        }

        /// Bridge lengths, counted in bands.
        string Lengths()
        {
            // For example, a bridge 27 long passes the 10 and 20 marks, stops at 35 with i = 2,
            // and is counted in the 20-35 band.
            int[] marks = { 10, 20, 35, 50, 70 };
            var count = new int[marks.Length + 1];
            foreach (var br in _p.Bridges)
            {
                float d = Vector3.Distance(br.From, br.To);
                int i = 0; while (i < marks.Length && d >= marks[i]) i++;
                count[i]++;
            }
            return $"<10: {count[0]}, 10-20: {count[1]}, 20-35: {count[2]}, 35-50: {count[3]}, 50-70: {count[4]}, 70+: {count[5]}";
        }

        /// How many scouts each bridge holds before it breaks.
        void WearBridges()
        {
            // The wear stream is seeded separately from the seed, so capacities do not depend on
            // how many draws the rest of planning used.
            var rng = Rng.For(_seed, "wear", 0);
            int holding = 0, surviving = 0;
            foreach (var br in _p.Bridges)
            {
                // 0: never breaks (always for the finale and the plateau). 1: holds one scout. 2: holds two.
                double r = rng.Value();
                // Apart from finale and plateau bridges, a draw below 0.25 gives 1 and a draw from
                // 0.25 to 0.375 gives 2. About a quarter of bridges hold one scout, an eighth hold
                // two, and the rest never break.
                br.Capacity = br.Finale || br.SpotB == _p.PlateauSpot || br.SpotA == _p.PlateauSpot ? 0 : r < 0.25 ? 1 : r < 0.375 ? 2 : 0;
                if (br.Capacity == 1) holding++;
                if (br.Capacity == 2) surviving++;
            }
            _p.Notes.Add($"bridge wear: {holding} hold one scout, {surviving} hold two, {_p.Bridges.Count - holding - surviving} never break");
        }

        void Finish()
        {
            // Finale links and room fitting must be in place before wear and the bridge-end
            // checks, since both read the final bridge list.
            LinkFinale();
            FitRoomsToEntries();
            WearBridges();
            BridgeDoors();
            // The graph built with the climb budget decides solvability. The graph built with the
            // shortcut budget is only used to detect shortcuts.
            var g = MakeGraph(_s.MaxClimb);
            var route = g.Route(_p.TerraceSpot, _p.PlateauSpot);
            int transfers = g.MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
            _p.MinTransfers = transfers;
            _p.Solvable = route.Count > 0;
            int cheap = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
            _p.Notes.Add(route.Count > 0
                ? $"solvable with climb budget {_s.MaxClimb}: route of {route.Count} spots, {transfers} transfers (with budget {_s.ShortcutBudget}: {cheap})"
                : $"NOT SOLVABLE with climb budget {_s.MaxClimb} (planned route had {_chainTransfers} transfers)");
            if (route.Count == 0)
            {
                // name the first stretch the pictured route cannot walk
                var reach = g.Reachable(_p.TerraceSpot, -1);
                // This walks the planned spots in order, using the old plan because it has not yet
                // been replaced, and reports the first one the terrace cannot reach.
                for (int i = 0; i < _p.SolutionSpots.Count; i++)
                {
                    int id = _p.SolutionSpots[i];
                    if (!reach[id])
                    {
                        var prev = i > 0 ? _p.Spots[_p.SolutionSpots[i - 1]] : null;
                        var cur = _p.Spots[id];
                        _p.Notes.Add($"first unreachable planned spot: '{cur.Label}' y {cur.Y:F1} after '{prev?.Label}' y {prev?.Y:F1}");
                        break;
                    }
                }
            }
            // For example, 10 planned transfers give max(4, 5) = 5. A shortcut route needing 4 or
            // fewer transfers is written out spot by spot.
            int acceptable = Mathf.Max(4, Mathf.RoundToInt(_chainTransfers * 0.5f));
            if (cheap >= 0 && cheap < acceptable)
            {
                var routeNow = MakeGraph(_s.ShortcutBudget).Route(_p.TerraceSpot, _p.PlateauSpot);
                _p.Notes.Add("SHORTCUT: " + string.Join(" > ", routeNow.Select(i => _p.Spots[i].Label)));
            }
            // The route found with the climb budget becomes the city's route.
            if (route.Count > 0) { _p.SolutionSpots.Clear(); _p.SolutionSpots.AddRange(route); }
        }
    }
}
