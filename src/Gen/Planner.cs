/*
 * Plans a city level as a graph and returns it as a CityPlan, whose spots (floors, roofs, ledges)
 * are joined by edges and which also holds buildings, vines and bridges. The constructor fixes the
 * water, ground and wall heights and picks a landing from the supplied SlotEnds. Run then calls
 * the layout stages in a fixed order, each adding to the shared _p plan. FloorSpot and RoofSpot
 * cache spot ids, so a later stage that asks for a floor gets the same spot an earlier one made.
 * Every random choice comes from an Rng built from _seed plus a stage name, so the same seed gives
 * the same plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen
{
    public sealed partial class Planner
    {
        public float Bed => _bed;
        public float GroundY => _ground;
        public float Flood => _flood;
        public float ZStartWall => _zStartWall;
        public float ZWall => _zWall;
        public float FieldZ0 => _fieldZ0;
        public float FieldZ1 => _fieldZ1;
        public float BackZ => _backZ;
        /// <summary>
        /// Hands out the live list rather than a copy, so callers can change the plan's pseudo
        /// buildings.
        /// </summary>
        public System.Collections.Generic.IList<Building> Pseudo => _pseudo;
        public SlotEnds Ends => _ends;
        public Vector3 Landing => _landing;
        public float Plateau => _plateau;
        /// <summary>
        /// With no SlotEnds the wall line is the flat _zWall; otherwise SlotEnds gives the wall
        /// depth for the x span.
        /// </summary>
        public float WallAt(float x0, float x1) => _ends == null ? _zWall : _ends.WallAt(x0, x1);
        readonly int[] _lonely = new int[3];
        readonly int[] _rate = new int[10];

        readonly CityPlan _p = new CityPlan();
        readonly List<Building> _pseudo = new();
        /// <summary>
        /// Keyed by building id and floor packed into one long (see FloorSpot); the value is the
        /// spot id.
        /// </summary>
        readonly Dictionary<long, int> _floorSpot = new();
        readonly Dictionary<int, int> _roofSpot = new();
        readonly List<Vector3Int> _waterEntries = new();
        int _finaleSpot = -1;

        public Planner(float length, float height, float xMin, float xMax, GenSettings s, ulong seed, SlotEnds ends = null)
        {
            _s = s; _seed = seed; _l = length; _h = height; _xMin = xMin; _xMax = xMax;
            _flood = -s.FloodBelowStart;
            _bed = _flood - s.WaterDepth;
            // Mathf.Max keeps the ground at or below the bed, because the subtracted depth is
            // never less than WaterDepth.
            _ground = _flood - Mathf.Max(s.WaterDepth, GroundBelowFlood);
            _plateau = height;
            _zStartWall = 10f;
            _zWall = length - s.CampfireSetback;
            // Only a SlotEnds with at least one landing replaces the default walls, landing and
            // plateau; otherwise the plateau stays at the full height.
            if (ends != null && ends.Landings.Count > 0)
            {
                _ends = ends;
                _zStartWall = ends.ShoreMax + 1f;
                _zWall = ends.WallMin;
                float midX = (_xMin + _xMax) * .5f;
                Vector3 best = ends.Landings[0];
                float bestScore = float.MinValue; float peak = float.MinValue;
                foreach (var l in ends.Landings) peak = Mathf.Max(peak, l.y);
                foreach (var l in ends.Landings)
                {
                    // Landings more than 30 below the highest are skipped, so the highest landing
                    // always qualifies and best is always set from a real candidate.
                    if (l.y < peak - 30f) continue;
                    // Height counts for the landing, while distance from the middle x and depth
                    // past the local wall count against it. For example, y=90, 10 off centre and 4
                    // past the wall scores 45 - 1.5 - 4 = 39.5.
                    float score = l.y * .5f - Mathf.Abs(l.x - midX) * .15f - (l.z - ends.WallAt(l.x - 8f, l.x + 8f));
                    if (score > bestScore) { bestScore = score; best = l; }
                }
                _landing = best;
                _plateau = best.y;
            }
            _lip = s.WallLipOverhang;
            // WallMult is set on the Graph type rather than on this planner, so the planner built
            // most recently decides it for everyone.
            Graph.WallMult = s.WallStaminaMultiplier;
        }

        /// <summary>
        /// Each stage reads what the stages before it added, so the order matters. Shafts come
        /// after distractors, and AddShaftMidDoors must run after AddMoreShafts so the extra shafts
        /// also get middle doors.
        /// </summary>
        public CityPlan Run()
        {
            MakeFixedStructures();
            LayoutLots();
            Trace?.Invoke($"lots: {_p.Buildings.Count} buildings");
            BuildChain();
            Trace?.Invoke($"chain: {_p.Spots.Count} spots, {_p.Bridges.Count} bridges");
            // Makes sure every building has a roof spot before set pieces and the water path look
            // for roofs; buildings that already have one keep their existing id.
            foreach (var b in _p.Buildings) RoofSpot(b);
            AddSetPieces();
            LayWaterPath();
            AddShelters();
            AddDistractors();
            Trace?.Invoke($"distractors: {_p.Spots.Count} spots");
            AddMoreShafts();
            AddShaftMidDoors();
            NoBottomLinksAtTheFront();
            Finish();
            return _p;
        }

        /// <summary>
        /// Spot ids are positions in _p.Spots, so spots must only be added through this method.
        /// </summary>
        int AddSpot(Spot s) { s.Id = _p.Spots.Count; _p.Spots.Add(s); return s.Id; }
        int FloorSpot(Building b, int k)
        {
            // Packs the building id above 16 bits and the floor below them: id 3, floor 7 gives
            // 3*65536+7 = 196615. Keys stay unique while k stays in 0..65535.
            long key = ((long)b.Id << 16) | (uint)k;
            if (_floorSpot.TryGetValue(key, out int id)) return id;
            // The first request for a floor also marks it open, so later stages treat it as
            // reachable.
            b.OpenFloors.Add(k);
            id = AddSpot(new Spot { Kind = SpotKind.Floor, Building = b.Id, Floor = k, Y = b.FloorY(k),
                Center = new Vector3(b.Cx, b.FloorY(k), b.Cz), Label = $"{b.Name} floor {k}" });
            _floorSpot[key] = id;
            return id;
        }

        int RoofSpot(Building b)
        {
            if (_roofSpot.TryGetValue(b.Id, out int id)) return id;
            id = AddSpot(new Spot { Kind = SpotKind.Roof, Building = b.Id, Floor = b.Floors, Y = b.TopY,
                Center = new Vector3(b.Cx, b.TopY, b.Cz), Rect = b.Footprint, Label = $"{b.Name} roof" });
            _roofSpot[b.Id] = id;
            return id;
        }

        void AddMoreShafts()
        {
            var rng = Rng.For(_seed, "shafts", 0);
            // The target is for the whole city: shafts that buildings already have count toward
            // it, so this only adds the missing ones.
            int count = rng.Range(16, 21);
            int have = _p.Buildings.Sum(b => b.Shafts.Count);
            int base0 = have;
            // Each shaft is a square this wide, set at least 6 in from every wall. A building
            // therefore needs W and D of at least 12 + 3.48 + 1 = 16.48.
            const float shaftW = 3.4800003f;
            var pool = new List<(Building b, int k0, int k1)>();
            foreach (var b in _p.Buildings)
            {
                if (b.IsPseudo || b.W < 12f + shaftW + 1f || b.D < 12f + shaftW + 1f) continue;
                // A candidate floor must be open, at or above LockFloor, above FirstFloor, below
                // the roof, and free of a room.
                var floors = b.OpenFloors.Where(k => k >= LockFloor(b) && k > b.FirstFloor && k < b.Floors && !b.Rooms.ContainsKey(k)).ToList();
                foreach (int k0 in floors) foreach (int k1 in floors)
                {
                    int dk = k1 - k0;
                    // Because dk must be positive, each pair is listed once, low floor first, and
                    // a shaft always spans 3 to 5 floors.
                    if (dk >= 3 && dk <= 5) pool.Add((b, k0, k1));
                }
            }

            // The loop ends at 400 attempts or when the pool is empty, so the city target can be
            // missed. Pairs stay in the pool after a success, so one building can get several
            // shafts until it reaches 3.
            for (int attempt = 0; have < count && attempt < 400 && pool.Count > 0; attempt++)
            {
                var (b, from, to) = pool[rng.Range(0, pool.Count)];
                if (b.Shafts.Count >= 3) { pool.RemoveAll(x => x.b == b); continue; }
                float cx = rng.Range(b.X0 + 6f + shaftW * .5f, b.X1 - 6f - shaftW * .5f);
                float cz = rng.Range(b.Z0 + 6f + shaftW * .5f, b.Z1 - 6f - shaftW * .5f);
                var shaft = new Shaft { X0 = cx - shaftW * .5f, X1 = cx + shaftW * .5f,
                    Z0 = cz - shaftW * .5f, Z1 = cz + shaftW * .5f, From = from, To = to, DoorFace = rng.Range(0, 4) };
                var cell = Rect.MinMaxRect(shaft.X0, shaft.Z0, shaft.X1, shaft.Z1);
                bool ok = true;
                for (int k = from; k <= to && ok; k++)
                    ok = ClearInside(b, k, cell) && (!b.Rooms.TryGetValue(k, out var room) || !Grow(cell, .5f).Overlaps(room));
                if (!ok) continue;
                b.Shafts.Add(shaft);
                // The edge cost is 5.51 per floor spanned, so a 4-floor shaft costs 22.04.
                Edge(FloorSpot(b, from), FloorSpot(b, to), EdgeKind.Shaft, (to - from) * 5.51f, true);
                have++;
            }

            _p.Notes.Add($"shafts: {base0} with the rest of the interiors, {have - base0} more after them (city target {count})");
        }

        void AddShaftMidDoors()
        {
            var rng = Rng.For(_seed, "shaftdoors", 0);
            int doors = 0, opened = 0, short3 = 0;
            const int MinSplit = 4;
            const int MinWindows = 3;
            foreach (var b in _p.Buildings)
            {
                if (b.IsPseudo) continue;
                foreach (var sh in b.Shafts)
                {
                    // Only shafts spanning at least 4 floors are split, so each half spans at
                    // least 2.
                    if (sh.To - sh.From < MinSplit) continue;
                    // Integer division rounds the middle down: From 2, To 7 gives 2 + 5/2 = 4.
                    int mid = sh.From + (sh.To - sh.From) / 2;
                    if (!b.OpenFloors.Contains(mid))
                    {
                        var have = WindowCandidates(b, mid);
                        // Floors with too few window candidates are counted here but still opened.
                        if (have.Count < MinWindows) short3++;
                        FloorSpot(b, mid);
                        OpenWindows(b, mid, have, rng);
                        opened++;
                    }
                    sh.Mid = mid;
                    // The floor is now open, so this FloorSpot call returns the cached spot and
                    // adds nothing.
                    int ms = FloorSpot(b, mid);
                    // Both halves get their own edge priced per floor like the full shaft. The
                    // full From-To edge made earlier stays, so the route can also skip the middle.
                    Edge(FloorSpot(b, sh.From), ms, EdgeKind.Shaft, (mid - sh.From) * 5.51f, true);
                    Edge(ms, FloorSpot(b, sh.To), EdgeKind.Shaft, (sh.To - mid) * 5.51f, true);
                    doors++;
                }
            }
            _p.Notes.Add($"shaft middle doors: {doors} (shafts over {MinSplit}+ floors; {opened} floors opened for them, {short3} of those with fewer than {MinWindows} windows)");
        }

        void AddFireStairs(Building b, Rng rng)
        {
            if (b.IsPseudo) return;
            void Roll(float p) { if (rng.Chance(p)) TryFireStair(b, rng); }
            // Four separate rolls at falling odds, so one building can get up to four fire stairs,
            // and each roll can still fail to place one.
            Roll(0.9f); Roll(0.7f); Roll(0.5f); Roll(0.35f);
        }

        void TryFireStair(Building b, Rng rng)
        {
            int height = rng.Range(1, 3);
            int lowest = Mathf.Max(LockFloor(b), b.FirstFloor + 1);
            // The top landing is floor + height, so this limit keeps the stair below the roof
            // floor. If the building is too short, no stair is tried.
            int highest = b.Floors - 1 - height;
            if (highest < lowest) return;

            for (int tries = 0; tries < 8; tries++)
            {
                int face = rng.Range(0, 4);
                int floor = rng.Range(lowest, highest + 1);
                int bays = b.Bays(face);
                // The stair covers bays bay0 and bay0+1, and buildings with fewer than three bays
                // on the face are skipped.
                if (bays < 3) continue;
                int bay0 = rng.Range(0, bays - 1);
                float pitch = b.BayWidth(face);
                // Faces 0 and 2 run along x, faces 1 and 3 along z; the same rule picks the axis
                // throughout this file.
                float along = face % 2 == 0 ? b.X0 : b.Z0;
                float a0 = along + bay0 * pitch + .2f;
                // Spans two bay widths inset 0.2 at each end. For example, with origin 0, pitch 4
                // and bay0 1, a0 is 4.2 and a1 is 11.8.
                float a1 = along + (bay0 + 2) * pitch - .2f;
                // The door bay is one of the two bays the stair covers, chosen at random.
                int lane = bay0 + rng.Range(0, 2);

                bool ok = true;
                // Every floor from the base to the top landing must be free of doors, nearby
                // balconies, ledges and niches within 0.8, other stairs and vine ends. A point 4
                // out from the face must also lie outside every building.
                for (int k = floor; k <= floor + height && ok; k++)
                {
                    if (Blocked(b, face, lane, k)) ok = false;
                    if (b.Balconies.Any(q => q.x == face && Mathf.Abs(q.z - k) <= 1 && q.y + 1 >= bay0 && q.y <= bay0 + 1)) ok = false;
                    if (b.Ledges.Any(l => l.Face == face && Mathf.Abs(l.Floor - k) <= 1 && l.A0 < a1 + .8f && l.A1 > a0 - .8f)) ok = false;
                    if (b.Niches.Any(n => n.Face == face && Mathf.Abs(n.Floor - k) <= 1 && n.Bay0 <= bay0 + 1 && n.Bay1 >= bay0)) ok = false;
                    if (b.FireStairs.Any(o => o.Covers(face, k, a0, a1))) ok = false;
                    if (OverVineEnd(b, face, k, a0, a1)) ok = false;
                    if (Inside(b.FacePoint(face, (a0 + a1) * .5f, b.FloorY(k) + 1.5f, 4f), b))
                        ok = false;
                }
                if (BridgeAlong(b, face, floor, floor + height, a0, a1, JumpMax)) ok = false;

                if (!ok) continue;
                b.FireStairs.Add(new FireStair { Face = face, Floor = floor, Floors = height, A0 = a0, A1 = a1 });
                // Each landing opens the door bay, records the door and gets a floor spot.
                // Consecutive floors are joined by cheap two-way walk edges, so the stair becomes
                // one route up.
                for (int k = floor; k <= floor + height; k++)
                {
                    b.Open(face, lane, k);
                    b.Doors.Add(new Vector3Int(face, lane, k));
                    int s = FloorSpot(b, k);
                    if (k > floor) Edge(FloorSpot(b, k - 1), s, EdgeKind.Walk, .5f, true);
                }
                // Returns after the first stair that fits, so each call adds at most one stair in
                // up to 8 tries.
                return;
            }
        }

        void AddLedges(Building b, Rng rng)
        {
            if (b.IsPseudo) return;
            // Ruins roll a higher base count, with one more per 10 floors, and the total is scaled
            // by 0.8. For example, a ruin rolling 6 with 25 floors gets round((6+2)*0.8) = 6.
            int count = Mathf.RoundToInt(((b.Style == Style.Ruin ? rng.Range(4, 9) : rng.Range(3, 7)) + Mathf.FloorToInt(b.Floors / 10f)) * .8f);
            // Lowest floor k (and above FirstFloor) with BaseY + k*5.51 at least 2 above the flood
            // line, so no ledge sits at or just above the water.
            int lowest = Mathf.Max(b.FirstFloor + 1, Mathf.CeilToInt((_flood + 2f - b.BaseY) / 5.51f));
            if (b.Floors - 1 <= lowest) return;

            for (int i = 0; i < count; i++)
            {
                int face = rng.Range(0, 4);
                int floor = rng.Range(lowest, b.Floors);
                // About a third of runs are short (3 to 6); the rest stretch up to almost the
                // whole face.
                float len = rng.Chance(.35f) ? rng.Range(3f, 6f) : rng.Range(8f, Mathf.Max(9f, b.FaceLength(face) - 1f));
                float lo = (face % 2 == 0 ? b.X0 : b.Z0) + RopeAboveRoof, hi = (face % 2 == 0 ? b.X1 : b.Z1) - RopeAboveRoof;
                // Clamping to the usable span keeps hi - len at or above lo, so the start position
                // can be drawn.
                len = Mathf.Min(len, hi - lo);
                float a0 = rng.Range(lo, hi - len);
                LedgeRun(b, face, floor, a0, a0 + len, rng);
            }
        }

        void AddBelts(Building b, Rng rng)
        {
            if (b.IsPseudo) return;
            int lowest = Mathf.Max(b.FirstFloor + 1, Mathf.CeilToInt((_flood + 2f - b.BaseY) / 5.51f));
            int phase = rng.Range(0, 2);
            // Belts go on every other floor from a random start parity; the second loop below uses
            // the floors in between.
            for (int k = lowest + phase; k < b.Floors; k += 2)
                for (int face = 0; face < 4; face++)
                {
                    if (rng.Chance(RopeAboveRoof)) continue;
                    float depth = rng.Range(.45f, .7f);
                    float a0 = (face % 2 == 0 ? b.X0 : b.Z0) + .2f;
                    float a1 = (face % 2 == 0 ? b.X1 : b.Z1) - .2f;
                    float x = a0 + rng.Range(0f, 2.5f);
                    // Each face is filled with pieces 4 to 12 long separated by gaps of 2.5 to
                    // 4.5, and each piece may still be rejected on its own.
                    while (x < a1 - 2f)
                    {
                        float len = Mathf.Min(rng.Range(4f, 12f), a1 - x);
                        TryBelt(b, face, k, x, x + len, depth * rng.Range(RoomChance, 1.15f));
                        x += len + rng.Range(2.5f, 4.5f);
                    }
                }

            float perim = 2f * (b.W + b.D);
            // Floors of the other parity get only short between-belts, up to about 5% of the
            // perimeter or 12 tries. A 20 by 30 building stops once 5 has been laid.
            for (int k = lowest + 1 - phase; k < b.Floors; k += 2)
            {
                float laid = 0f;
                for (int t = 0; t < 12 && laid < perim * .05f; t++)
                {
                    int face = rng.Range(0, 4);
                    float len = rng.Range(3f, 8f);
                    float a0 = (face % 2 == 0 ? b.X0 : b.Z0) + .2f;
                    float a1 = (face % 2 == 0 ? b.X1 : b.Z1) - .2f;
                    if (a1 - a0 < len) continue;
                    float x = rng.Range(a0, a1 - len);
                    int before = b.Ledges.Count;
                    TryBelt(b, face, k, x, x + len, rng.Range(.45f, .7f), between: true);
                    // Only pieces that were actually added count toward the total, and a rejected
                    // one is detected by the ledge count not growing.
                    if (b.Ledges.Count > before) laid += len;
                }
            }
        }

        /// <summary>
        /// Runs the same checks as TryLedge but adds a ledge marked Belt and no spot, so belts are
        /// part of the facade but not of the route graph.
        /// </summary>
        void TryBelt(Building b, int face, int k, float a0, float a1, float depth, bool between = false)
        {
            if (k < 1 || k > b.Floors - 1 || a1 - a0 < 1.5f) return;
            int c0 = b.BayAt(face, a0 + .05f), c1 = b.BayAt(face, a1 - .05f);
            for (int c = c0; c <= c1; c++)
            {
                // A balcony covers its own bay and the next one, on its floor and the floors just
                // above and below.
                if (b.Balconies.Any(q => q.x == face && Mathf.Abs(q.z - k) <= 1 && (q.y == c || q.y + 1 == c))) return;
                if (b.Doors.Contains(new Vector3Int(face, c, k))) return;
            }
            foreach (var n in b.Niches)
                if (n.Face == face && (n.Floor == k || n.Floor == k - 1) && n.Bay0 <= c1 && n.Bay1 >= c0) return;
            foreach (var l in b.Ledges)
                if (l.Face == face && Mathf.Abs(l.Floor - k) <= (between ? 0 : 1) && l.A0 < a1 + .5f && l.A1 > a0 - .5f) return;
            if (Inside(b.FacePoint(face, (a0 + a1) * .5f, b.FloorY(k) + 1f, depth + .6f), b)) return;
            if (b.FireStairs.Any(fs => fs.Covers(face, k, a0, a1)) || OverVineEnd(b, face, k, a0, a1)) return;
            if (BridgeAlong(b, face, k, k, a0, a1, depth + RopeAboveRoof)) return;
            b.Ledges.Add(new Ledge { Face = face, Floor = k, A0 = a0, A1 = a1, Depth = depth, Belt = true });
        }

        /// <summary>
        /// Splits the span into pieces 2 to 9 long with gaps of 1 to 2.2, so one run becomes
        /// several separate ledge spots.
        /// </summary>
        void LedgeRun(Building b, int face, int k, float a0, float a1, Rng rng)
        {
            float depth = rng.Range(.45f, .7f);
            float x = a0;
            while (x < a1 - 1.5f)
            {
                float len = Mathf.Min(rng.Range(2f, 9f), a1 - x);
                TryLedge(b, face, k, x, x + len, depth * rng.Range(RoomChance, 1.15f));
                x += len + rng.Range(1f, 2.2f);
            }
        }

        /// <summary>
        /// Returns the new ledge spot id, or -1 when the piece is too short, outside floors 1 to
        /// Floors-1, or blocked.
        /// </summary>
        int TryLedge(Building b, int face, int k, float a0, float a1, float depth)
        {
            if (k < 1 || k > b.Floors - 1 || a1 - a0 < 1.4f) return -1;
            int c0 = b.BayAt(face, a0 + .05f), c1 = b.BayAt(face, a1 - .05f);
            for (int c = c0; c <= c1; c++)
            {
                if (b.Balconies.Any(q => q.x == face && Mathf.Abs(q.z - k) <= 1 && (q.y == c || q.y + 1 == c))) return -1;
                if (b.Doors.Contains(new Vector3Int(face, c, k))) return -1;
            }
            foreach (var n in b.Niches)
                if (n.Face == face && (n.Floor == k || n.Floor == k - 1) && n.Bay0 <= c1 && n.Bay1 >= c0) return -1;
            foreach (var l in b.Ledges)
                if (l.Face == face && Mathf.Abs(l.Floor - k) <= 1 && l.A0 < a1 + 1f && l.A1 > a0 - 1f) return -1;
            if (Inside(b.FacePoint(face, (a0 + a1) * .5f, b.FloorY(k) + 1f, depth + .6f), b)) return -1;
            if (b.FireStairs.Any(fs => fs.Covers(face, k, a0, a1)) || OverVineEnd(b, face, k, a0, a1)) return -1;
            if (BridgeAlong(b, face, k, k, a0, a1, depth + RopeAboveRoof)) return -1;
            var led = new Ledge { Face = face, Floor = k, A0 = a0, A1 = a1, Depth = depth };
            b.Ledges.Add(led);
            float y = b.FloorY(k);
            // Takes one corner on the face at a0 and the opposite corner depth out at a1, so the
            // min/max rect covers the whole ledge surface on any face.
            var p0 = b.FacePoint(face, a0, y, 0f); var p1 = b.FacePoint(face, a1, y, depth);
            var spot = new Spot { Kind = SpotKind.Ledge, Building = b.Id, Floor = k, Y = y,
                Center = b.FacePoint(face, (a0 + a1) * .5f, y, depth * .5f),
                Rect = Rect.MinMaxRect(Mathf.Min(p0.x, p1.x), Mathf.Min(p0.z, p1.z), Mathf.Max(p0.x, p1.x), Mathf.Max(p0.z, p1.z)),
                Label = $"{b.Name} ledge {k}" };
            // The anchor records which face span the spot hangs on; VineEnd later finds the ledge
            // again by matching its A0.
            spot.Anchors.Add(new Anchor { Building = b.Id, Face = face, A0 = a0, A1 = a1 });
            return AddSpot(spot);
        }

        /// <summary>
        /// Picks a vine endpoint on the face of t that looks toward the target rect, by the kind of
        /// spot s. Returns false when that face offers no usable point.
        /// </summary>
        bool VineEnd(Building t, Spot s, Rect toward, Rng rng, out Vector3 p)
        {
            p = default;
            int face = FaceToward(t, toward);
            float lo = (face % 2 == 0 ? t.X0 : t.Z0) + 1.2f, hi = (face % 2 == 0 ? t.X1 : t.Z1) - 1.2f;
            switch (s.Kind)
            {
                case SpotKind.Roof:
                    if (hi <= lo) break;
                    float a = Mathf.Clamp(FaceCoordToward(t, face, toward, 2f) + rng.Range(-.5f, .5f) * (hi - lo), lo, hi);
                    // A roof gap in the chosen bay fails the roof case outright; no other position
                    // is tried.
                    if (t.RoofGaps.Contains(new Vector2Int(face, t.BayAt(face, a)))) break;
                    p = t.Broken ? t.FacePoint(face, a, t.TopY + .05f, -.35f) : t.FacePoint(face, a, t.TopY + HookW + .04f, -.25f);
                    return true;
                case SpotKind.Floor:
                    var ops = t.Openings.Where(o => o.z == s.Floor && o.x == face).ToList();
                    while (ops.Count > 0)
                    {
                        // Openings are drawn without replacement, so each is tried once, and the
                        // first one not under an overhang wins.
                        int i = rng.Range(0, ops.Count); var o = ops[i]; ops.RemoveAt(i);
                        float ov = t.BayCenter(face, o.y) + rng.Range(-.5f, .5f);
                        float oy = t.FloorY(o.z) + t.OpeningTop(t.Doors.Contains(o)) - .05f;
                        if (!Overhead(t, face, o.z, ov, oy))
                        { p = t.FacePoint(face, ov, oy, -.25f); return true; }
                    }
                    break;
                case SpotKind.Ledge:
                    foreach (var l in t.Ledges)
                        if (l.Floor == s.Floor && l.Face == face && s.Anchors.Count > 0 && Mathf.Abs(l.A0 - s.Anchors[0].A0) < .01f)
                        { p = t.FacePoint(face, rng.Range(l.A0 + RopeAboveRoof, Mathf.Max(l.A0 + .31f, l.A1 - RopeAboveRoof)), t.FloorY(l.Floor) + .04f, l.Depth * .5f); return true; }
                    break;
                case SpotKind.Niche:
                    foreach (var n in t.Niches)
                        if (n.Floor == s.Floor && n.Face == face)
                        { p = t.FacePoint(face, (t.BayCenter(face, n.Bay0) + t.BayCenter(face, n.Bay1)) * .5f + rng.Range(-.6f, .6f), t.FloorY(n.Floor) + .15f, -.7f); return true; }
                    break;
            }
            return false;
        }

        bool WallAnchor(Building b, int f, float a, float y, out Vector3 p)
        {
            p = default;
            // Rounds the height to the nearest floor and keeps it between FirstFloor+1 and
            // Floors-1. For example, BaseY 0 and y 13 gives 13/5.51 ≈ 2.36, so floor 2.
            int k = Mathf.Clamp(Mathf.RoundToInt((y - b.BaseY) / 5.51f), b.FirstFloor + 1, b.Floors - 1);
            int bay = b.BayAt(f, a);
            if (b.Doors.Contains(new Vector3Int(f, bay, k)) || b.Balconies.Any(q => q.x == f && q.z == k && (q.y == bay || q.y + 1 == bay))
                || b.Niches.Any(n => n.Contains(f, bay) && (n.Floor == k || n.Floor == k - 1))) return false;
            // The point sits just under that floor line and barely out from the face, and it is
            // rejected if a ledge hangs over it.
            p = b.FacePoint(f, a, b.FloorY(k) - .17999999f, .02f);
            return !UnderLedge(b, f, a, p.y);
        }

        static bool Overhead(Building b, int f, int k, float a, float y)
        {
            if (UnderLedge(b, f, a, y)) return true;
            // Under a balcony's shell just above.
            foreach (var q in b.Balconies)
            {
                if (q.x != f || q.z != k + 1) continue;
                // c is the left edge of the balcony's first bay and d is two bay widths further,
                // because a balcony covers two bays.
                float c = b.BayCenter(f, q.y) - b.BayWidth(f) * .5f, d = c + 2f * b.BayWidth(f);
                if (a > c - LedgeKeep && a < d + LedgeKeep) return true;
            }
            return b.FireStairs.Any(fs => fs.Covers(f, k, a - RopeAboveRoof, a + RopeAboveRoof));
        }

        static bool UnderLedge(Building b, int f, float a, float y)
        {
            foreach (var l in b.Ledges)
            {
                if (l.Face != f) continue;
                float top = b.FloorY(l.Floor);
                // Only heights inside the band under the ledge count: from just under its top down
                // to Ledge.Under(depth) plus LedgeKeep below it.
                if (y >= top - .05f || y < top - Ledge.Under(l.Depth) - LedgeKeep) continue;
                if (a > l.A0 - LedgeKeep && a < l.A1 + LedgeKeep) return true;
            }
            return false;
        }

        /// <summary>True when a vine's endpoint sits against this stretch of face, just below floor k.</summary>
        bool OverVineEnd(Building b, int f, int k, float a0, float a1)
        {
            float y = b.FloorY(k);
            Vector3 n = Building.FaceNormal(f);
            // Checks both ends of every vine, so a ledge or stair is kept off a vine's start as
            // well as its end.
            foreach (var vp in _p.Vines) foreach (var p in new[] { vp.From, vp.To })
            {
                if (p.y >= y - .05f || p.y < y - 1.27f - LedgeKeep) continue;
                var on = b.FacePoint(f, f % 2 == 0 ? p.x : p.z, p.y, 0);
                float proud = Vector3.Dot(p - on, n);
                // Only ends from 0.8 inside to 1.2 outside the face plane count; ends farther out
                // belong to another surface.
                if (proud < -.8f || proud > 1.2f) continue;
                float c = f % 2 == 0 ? p.x : p.z;
                if (c > a0 - LedgeKeep && c < a1 + LedgeKeep) return true;
            }
            return false;
        }

        /// <summary>
        /// True when segment p-q runs close to an existing vine or bridge. sameAnchor is set only
        /// for a vine that shares an endpoint within 0.5.
        /// </summary>
        bool Crowded(Vector3 p, Vector3 q, out bool sameAnchor)
        {
            bool Along(Vector3 a, Vector3 b)
            {
                // Any endpoint within 1.2 of another is crowded; otherwise p-q is crowded only if
                // its quarter, half and three-quarter points all lie within 3 of the other
                // segment.
                if (Vector3.Distance(p, a) < 1.2f || Vector3.Distance(p, b) < 1.2f
                    || Vector3.Distance(q, a) < 1.2f || Vector3.Distance(q, b) < 1.2f) return true;
                for (int i = 1; i <= 3; i++)
                    if (DistToSegment3(Vector3.Lerp(p, q, i * .25f), a, b) > 3f) return false;
                return true;
            }
            sameAnchor = false;
            // Stops at the first crowding vine, so sameAnchor describes that vine only; bridges
            // are checked after and never set it.
            foreach (var e in _p.Vines) if (Along(e.From, e.To))
            { sameAnchor = Vector3.Distance(p, e.From) < .5f || Vector3.Distance(p, e.To) < .5f || Vector3.Distance(q, e.From) < .5f || Vector3.Distance(q, e.To) < .5f; return true; }
            foreach (var e in _p.Bridges) if (Along(e.From, e.To)) return true;
            return false;
        }

        static float DistToSegment3(Vector3 x, Vector3 a, Vector3 b)
        {
            // Projects x onto a-b and clamps the result to the segment. A segment shorter than
            // about 0.001 is treated as the point a, which avoids dividing by zero.
            var d = b - a; float t = d.sqrMagnitude < 1e-6f ? 0 : Mathf.Clamp01(Vector3.Dot(x - a, d) / d.sqrMagnitude);
            return Vector3.Distance(x, a + d * t);
        }
    }
}
