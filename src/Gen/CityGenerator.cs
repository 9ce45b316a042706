/*
 * Builds a city layout for one slot: Generate checks the slot size, runs a Planner to get a
 * CityPlan, then hands both to Geo, which turns the plan into the pieces, water, points, notes and
 * stats of a CityLayout. Geo.Build fills the layout's fixed fields, then calls its builders in a
 * set order, each drawing from its own Rng made from the seed, a label and usually an id. Tower
 * writes per-face wall intervals and slab rects into dictionaries that its later steps read, so
 * Face has to run for all four faces before FacadeDetail. When the planner supplies vanilla ends,
 * the dam, back wall and harbour are left out and a port and longer water box are used instead.
 */
using System.Collections.Generic;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen
{
    public static partial class CityGenerator
    {
        public const int Version = 7;

        /// <summary>
        /// Throws for slots that are too short or too low; an ends of null means the slot gets its
        /// own dam and harbour wall rather than the vanilla ends.
        /// </summary>
        public static CityLayout Generate(float length, float height, float xMin, float xMax, GenSettings settings, ulong seed, SlotEnds ends = null)
        {
            // For example, length 149 or height 39 fails here before any planning is done.
            if (length < 150f || height < 40f)
                throw new System.InvalidOperationException($"Slot shape unexpected (length {length:F0}, height {height:F0}).");
            var planner = new Planner(length, height, xMin, xMax, settings, seed, ends);
            // Geo is built only after Run, and its constructor reads flood, bed, ground, wall z
            // and ends from the planner.
            var plan = planner.Run();
            var geo = new Geo(plan, planner, length, height, xMin, xMax, settings, seed);
            var layout = geo.Build();
            // Plan counts are added after Build, and their plan. prefix keeps them apart from the
            // keys Stats writes, such as vending or decor.
            foreach (var kv in PlanStats.Count(plan))
                layout.Stats[$"plan.{kv.Key}"] = kv.Value;
            return layout;
        }

        /// <summary>Turns the planner's volumes into the flat pieces the game map needs.</summary>
        private sealed partial class Geo
        {
            private readonly CityPlan _plan;
            private readonly Planner _pl;
            private readonly GenSettings _s;
            private readonly ulong _seed;
            /// <summary>
            /// Slot length and height, x limits, water level, riverbed height, ground height, and
            /// the z of the shore start and the back wall, all copied from the planner or the
            /// arguments.
            /// </summary>
            private readonly float _l, _h, _xMin, _xMax, _flood, _bed, _ground, _zStart, _zWall;
            // how far the overhang sticks out past the top wall edge
            private readonly float _lip;
            /// <summary>
            /// Chests placed inside; reset to zero in Build after the towers are built and reported
            /// in the notes and stats.
            /// </summary>
            private int _lootPlaced;
            private const int MaxLoot = 36;
            /// <summary>
            /// Roof suitcases placed, and how many were wanted on a roof that had no room for them;
            /// both end up in the notes.
            /// </summary>
            private int _roofLoot, _roofLootMissed;

            /// <summary>
            /// Height where the back wall's curved lip meets the wall face; set only by BackWall,
            /// so it stays zero when vanilla ends are used.
            /// </summary>
            private float _lipStart;

            // the vanilla ends; null where the slot gets its own dam and harbour wall
            private readonly SlotEnds _ends;
            private const float ShaftLip = 0.03f;
            private const float DMoss = 0.03f, DGrime = 0.06f, DSoot = 0.06f, DStreak = 0.06f, DShopGlass = 0.088f, DIvy = 0.185f;
            private int _ledgeProbes;
            private int _fireFloors, _fireRolled;
            private int _gardenBeds, _gardenHives;
            private const float TreeClearance = 6.5f;
            private const float PortStoneClearance = 1.6f;
            private const float PortReach = 21f;
            private const float PortFacadeClearance = 6f;
            private const float PortDockMargin = 2f;
            private const float ShoreGap = 0.5f;
            private const float CopingH = 0.16f;
            private const float QuayBand = 1.5f;
            private const float BollardZ = -0.95f;
            private const float HouseW = 6.6f, HouseD = 5.4f, HouseH = 3.6f, HouseT = 0.3f, HouseRise = 1.55f;
            private const float Sink = 0.6f;
            private const float StreetClearance = 5f;
            private float _harbourX;
            /// <summary>
            /// Vending counters: open floors considered, rolls won, machines placed, and those
            /// placed in the lower half; the notes report rolled minus placed as the number without
            /// room.
            /// </summary>
            private int _vendFloors, _vendRolled, _vendPlaced, _vendLowPlaced;
            private const float VendFront = 1.8f;
            private const float VendLowBoost = 1.2f;

            /// <summary>
            /// The single layout every builder appends to; Build returns it.
            /// </summary>
            private readonly CityLayout _lay = new CityLayout();
            private readonly Dictionary<int, int> _lootPerBuilding = new Dictionary<int, int>();
            // per building and face, the solid intervals of each bay with the openings cut out
            private readonly Dictionary<(int,int), List<List<Seg>>> _faceSegs =
                new Dictionary<(int,int), List<List<Seg>>>();
            // the same intervals before openings were subtracted
            private readonly Dictionary<(int,int), List<List<Seg>>> _faceFull =
                new Dictionary<(int,int), List<List<Seg>>>();
            // rects each floor's slab is split into
            private readonly Dictionary<(int, int), List<Rect>> _slabRects =
                new Dictionary<(int, int), List<Rect>>();
            // top of each bay's wall stub on a broken building
            private readonly Dictionary<(int,int,int), float> _stubs = new Dictionary<(int,int,int), float>();
            private readonly Dictionary<int, Look> _looks = new Dictionary<int, Look>();
            /// <summary>
            /// Ids of buildings with rooftop gardens; its count goes into the notes and the gardens
            /// stat.
            /// </summary>
            private readonly HashSet<int> _gardens = new HashSet<int>();
            /// <summary>
            /// Landmark names by building id; the notes list the names.
            /// </summary>
            private readonly Dictionary<int, string> _landmarks = new Dictionary<int, string>();
            private readonly Dictionary<int, RoofArea> _roofAreas = new Dictionary<int, RoofArea>();
            private readonly List<Rect> _streetProps = new List<Rect>();
            private readonly List<(string, Vector3)> _streetMarks = new List<(string, Vector3)>();
            private readonly List<Vector3> _pipes = new List<Vector3>();

            public Geo(CityPlan plan, Planner pl, float l, float h, float xMin, float xMax,
                       GenSettings s, ulong seed)
            {
                // Scalars are copied into fields here so the builders read them without going back
                // to the planner.
                _plan = plan; _pl = pl; _s = s; _seed = seed;
                _l = l; _h = h; _xMin = xMin; _xMax = xMax;
                _flood = pl.Flood; _bed = pl.Bed; _ground = pl.GroundY;
                _zStart = pl.ZStartWall; _zWall = pl.ZWall;
                _lip = s.WallLipOverhang;
                _ends = pl.Ends;
            }

            /// <summary>
            /// Fills the layout's fixed fields first, then runs the builders in order; the notes
            /// and stats come last because they count what the builders added.
            /// </summary>
            public CityLayout Build()
            {
                // HalfWidth is half the x span, e.g. xMin -40 and xMax 40 give 40.
                _lay.XMin = _xMin; _lay.XMax = _xMax; _lay.HalfWidth = (_xMax - _xMin) * 0.5f;
                _lay.WallZ = _zWall; _lay.ZStart = _zStart;
                _lay.PlateauTop = _h;
                // shelter boxes: everything in the block, roof to the first enclosed floor.
                // Fake basements have no finished slab, so fall to bedrock
                foreach (var b in _plan.Buildings)
                {
                    // Pseudo buildings get no shelter box.
                    if (b.IsPseudo) continue;
                    float floorY = b.Below == null ? _bed - 2f : b.FloorY(b.FirstFloor);
                    // Each shelter covers the whole footprint, from its first enclosed floor (or
                    // below the bed) up to the building top.
                    _lay.Shelters.Add(new ShelterBox { Min = new Vector3(b.X0, floorY, b.Z0), Max = new Vector3(b.X1, b.TopY, b.Z1) });
                }
                // with the vanilla ends the water box starts just before the shore and
                // runs the extra 60 out underneath the plateau so the deep end never shows past it.
                float waterZMin = _ends != null ? -10f : _zStart;
                // E.g. a wall z of 200 gives a water box from z -10 to 260 with vanilla ends, or
                // from the shore start to 200 without them.
                float waterZMax = _ends != null ? _zWall + 60f : _zWall;
                _lay.Water = new WaterSpec {
                    Level = _flood, BedY = _bed,
                    Min = new Vector2(_xMin - 30f, waterZMin),
                    Max = new Vector2(_xMax + 30f, waterZMax)
                };
                // The start sits near the origin at z 4 and the end on the plateau top 3 short of
                // the slot length, e.g. z 297 for a length of 300.
                _lay.StartPoint = new Vector3(0f, 0f, 4f);
                _lay.EndPoint = new Vector3(0f, _h, _l - 3f);
                // The dock is the centre top of the first stone; with no stones it falls back to y
                // -20 just past the shore start by Sink (0.6).
                _lay.DockPoint = _plan.Stones.Count > 0
                    ? new Vector3(_plan.Stones[0].Rect.center.x, _plan.Stones[0].Top, _plan.Stones[0].Rect.center.y)
                    : new Vector3(0f, -20f, _zStart + Sink);
                // The hazard begins 0.9 below the water level and reaches 2 below the bed, over
                // the same x and z range as the water box.
                _lay.Hazard = new WaterHazard {
                    Top = _flood - 0.9f, Bottom = _bed - 2f,
                    Min = new Vector2(_xMin - 30f, waterZMin),
                    Max = new Vector2(_xMax + 30f, waterZMax)
                };

                Ground();
                // The back wall and plateau are built only for slots with their own ends.
                if (_ends == null) BackWall();
                AmuletStatue();
                ChooseLandmarks();
                ChooseGardens();
                // Each tower gets an Rng keyed by its id, so one building's draws do not depend on
                // how many values another building used.
                foreach (var b in _plan.Buildings) Tower(b, Rng.For(_seed, "tower", b.Id));
                _lootPlaced = 0;
                _lay.Bridges.AddRange(_plan.Bridges);
                _lay.Vines.AddRange(_plan.Vines);
                SetPieces();
                Stones(Rng.For(_seed, "stones", 0));
                if (_ends != null) Port(Rng.For(_seed, "port", 0));
                Parks(Rng.For(_seed, "parks", 0));
                StreetTrees(Rng.For(_seed, "streettrees", 0));
                Streets(Rng.For(_seed, "streets", 0));
                if (_ends == null) { DamDetail(Rng.For(_seed, "dam", 0)); Harbour(Rng.For(_seed, "harbour", 0)); }
                Decor(Rng.For(_seed, "decor", 0));
                HangingDecor(Rng.For(_seed, "hanging", 0));
                GiantIvy(Rng.For(_seed, "giantivy", 0));
                Route();
                DevViews();

                // Main towers are the chain buildings; every other building, pseudo ones included,
                // counts as filler.
                _lay.MainTowers = _plan.Buildings.FindAll(b => b.Chain).Count;
                _lay.FillerTowers = _plan.Buildings.Count - _lay.MainTowers;
                _lay.Notes.AddRange(_plan.Notes);
                _lay.Notes.Add($"rooftop gardens: {_gardens.Count} with {_gardenBeds} beds and {_gardenHives} beehives; landmarks: {string.Join(", ", _landmarks.Values)}");
                _lay.Notes.Add($"roof suitcases: {_roofLoot} ({_roofLootMissed} wanted on a roof without room for them); chests inside: {_lootPlaced}");
                // The lower-half chance is the base chance times 1.2, clamped to 1, e.g. 50%
                // becomes 60% and 90% becomes 100%.
                _lay.Notes.Add($"vending machines: {_vendPlaced} on {_vendFloors} open floors, {_vendLowPlaced} of them in the lower half " +
                               $"(chance {_s.VendingChance*100:F0}%, {Mathf.Clamp01(_s.VendingChance * VendLowBoost) * 100:F0}% in the lower half; " +
                               $"{_vendRolled - _vendPlaced} rolled without room for one)");
                _lay.Notes.Add($"fireplaces: {_lay.Fireplaces.Count} on {_fireFloors} open floors (chance {_s.FireplaceChance*100:F0}%, {_fireRolled - _lay.Fireplaces.Count} rolled without room for one)");
                // Stats reads counts the builders left in the layout and fields, so it must follow
                // them.
                Stats();
                _lay.Notes.Add($"x {_xMin:F0}..{_xMax:F0}, flood {_flood:F0}, bed {_bed:F0}, wall z {_zWall:F0}, plateau {_pl.Plateau:F0}, " +
                               $"bridges {_plan.Bridges.Count}, " + (_ends != null
                                   ? $"vanilla ends: shore to z {_zStart:F0}, landing {_pl.Landing}"
                                   : "own harbour wall and dam"));
                return _lay;
            }
            /// <summary>
            /// Writes the generator's own counts and ratios into the layout stats.
            /// </summary>
            private void Stats()
            {
                var st = _lay.Stats;
                st["vending"] = _lay.Vending.Count;
                st["vending.lower_half"] = _vendLowPlaced;
                // The share is zero when there were no open floors, avoiding a division by zero;
                // e.g. 3 machines on 12 floors gives 0.25.
                st["vending.share_of_floors"] = _vendFloors > 0 ? (double)_vendPlaced / _vendFloors : 0;
                st["fireplaces"] = _lay.Fireplaces.Count;
                st["fireplaces.share_of_floors"] = _fireFloors > 0 ? (double)_lay.Fireplaces.Count / _fireFloors : 0;
                st["loot.roof_suitcases"] = _roofLoot;
                st["loot.chests_inside"] = _lootPlaced;
                st["gardens"] = _gardens.Count;
                st["gardens.beehives"] = _gardenHives;
                st["boulders"] = _lay.Boulders.Count;
                st["decor"] = _lay.Decor.Count;
                st["ivy"] = _lay.Ivy.Count;
                st["beacons"] = _lay.Beacons.Count;
                st["shelters"] = _lay.Shelters.Count;
            }

            // The riverbed, and rock walls at both banks reaching far down below the water
            void Ground()
            {
                // The banks stand 30 beyond each x limit.
                var g = new Piece("Ground");
                float banks = _xMin - 30f, banke = _xMax + 30f;
                if (_ends != null)
                {
                    // with the vanilla ends only the bed and the bank walls are needed
                    g.MinMax(new Vector3(banks, _bed - 4f, -10f), new Vector3(banke, _bed, _zWall + 60f), Surface.Rubble);
                    foreach (float sx in new[] { -1f, 1f })
                    {
                        float x = sx < 0f ? banks : banke;
                        // Each bank is a single vertical rock quad from 260 below the bed up to
                        // just under the water surface, facing along -x on the left and +x on the
                        // right.
                        g.Quad(new Vector3(x, _bed - 260f, -10f), new Vector3(x, _bed - 260f, _l + 30f),
                            new Vector3(x, _flood - 0.05f, _l + 30f), new Vector3(x, _flood - 0.05f, -10f), new Vector3(sx, 0, 0), Surface.Rock, false);
                    }
                    _lay.Pieces.Add(g);
                    return;
                }
                // the bed, the dam before the start with a landing on it, and ledges down the dam face
                g.MinMax(new Vector3(banks, _bed - 4f, _zStart - 1f), new Vector3(banke, _bed, _zWall + 1f), Surface.Rubble);
                // The dam is a 10 deep block ending at the shore start, with its top 0.15 below
                // zero.
                g.MinMax(new Vector3(banks, _bed - 4f, _zStart - 10f), new Vector3(banke, -0.15f, _zStart), Surface.Dam);
                // The landing is a strip 24 wide and 3 thick on the dam, running from z -4 to the
                // dam's near edge.
                g.MinMax(new Vector3(-12f, -3.15f, -4f), new Vector3(12f, -0.15f, _zStart - 10f), Surface.Dam);
                // A ledge every 20 down the dam face while it stays more than 4 above the water;
                // e.g. with the water at -70, ledges top out at -20, -40 and -60.
                for (float y = -20f; y > _flood + 4f; y -= 20f)
                    g.MinMax(new Vector3(_xMin, y - 0.7f, _zStart), new Vector3(_xMax, y, _zStart + 1.2f), Surface.Dam);
                foreach (float sx in new[] { -1f, 1f })
                {
                    float x = sx < 0f ? banks : banke;
                    g.Quad(new Vector3(x, _bed - 260f, _zStart - 10f), new Vector3(x, _bed - 260f, _l + 30f),
                        new Vector3(x, _flood - 0.05f, _l + 30f), new Vector3(x, _flood - 0.05f, _zStart - 10f), new Vector3(sx, 0, 0), Surface.Rock, false);
                }
                _lay.Pieces.Add(g);
            }

            void BackWall()
            {
                var w = new Piece("BackWall");
                // profile: a solid wall whose top overhangs by _lip on a curved lip drawn in 10 segments
                var e = new Extrusion { XMin = _xMin - 30f, XMax = _xMax + 30f, Surface = Surface.Dam };
                // arcR is chosen so the arc's horizontal run, arcR times (1 - cos arcL), equals
                // _lip; with _lip 1 that gives arcR about 1.73.
                float arcL = 1.134464f, arcR = _lip / (1f - Mathf.Cos(arcL));
                // z0 is a height here: the top of the arc sits 0.8 under the plateau top, so z0
                // lies arcR times sin arcL below that, about h - 2.37 when _lip is 1.
                float z0 = _h - 0.8f - arcR * Mathf.Sin(arcL);
                _lipStart = z0;
                var pr = e.Profile;
                // Profile points are (z, y): the back block 6 deep from bed - 4 to the top, then
                // the overhang out to _lip in front of the wall and 0.8 down.
                pr.Add(new Vector2(_zWall, _bed - 4f));
                pr.Add(new Vector2(_zWall + 6f, _bed - 4f));
                pr.Add(new Vector2(_zWall + 6f, _h));
                pr.Add(new Vector2(_zWall - _lip, _h));
                pr.Add(new Vector2(_zWall - _lip, _h - 0.8f));
                // Walks the arc from its outer end under the lip (i = 9) back to the wall face at
                // height z0 (i = 0); the point for i = 10 is the lip corner already added.
                for (int i = 9; i >= 0; i--)
                {
                    float th = arcL * i / 10f;
                    pr.Add(new Vector2(_zWall - arcR * (1f - Mathf.Cos(th)), z0 + arcR * Mathf.Sin(th)));
                }
                w.Extrusions.Add(e);
                _lay.Pieces.Add(w);
                // the plateau fill behind the wall
                var p = new Piece("Plateau");
                // The plateau runs at least 24 past the wall's back and at least 30 past the slot
                // length.
                float pTop = Mathf.Max(_l + 30f, _zWall + 6f + 24f);
                // 10 thick and starting 0.5 inside the back wall, so the two solids overlap with
                // no seam.
                p.MinMax(new Vector3(_xMin - 30f, _h - 10f, _zWall + 6f - 0.5f), new Vector3(_xMax + 30f, _h, pTop), Surface.Dam);
                _lay.Pieces.Add(p);
            }

            private float Bottom(Building b)
            {
                // fake basements have no slab, so the exterior walls come down to bedrock
                return b.Below != null ? b.FloorY(b.FirstFloor) : _bed - 3f;
            }

            private void Tower(Building b, Rng rng)
            {
                var piece = new Piece(b.Name) { Tint = b.Tint };
                // Unbroken buildings get 1.6 of parapet above the top; broken ones stop at the top
                // and get stubs from Face.
                float top = b.TopY + (b.Broken ? 0f : 1.6f);
                // slabs on every open floor, the floor above each and the roof
                var slabFloors = new SortedSet<int>(b.OpenFloors);
                foreach (int f in b.OpenFloors)
                    if (f + 1 <= b.Floors) slabFloors.Add(f + 1);
                slabFloors.Add(b.Floors);
                foreach (int fl in slabFloors)
                {
                    // No slab at or below the first floor.
                    if (fl <= b.FirstFloor) continue;
                    var holes = new List<Rect>();
                    // A shaft cuts floors From + 1 through To.
                    foreach (var sh in b.Shafts)
                        if (fl > sh.From && fl <= sh.To)
                            holes.Add(Rect.MinMaxRect(sh.X0, sh.Z0, sh.X1, sh.Z1));
                    // hole.x is the floor under the hole, so the cut is in the slab above it;
                    // hole.y picks the cell.
                    foreach (var hole in b.Holes)
                        if (hole.x + 1 == fl)
                            holes.Add(HoleRect(b, hole.y));
                    foreach (var st in b.Stairs)
                        if (st.Floor + 1 == fl)
                            holes.Add(st.Well);
                    // The roof is inset 0.5 and floors 0.02; the rects are stored for later steps
                    // on that floor.
                    var rects = SlabRects(b, holes, fl == b.Floors ? 0.5f : 0.02f);
                    _slabRects[(b.Id, fl)] = rects;
                    foreach (var r in rects)
                        piece.MinMax(new Vector3(r.xMin, b.FloorY(fl) - 0.45f, r.yMin), new Vector3(r.xMax, b.FloorY(fl), r.yMax),
                            fl == b.Floors ? Surface.Roof : Surface.Floor);
                }
                // All four faces must be built before FacadeDetail, which reads the segments Face
                // stores in _faceSegs.
                for (int f = 0; f < 4; f++)
                    Face(piece, b, f, Bottom(b), top, rng);
                for (int f = 0; f < 4; f++)
                    FacadeDetail(piece, b, f, _faceSegs[(b.Id, f)], top, Rng.For(_seed, "facade", b.Id * 4 + f));
                foreach (int fl in b.OpenFloors)
                {
                    Office(piece, b, fl, Rng.For(_seed, "office", b.Id * 1000 + fl));
                    InteriorSkin(piece, b, fl);
                }
                for (int i = 0; i < b.Shafts.Count; i++)
                    ShaftWalls(piece, b, b.Shafts[i], Rng.For(_seed, "shaft", b.Id * 16 + i));
                foreach (var hole in b.Holes)
                    Collapse(piece, b, hole, Rng.For(_seed, "collapse", b.Id * 64 + hole.x));
                for (int i = 0; i < b.Stairs.Count; i++)
                    StairFlight(piece, b, b.Stairs[i], Rng.For(_seed, "stair", b.Id * 64 + i));
                foreach (var fs in b.FireStairs)
                    FireEscape(piece, b, fs);
                foreach (var bal in b.Balconies)
                    Balcony(piece, b, bal);
                OpeningDetail(piece, b, Rng.For(_seed, "openings", b.Id));
                NicheDetail(piece, b);
                LedgeDetail(piece, b);
                RuinTop(piece, b, Rng.For(_seed, "ruintop", b.Id));
                // Roof continues the tower rng that Face and WindowRows drew from, so changing how
                // many values those draw changes the roof.
                Roof(piece, b, rng);
                _lay.Pieces.Add(piece);
            }

            private static Rect HoleRect(Building b, int cell)
            {
                return b.HoleRect(cell);
            }

            // the slab footprint, inset a little, with the holes cut out as rects
            private static List<Rect> SlabRects(Building b, List<Rect> holes, float inset = 0.02f)
            {
                var rects = new List<Rect> { Rect.MinMaxRect(b.X0 + inset, b.Z0 + inset, b.X1 - inset, b.Z1 - inset) };
                foreach (var hole in holes)
                {
                    var next = new List<Rect>();
                    foreach (var r in rects)
                    {
                        if (!r.Overlaps(hole)) { next.Add(r); continue; }
                        if (hole.xMin > r.xMin) next.Add(Rect.MinMaxRect(r.xMin, r.yMin, hole.xMin, r.yMax));
                        if (hole.xMax < r.xMax) next.Add(Rect.MinMaxRect(hole.xMax, r.yMin, r.xMax, r.yMax));
                        // Clamping to the rect keeps the front and back strips inside it when the
                        // hole sticks out past a side.
                        float x0 = Mathf.Max(r.xMin, hole.xMin);
                        float x1 = Mathf.Min(r.xMax, hole.xMax);
                        if (hole.yMin > r.yMin) next.Add(Rect.MinMaxRect(x0, r.yMin, x1, hole.yMin));
                        if (hole.yMax < r.yMax) next.Add(Rect.MinMaxRect(x0, hole.yMax, x1, r.yMax));
                    }
                    rects = next;
                }
                return rects;
            }

            // horizontal and vertical extent of an opening (face, bay, floor); doors reach below the floor
            private static void OpeningSpan(Building b, Vector3Int o, out float a0, out float a1, out float y0, out float y1)
            {
                float width = b.BayWidth(o.x);
                float center = b.BayCenter(o.x, o.y);
                // Half width is at least 1.15 but never more than 0.12 short of the bay's half;
                // e.g. a 2 wide bay gives 0.88.
                float half = Mathf.Min(Mathf.Max(1.15f, width * 0.5f - WindowInset(b)), width * 0.5f - 0.12f);
                a0 = center - half;
                a1 = center + half;
                float floorY = b.FloorY(o.z);
                float sill = Sill(b);
                float maxHead = 4.8600006f;
                // Every style's window height is under 3.2 except GlassOffice, so the head is sill
                // + 3.2 for them and sill + 4.66 for glass, capped at 4.86 either way.
                float head = Mathf.Min(maxHead, Mathf.Max(sill + WindowHeight(b), sill + 3.2f));
                if (b.Doors.Contains(o))
                {
                    // Doors start at the slab's underside and stand at least 3.4 high.
                    y0 = floorY - 0.45f;
                    y1 = floorY + Mathf.Max(3.4f, head);
                    return;
                }
                y0 = floorY + sill;
                y1 = floorY + head;
            }

            private static float WindowHeight(Building b)
            {
                switch (b.Style)
                {
                    case Style.GlassOffice: return 4.6600003f;
                    case Style.Residential: return 2.3f;
                    case Style.Ruin: return 2.6f;
                    default: return 2.4f;
                }
            }

            private void NicheHole(Building b, Niche n, int bay, out float y0, out float y1)
            {
                // Keyed by building, face, floor mod 8 and bay, so each bay of a niche gets its
                // own jitter.
                var rng = Rng.For(_seed, "nichehole", (b.Id * 32 + n.Face * 8 + n.Floor % 8) * 16 + bay);
                float floorY = b.FloorY(n.Floor);
                // In a niche spanning several bays, the two end bays are cut lower (70 to 88% of
                // the height) than the inner ones (93 to 100%).
                bool edge = n.Bay1 > n.Bay0 && (bay == n.Bay0 || bay == n.Bay1);
                // The bottom jitters around the slab underside, from 0.1 below to 0.2 above.
                y0 = floorY - 0.45f + rng.Range(-0.1f, 0.2f);
                y1 = floorY + n.Height * (edge ? rng.Range(0.7f, 0.88f) : rng.Range(0.93f, 1f));
            }

            /// <summary>
            /// For each bay, builds the solid vertical intervals twice, before and after openings
            /// are cut, then places collider-only boxes and visible-only boxes separately and
            /// stores both interval lists for later steps.
            /// </summary>
            private void Face(Piece p, Building b, int f, float bottom, float top, Rng rng)
            {
                int bays = b.Bays(f);
                float bayW = b.BayWidth(f);
                // Even faces run along x from X0, odd ones along z from Z0.
                float start = f % 2 == 0 ? b.X0 : b.Z0;
                Surface surface = FacadeSurface(b);
                var segs = new List<List<Seg>>(bays);
                var full = new List<List<Seg>>(bays);
                var openings = new List<List<Vector3Int>>(bays);
                for (int bay = 0; bay < bays; bay++)
                {
                    var iv = new List<Vector2> { new Vector2(bottom, top) };
                    foreach (var n in b.Niches)
                    {
                        if (!n.Contains(f, bay)) continue;
                        NicheHole(b, n, bay, out float n0, out float n1);
                        Subtract(iv, n0, n1);
                    }
                    if (b.RoofGaps.Contains(new Vector2Int(f, bay)))
                        Subtract(iv, b.TopY, top + 1f);
                    if (b.Broken)
                    {
                        // Half the bays of a broken building get a stub 2.755 to 13.775 tall; a
                        // zero stub adds an empty interval that ToSegs drops.
                        float stub = rng.Chance(0.5f) ? rng.Range(0.5f, 2.5f) * 5.51f : 0f;
                        iv.Add(new Vector2(top, top + stub));
                        _stubs[(b.Id, f, bay)] = top + stub;
                    }
                    full.Add(ToSegs(iv));
                    var ops = new List<Vector3Int>();
                    foreach (var o in b.Openings)
                    {
                        if (o.x != f || o.y != bay) continue;
                        ops.Add(o);
                        OpeningSpan(b, o, out _, out _, out float o0, out float o1);
                        Subtract(iv, o0, o1);
                    }
                    openings.Add(ops);
                    segs.Add(ToSegs(iv));
                }

                // colliders: a bay with an opening gets its jambs at full height and the wall
                // above and below the opening; runs of plain bays with the same profile share a box
                int j = 0;
                while (j < bays)
                {
                    if (openings[j].Count > 0)
                    {
                        // Jambs use only the first opening's horizontal span, while every opening
                        // in the bay was cut from the middle intervals.
                        OpeningSpan(b, openings[j][0], out float a0, out float a1, out _, out _);
                        float b0 = start + j * bayW;
                        float b1 = b0 + bayW;
                        foreach (var s in full[j])
                        {
                            // Jambs run the full wall height on either side of the opening.
                            FaceBoxA(p, b, f, b0, a0, s.Y0, s.Y1, surface, true, false);
                            FaceBoxA(p, b, f, a1, b1, s.Y0, s.Y1, surface, true, false);
                        }
                        foreach (var s in segs[j])
                            FaceBoxA(p, b, f, a0, a1, s.Y0, s.Y1, surface, true, false);
                        j++;
                    }
                    else
                    {
                        int last = j;
                        // E.g. six bays with an opening only in bay 2 give one box for bays 0 and
                        // 1 and one for bays 3 to 5, provided their profiles match.
                        while (last + 1 < bays && openings[last + 1].Count == 0 && Same(full[last + 1], full[j]))
                            last++;
                        foreach (var s in full[j])
                            FaceBox(p, b, f, j, last, s.Y0, s.Y1, surface, true, false);
                        j = last + 1;
                    }
                }

                // visible wall: each bay cut at its edges, the window band and the opening,
                // with the window rows taken out of the band
                var rows = WindowRows(b, f, segs, rng);
                for (int bay = 0; bay < bays; bay++)
                {
                    float b0 = start + bay * bayW;
                    float b1 = b0 + bayW;
                    float center = b.BayCenter(f, bay);
                    float halfBand = bayW * 0.5f - WindowInsetOf(b);
                    float o0 = float.NaN, o1 = float.NaN;
                    if (openings[bay].Count > 0)
                        OpeningSpan(b, openings[bay][0], out o0, out o1, out _, out _);
                    // Cut points are the bay edges, the window band edges and the opening edges;
                    // each slice between two sorted cuts becomes its own boxes.
                    var cuts = new List<float> { b0, b1, center - halfBand, center + halfBand };
                    if (!float.IsNaN(o0)) { cuts.Add(o0); cuts.Add(o1); }
                    cuts.Sort();
                    for (int k = 0; k + 1 < cuts.Count; k++)
                    {
                        float x0 = cuts[k], x1 = cuts[k + 1];
                        float mid = (x0 + x1) * 0.5f;
                        // Slices under 0.02 wide, or with their middle outside the bay, are
                        // skipped; the band can reach past the bay when the inset is small.
                        if (x1 - x0 < 0.02f || mid < b0 || mid > b1) continue;
                        // Slices inside the opening use the intervals with the opening removed;
                        // the rest use the full wall.
                        bool inOpening = !float.IsNaN(o0) && mid > o0 && mid < o1;
                        var iv = new List<Vector2>();
                        foreach (var s in inOpening ? segs[bay] : full[bay])
                            iv.Add(new Vector2(s.Y0, s.Y1));
                        // Inside the window band the window rows are removed so the glass is not
                        // covered.
                        if (mid > center - halfBand && mid < center + halfBand)
                            foreach (var row in rows[bay])
                                Subtract(iv, row.x, row.y);
                        foreach (var v in iv)
                            if (v.y - v.x > 0.02f)
                                FaceBoxA(p, b, f, x0, x1, v.x, v.y, surface, false, true);
                    }
                }
                // Stored before Windows and before FacadeDetail, which look these up by building
                // id and face.
                _faceSegs[(b.Id, f)] = segs;
                _faceFull[(b.Id, f)] = full;
                Windows(p, b, f, rows);
            }

            /// <summary>
            /// Turns (low, high) pairs into segments and drops any 0.05 tall or less.
            /// </summary>
            private static List<Seg> ToSegs(List<Vector2> intervals)
            {
                var segs = new List<Seg>();
                foreach (var v in intervals)
                    if (v.y - v.x > 0.05f)
                        segs.Add(new Seg { Y0 = v.x, Y1 = v.y });
                return segs;
            }

            // a wall box on face f between a0 and a1 along the face; the side faces fit between the front and back
            private static void FaceBoxA(Piece p, Building b, int f, float a0, float a1, float y0, float y1, Surface surface, bool collider = true, bool visible = true)
            {
                if (a1 - a0 < 0.02f) return;
                float thick = 0.5f;
                switch (f)
                {
                    case 0:
                        p.MinMax(new Vector3(a0, y0, b.Z0), new Vector3(a1, y1, b.Z0 + thick), surface, collider, visible);
                        return;
                    case 2:
                        p.MinMax(new Vector3(a0, y0, b.Z1 - thick), new Vector3(a1, y1, b.Z1), surface, collider, visible);
                        return;
                    case 1:
                        p.MinMax(new Vector3(b.X1 - thick, y0, Mathf.Max(a0, b.Z0 + thick)), new Vector3(b.X1, y1, Mathf.Min(a1, b.Z1 - thick)), surface, collider, visible);
                        return;
                    default:
                        p.MinMax(new Vector3(b.X0, y0, Mathf.Max(a0, b.Z0 + thick)), new Vector3(b.X0 + thick, y1, Mathf.Min(a1, b.Z1 - thick)), surface, collider, visible);
                        return;
                }
            }

            /// <summary>
            /// Two profiles match when they have the same count and each pair of ends, compared in
            /// order, differs by no more than 0.001.
            /// </summary>
            private static bool Same(List<Seg> x, List<Seg> y)
            {
                if (x.Count != y.Count) return false;
                for (int i = 0; i < x.Count; i++)
                    if (Mathf.Abs(x[i].Y0 - y[i].Y0) > 0.001f || Mathf.Abs(x[i].Y1 - y[i].Y1) > 0.001f)
                        return false;
                return true;
            }
        }
    }
}
