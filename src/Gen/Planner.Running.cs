/*
 * Lays out the level plan: the fixed walls, the terrace, the water and plateau spots, then the
 * lots and buildings, then a climbing chain across them. Planner state such as _p, _seed, the
 * field bounds _fieldZ0, _fieldZ1 and _backZ, and _entry and _landing is shared between the steps.
 * LayoutLots must run before BuildChain, because the chain only picks from the buildings already
 * in _p.Buildings. BuildChain raises buildings as it goes and records steps. It then lays each
 * step, linking spots from the terrace onward, and ends with a bridge edge onto the plateau spot.
 * Heights are turned into floor indices by dividing by 5.51 from a tier's BaseY.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using UnityEngine;
namespace LostCity.Gen;
public sealed partial class Planner
{
    /// <summary>
    /// Adds a graph edge between two spot ids. By default it adds the reverse edge with the same
    /// kind and cost, so the pair can be crossed either way.
    /// </summary>
    void Edge(int a, int b, EdgeKind kind, float cost, bool both = true)
    {
        _p.Edges.Add(new PlanEdge { From = a, To = b, Kind = kind, Cost = cost });
        if (both) _p.Edges.Add(new PlanEdge { From = b, To = a, Kind = kind, Cost = cost });
    }

    Graph MakeGraph(float budget) => new(_p, budget, _pseudo);

    void MakeFixedStructures()
    {
        const float hw = 8;
        // The walls get negative ids, so they never clash with lot buildings, which are numbered
        // up from 0. Both run 15 past the city's x span on each side. The start wall sits 10 deep
        // behind _zStartWall and its top is at 0; the back wall's top is at plateau height.
        _startWall = new Building { Id = -2, Name = "StartWall", Style = Style.Pseudo, X0 = _xMin - 15, X1 = _xMax + 15, Z0 = _zStartWall - 10, Z1 = _zStartWall, BaseY = _bed - 3, TopOverride = 0 };
        _backWall = new Building { Id = -3, Name = "BackWall", Style = Style.Pseudo, X0 = _xMin - 15, X1 = _xMax + 15, Z0 = _zWall, Z1 = _zWall + 6, BaseY = _bed - 3, TopOverride = _plateau };
        _pseudo.Add(_startWall);
        _pseudo.Add(_backWall);

        var terrace = new Spot { Kind = SpotKind.Terrace, Y = 0, Center = new Vector3(0, 0, _zStartWall - 3), Rect = Rect.MinMaxRect(_xMin, _zStartWall - 6, _xMax, _zStartWall), Label = "terrace" };
        // With _ends set, the terrace is a fixed 16 by 12 pad near the origin with no wall anchor.
        // Otherwise it is a 6-deep strip along the start wall, tied to that wall's face 2.
        if (_ends != null)
        {
            terrace.Center = new Vector3(0, 0, 4);
            terrace.Rect = Rect.MinMaxRect(-hw, -4, hw, 8);
        }
        else terrace.Anchors.Add(Graph.FullFace(_startWall, 2));
        _p.TerraceSpot = AddSpot(terrace);

        // Adds a rim ledge every 20 m down the start wall, only when _ends is null, while y stays
        // above _flood + 4. For example, with _flood at -70 the loop makes ledges at -20, -40 and
        // -60 and stops before -80.
        for (float y = -20; y > _flood + 4 && _ends == null; y -= 20)
        {
            var ledge = new Spot { Kind = SpotKind.Rim, Y = y, Center = new Vector3(0, y, _zStartWall + 0.6f), Rect = Rect.MinMaxRect(_xMin, _zStartWall, _xMax, _zStartWall + 1.2f), Label = $"harbour ledge {y:F0}" };
            ledge.Anchors.Add(Graph.FullFace(_startWall, 2));
            AddSpot(ledge);
        }

        _p.WaterSpot = AddSpot(new Spot { Kind = SpotKind.Water, Building = -4, Y = _bed, Center = new Vector3(0, _bed, _l * 0.5f), Label = "water" });
        // Only the _ends layout links the terrace straight to the water, with a free walk edge in
        // both directions.
        if (_ends != null) Edge(_p.TerraceSpot, _p.WaterSpot, EdgeKind.Walk, 0f, true);

        var plat = new Spot { Kind = SpotKind.Plateau, Y = _plateau, Center = new Vector3(0, _plateau, _l - 3), Rect = Rect.MinMaxRect(_xMin, _zWall - _lip, _xMax, _l + 30), Label = "plateau" };
        if (_ends != null)
        {
            // The landing arrives where it does; the spot centres on it, however
            // far along the mesa that ends up.
            plat.Center = _landing;
            plat.Rect = Rect.MinMaxRect(_landing.x - 5, _landing.z - 1, _landing.x + 5, _landing.z + 8);
            plat.Label = "cliff top";
        }
        else plat.Anchors.Add(Graph.FullFace(_backWall, 0));
        // BuildChain can move this spot later onto the chosen cliff landing, so its index is kept
        // in PlateauSpot.
        _p.PlateauSpot = AddSpot(plat);
    }

    // --- Lots ------------------------------------------------------------------

    static List<Vector2> Split(Rng rng, float a, float b, float lotMin, float lotMax, float gapMin, float gapMax)
    {
        var lots = new List<float>();
        var gaps = new List<float>();
        float len = b - a, filled = 0;
        while (true)
        {
            // Draws lots and gaps until the next pair would overrun the length, then stretches the
            // lots, not the gaps, so the runs fill [a, b] exactly. Example: over 0 to 100 the
            // draws are lot 40, then gap 15 and lot 30, then a gap and lot that overrun, so the
            // loop stops. The scale is (100 - 15) / 70, about 1.21, giving runs 0 to 48.6 and 63.6
            // to 100.
            float lot = rng.Range(lotMin, lotMax);
            float gap = lots.Count > 0 ? rng.Range(gapMin, gapMax) : 0;
            if (lots.Count > 0 && filled + gap + lot > len) break;
            // The first lot is always kept, so the result is never empty. It is shortened to the
            // full length when it would not fit on its own.
            if (lots.Count == 0 && lot > len) lot = len;
            if (lots.Count > 0) gaps.Add(gap);
            lots.Add(lot);
            filled += gap + lot;
        }

        float scale = (len - gaps.Sum()) / lots.Sum();
        var runs = new List<Vector2>();
        float x = a;
        for (int i = 0; i < lots.Count; i++)
        {
            if (i > 0) x += gaps[i - 1];
            runs.Add(new Vector2(x, x + lots[i] * scale));
            x += lots[i] * scale;
        }
        return runs;
    }

    void LayoutLots()
    {
        var rng = Rng.For(_seed, "lots", 0);
        float lx0 = _xMin + 6, lx1 = _xMax - 6;

        _fieldZ0 = _zStartWall + rng.Range(40f, 50f);
        // The field starts 40 to 50 past the start wall. It ends 7 to 11 short of WallTypical when
        // _ends is set, or 12 to 18 short of _zWall otherwise.
        _fieldZ1 = _ends != null ? _ends.WallTypical - rng.Range(7f, 11f) : _zWall - rng.Range(12f, 18f);
        _backZ = _fieldZ1 - 0.32f * (_fieldZ1 - _fieldZ0);   // roughly the back third of the field

        // Blocks are x runs across the city and fronts are z runs along its depth. Each lot is the
        // rectangle where a block and a front cross. Fields shallower than 260 use smaller fronts.
        var blocks = Split(rng, lx0, lx1, 38, 60, CraneRopeMax, 24);     // big estates
        var fronts = _fieldZ1 - _fieldZ0 < 260f
            ? Split(rng, _fieldZ0, _fieldZ1, 30, 46, 11, 20f)
            : Split(rng, _fieldZ0, _fieldZ1, 34, 54, 12, 22);

        int id = 0;
        // On up to two fronts one block is left open as a square.
        int hookFront = fronts.Count >= 3 ? rng.Range(1, fronts.Count - 1) : -1;
        // The modulo result lies in 0 to Count - 3, so after the +1 the monument front is an inner
        // front. Example: with 5 fronts, hookFront 2 and a draw of 2, (2 + 2) % 3 + 1 = 2, which
        // equals the hook front, so the next line drops it.
        int monumentFront = fronts.Count >= 4 ? (hookFront + rng.Range(1, fronts.Count - 2)) % (fronts.Count - 2) + 1 : -1;
        if (monumentFront == hookFront) monumentFront = -1;

        for (int f = 0; f < fronts.Count; f++)
        {
            // Each front after the first may draw fresh block splits with a 60% chance, so block
            // edges don't line up down the whole city.
            if (f > 0 && rng.Chance(0.6f))
                blocks = Split(rng, lx0, lx1, 30, 62, 12, 24);

            int monument = f == hookFront || f == monumentFront ? rng.Range(0, blocks.Count) : -1;
            for (int k = 0; k < blocks.Count; k++)
            {
                bool edge = f == 0 || f == fronts.Count - 1;
                Rect fp = Rect.MinMaxRect(blocks[k].x, fronts[f].x, blocks[k].y, fronts[f].y);
                // The lot's far edge is pulled back to stay 8 short of the wall, measured over the
                // lot's x span widened by 4 on each side. Lots left shallower than 16 are dropped.
                fp.yMax = Mathf.Min(fp.yMax, WallAt(fp.xMin - 4, fp.xMax + 4) - 8);
                if (fp.height < 16) continue;

                // A handful of empty squares along the open middle of the
                // city.
                if (k == monument || (!edge && rng.Chance(0.07f)))
                {
                    _p.Squares.Add(fp);
                    continue;
                }

                var pieces = new List<Rect>();

                // Some lots are split in two, with a gap of 7.25 to 10.25 m
                // between the halves.
                float split = rng.Range(MinTowerGap, 10.25f);
                // Cutting at 0.4 to 0.6 of the longer side leaves each half at least 0.4 * side -
                // split / 2 long, so this check keeps both halves at least 16. Example: a side of
                // 60 with a split of 8 gives 24 - 4 = 20.
                if (rng.Chance(0.32f) && Mathf.Max(fp.width, fp.height) * 0.4f - split * 0.5f >= 16)
                {
                    float half = split;
                    if (fp.width >= fp.height)
                    {
                        float c = fp.xMin + fp.width * rng.Range(0.4f, 0.6f);
                        pieces.Add(Rect.MinMaxRect(fp.xMin, fp.yMin, c - half * 0.5f, fp.yMax));
                        pieces.Add(Rect.MinMaxRect(c + half * 0.5f, fp.yMin, fp.xMax, fp.yMax));
                    }
                    else
                    {
                        float c = fp.yMin + fp.height * rng.Range(0.4f, 0.6f);
                        pieces.Add(Rect.MinMaxRect(fp.xMin, fp.yMin, fp.xMax, c - half * 0.5f));
                        pieces.Add(Rect.MinMaxRect(fp.xMin, c + half * 0.5f, fp.xMax, fp.yMax));
                    }
                }
                else pieces.Add(fp);

                foreach (var p in pieces)
                {
                    // Each piece is inset by the same random 0 to 1.5 on all four sides, which
                    // also widens the street between neighbours. Pieces narrower than 16 after the
                    // inset are skipped.
                    float s = rng.Range(0f, 1.5f);
                    Rect q = Rect.MinMaxRect(p.xMin + s, p.yMin + s, p.xMax - s, p.yMax - s);
                    if (q.width < 16 || q.height < 16) continue;
                    MakeBuilding(ref id, q, rng);
                }
            }
        }

        _p.Notes.Add($"blocks: {blocks.Count} x {fronts.Count}, buildings {_p.Buildings.Count(b => b.Below == null)}");

        // Tower-to-tower distance.
        var tops = _p.Buildings.Where(b => b.Below == null).ToList();
        float closest = float.MaxValue;
        int pairs = 0;
        for (int ia = 0; ia < tops.Count; ia++)
        for (int ib = ia + 1; ib < tops.Count; ib++)
        {
            float d = Graph.RectGap(tops[ia].Footprint, tops[ib].Footprint);
            closest = Mathf.Min(closest, d);
            if (d < MinTowerGap) pairs++;
        }
        _p.Notes.Add($"tower spacing: closest {closest:F1} apart, {pairs} pairs under {MinTowerGap:F2} (5 m)");
    }

    void MakeBuilding(ref int id, Rect fp, Rng rng)
    {
        float pick = rng.Value();
        // Style odds are about 34% glass office, 30% concrete office, 24% residential and 12%
        // ruin.
        var style = pick < 0.34f ? Style.GlassOffice : pick < 0.64f ? Style.ConcreteOffice : pick < 0.88f ? Style.Residential : Style.Ruin;

        // Lots whose centre lies in the back third, past _backZ, count as podium lots and get a
        // lower minimum height.
        bool podium = fp.center.y > _backZ;

        // Rooftops lift into a skyline the further north you go, and some are
        // broken and uneven.
        float frac = Mathf.InverseLerp(_fieldZ0, _fieldZ1, fp.center.y);
        // The base height rises from -10 at the front of the field to _plateau + 5 at the back,
        // then gets a jitter of -50 to +45.
        float top = Mathf.Lerp(-10, _plateau + 5, Mathf.Pow(frac, 0.8f)) + rng.Range(-50f, 45f);
        bool flat = false;
        if (rng.Chance(0.15f))
        {
            // Flat picks on front lots become low flood-bank blocks at _flood + 5. On back lots
            // they draw a low ledge height instead but are not marked flat.
            flat = !podium;                                  // back ledge or flood bank
            top = podium ? rng.Range(_flood + 8, -12) : _flood + 5;
        }
        if (rng.Chance(0.09f) && style != Style.Ruin) top = MaxTop - rng.Range(0f, 15f);   // a few built right up to the ceiling
        if (style == Style.Ruin) top = Mathf.Min(top, _plateau - 40);

        // Heights not marked flat are capped by distance into the field. A lot centred 20 past
        // _fieldZ0 tops out at 15 + 20 * 1.6 = 47.
        if (!flat) top = Mathf.Min(top, 15 + (fp.center.y - _fieldZ0) * 1.6f);
        // The minimum top is _flood + 4 for flat lots, _flood + 8 on back lots, and _flood + 42
        // elsewhere. It is applied after the cap, so the minimum wins where they conflict. MaxTop
        // is applied last and overrides both.
        float floor = flat ? _flood + 4 : podium ? _flood + 8 : _flood + 40 + 2;
        top = Mathf.Max(top, floor);

        top = Mathf.Min(top, MaxTop);
        // At least 3 floors, or 2 for flat lots, whatever the height works out to.
        int floors = Mathf.Max(flat ? 2 : 3, Mathf.RoundToInt((top - _ground) / 5.51f));
        var b = new Building { Id = id++, Name = $"B{id - 1:00}", Style = style, X0 = fp.xMin, X1 = fp.xMax, Z0 = fp.yMin, Z1 = fp.yMax, BaseY = _ground, Floors = floors, Broken = style == Style.Ruin, Tint = TintFor(style, rng) };
        _p.Buildings.Add(b);

        // Some tall lots become a podium with a narrower tower on top.
        bool lip = floors > 24 && style != Style.Residential && style != Style.Ruin && rng.Chance(0.45f);
        // The lowest floor clear of the water.
        int streetFloor = Mathf.CeilToInt((_flood + 1.5f - _ground) / 5.51f);
        // A tower-on-podium of the second kind needs a 30 by 30 lot, is never a ruin, and needs at
        // least 9 floors above the street floor, or 15 on front lots.
        bool tip = !lip && floors >= streetFloor + 9 + (podium ? 0 : 6) && style != Style.Ruin
            && fp.width >= 30 && fp.height >= 30 && rng.Chance(RopeAboveRoof);
        if (!lip && !tip) return;
        var outer = b;
        // A podium of the first kind takes 45% to 70% of the full floors. The second kind takes a
        // low plinth 2 to 5 or so floors above the street floor.
        int outerFloors = lip ? Mathf.RoundToInt(floors * rng.Range(0.45f, 0.7f)) : streetFloor + rng.Range(2, 6);
        // In front of the back third the podium reaches 40 m above the water.
        if (!podium) outerFloors = Mathf.Max(outerFloors, Mathf.CeilToInt((_flood + 40 - _ground) / 5.51f));
        float friendly = lip ? 0.7f : 0.85f;
        // Each side of the tower footprint is set in by 4 to 10 (first kind) or 6 to 13 (second
        // kind), but only with probability friendly. A side that is not set in stays flush with
        // the podium wall.
        var inner = Rect.MinMaxRect(
            fp.xMin + (rng.Chance(friendly) ? rng.Range(lip ? 4f : 6, lip ? 10f : 13) : 0),
            fp.yMin + (rng.Chance(friendly) ? rng.Range(lip ? 4f : 6, lip ? 10f : 13) : 0),
            fp.xMax - (rng.Chance(friendly) ? rng.Range(lip ? 4f : 6, lip ? 10f : 13) : 0),
            fp.yMax - (rng.Chance(friendly) ? rng.Range(lip ? 4f : 6, lip ? 10f : 13) : 0));
        // If the tower would be narrower than 16, the building stays a single block with its full
        // floor count.
        if (inner.width < 16 || inner.height < 16) return;
        // A tower is only stacked when at least one side is set in. Its FirstFloor is the podium's
        // floor count and it keeps the full height, so the podium reads as a lower tier beneath
        // it.
        if (inner.width < fp.width - 1 || inner.height < fp.height - 1)
        {
            outer.Floors = outerFloors;
            var hut = new Building { Id = id++, Name = outer.Name + "t", Style = style, X0 = inner.xMin, X1 = inner.xMax, Z0 = inner.yMin, Z1 = inner.yMax, BaseY = _ground, Floors = floors, FirstFloor = outerFloors, Below = outer, Tint = outer.Tint };
            _p.Buildings.Add(hut);
        }
        else
        {
            outer.Floors = floors;
        }
    }

    static Color32 TintFor(Style style, Rng rng)
    {
        float hue, sat, val;
        switch (style)
        {
            case Style.GlassOffice: hue = rng.Range(0.52f, 0.64f); sat = rng.Range(0.12f, 0.35f); val = rng.Range(0.75f, 1f); break;
            // Residential takes any hue; the default branch covers concrete offices and any other
            // style.
            case Style.Residential: hue = rng.Value(); sat = rng.Range(0.18f, 0.42f); val = rng.Range(0.82f, 1f); break;
            case Style.Ruin: hue = rng.Range(0.05f, 0.14f); sat = rng.Range(0.1f, 0.25f); val = rng.Range(0.55f, 0.75f); break;
            default: hue = rng.Range(0.04f, 0.16f); sat = rng.Range(0.04f, 0.3f); val = rng.Range(0.7f, 1f); break;
        }
        return Color.HSVToRGB(hue, sat, val);
    }

    float Budget => _s.MaxClimb;

    public static int FaceTowardOf(Building from, Rect to) => FaceToward(from, to);

    /// <summary>
    /// Picks the face of `from` that looks toward `to`. It returns 1 or 3 when the x gap is larger
    /// (1 when `to` lies at larger x), otherwise 2 or 0 (2 when `to` lies at larger z). Example:
    /// `from` spans 0 to 20 on both axes and `to` spans x 30 to 40, z 5 to 15. Then gx = 10 and gz
    /// = -15, and dx is positive, so the result is 1.
    /// </summary>
    static int FaceToward(Building from, Rect to)
    {
        float dx = to.center.x - from.Cx, dz = to.center.y - from.Cz;
        float gx = Mathf.Max(to.xMin - from.X1, from.X0 - to.xMax);
        float gz = Mathf.Max(to.yMin - from.Z1, from.Z0 - to.yMax);
        return gx > gz ? (dx > 0 ? 1 : 3) : (dz > 0 ? 2 : 0);
    }

    // A point on a wall of `b`, nudged along it toward rect `to`, clamped to the wall.
    static float FaceCoordToward(Building b, int f, Rect to, float margin)
    {
        // Even faces run along x and odd faces along z. The usable span is the wall shrunk by
        // margin at each end.
        float a = (f % 2 == 0 ? b.X0 : b.Z0) + margin, c = (f % 2 == 0 ? b.X1 : b.Z1) - margin;
        float lo = f % 2 == 0 ? to.xMin : to.yMin, hi = f % 2 == 0 ? to.xMax : to.yMax;
        // Takes the middle of the overlap between the wall span and the target span. If they don't
        // overlap, the clamp pushes it to the wall end nearer the target. Example: a wall from 0
        // to 40 with margin 2 and a target from 30 to 60 gives (30 + 38) / 2 = 34.
        float want = (Mathf.Max(a, lo) + Mathf.Min(c, hi)) * 0.5f;
        return Mathf.Clamp(want, a, c);
    }

    /// <summary>
    /// The +0.001 keeps a height that sits exactly on a floor from rounding down to the floor
    /// below. The result never goes under FirstFloor + 1 or over Floors.
    /// </summary>
    int FloorAtOrBelow(Building b, float y) => Mathf.Clamp(Mathf.FloorToInt((y - b.BaseY) / 5.51f + 0.001f), b.FirstFloor + 1, b.Floors);

    // The lowest floor a chain step may use: clear of the water on the back
    // lots, 40 m above it further forward.
    int LockFloor(Building b)
    {
        float above = b.Cz >= _backZ ? _flood + 1.5f : _flood + 40;
        // The -0.001 keeps an exact floor height from rounding up one floor.
        return Mathf.Max(b.FirstFloor + 1, Mathf.CeilToInt((above - b.BaseY) / 5.51f - 0.001f));
    }

    // The free side for a hop: the face whose corridor is open farthest.
    // `bestFree` is the distance of the chosen run itself.
    int OpenFace(Building b, Rng rng) => OpenFace(b, rng, out _);

    int OpenFace(Building b, Rng rng, out float bestFree)
    {
        bestFree = 0;
        int best = 0;
        float bestScore = float.MinValue;
        for (int f = 0; f < 4; f++)
        {
            var n = Building.FaceNormal(f);
            // Walks out from the middle of each face in 1 m steps, up to 30. It stops at the city
            // edges, the start wall, 2 short of the back wall, or inside another top-level
            // footprint.
            var at = b.FacePoint(f, f % 2 == 0 ? b.Cx : b.Cz, 0, 0);
            float free = 0;
            for (float step = 1; step <= 30; step += 1f)
            {
                var p = new Vector2(at.x + n.x * step, at.z + n.z * step);
                if (p.x < _xMin + 2 || p.x > _xMax - 2 || p.y < _zStartWall || p.y > WallAt(p.x, p.x) - 2) break;
                bool blocked = false;
                foreach (var o in _p.Buildings)
                    if (!ReferenceEquals(o, b) && o.Below == null && o.Footprint.Contains(p)) { blocked = true; break; }
                if (blocked) break;
                free = step;
            }
            // Face 0 gets a 6 m bonus, plus up to 3 m of jitter, so the chosen face is not always
            // the longest run. bestFree reports the winner's own run length.
            float s = free + (f == 0 ? 6 : 0) + rng.Range(0f, 3f);
            if (s > bestScore) { bestScore = s; best = f; bestFree = free; }
        }
        return best;
    }

    void BuildChain()
    {
        var rng = Rng.For(_seed, "chain", 0);
        var ids = new HashSet<int>();
        var steps = new List<Step>();
        int floor0 = Mathf.CeilToInt((_flood + 1.5f - _ground) / 5.51f);
        float depth = _fieldZ1 - _fieldZ0;
        // townFront marks how far forward leg 0 must get before turning. harbourTop is 38% of the
        // way from the flood level up to the plateau.
        float townFront = _fieldZ0 + RopeAboveRoof * depth;
        float harbourTop = _flood + 0.38f * (_plateau - _flood);
        float dir = rng.Chance(0.5f) ? 1f : -1f;
        float mid = (_xMin + _xMax) * 0.5f;
        float halfW = (_xMax - _xMin) * 0.5f;
        // The two lanes sit 40% of the half-width either side of the middle, with the side drawn
        // at random. Leg 0 favours laneB and leg 1 favours laneA.
        float laneB = mid + dir * halfW * 0.4f;
        float laneA = mid - dir * halfW * 0.4f;

        // Entry at the back: a lot near the first lane with at least 12 m of
        // free run in front of one face; failing that, the rearmost lot.
        Building cur = null;
        _entryFace = 0;
        // Candidates are back-third buildings topping more than 20 above the flood level. They are
        // sorted by weighted distance to laneB plus up to 30 of jitter, so nearby lots usually
        // come first but not always.
        foreach (var c in _p.Buildings.Where(x => x.Below == null && x.Cz > _backZ && x.TopY > _flood + 20).OrderBy(x => Mathf.Abs(x.Cx - laneB) * 0.4f + rng.Range(0f, 30f)))
        {
            int f = OpenFace(c, rng, out float len);
            if (len >= 12) { cur = c; _entryFace = f; break; }
        }
        if (cur == null)
        {
            cur = _p.Buildings.Where(x => x.Below == null).OrderByDescending(x => x.Cz).First();
            _entryFace = OpenFace(cur, rng, out _);
        }
        // A ruin picked as the entry becomes a concrete office, with its top whole.
        cur.Broken = cur.Broken && cur.Style != Style.Ruin;
        cur.Style = cur.Style == Style.Ruin ? Style.ConcreteOffice : cur.Style;
        _entry = cur;

        int curIn = floor0;
        // Leg 0 starts 42 to 52 above the water. The entry is raised if its top tier would not
        // clear that height by 4.
        float inY = _flood + 40 + rng.Range(2f, 12f);
        if (TopTier(cur).TopY < inY + 4) RaiseTo(cur, inY + rng.Range(8f, 30f));
        var entryTier = TierAt(cur, inY);
        // The entry's exit floor is the first floor at or above inY on the tier at that height.
        int curOut = Mathf.Clamp(Mathf.CeilToInt((inY - entryTier.BaseY) / 5.51f), entryTier.FirstFloor + 1, entryTier.Floors);
        steps.Add(new Step { B = cur, In = curIn, Out = curOut, InFace = _entryFace });
        ids.Add(cur.Id);
        cur.Chain = true;

        // Two legs: leg 0 runs from the entry toward the front along one
        // lane, leg 1 turns and climbs back to the wall along the other.
        Building last = cur;
        float lastTierTop = entryTier.FloorY(curOut);
        float prevGoalY = lastTierTop;
        float prevRunDist = cur.Cz;
        int leg = 0;
        int lastDir = 0;
        // The loop is capped at 60 hops. A stuck search or a finished climb ends it earlier
        // through a break.
        for (int e = 0; e < 60; e++)
        {
            Trace?.Invoke($"  chain step {e} (leg {leg}): at {last.Name} y {lastTierTop:F0}");
            // Turn once the route is near the front and has risen close to
            // harbour height.
            if (leg == 0 && last.Cz < townFront && lastTierTop >= harbourTop - 10)
            {
                leg = 1;
                prevGoalY = lastTierTop;
                prevRunDist = last.Cz;
                _p.Notes.Add($"turn at the front: {last.Name} (z {last.Cz:F0}) at y {lastTierTop:F0}");
            }

            // finishing means leg 1 has reached a building whose far edge is within 42 of the
            // wall. approach means the route is within 45 of plateau height.
            bool finishing = leg == 1 && last.Z1 > WallAt(last.X0, last.X1) - 42f;
            bool approach = leg == 1 && lastTierTop >= _plateau - 45f;
            if (finishing && lastTierTop >= _plateau - 2f) break;          // abreast of the cliff already

            // Close to the wall and high enough: top out on the current
            // building at plateau height.
            if (finishing && lastTierTop >= _plateau - 45f)
            {
                var hdg = TopTier(last);
                // The top tier is lengthened, if needed, so a floor reaches plateau height. The
                // previous step's exit is clamped to that floor, or a new step is added on the top
                // tier when it is a different building.
                int h = Mathf.RoundToInt((_plateau - hdg.BaseY) / 5.51f);
                if (hdg.Floors < h + 1) hdg.Floors = h + 1;
                var pm = steps[^1];
                pm.Out = Mathf.Clamp(h, pm.In, hdg.Floors);
                if (!ReferenceEquals(pm.B, hdg)) steps.Add(new Step { B = hdg, In = hdg.FirstFloor + 1, Out = Mathf.Clamp(h, hdg.FirstFloor + 1, hdg.Floors) });
                lastTierTop = hdg.FloorY(steps[^1].Out);
                break;
            }

            float nextCz;
            Building next = null;
            float bestScore = float.MinValue;

            if (leg == 0)
            {
                // gp is height progress toward harbourTop. The 1.15 factor and 0.2 offset move the
                // target forward 20% at once, and it reaches the front row once gp is about 0.7.
                // Example: gp 0.5 gives 0.775 of the way from prevRunDist to the front.
                float gp = Mathf.InverseLerp(prevGoalY, harbourTop, lastTierTop);
                nextCz = Mathf.Lerp(prevRunDist, _fieldZ0 + 0.10f * depth, Mathf.Clamp01(gp * 1.15f + 0.2f));
            }
            else
            {
                float tp = Mathf.InverseLerp(prevGoalY, _plateau, lastTierTop);
                // Leg 1 heads back toward _fieldZ1 the same way and gets there at about 0.82 of
                // its climb. Once approaching, it aims at the back edge directly.
                nextCz = approach ? _fieldZ1 : Mathf.Lerp(prevRunDist, _fieldZ1, Mathf.Clamp01(tp * 1.1f + 0.1f));
            }

            // Tries ever wider gaps, 46, 58, 70 and 90, and keeps the first reach that yields any
            // candidate. Gaps under 0.8 are never chosen.
            foreach (float reach in new[] { 46f, 58f, 70f, 90f })
            {
            foreach (var b in _p.Buildings)
            {
                if (b.Below != null || ReferenceEquals(b, last)) continue;
                bool inChain = ids.Contains(b.Id);
                if (inChain && reach < 90) continue;                   // a building already in the chain only on the widest reach
                float g = Graph.RectGap(last.Footprint, b.Footprint);
                if (g < 0.8f || g > reach) continue;
                // Prefer buildings near the leg's target depth and lane, and
                // close ones.
                float s = -Mathf.Abs(b.Cz - nextCz) - g * 0.4f + rng.Range(0f, 28f) - Mathf.Abs(b.Cx - (leg == 0 ? laneB : laneA)) * 0.12f;
                int side = Math.Sign(b.Cx - last.Cx);
                if (side != 0 && side == -lastDir) s += 8;        // alternate sides
                // Candidates that sit more than 25 back against the leg's direction lose 45
                // points.
                if ((b.Cz - last.Cz) * (leg == 0 ? -1f : 1f) < -25) s -= 45;   // never double back across the turn row
                if (approach) s += (b.Z1 - last.Z1) * 1.5f;
                // On leg 1 near the top, with _ends set, candidates far from the landing's x lose
                // points, and they lose more during the approach.
                if (leg == 1 && _ends != null && lastTierTop > _plateau - 90) s -= Mathf.Abs(b.Cx - _landing.x) * (approach ? 1.4f : 0.5f);
                // Candidates whose top is not at least CraneRopeMax above the current height are
                // penalised but not excluded. They may be raised below.
                if (TopTier(b).TopY < lastTierTop + CraneRopeMax) s -= 15;
                if (leg == 0 && b.Cz < _backZ && lastTierTop < _flood + 40) s -= 60;   // while still low on leg 0, stay in the back third
                if (s > bestScore) { bestScore = s; next = b; }
            }
            if (next != null) break;                                   // prefer a short hop; only reach out when you have to
            }
            if (next == null)
            {
                // With no candidate next to the wall, the route tops out on its current building,
                // the same way as the finishing branch above.
                if (finishing)
                {
                    var atop = TopTier(last);
                    int h = Mathf.RoundToInt((_plateau - atop.BaseY) / 5.51f);
                    if (atop.Floors < h + 1) atop.Floors = h + 1;
                    var pe = steps[^1];
                    if (ReferenceEquals(pe.B, last) && ReferenceEquals(atop, last)) pe.Out = h;
                    else steps.Add(new Step { B = atop, In = atop.FirstFloor + 1, Out = h });
                    lastTierTop = atop.FloorY(h);
                    break;
                }
                _p.Notes.Add($"chain stuck at {last.Name} y {lastTierTop:F0}");
                break;
            }

            ids.Add(next.Id);
            lastDir = Math.Sign(next.Cx - last.Cx);
            // Leg 0 rises 12 to 30 per hop, leg 1 rises 16 to 40, and the approach only 0 to 6.
            // Leg 0 is held to about harbourTop + 8, but never below 4. No hop plans past 3 under
            // the plateau.
            float raise = approach ? rng.Range(0f, 6f) : leg == 0 ? rng.Range(12f, 30f) : rng.Range(16f, 40f);
            if (leg == 0) raise = Mathf.Min(raise, Mathf.Max(4f, harbourTop + 8 - lastTierTop));
            raise = Mathf.Min(raise, Mathf.Max(0, _plateau - 3 - lastTierTop));
            if (TopTier(next).TopY < lastTierTop + raise + 4) RaiseTo(next, lastTierTop + raise + rng.Range(6f, 30f));
            float gap = Graph.RectGap(last.Footprint, next.Footprint);
            // Gaps of 2.6 or less count as close and are entered without a bridge. Wider gaps get
            // a bridge, so BridgeIn is set.
            bool close = gap <= 2.6f;
            float hop = close ? RopeAboveRoof : Mathf.Max(0.5f, gap * 0.4f);
            var here = TierAt(next, lastTierTop);
            int inFloor = LockFloor(here);
            // The entry floor on the next building starts at the current height and is kept at or
            // above its lock floor and floor0. It is then stepped down while it sits more than hop
            // above the current height.
            int outFloor = Mathf.Clamp(Mathf.RoundToInt((lastTierTop - here.BaseY) / 5.51f), Mathf.Max(here.FirstFloor + 1, Mathf.Max(floor0, inFloor)), here.Floors);
            while (outFloor > Mathf.Max(here.FirstFloor + 1, inFloor) && here.FloorY(outFloor) > lastTierTop + hop) outFloor--;
            if (close)
                while (outFloor > Mathf.Max(here.FirstFloor + 1, inFloor) && here.FloorY(outFloor) > lastTierTop + RopeAboveRoof) outFloor--;
            float outY = here.FloorY(outFloor);
            if (outY < lastTierTop - (close ? 9 : hop) && !close)
                for (; outFloor < here.Floors && here.FloorY(outFloor) < lastTierTop - hop; outFloor++) { }
            outY = here.FloorY(outFloor);
            float goalY = outY + raise;
            var goalTier = TierAt(next, goalY);
            // The next building is raised again if its top would not clear the goal height by 2.
            // The tier is looked up again afterwards, since raising can change which tier holds
            // goalY.
            if (TopTier(next).TopY < goalY + 2) RaiseTo(next, goalY + rng.Range(4f, 30f));
            goalTier = TierAt(next, goalY);
            int goalFloor = Mathf.Clamp(Mathf.RoundToInt((goalY - goalTier.BaseY) / 5.51f), goalTier.FirstFloor + 1, goalTier.Floors);

            var prev = steps[^1];
            // Only now is the next building known, so the previous step's exit face is set to look
            // toward it.
            prev.OutFace = FaceToward(TierAt(prev.B, lastTierTop), next.Footprint);
            steps.Add(new Step { B = next, In = outFloor, Out = goalFloor, BridgeIn = !close, InFace = FaceToward(here, last.Footprint) });
            next.Chain = true;
            last = next;
            lastTierTop = goalTier.FloorY(goalFloor);
        }

        if (leg == 0) _p.Notes.Add("route never turned at the front");

        // Finale: cap the last exit near plateau height, then bridge from it
        // onto the plateau.
        var final = steps[^1];
        var finalTop = TopTier(final.B);
        int maxOut = Mathf.RoundToInt((_plateau - finalTop.BaseY) / 5.51f);
        // The last exit is pulled down to the plateau floor if it sits more than one floor above
        // it, but never below the step's entry floor.
        if (final.Out > maxOut + 1) final.Out = Mathf.Max(final.In, maxOut);
        var landTier = steps[^1];
        var land = TierAt(landTier.B, landTier.B.FloorY(landTier.Out));
        if (_ends != null)
        {
            // Of the cliff-end landings within 8 m of the exit height, take the
            // one nearest the last building.
            float ly = land.FloorY(landTier.Out);
            Vector3 nearLanding = _landing;
            float best = float.MaxValue;
            // Takes the cliff-end landing within 8 m of the exit height that lies nearest the last
            // building's footprint. If none is that close in height, the current _landing is kept.
            // The plateau spot is then moved onto it.
            foreach (var L in _ends.Landings)
                if (Mathf.Abs(L.y - ly) <= 8f)
                {
                    float dist = DistToRect(new Vector2(L.x, L.z), land.Footprint);
                    if (dist < best) { best = dist; nearLanding = L; }
                }
            _landing = nearLanding;
            var pw = _p.Spots[_p.PlateauSpot];
            pw.Center = nearLanding;
            pw.Y = nearLanding.y;
            pw.Rect = Rect.MinMaxRect(nearLanding.x - 5, nearLanding.z - 1, nearLanding.x + 5, nearLanding.z + 8);
        }

        PlanFinale(land, steps);

        // Steps are laid in order. Each call returns the spot the next step links from, starting
        // at the terrace, so prevSpot ends on the last building.
        int prevSpot = _p.TerraceSpot;
        for (int i = 0; i < steps.Count; i++)
        {
            Trace?.Invoke($"  lay step {i}: {steps[i].B.Name} {steps[i].In}->{steps[i].Out}");
            prevSpot = LayStep(steps[i], i == 0 ? null : steps[i - 1], i + 1 < steps.Count ? steps[i + 1] : null, prevSpot, rng);
        }

        LastBridgeEnds(land, landTier.Out, out int lbx, out int lbz, out var bridgeFrom, out var bridgeTo);
        float cliffTop = land.FloorY(landTier.Out);
        // An exit on the top floor cuts a gap in the roof; a lower exit opens the wall and adds a
        // door on that floor.
        if (landTier.Out == land.Floors) land.RoofGaps.Add(new Vector2Int(lbx, lbz));
        else { land.Open(lbx, lbz, landTier.Out); land.Doors.Add(new Vector3Int(lbx, lbz, landTier.Out)); }
        _p.Bridges.Add(new BridgePlan { From = bridgeFrom, To = bridgeTo, SpotA = prevSpot, SpotB = _p.PlateauSpot, Chain = true, Finale = true });
        Edge(prevSpot, _p.PlateauSpot, EdgeKind.Bridge, 0);
        _p.SolutionSpots.Add(_p.PlateauSpot);
        // One transfer per building, plus one for the final bridge.
        _chainTransfers = steps.Count + 1;
        _p.Notes.Add($"route: {steps.Count} buildings, entry {cur.Name} at the back (z {cur.Cz:F0}), last exit {cliffTop:F0} -> plateau {_plateau:F0}, bridge {Vector3.Distance(bridgeFrom, bridgeTo):F0} long");
    }

    Building TopTier(Building b)
    {
        // Follows Below links upward from b. Each pass compares against the tier found so far, so
        // one pass climbs every tier listed after the one beneath it. The second pass picks up a
        // tier listed before its base.
        var t = b;
        foreach (var o in _p.Buildings) if (ReferenceEquals(o.Below, t)) t = o;
        foreach (var o in _p.Buildings) if (ReferenceEquals(o.Below, t)) t = o;
        return t;
    }
}
