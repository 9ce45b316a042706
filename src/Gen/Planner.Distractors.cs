/*
 * Everything off the route: shelters on the first dry floor, and per building the distractors
 * (lonely holds, open floors with their rooms, stairs and holes, roof access, a shaft, fire stairs,
 * ledges, belts, windows, vines), each building's lot as one trial that is taken back when it
 * shortens the route. Also the facade tests these stages share (Blocked, TryNiche), the vine ends
 * a building offers, and the note that sums up what the stages made.
 */
using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen
{
    public sealed partial class Planner
    {
        // How far over a roof a hanging rope ends.
        private const float RopeAboveRoof = 0.3f;
        // The longest rope a crane hangs in one piece.
        private const float CraneRopeMax = 14f;
        // Height of the parapet over an unbroken roof.
        private const float HookW = 1.6f;
        // How far under the jib a crane rope is tied on.
        private const float RopeUnderJib = 0.4f;
        // A vine must run at least this far sideways for each unit it rises.
        private const float VineSidewaysPerRise = 0.25f;

        /// <summary>
        /// The first dry floor of a standing tower gets a door toward the open street with a
        /// chance, so a scout in the water can get under a roof.
        /// </summary>
        void AddShelters()
        {
            var rng = Rng.For(_seed, "shelters", 0);
            int dry = Mathf.CeilToInt((_flood + 1.5f - _ground) / 5.51f);
            int made = 0;
            foreach (var b in _p.Buildings)
            {
                if (b.IsPseudo || b.Below != null || dry <= b.FirstFloor || dry >= b.Floors) continue;
                if (!rng.Chance(0.6f)) continue;
                int face = OpenFace(b, rng);
                int bay = b.BayAt(face, face % 2 == 0 ? b.Cx : b.Cz);
                if (Blocked(b, face, bay, dry) || Inside(b.FacePoint(face, b.BayCenter(face, bay), b.FloorY(dry) + 1f, 1.2f), b)) continue;
                b.Open(face, bay, dry);
                b.Doors.Add(new Vector3Int(face, bay, dry));
                FloorSpot(b, dry);
                made++;
            }
            _p.Notes.Add($"shelters: {made} doors on the first dry floor (floor {dry})");
        }

        /// <summary>
        /// Each building's distractors are one trial: if what they add lets the route be done in
        /// fewer transfers than the floor the crane chains keep to, all of it is taken back.
        /// Crane chains follow, once for the city.
        /// </summary>
        void AddDistractors()
        {
            int floor = Mathf.Max(4, Mathf.RoundToInt(_chainTransfers * 0.6f));
            int now = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
            if (now >= 0) floor = Mathf.Min(floor, now);
            int undone = 0;
            foreach (var b in _p.Buildings)
            {
                if (b.IsPseudo) continue;
                var rng = Rng.For(_seed, "distractors", b.Id);
                var before = Snapshot();
                AddLonelyHolds(b, rng);
                AddFloors(b, rng);
                AddStairsAndHoles(b, rng);
                AddRoofAccess(b, rng);
                AddShaft(b, rng);
                AddFireStairs(b, rng);
                AddLedges(b, rng);
                AddBelts(b, rng);
                EnoughWindows(b, rng);
                VineAcross(b, rng);
                VineDown(b, rng);
                VineToTree(b, rng);
                int after = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
                if (after >= 0 && after < floor) { Restore(before); undone++; }
            }
            AddCraneChains(Rng.For(_seed, "cranechains", 0));
            _p.Notes.Add($"distractors: those of {undone} buildings taken back for shortening the route (floor {floor} transfers)");
        }

        /// <summary>True when a door, a niche or a fire stair already holds this bay on this floor.</summary>
        bool Blocked(Building b, int face, int bay, int floor)
        {
            if (b.Doors.Contains(new Vector3Int(face, bay, floor)) || b.Niches.Any(n => n.Floor == floor && n.Contains(face, bay))) return true;
            float c = b.BayCenter(face, bay), h = b.BayWidth(face) * 0.5f;
            return b.FireStairs.Any(fs => fs.Covers(face, floor, c - h, c + h));
        }

        /// <summary>
        /// A recess across bays bay0..bay1 of a floor, with a spot to stand in. Returns the spot,
        /// or -1 when the bays or the floor do not exist or anything on the facade is in the way.
        /// </summary>
        int TryNiche(Building b, int face, int bay0, int bay1, int floor, Rng rng)
        {
            if (b.IsPseudo || bay0 < 0 || bay1 < bay0 || bay1 >= b.Bays(face) || floor <= b.FirstFloor || floor >= b.Floors) return -1;
            float w = b.BayWidth(face);
            float a0 = b.BayCenter(face, bay0) - w * 0.5f, a1 = b.BayCenter(face, bay1) + w * 0.5f;
            for (int c = bay0; c <= bay1; c++)
            {
                if (Blocked(b, face, c, floor) || b.HasOpening(face, c, floor)) return -1;
                if (b.Balconies.Any(q => q.x == face && Mathf.Abs(q.z - floor) <= 1 && (q.y == c || q.y + 1 == c))) return -1;
            }
            if (b.Niches.Any(n => n.Face == face && Mathf.Abs(n.Floor - floor) <= 1 && n.Bay0 <= bay1 && n.Bay1 >= bay0)) return -1;
            if (b.Ledges.Any(l => l.Face == face && (l.Floor == floor || l.Floor == floor + 1) && l.A0 < a1 && l.A1 > a0)) return -1;
            if (Inside(b.FacePoint(face, (a0 + a1) * 0.5f, b.FloorY(floor) + 1f, 1.2f), b)) return -1;
            if (BridgeAlong(b, face, floor, floor, a0, a1, 1f)) return -1;

            var niche = new Niche { Face = face, Floor = floor, Bay0 = bay0, Bay1 = bay1,
                Depth = rng.Range(1.4f, 2.4f), Height = rng.Range(2.6f, 3.4f) };
            b.Niches.Add(niche);
            float y = b.FloorY(floor);
            var p0 = b.FacePoint(face, a0 + 0.2f, y, 0f);
            var p1 = b.FacePoint(face, a1 - 0.2f, y, -niche.Depth);
            var spot = new Spot { Kind = SpotKind.Niche, Building = b.Id, Floor = floor, Y = y,
                Center = b.FacePoint(face, (a0 + a1) * 0.5f, y, -niche.Depth * 0.5f),
                Rect = Rect.MinMaxRect(Mathf.Min(p0.x, p1.x), Mathf.Min(p0.z, p1.z), Mathf.Max(p0.x, p1.x), Mathf.Max(p0.z, p1.z)),
                Label = $"{b.Name} niche {floor}" };
            spot.Anchors.Add(new Anchor { Building = b.Id, Face = face, A0 = a0, A1 = a1 });
            return AddSpot(spot);
        }

        /// <summary>
        /// The vine ends this building's stack offers toward a rect: one per roof, floor, ledge or
        /// niche spot of its tiers that VineEnd can place on the facing side, no lower than minY.
        /// </summary>
        List<(int spot, Vector3 p)> VineEnds(Building b, Rect toward, float minY, Rng rng)
        {
            var ends = new List<(int spot, Vector3 p)>();
            int root = RootOf(b.Id);
            var stack = _p.Buildings.Where(t => RootOf(t.Id) == root).ToDictionary(t => t.Id);
            foreach (var s in _p.Spots)
            {
                if (!stack.TryGetValue(s.Building, out var t)) continue;
                if (s.Kind != SpotKind.Roof && s.Kind != SpotKind.Floor && s.Kind != SpotKind.Ledge && s.Kind != SpotKind.Niche) continue;
                if (VineEnd(t, s, toward, rng, out var p) && p.y >= minY) ends.Add((s.Id, p));
            }
            return ends;
        }

        /// <summary>What the interiors and facades came to, for the notes.</summary>
        string Variety()
        {
            var styles = _p.Buildings.Where(b => !b.IsPseudo).GroupBy(b => b.Style).OrderBy(g => g.Key).Select(g => $"{g.Count()} {g.Key}");
            return $"variety: {string.Join(", ", styles)}; floors {_rate[2]} opened of {_rate[0]} shut ({_rate[1]} drawn); "
                + $"stairs {_rate[6]} and holes {_rate[7]} of {_rate[3]} floors tried ({_rate[4]} floors opened above, {_rate[5]} wide enough, "
                + $"{_rate[8]} stairs and {_rate[9]} holes missed); roof access {_roofAccess} ({_roofAccessMissed} top floors without); "
                + $"lonely floors {_lonely[0]}: {_lonely[1]} niches, {_lonely[2]} ledge runs; {_crowded} vines refused for crowding";
        }
    }
}
