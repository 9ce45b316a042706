/*
 * Tallies a finished city plan into named counts and lists stairs, collapse holes and shaft doors
 * that arrive in shut floors. Building counts skip pseudo-buildings, but bridge, vine, stone,
 * crane and route counts read the whole plan. ShutArrivals and OutsideRoom are public checks, and
 * Count also folds their results in as counts. Room tests work in the ground plane, comparing the
 * x and z of a point or rect against a floor's room rect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LostCity.Gen
{
    public static class PlanStats
    {
        /// Openings on a floor that has a room whose face point lies outside
        /// that room.
        public static List<Vector3Int> OutsideRoom(Building b)
        {
            // o.z is the floor index, so openings on floors without a room are never reported.
            return b.Openings.Where(o =>
            {
                if (!b.Rooms.TryGetValue(o.z, out var room)) return false;
                return !InRoom(b, o, room);
            }).ToList();
        }

        static bool InRoom(Building b, Vector3Int o, Rect room)
        {
            // The point comes from face o.x, the bay centre for o.y and the floor's height. Only
            // its x and z are compared, because room rects lie in the ground plane.
            var p = b.FacePoint(o.x, b.BayCenter(o.x, o.y), b.FloorY(o.z), -1f);
            // Unity's Rect.Contains includes the min edges and excludes the max edges, so a point
            // exactly on a room's far edge counts as outside.
            return room.Contains(new Vector2(p.x, p.z));
        }

        /// Arrivals that lead into a shut storey: a stair, a collapse hole or a
        /// shaft door arriving at a floor that is not open, or arriving above
        /// the roof where another building stands on this one. Stair q rises
        /// from floor q.Floor into floor q.Floor + 1; hole h opens floor
        /// h.x + 1 onto floor h.x. Pseudo-buildings are skipped.
        public static List<string> ShutArrivals(CityPlan p)
        {
            var list = new List<string>();
            foreach (var b in p.Buildings.Where(x => !x.IsPseudo))
            {
                // These are the buildings standing directly on b. Only they are checked for
                // arrivals that pass through b's roof.
                var upper = p.Buildings.Where(x => x.Below == b).ToList();
                foreach (var st in b.Stairs)
                    Check($"stair from floor {st.Floor}", st.Floor + 1, st.Well);
                foreach (var h in b.Holes)
                    Check($"collapsed ceiling from floor {h.x}", h.x + 1, b.HoleRect(h.y));
                foreach (var s in b.Shafts)
                {
                    // Unity's Rect.MinMaxRect takes the min corner first, so X0/Z0 are expected to
                    // be the low corner of the shaft.
                    var r = Rect.MinMaxRect(s.X0, s.Z0, s.X1, s.Z1);
                    foreach (var k in s.Doors())
                        Check($"shaft {s.From}-{s.To} door", k, r);
                }

                // The local function captures b, upper and list, so every call reports against the
                // building being walked. Example: with Floors 5, a stair from floor 4 arrives at
                // k=5. That skips the open-floor test, and a report is made only for stacked
                // buildings whose footprint overlaps the well.
                void Check(string what, int k, Rect r)
                {
                    if (k < b.Floors && !b.OpenFloors.Contains(k))
                        list.Add($"{b.Name} {what} into shut floor {k}");
                    if (k >= b.Floors)
                        foreach (var q in upper)
                            if (q.Footprint.Overlaps(r))
                                list.Add($"{b.Name} {what} through the roof into the bottom storey of {q.Name}");
                }
            }
            return list;
        }

        /// <summary>
        /// Each edge gets 0.01 of slack, so a well flush with a room wall, such as xMax 10.005
        /// against 10, still counts as inside.
        /// </summary>
        static bool Within(Rect outer, Rect inner) =>
            inner.xMin >= outer.xMin - 0.01f && inner.xMax <= outer.xMax + 0.01f &&
            inner.yMin >= outer.yMin - 0.01f && inner.yMax <= outer.yMax + 0.01f;

        /// Counts of what the generated plan holds, by key.
        public static SortedDictionary<string, double> Count(CityPlan p)
        {
            // A SortedDictionary enumerates in key order, so related keys such as floors.* come
            // out together.
            var r = new SortedDictionary<string, double>();
            var ground = p.Buildings.Where(b => !b.IsPseudo).ToList();
            r["buildings"] = ground.Count;
            r["buildings.tiers"] = ground.Count(b => b.Below != null);
            r["buildings.route"] = ground.Count(b => b.Chain);
            r["buildings.ruined_tops"] = ground.Count(b => b.Broken);
            // Floors are counted from FirstFloor up to Floors. For example, FirstFloor 1 and
            // Floors 6 give 5.
            r["floors"] = ground.Sum(b => b.Floors - b.FirstFloor);
            r["floors.open"] = ground.Sum(b => b.OpenFloors.Count);
            r["floors.rooms"] = ground.Sum(b => b.Rooms.Count);
            // Counts open-floor indices at or below FirstFloor, or at or above Floors.
            r["floors.empty"] = ground.Sum(b => b.OpenFloors.Count(k => k <= b.FirstFloor || k >= b.Floors));
            r["floors.windows_outside_room"] = ground.Sum(b => OutsideRoom(b).Count);
            // A stair or hole counts here only when its destination floor has a room and its rect
            // does not fit inside that room. Destination floors with no room are ignored.
            r["floors.arrivals_outside_room"] = ground.Sum(b =>
                b.Stairs.Count(st => b.Rooms.TryGetValue(st.Floor + 1, out var rm) && !Within(rm, st.Well)) +
                b.Holes.Count(h => b.Rooms.TryGetValue(h.x + 1, out var rm) && !Within(rm, b.HoleRect(h.y))));
            r["floors.balconies_outside_room"] = ground.Sum(b => b.Balconies.Count(o =>
                b.Rooms.TryGetValue(o.z, out var room) && !InRoom(b, o, room)));
            // This runs ShutArrivals as its own full pass over the plan.
            r["floors.arrivals_shut"] = ShutArrivals(p).Count;
            r["windows.broken"] = ground.Sum(b => b.Openings.Count);
            r["windows.doors"] = ground.Sum(b => b.Doors.Count);
            r["balconies"] = ground.Sum(b => b.Balconies.Count);
            r["inside.stairs"] = ground.Sum(b => b.Stairs.Count);
            r["inside.holes"] = ground.Sum(b => b.Holes.Count);
            r["inside.shafts"] = ground.Sum(b => b.Shafts.Count);
            var shafts = ground.SelectMany(b => b.Shafts).ToList();
            // Average, Min and Max throw on an empty sequence, so 0 stands in when the plan has no
            // shafts.
            r["inside.shaft_floors"] = shafts.Count > 0 ? shafts.Average(sh => sh.To - sh.From) : 0;
            r["inside.shaft_floors_min"] = shafts.Count > 0 ? shafts.Min(sh => sh.To - sh.From) : 0;
            r["inside.shaft_floors_max"] = shafts.Count > 0 ? shafts.Max(sh => sh.To - sh.From) : 0;
            // A shaft has a middle door when Mid is above From.
            r["inside.shaft_mid_doors"] = shafts.Count(sh => sh.Mid > sh.From);
            // Matches shafts spanning four or more floors, such as From 2 and To 6, whose Mid is
            // not above From.
            r["inside.shaft_long_no_mid_door"] = shafts.Count(sh => sh.To - sh.From >= 4 && sh.Mid <= sh.From);
            r["outside.niches"] = ground.Sum(b => b.Niches.Count);
            r["outside.ledges"] = ground.Sum(b => b.Ledges.Count(l => !l.Belt));
            r["outside.ledge_belts"] = ground.Sum(b => b.Ledges.Count(l => l.Belt));
            r["outside.fire_escapes"] = ground.Sum(b => b.FireStairs.Count);
            r["bridges"] = p.Bridges.Count;
            r["bridges.route"] = p.Bridges.Count(b => b.Chain);
            r["bridges.long"] = p.Bridges.Count(b => Vector3.Distance(b.From, b.To) >= 35f);
            r["bridges.break_after_1"] = p.Bridges.Count(b => b.Capacity == 1);
            r["bridges.break_after_2"] = p.Bridges.Count(b => b.Capacity == 2);
            r["bridges.never_break"] = p.Bridges.Count(b => b.Capacity == 0);
            r["vines"] = p.Vines.Count(v => !v.Chain);
            r["vines.chains"] = p.Vines.Count(v => v.Chain);
            r["vines.to_trees"] = p.Vines.Count(v => v.Tree);
            r["water.stones"] = p.Stones.Count;
            r["water.stones_on_way"] = p.Stones.Count(o => o.Spine);
            r["water.dives"] = p.Dives;
            r["water.squares"] = p.Squares.Count;
            r["set.cranes"] = p.Cranes.Count;
            // Each crane adds up to two ropes, one for each positive length.
            r["set.crane_ropes"] = p.Cranes.Count(c => c.RopeLength > 0) + p.Cranes.Count(c => c.Rope2Length > 0);
            // A NaN HookTop means the crane has no hook.
            r["set.crane_hooks"] = p.Cranes.Count(c => !float.IsNaN(c.HookTop));
            r["set.sunken_towers"] = p.Sunken.Count;
            r["route.spots"] = p.SolutionSpots.Count;
            r["route.transfers"] = p.MinTransfers;
            // The flag is stored as 1 or 0 so every value fits the double map.
            r["route.solvable"] = p.Solvable ? 1 : 0;
            r["spots"] = p.Spots.Count;
            return r;
        }
    }
}
