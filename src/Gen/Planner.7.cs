/*
 * Builds the plan for one level as a CityPlan, with buildings, spots and their linking edges, plus
 * the ledges, belts, fire stairs and vine ends attached to each building. The constructor works
 * out the water, bed, ground, wall and plateau levels from the settings and, when SlotEnds with
 * landings is given, from its shore, wall line and best landing pad. Run then calls the stages in
 * a fixed order, and every later stage reads what the earlier ones put into the shared _p and
 * _pseudo. Each spot enters through AddSpot, so its Id is its index in _p.Spots, and FloorSpot and
 * RoofSpot cache those ids so that no storey or roof gets a second spot. Ledges, belts and fire
 * stairs are each checked against the balconies, doors, niches, ledges, stairs, vine ends and
 * bridges already on the building.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen
{
    /// <summary>
    /// Pure planner: produces buildings + a small explicit reachability graph.
    /// </summary>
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
        public System.Collections.Generic.IList<Building> Pseudo => _pseudo;

        public SlotEnds Ends => _ends;
        public Vector3 Landing => _landing;
        public float Plateau => _plateau;
        /// <summary>
        /// Without SlotEnds the wall line is the flat _zWall, whatever the x span asked for.
        /// </summary>
        public float WallAt(float x0, float x1) => _ends != null ? _ends.WallAt(x0, x1) : _zWall;

        readonly int[] _lonely = new int[3];
        readonly int[] _rate = new int[10];
        readonly CityPlan _p = new CityPlan();
        readonly List<Building> _pseudo = new List<Building>();
        readonly List<Vector3Int> _waterEntries = new List<Vector3Int>();
        int _finaleSpot = -1;

        /// <summary>
        /// Example: FloodBelowStart 5 and WaterDepth 3 give flood -5 and bed -8. The ground is
        /// never above the bed, because it subtracts the larger of WaterDepth and GroundBelowFlood
        /// from the flood level.
        /// </summary>
        public Planner(float length, float height, float xMin, float xMax, GenSettings s, ulong seed, SlotEnds ends = null)
        {
            _s = s; _seed = seed; _l = length; _h = height; _xMin = xMin;
            _xMax = xMax;
            _flood = -s.FloodBelowStart;
            _bed = _flood - s.WaterDepth;
            _ground = _flood - Mathf.Max(s.WaterDepth, GroundBelowFlood);
            _plateau = height;
            _zStartWall = 10f;
            _zWall = length - s.CampfireSetback;
            // Without landings the defaults hold: the start wall at z 10, the back wall
            // CampfireSetback short of length, and the plateau at the full height.
            if (ends != null && ends.Landings.Count > 0)
            {
                _ends = ends;
                _zStartWall = ends.ShoreMax + 1f;
                _zWall = ends.WallMin;
                // the cliff top that is actually reachable: among landing pads within
                // 30 m of the highest, the best by height, closeness to the carve axis
                // and closeness to the wall line.
                float cx = (xMin + xMax) * 0.5f;
                Vector3 best = ends.Landings[0];
                float bestR = float.MinValue, topY = float.MinValue;
                foreach (Vector3 l in ends.Landings) topY = Mathf.Max(topY, l.y);
                foreach (Vector3 l in ends.Landings)
                {
                    if (l.y < topY - 30f) continue;
                    // The score favours height over axis offset and over depth past the wall line.
                    // Example: y 40, 10 m off axis and 2 m behind the wall gives 20 - 1.5 - 2 =
                    // 16.5. Pads more than 30 m below the top are skipped, and the strict > keeps
                    // the first pad on a tie.
                    float r = l.y * 0.5f - Mathf.Abs(l.x - cx) * 0.15f - (l.z - ends.WallAt(l.x - 8f, l.x + 8f));
                    if (r > bestR) { bestR = r; best = l; }
                }
                _landing = best;
                _plateau = best.y;
            }
            _lip = s.WallLipOverhang;
            // WallMult is static on Graph, so the planner constructed last sets it for every
            // graph.
            Graph.WallMult = s.WallStaminaMultiplier;
        }

        /// <summary>
        /// The order matters: fixed structures must exist before lots and the chain use the pseudo
        /// walls and the terrace, water and plateau spots. The roof pass comes after BuildChain,
        /// and the RoofSpot cache lets it reuse any roof spot the chain already made.
        /// </summary>
        public CityPlan Run()
        {
            MakeFixedStructures();
            LayoutLots();
            Trace?.Invoke($"lots: {_p.Buildings.Count} buildings");
            BuildChain();
            Trace?.Invoke($"chain: {_p.Spots.Count} spots, {_p.Bridges.Count} bridges");
            foreach (var b in _p.Buildings) RoofSpot(b);
            AddSetPieces();
            LayWaterPath();
            AddShelters();
            AddDistractors();
            Trace?.Invoke($"distractors: {_p.Spots.Count} spots");
            AddMoreShafts();
            Finish();
            return _p;
        }

        #region spot / graph helpers

        /// <summary>
        /// The id is the list index, so spots must be added only through here and never removed or
        /// reordered.
        /// </summary>
        int AddSpot(Spot s)
        {
            s.Id = _p.Spots.Count;
            _p.Spots.Add(s);
            return s.Id;
        }

        readonly Dictionary<long, int> _floorSpot = new Dictionary<long, int>();
        int FloorSpot(Building b, int k)
        {
            // The building id sits above bit 16 and the storey below it, so keys stay distinct
            // while k is between 0 and 65535.
            long key = ((long)b.Id << 16) | (uint)k;
            if (_floorSpot.TryGetValue(key, out int id)) return id;
            // OpenFloors is marked only when the spot is first created, so repeated calls add no
            // duplicates.
            b.OpenFloors.Add(k);                 // this storey has a usable bay
            id = AddSpot(new Spot
            {
                Kind = SpotKind.Floor, Building = b.Id, Floor = k, Y = b.FloorY(k),
                Center = new Vector3(b.Cx, b.FloorY(k), b.Cz),
                Label = $"{b.Name} floor {k}"
            });
            _floorSpot[key] = id;
            return id;
        }

        readonly Dictionary<int, int> _roofSpot = new Dictionary<int, int>();
        int RoofSpot(Building b)
        {
            if (_roofSpot.TryGetValue(b.Id, out int id)) return id;
            id = AddSpot(new Spot
            {
                Kind = SpotKind.Roof, Building = b.Id, Floor = b.Floors, Y = b.TopY,
                Center = new Vector3(b.Cx, b.TopY, b.Cz), Rect = b.Footprint,
                Label = b.Name + " roof"
            });
            _roofSpot[b.Id] = id;
            return id;
        }

        /// <summary>
        /// By default two directed edges are added with the same kind and cost. Pass both false for
        /// a one-way link.
        /// </summary>
        void Edge(int a, int b, EdgeKind kind, float cost, bool both = true)
        {
            _p.Edges.Add(new PlanEdge { From = a, To = b, Kind = kind, Cost = cost });
            if (both) _p.Edges.Add(new PlanEdge { From = b, To = a, Kind = kind, Cost = cost });
        }

        #endregion

        #region fixed structures

        Graph MakeGraph(float budget) => new Graph(_p, budget, _pseudo);

        void MakeFixedStructures()
        {
            // The slab is 10 m deep and ends at the start wall line. It reaches 15 m past the lot
            // range on each side and sinks 3 m below the bed. Ids -2 and -3 keep the pseudo walls
            // apart from real buildings.
            _startWall = new Building
            {
                Id = -2, Name = "StartWall", Style = Style.Pseudo,
                X0 = _xMin - 15f, X1 = _xMax + 15f, Z0 = ZStartWall - 10f, Z1 = ZStartWall,
                BaseY = _bed - 3f, TopOverride = 0f
            };
            _backWall = new Building
            {
                Id = -3, Name = "BackWall", Style = Style.Pseudo,
                X0 = _xMin - 15f, X1 = _xMax + 15f, Z0 = ZWall, Z1 = ZWall + 6f,
                BaseY = _bed - 3f, TopOverride = _plateau
            };
            _pseudo.Add(_startWall);
            _pseudo.Add(_backWall);

            // With SlotEnds the terrace becomes a 16 by 12 m pad near the origin and gets no wall
            // anchor.
            var ts = new Spot { Kind = SpotKind.Terrace, Y = 0f, Center = new Vector3(0, 0, ZStartWall - 3f),
                Rect = Rect.MinMaxRect(_xMin, ZStartWall - 6f, _xMax, ZStartWall), Label = "terrace" };
            if (_ends != null)
            {
                ts.Center = new Vector3(0, 0, 4f);
                ts.Rect = Rect.MinMaxRect(-8f, -4f, 8f, 8f);
            }
            else
            {
                ts.Anchors.Add(Graph.FullFace(_startWall, 2));
            }
            _p.TerraceSpot = AddSpot(ts);
            // Harbour ledges are made only without SlotEnds, every 20 m downward while more than 4
            // m above the flood. Example: flood -50 gives ledges at -20 and -40, and -60 stops the
            // loop.
            for (float z = -20f; z > _flood + 4f && _ends == null; z -= 20f)
            {
                var rim = new Spot { Kind = SpotKind.Rim, Y = z, Center = new Vector3(0, z, ZStartWall + 0.6f),
                    Rect = Rect.MinMaxRect(_xMin, ZStartWall, _xMax, ZStartWall + 1.2f), Label = $"harbour ledge {z:F0}" };
                rim.Anchors.Add(Graph.FullFace(_startWall, 2));
                AddSpot(rim);
            }
            _p.WaterSpot = AddSpot(new Spot { Kind = SpotKind.Water, Building = -4, Y = _bed, Center = new Vector3(0, _bed, _l * 0.5f), Label = "water" });
            // Only with SlotEnds does the terrace reach the water directly, by a free walk both
            // ways.
            if (_ends != null) Edge(_p.TerraceSpot, _p.WaterSpot, EdgeKind.Walk, 0f);
            var pl = new Spot { Kind = SpotKind.Plateau, Y = _plateau, Center = new Vector3(0, _plateau, _l - 3f),
                Rect = Rect.MinMaxRect(_xMin, ZWall - _lip, _xMax, _l + 30f), Label = "plateau" };
            // With SlotEnds the plateau shrinks to a 10 by 9 m pad around the chosen landing
            // instead of a band behind the back wall.
            if (_ends != null)
            {
                pl.Center = _landing;
                pl.Rect = Rect.MinMaxRect(_landing.x - 5f, _landing.z - 1f, _landing.x + 5f, _landing.z + 8f);
                pl.Label = "cliff top";
            }
            else
            {
                pl.Anchors.Add(Graph.FullFace(_backWall, 0));
            }
            _p.PlateauSpot = AddSpot(pl);
        }

        #endregion

        /// <summary>
        /// Returns lots as (start, end) pairs. Random widths are drawn until the next lot and gap
        /// would overflow, and then every width is stretched by one factor so lots plus gaps fill
        /// [a, b] exactly. Example: span 30, widths 10 and 12 with a gap of 3 gives a factor of
        /// 27/22, so the lots run 0-12.27 and 15.27-30.
        /// </summary>
        static List<Vector2> Split(Rng rng, float a, float b, float lotMin, float lotMax, float gapMin, float gapMax)
        {
            var widths = new List<float>();
            var gaps = new List<float>();
            float span = b - a, used = 0f;
            while (true)
            {
                float w = rng.Range(lotMin, lotMax);
                float gap = widths.Count > 0 ? rng.Range(gapMin, gapMax) : 0f;
                if (widths.Count > 0 && used + gap + w > span) break;
                // The first lot is always kept, cut down to the span if it is too wide. So
                // widths.Sum() below is never zero, and the factor is at least 1.
                if (widths.Count == 0 && w > span) w = span;
                if (widths.Count > 0) gaps.Add(gap);
                widths.Add(w); used += gap + w;
            }
            float extra = (span - gaps.Sum()) / widths.Sum();
            var rects = new List<Vector2>();
            float x = a;
            for (int i = 0; i < widths.Count; i++)
            {
                if (i > 0) x += gaps[i - 1];
                rects.Add(new Vector2(x, x + widths[i] * extra));
                x += widths[i] * extra;
            }
            return rects;
        }

        #region fire stair landings

        // Up to four tries per building, each less likely than the last, at a working
        // 1-2 storey fire stair with a door and a floor spot on each storey.
        void AddFireStairs(Building b, Rng rng)
        {
            if (b.IsPseudo) return;
            // The chances are independent, so a building may get anything from no stair to four.
            // Later stairs must clear earlier ones through the Covers check in TryFireStair.
            foreach (float d in new[] { 0.9f, 0.7f, 0.5f, 0.35f })
            {
                if (!rng.Chance(d)) continue;
                TryFireStair(b, rng);
            }
        }

        void TryFireStair(Building b, Rng rng)
        {
            int height = rng.Range(1, 3);
            // The stair starts above the locked floor and the first floor, and its top storey
            // stays below the top floor. When no such range exists the try ends at once.
            int k0 = Mathf.Max(LockFloor(b), b.FirstFloor + 1), k1 = b.Floors - 1 - height;
            if (k1 < k0) return;
            for (int tries = 0; tries < 8; tries++)
            {
                int f = rng.Range(0, 4), k = rng.Range(k0, k1 + 1);
                int bays = b.Bays(f);
                // A stair spans bay0 and bay0 + 1, so the face needs at least three bays.
                if (bays < 3) continue;
                int bay0 = rng.Range(0, bays - 1);
                // Even faces are measured along x from X0 and odd faces along z from Z0. Example:
                // X0 0, width 4 and bay0 1 give a0 4.2 and a1 11.8.
                float w = b.BayWidth(f), org = f % 2 == 0 ? b.X0 : b.Z0;
                float a0 = org + bay0 * w + 0.2f, a1 = org + (bay0 + 2) * w - 0.2f;
                int doorBay = bay0 + rng.Range(0, 2);
                bool ok = true;
                // Every storey the stair touches is checked for a free door bay and for balconies,
                // ledges or niches within one storey of it. A point 4 m out from the middle of the
                // stair must also lie outside any building.
                for (int j = k; j <= k + height && ok; j++)
                {
                    if (Blocked(b, f, doorBay, j)) ok = false;
                    if (b.Balconies.Any(q => q.x == f && Mathf.Abs(q.z - j) <= 1 && q.y + 1 >= bay0 && q.y <= bay0 + 1)) ok = false;
                    if (b.Ledges.Any(l => l.Face == f && Mathf.Abs(l.Floor - j) <= 1 && l.A0 < a1 + 0.8f && l.A1 > a0 - 0.8f)) ok = false;
                    if (b.Niches.Any(n => n.Face == f && Mathf.Abs(n.Floor - j) <= 1 && n.Bay0 <= bay0 + 1 && n.Bay1 >= bay0)) ok = false;
                    if (b.FireStairs.Any(o => o.Covers(f, j, a0, a1))) ok = false;
                    if (Inside(b.FacePoint(f, (a0 + a1) * 0.5f, b.FloorY(j) + 1.5f, 4f), b)) ok = false;
                }
                if (BridgeAlong(b, f, k, k + height, a0, a1, JumpMax)) ok = false;
                if (!ok) continue;
                b.FireStairs.Add(new FireStair { Face = f, Floor = k, Floors = height, A0 = a0, A1 = a1 });
                // The door bay is opened on every storey, and each pair of neighbouring storeys is
                // linked by a 0.5 cost walk. The first layout that passes ends the try.
                for (int j = k; j <= k + height; j++)
                {
                    b.Open(f, doorBay, j);
                    b.Doors.Add(new Vector3Int(f, doorBay, j));
                    int sj = FloorSpot(b, j);
                    if (j > k) Edge(FloorSpot(b, j - 1), sj, EdgeKind.Walk, 0.5f, true);   // descend/ascend the stair
                }
                return;
            }
        }

        #endregion

        #region exterior ledges and belts

        // Exterior ledges: a handful of runs per building, more on ruins and tall
        // towers, on random faces and storeys above the flood line.
        void AddLedges(Building b, Rng rng)
        {
            if (b.IsPseudo) return;
            // Example: a 25 storey ruin drawing 6 gives (6 + 2) * 0.8 = 6.4, so 6 runs.
            int n = Mathf.RoundToInt((rng.Range(b.Style == Style.Ruin ? 4 : 3,
                b.Style == Style.Ruin ? 9 : 7) + Mathf.FloorToInt(b.Floors / 10f)) * 0.8f);
            // This is the lowest storey at least 2 m above the flood, taking storeys as 5.51 m.
            // Example: BaseY -20 and flood -5 give 17 / 5.51 = 3.09, so 4.
            int lowK = Mathf.Max(b.FirstFloor + 1, Mathf.CeilToInt((_flood + 2f - b.BaseY) / 5.51f));
            if (b.Floors - 1 <= lowK) return;      // the whole body is underwater
            for (int i = 0; i < n; i++)
            {
                int face = rng.Range(0, 4), k = rng.Range(lowK, b.Floors);
                bool stub = rng.Chance(0.35f);                          // a few 3-6 m stubs
                float lenMin = stub ? 3f : 8f;
                // Full runs can reach almost the whole face, but never less than 9 m.
                float lenMax = stub ? 6f : Mathf.Max(9f, b.FaceLength(face) - 1f);
                float org = face % 2 == 0 ? b.X0 : b.Z0, end = face % 2 == 0 ? b.X1 : b.Z1;
                float c0 = org + 0.3f, c1 = end - 0.3f;
                float len = rng.Range(lenMin, lenMax);
                // On a face narrower than the drawn length the run is cut to fit, so it can start
                // only at c0.
                len = Mathf.Min(len, c1 - c0);
                float a0 = rng.Range(c0, c1 - len);
                LedgeRun(b, face, k, a0, a0 + len, rng);
            }
        }

        // Belts: every other storey carries a broken ring of runs, each face being
        // skipped with 30% odds.
        void AddBelts(Building b, Rng rng)
        {
            if (b.IsPseudo) return;
            int lowK = Mathf.Max(b.FirstFloor + 1, Mathf.CeilToInt((_flood + 2f - b.BaseY) / 5.51f));
            int shift = rng.Range(0, 2);
            // The in-between pass below uses lowK + 1 - shift, so the two passes take turns storey
            // by storey whichever way shift falls.
            for (int k = lowK + shift; k < b.Floors; k += 2)
            {
                for (int face = 0; face < 4; face++)
                {
                    if (rng.Chance(0.30f)) continue;
                    float depth = rng.Range(0.45f, 0.7f);
                    float org = face % 2 == 0 ? b.X0 : b.Z0;
                    float end = face % 2 == 0 ? b.X1 : b.Z1;
                    float p = org + 0.2f, pEnd = end - 0.2f;
                    // A random start of up to 2.5 m keeps the breaks on one storey from lining up
                    // with those on the next.
                    p += rng.Range(0f, 2.5f);
                    while (p < pEnd - 2f)
                    {
                        // Pieces of 4 to 12 m, cut at the face end, are separated by gaps of 2.5
                        // to 4.5 m. Each piece gets the face depth with up to 15% jitter.
                        float len = Mathf.Min(rng.Range(4f, 12f), pEnd - p);
                        TryBelt(b, face, k, p, p + len, depth * rng.Range(0.85f, 1.15f));
                        p += len + rng.Range(2.5f, 4.5f);
                    }
                }
            }
            // The storeys in between get short runs until about 5% of the
            // perimeter is covered on each.
            float perim = 2f * (b.W + b.D);
            for (int k = lowK + 1 - shift; k < b.Floors; k += 2)
            {
                float ring = 0f;
                // At most 12 tries per storey, and only runs that were placed count. Example: a 20
                // by 30 m building has a 100 m perimeter, so one placed 6 m run meets the 5 m
                // target.
                for (int t = 0; t < 12 && ring < perim * 0.05f; t++)
                {
                    int face = rng.Range(0, 4);
                    float len = rng.Range(3f, 8f);
                    float org = face % 2 == 0 ? b.X0 : b.Z0;
                    float end = face % 2 == 0 ? b.X1 : b.Z1;
                    float p = org + 0.2f, pEnd = end - 0.2f;
                    if (pEnd - p < len) continue;
                    float a0 = rng.Range(p, pEnd - len);
                    int before = b.Ledges.Count;
                    TryBelt(b, face, k, a0, a0 + len, rng.Range(0.45f, 0.7f), between: true);
                    if (b.Ledges.Count > before) ring += len;
                }
            }
        }

        /// <summary>
        /// The checks match TryLedge, but the clearance to other ledges is 0.5 m instead of 1 m.
        /// With between set, only a ledge on the same storey blocks. Belts get no spot or anchor,
        /// so they add nothing to the graph here.
        /// </summary>
        void TryBelt(Building b, int face, int k, float a0, float a1, float depth, bool between = false)
        {
            if (k < 1 || k > b.Floors - 1 || a1 - a0 < 1.5f) return;
            // The 0.05 m inset keeps each end inside the bay it lies in, so a run ending right on
            // a bay border does not take in the next bay.
            int b0 = b.BayAt(face, a0 + 0.05f), b1 = b.BayAt(face, a1 - 0.05f);
            for (int bay = b0; bay <= b1; bay++)
            {
                // A balcony blocks when its bay index is this bay or the one before and it is
                // within one storey.
                if (b.Balconies.Any(q => q.x == face && Mathf.Abs(q.z - k) <= 1 && (q.y == bay || q.y + 1 == bay))) return;
                if (b.Doors.Contains(new Vector3Int(face, bay, k))) return;
            }
            foreach (Niche n in b.Niches)
                if (n.Face == face && (n.Floor == k || n.Floor == k - 1) && n.Bay0 <= b1 && n.Bay1 >= b0) return;
            foreach (Ledge l in b.Ledges)
                if (l.Face == face && Mathf.Abs(l.Floor - k) <= (between ? 0 : 1) && l.A0 < a1 + 0.5f && l.A1 > a0 - 0.5f) return;
            // A point 1 m above the floor and 0.6 m past the belt's depth must not fall inside any
            // building.
            if (Inside(b.FacePoint(face, (a0 + a1) * 0.5f, b.FloorY(k) + 1.0f, depth + 0.6f), b)) return;
            if (b.FireStairs.Any(fs => fs.Covers(face, k, a0, a1))) return;
            if (OverVineEnd(b, face, k, a0, a1)) return;
            if (BridgeAlong(b, face, k, k, a0, a1, depth + 0.3f)) return;
            b.Ledges.Add(new Ledge { Face = face, Floor = k, A0 = a0, A1 = a1, Depth = depth, Belt = true });
        }

        /// <summary>
        /// One depth is drawn per run and jittered for each piece. Pieces of 2 to 9 m with gaps of
        /// 1 to 2.2 m are tried one by one, and rejected pieces leave holes. The loop stops once
        /// less than 1.5 m is left.
        /// </summary>
        void LedgeRun(Building b, int face, int k, float a0, float a1, Rng rng)
        {
            float depth = rng.Range(0.45f, 0.7f);
            float p = a0;
            while (p < a1 - 1.5f)
            {
                float len = Mathf.Min(rng.Range(2f, 9f), a1 - p);
                TryLedge(b, face, k, p, p + len, depth * rng.Range(0.85f, 1.15f));
                p += len + rng.Range(1f, 2.2f);
            }
        }

        /// <summary>
        /// Returns the new ledge spot's id, or -1 when any check fails. A rejected piece adds
        /// nothing to the building or the plan.
        /// </summary>
        int TryLedge(Building b, int face, int k, float a0, float a1, float depth)
        {
            if (k < 1 || k > b.Floors - 1 || a1 - a0 < 1.4f) return -1;
            int b0 = b.BayAt(face, a0 + 0.05f), b1 = b.BayAt(face, a1 - 0.05f);
            for (int bay = b0; bay <= b1; bay++)
            {
                if (b.Balconies.Any(q => q.x == face && Mathf.Abs(q.z - k) <= 1 && (q.y == bay || q.y + 1 == bay))) return -1;
                if (b.Doors.Contains(new Vector3Int(face, bay, k))) return -1;
            }
            foreach (Niche n in b.Niches)
                if (n.Face == face && (n.Floor == k || n.Floor == k - 1) && n.Bay0 <= b1 && n.Bay1 >= b0) return -1;
            foreach (Ledge o in b.Ledges)
                if (o.Face == face && Mathf.Abs(o.Floor - k) <= 1 && o.A0 < a1 + 1f && o.A1 > a0 - 1f) return -1;   // no crossing walk lines
            if (Inside(b.FacePoint(face, (a0 + a1) * 0.5f, b.FloorY(k) + 1.0f, depth + 0.6f), b)) return -1;
            if (b.FireStairs.Any(fs => fs.Covers(face, k, a0, a1))) return -1;
            if (OverVineEnd(b, face, k, a0, a1)) return -1;
            if (BridgeAlong(b, face, k, k, a0, a1, depth + 0.3f)) return -1;
            var ledge = new Ledge { Face = face, Floor = k, A0 = a0, A1 = a1, Depth = depth };
            b.Ledges.Add(ledge);
            float y = b.FloorY(k);
            // The rect is the axis-aligned box from the wall line at a0 to depth out at a1, which
            // works for any of the four faces.
            Vector3 p0 = (Vector3)b.FacePoint(face, a0, y, 0f), p1 = (Vector3)b.FacePoint(face, a1, y, depth);
            var s = new Spot { Kind = SpotKind.Ledge, Building = b.Id, Floor = k, Y = y,
                Center = (Vector3)b.FacePoint(face, (a0 + a1) * 0.5f, y, depth * 0.5f),
                Rect = Rect.MinMaxRect(Mathf.Min(p0.x, p1.x), Mathf.Min(p0.z, p1.z),
                                       Mathf.Max(p0.x, p1.x), Mathf.Max(p0.z, p1.z)),
                Label = $"{b.Name} ledge {k}" };
            // VineEnd finds this ledge again by matching the anchor's A0 within 0.01 m.
            s.Anchors.Add(new Anchor { Building = b.Id, Face = face, A0 = a0, A1 = a1 });
            return AddSpot(s);
        }

        #endregion

        #region vine ends and clearances

        // A vine end on the spot's face toward the target: at the roof edge, on the
        // floor or sill of an opening, on a ledge, or inside a niche.
        bool VineEnd(Building t, Spot s, Rect toward, Rng rng, out Vector3 p)
        {
            p = default;
            int face = FaceToward(t, toward);
            float org = face % 2 == 0 ? t.X0 : t.Z0, end = face % 2 == 0 ? t.X1 : t.Z1;
            // The 1.2 m margin keeps ends off the corners. A face of 2.4 m or less has no room,
            // and the roof case refuses it.
            float margin = 1.2f;
            switch (s.Kind)
            {
                case SpotKind.Roof:
                {
                    if (end - margin <= org + margin) return false;
                    float span = end - margin - (org + margin);
                    // The end is placed around the point facing the target, shifted by up to half
                    // the usable span either way and clamped into the span.
                    float along = Mathf.Clamp(FaceCoordToward(t, face, toward, 2f) + rng.Range(-0.5f, 0.5f) * span, org + margin, end - margin);
                    if (t.RoofGaps.Contains(new Vector2Int(face, t.BayAt(face, along)))) return false;   // fall-through well
                    // Broken roofs put the end just above TopY, 0.35 m in from the face. Intact
                    // roofs put it 1.64 m above TopY, 0.25 m in.
                    p = t.Broken ? t.FacePoint(face, along, t.TopY + 0.05f, -0.35f)
                                 : t.FacePoint(face, along, t.TopY + 1.6f + 0.04f, -0.25f);
                    return true;
                }
                case SpotKind.Floor:
                {
                    var os = t.Openings.Where(o => o.z == s.Floor && o.x == face).ToList();
                    if (os.Count == 0) return false;
                    Vector3Int o0 = os[rng.Range(0, os.Count)];
                    // Doors are at floor level, and window openings are raised by the sill height.
                    float lift = t.Doors.Contains(o0) ? 0f : t.Sill;
                    p = t.FacePoint(face, t.BayCenter(face, o0.y) + rng.Range(-0.5f, 0.5f), t.FloorY(o0.z) + lift + 0.05f, -0.25f);
                    return true;
                }
                case SpotKind.Ledge:
                {
                    foreach (Ledge l in t.Ledges)
                        if (l.Floor == s.Floor && l.Face == face && s.Anchors.Count > 0 && Mathf.Abs(l.A0 - s.Anchors[0].A0) < 0.01f)
                        { p = t.FacePoint(face, rng.Range(l.A0 + 0.3f, Mathf.Max(l.A0 + 0.31f, l.A1 - 0.3f)), t.FloorY(l.Floor) + 0.04f, l.Depth * 0.5f); return true; }
                    return false;
                }
                case SpotKind.Niche:
                {
                    foreach (Niche n in t.Niches)
                        if (n.Floor == s.Floor && n.Face == face)
                        { p = t.FacePoint(face, (t.BayCenter(face, n.Bay0) + t.BayCenter(face, n.Bay1)) * 0.5f + rng.Range(-0.6f, 0.6f), t.FloorY(n.Floor) + 0.15f, -0.7f); return true; }
                    return false;
                }
            }
            return false;
        }

        // A wall point just under the ceiling of the storey nearest y, clear of
        // doors, balconies, niches and the underside of ledges.
        bool WallAnchor(Building b, int f, float a, float y, out Vector3 p)
        {
            p = default;
            // Example: BaseY 0 and y 14 give 14 / 5.51 = 2.54, which rounds to storey 3. The point
            // sits 0.18 m under FloorY(3) and 0.02 m out from the wall.
            int k = Mathf.Clamp(Mathf.RoundToInt((y - b.BaseY) / 5.51f), b.FirstFloor + 1, b.Floors - 1);
            int bay = b.BayAt(f, a);
            if (b.Doors.Contains(new Vector3Int(f, bay, k))) return false;
            if (b.Balconies.Any(q => q.x == f && q.z == k && (q.y == bay || q.y + 1 == bay))) return false;
            if (b.Niches.Any(n => n.Contains(f, bay) && (n.Floor == k || n.Floor == k - 1))) return false;
            p = (Vector3)b.FacePoint(f, a, b.FloorY(k) - 0.17999999f, 0.02f);
            return !UnderLedge(b, f, a, p.y);
        }

        // True when the height sits just below a ledge on that face, within
        // LedgeKeep of its ends.
        static bool UnderLedge(Building b, int f, float a, float y)
        {
            // The band at risk reaches from 0.05 m under the ledge's floor level down to its
            // underside depth plus LedgeKeep. Along the face it runs LedgeKeep past both ends.
            foreach (Ledge l in b.Ledges)
            {
                if (l.Face != f) continue;
                float ey = b.FloorY(l.Floor);
                if (y >= ey - 0.05f) continue;
                if (y < ey - Ledge.Under(l.Depth) - LedgeKeep) continue;
                if (a > l.A0 - LedgeKeep && a < l.A1 + LedgeKeep) return true;
            }
            return false;
        }

        bool OverVineEnd(Building b, int face, int k, float a0, float a1)
        {
            float y = b.FloorY(k);
            Vector3 n = Building.FaceNormal(face);
            foreach (VinePlan v in _p.Vines)
                foreach (Vector3 end in new[] { v.From, v.To })
                {
                    // Only ends that would hang in the band just under floor k are kept, from 0.05
                    // m below down to 1.27 m plus LedgeKeep below.
                    if (end.y >= y - 0.05f || end.y < y - 1.27f - LedgeKeep) continue;
                    // The projection onto the face plane keeps the end's own coordinate along the
                    // face, so the dot product below is its signed distance from the wall.
                    Vector3 fp = (Vector3)b.FacePoint(face, face % 2 == 0 ? end.x : end.z, end.y, 0f);
                    float dist = Vector3.Dot(end - fp, n);
                    if (dist < -0.8f || dist > 1.2f) continue;                // level with the wall
                    float coord = face % 2 == 0 ? end.x : end.z;
                    if (coord > a0 - LedgeKeep && coord < a1 + LedgeKeep) return true;
                }
            return false;
        }

        // A segment p-q is crowded when one of its ends is near a vine or bridge end,
        // or it runs within 3 m of a vine or bridge along its whole length.
        bool Crowded(Vector3 p, Vector3 q, out bool sameAnchor)
        {
            // Either segment touching within 1.2 m counts at once. Otherwise the points at a
            // quarter, half and three quarters along p-q must all lie within 3 m of the segment.
            bool Along(Vector3 a, Vector3 b)
            {
                if (Vector3.Distance(p, a) < 1.2f || Vector3.Distance(p, b) < 1.2f ||
                    Vector3.Distance(q, a) < 1.2f || Vector3.Distance(q, b) < 1.2f) return true;
                int parts = 3;
                for (int i = 1; i <= parts; i++)
                    if (DistToSegment3(Vector3.Lerp(p, q, i * (1f / (parts + 1))), a, b) > 3f) return false;
                return true;
            }
            // sameAnchor is set only for vines with an end within 0.5 m of p or q. A bridge hit
            // always leaves it false, and vines are checked before bridges.
            sameAnchor = false;
            foreach (VinePlan v in _p.Vines)
                if (Along(v.From, v.To))
                {
                    sameAnchor = Vector3.Distance(p, v.From) < 0.5f || Vector3.Distance(p, v.To) < 0.5f ||
                                 Vector3.Distance(q, v.From) < 0.5f || Vector3.Distance(q, v.To) < 0.5f;
                    return true;
                }
            foreach (BridgePlan t in _p.Bridges)
                if (Along(t.From, t.To)) return true;
            return false;
        }

        static float DistToSegment3(Vector3 x, Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            // The point is projected onto the line and the projection clamped to the segment. A
            // segment shorter than about 0.001 m is taken as point a.
            float t = d.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(x - a, d) / d.sqrMagnitude);
            return Vector3.Distance(x, a + d * t);
        }

        #endregion
    }
}
