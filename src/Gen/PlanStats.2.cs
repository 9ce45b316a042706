/*
 * Collects counts over a city plan into a sorted dictionary, keyed by dotted names, with every
 * value held as a double. Per-building figures skip pseudo buildings, while bridges, vines, water,
 * set pieces and route figures are taken from the whole plan. InRoom and Within decide whether an
 * opening, a stair well or a hole rectangle falls inside the room rectangle recorded for its
 * floor. OutsideRoom applies InRoom to a building's openings.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LostCity.Gen
{
    /// <summary>Counts over a city plan: buildings, floors, openings, rooms,
    /// stairs and shafts, bridges, vines, water and the route.</summary>
    public static class PlanStats
    {
        public static List<Vector3Int> OutsideRoom(Building b)
        {
            // Only openings on a floor that has a room entry can be listed; openings on floors
            // without a room are left out rather than counted as outside.
            return b.Openings.Where(o => b.Rooms.TryGetValue(o.z, out var room) && !InRoom(b, o, room)).ToList();
        }

        static bool InRoom(Building b, Vector3Int o, Rect room)
        {
            // The probe point comes from FacePoint with the opening's face, its bay centre, its
            // floor height and -1 as the last argument. Its x and z are then tested against the
            // room rectangle.
            var q = b.FacePoint(o.x, b.BayCenter(o.x, o.y), b.FloorY(o.z), -1f);
            return room.Contains(new Vector2(q.x, q.z));
        }

        static bool Within(Rect outer, Rect inner)
        {
            // Each edge has a 0.01 tolerance, so an inner xMin of 4.995 still fits inside an outer
            // xMin of 5.
            return inner.xMin >= outer.xMin - 0.01f && inner.xMax <= outer.xMax + 0.01f &&
                   inner.yMin >= outer.yMin - 0.01f && inner.yMax <= outer.yMax + 0.01f;
        }

        public static SortedDictionary<string, double> Count(CityPlan p)
        {
            var S = new SortedDictionary<string, double>();
            var B = p.Buildings.Where(b => !b.IsPseudo).ToList();
            S["buildings"] = B.Count;
            S["buildings.tiers"] = B.Count(b => b.Below != null);
            S["buildings.route"] = B.Count(b => b.Chain);
            S["buildings.ruined_tops"] = B.Count(b => b.Broken);
            // A building with Floors 8 and FirstFloor 2 adds 6.
            S["floors"] = B.Sum(b => b.Floors - b.FirstFloor);
            S["floors.open"] = B.Sum(b => b.OpenFloors.Count);
            S["floors.rooms"] = B.Sum(b => b.Rooms.Count);
            // Counts open floor indices at or below FirstFloor, or at or above Floors.
            S["floors.empty"] = B.Sum(b => b.OpenFloors.Count(k => k <= b.FirstFloor || k >= b.Floors));
            S["floors.windows_outside_room"] = B.Sum(b => OutsideRoom(b).Count);
            // A stair arrives on the floor above st.Floor and is tested by its well rectangle. A
            // hole uses h.x as its floor and HoleRect(h.y) as its rectangle.
            S["floors.arrivals_outside_room"] = B.Sum(b =>
                b.Stairs.Count(st => b.Rooms.TryGetValue(st.Floor + 1, out var r) && !Within(r, st.Well)) +
                b.Holes.Count(h => b.Rooms.TryGetValue(h.x + 1, out var r) && !Within(r, b.HoleRect(h.y))));
            S["floors.balconies_outside_room"] = B.Sum(b => b.Balconies.Count(o => b.Rooms.TryGetValue(o.z, out var r) && !InRoom(b, o, r)));
            // Sums every opening of each building, whatever its room.
            S["windows.broken"] = B.Sum(b => b.Openings.Count);
            S["windows.doors"] = B.Sum(b => b.Doors.Count);
            S["balconies"] = B.Sum(b => b.Balconies.Count);
            S["inside.stairs"] = B.Sum(b => b.Stairs.Count);
            S["inside.holes"] = B.Sum(b => b.Holes.Count);
            S["inside.shafts"] = B.Sum(b => b.Shafts.Count);
            var shafts = B.SelectMany(b => b.Shafts).ToList();
            // LINQ Average, Min and Max throw on an empty sequence, so all three fall back to 0
            // when there are no shafts.
            S["inside.shaft_floors"] = shafts.Count > 0 ? shafts.Average(sh => sh.To - sh.From) : 0;
            S["inside.shaft_floors_min"] = shafts.Count > 0 ? shafts.Min(sh => sh.To - sh.From) : 0;
            S["inside.shaft_floors_max"] = shafts.Count > 0 ? shafts.Max(sh => sh.To - sh.From) : 0;
            S["outside.niches"] = B.Sum(b => b.Niches.Count);
            S["outside.ledges"] = B.Sum(b => b.Ledges.Count(l => !l.Belt));
            S["outside.ledge_belts"] = B.Sum(b => b.Ledges.Count(l => l.Belt));
            S["outside.fire_escapes"] = B.Sum(b => b.FireStairs.Count);
            S["bridges"] = p.Bridges.Count;
            S["bridges.route"] = p.Bridges.Count(b => b.Chain);
            // Length is the straight distance between the end points; 35 or more counts as long.
            S["bridges.long"] = p.Bridges.Count(b => Vector3.Distance(b.From, b.To) >= 35f);
            S["bridges.break_after_1"] = p.Bridges.Count(b => b.Capacity == 1);
            S["bridges.break_after_2"] = p.Bridges.Count(b => b.Capacity == 2);
            // Only capacities 0, 1 and 2 are counted, so any other capacity appears in none of
            // these three keys.
            S["bridges.never_break"] = p.Bridges.Count(b => b.Capacity == 0);
            S["vines"] = p.Vines.Count(v => !v.Chain);
            S["vines.chains"] = p.Vines.Count(v => v.Chain);
            // Counted across both chain and non-chain vines.
            S["vines.to_trees"] = p.Vines.Count(v => v.Tree);
            S["water.stones"] = p.Stones.Count;
            S["water.stones_on_way"] = p.Stones.Count(o => o.Spine);
            S["water.dives"] = p.Dives;
            S["water.squares"] = p.Squares.Count;
            S["set.cranes"] = p.Cranes.Count;
            S["set.sunken_towers"] = p.Sunken.Count;
            S["route.spots"] = p.SolutionSpots.Count;
            S["route.transfers"] = p.MinTransfers;
            // The flag is stored as 1 or 0 so that it fits the double-valued dictionary.
            S["route.solvable"] = p.Solvable ? 1 : 0;
            S["spots"] = p.Spots.Count;
            return S;
        }
    }
}
