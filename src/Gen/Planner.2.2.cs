/*
 * Fills the field between the side limits and the wall with lots and buildings, then threads a
 * climbing route through those buildings up to the plateau. LayoutLots sets _fieldZ0, _fieldZ1 and
 * _backZ and fills _p.Buildings and _p.Squares through MakeBuilding, so it must run before
 * BuildChain, which reads those fields and buildings. BuildChain picks an entry, then a building
 * per step, raises buildings where the route needs height, and turns the steps into laid spots and
 * a final bridge onto the plateau. The tier helpers resolve stacked buildings through each tier's
 * Below link. Face helpers number faces 0 to 3 by axis and sign. Each stage draws from its own
 * seeded Rng stream, so the lots and the chain repeat for one seed.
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
    /// Splits the field into rows and columns of lots, keeps a few as open
    /// squares and puts one building (or two, split by a gap) on the rest.
    /// </summary>
    private void LayoutLots()
    {
        // A separate "lots" stream keeps the layout the same for a seed whatever the later stages
        // draw.
        var rng = Rng.For(_seed, "lots", 0);
        var lx0 = _xMin + 6f;
        var lx1 = _xMax - 6f;
        // The field runs in z from a margin past the start wall to short of the end wall; with
        // _ends present the typical wall height sets the far edge instead of _zWall.
        _fieldZ0 = _zStartWall + rng.Range(40f, 50f);
        _fieldZ1 = _ends is not null ? _ends.WallTypical - rng.Range(7f, 11f) : _zWall - rng.Range(12f, 18f);
        // _backZ marks the last 32% of the field depth; buildings past it count as "back" in
        // MakeBuilding, LockFloor and BuildChain.
        _backZ = _fieldZ1 - 0.32f * (_fieldZ1 - _fieldZ0);
        var cols = Split(rng, lx0, lx1, 38f, 60f, 14f, 24f);
        // Fields shallower than 260 m get slightly narrower row bands.
        var frontBand = _fieldZ1 - _fieldZ0 < 260f ? Split(rng, _fieldZ0, _fieldZ1, 30f, 46f, 11f, 20f) : Split(rng, _fieldZ0, _fieldZ1, 34f, 54f, 12f, 22f);
        var row = 0;
        // The rows that get an open square for a walk to cross.
        var walkRow = frontBand.Count >= 3 ? rng.Range(1, frontBand.Count - 1) : -1;
        // A second walk row, only with four or more rows. For example with 5 rows, walkRow 2 and a
        // draw of 2, (2 + 2) % 3 + 1 = 2, which collides with walkRow and is cleared below.
        var walk2Col = frontBand.Count >= 4
            ? (walkRow + rng.Range(1, frontBand.Count - 2)) % (frontBand.Count - 2) + 1 : -1;
        if (walk2Col == walkRow)
        {
            walk2Col = -1;
        }
        for (var g = 0; g < frontBand.Count; g++)
        {
            // Re-split the columns now and then, so the rows do not line up.
            if (g > 0 && rng.Chance(0.6f))
            {
                cols = Split(rng, lx0, lx1, 30f, 62f, 12f, 24f);
            }
            // In a walk row one random column becomes an open square; -1 means none.
            var walkLot = g == walkRow || g == walk2Col ? rng.Range(0, cols.Count) : -1;
            for (var c = 0; c < cols.Count; c++)
            {
                // The first and last rows never get the random 7% squares below, only walk
                // squares.
                var corner = g == 0 || g == frontBand.Count - 1;
                // Split intervals are stored as (start, end) in x and y, and the rect's y axis is
                // world z.
                var fp = Rect.MinMaxRect(cols[c].x, frontBand[g].x, cols[c].y, frontBand[g].y);
                // The wall height over the lot, widened by 4 m each side, caps the lot's far edge
                // 8 m short of it; lots left under 16 m deep are dropped.
                var field = WallAt(fp.xMin - 4f, fp.xMax + 4f);
                fp.yMax = Mathf.Min(fp.yMax, field - 8f);
                if (fp.height < 16f)
                {
                    continue;
                }
                if (c == walkLot || (!corner && rng.Chance(0.07f)))
                {
                    // A plaza lot: kept open.
                    _p.Squares.Add(fp);
                    continue;
                }
                var pieces = new List<Rect>();
                var gap = rng.Range(MinTowerGap, 10.25f);
                // The split is taken only if the longer side, scaled by LonelyLedge, minus half
                // the gap, still leaves 16 m.
                if (rng.Chance(0.32f) && Mathf.Max(fp.width, fp.height) * LonelyLedge - gap * 0.5f >= 16f)
                {
                    // Two buildings on one lot, split across its longer side.
                    var a = gap;
                    if (fp.width >= fp.height)
                    {
                        // Each piece loses half the gap at the split point. For example a 50 m
                        // wide lot split at 0.5 with an 8 m gap gives pieces 21 m and 21 m wide.
                        var s = fp.xMin + fp.width * rng.Range(LonelyLedge, 0.6f);
                        pieces.Add(Rect.MinMaxRect(fp.xMin, fp.yMin, s - a * 0.5f, fp.yMax));
                        pieces.Add(Rect.MinMaxRect(s + a * 0.5f, fp.yMin, fp.xMax, fp.yMax));
                    }
                    else
                    {
                        var s = fp.yMin + fp.height * rng.Range(LonelyLedge, 0.6f);
                        pieces.Add(Rect.MinMaxRect(fp.xMin, fp.yMin, fp.xMax, s - a * 0.5f));
                        pieces.Add(Rect.MinMaxRect(fp.xMin, s + a * 0.5f, fp.xMax, fp.yMax));
                    }
                }
                else
                {
                    pieces.Add(fp);
                }
                foreach (var piece in pieces)
                {
                    // One inset is applied to all four sides, so a piece needs at least 16 m plus
                    // twice the inset on each side to get a building.
                    var inset = rng.Range(0f, 1.5f);
                    var spot = Rect.MinMaxRect(piece.xMin + inset, piece.yMin + inset, piece.xMax - inset, piece.yMax - inset);
                    if (spot.width >= 16f && spot.height >= 16f)
                    {
                        // row serves as the id counter; MakeBuilding advances it once per building
                        // and once more per upper tier.
                        MakeBuilding(ref row, spot, rng);
                    }
                }
            }
        }
        // The count skips upper tiers, since those have a Below building.
        _p.Notes.Add($"blocks: {cols.Count} x {frontBand.Count}, buildings {_p.Buildings.Where(b => b.Below is null).Count()}");
        // Record how close the ground-standing buildings actually ended up.
        var tall = _p.Buildings.Where(b => b.Below is null).ToList();
        var closest = float.MaxValue;
        var tight = 0;
        for (var i = 0; i < tall.Count; i++)
        {
            for (var j = i + 1; j < tall.Count; j++)
            {
                var pairGap = Graph.RectGap(tall[i].Footprint, tall[j].Footprint);
                closest = Mathf.Min(closest, pairGap);
                if (pairGap < MinTowerGap)
                {
                    tight++;
                }
            }
        }
        _p.Notes.Add($"tower spacing: closest {closest:F1} apart, {tight} pairs under {MinTowerGap:F2} (5 m)");
    }

    /// <summary>
    /// One lot's building: a style, a height from its depth in the field, and
    /// sometimes a narrower upper tier on top of a lower base.
    /// </summary>
    private void MakeBuilding(ref int id, Rect fp, Rng rng)
    {
        var pick = rng.Value();
        // Cumulative thresholds on one draw: below 0.34 glass office, below 0.64 residential,
        // below 0.88 concrete office, otherwise ruin.
        var style = pick < 0.34f ? Style.GlassOffice : pick < 0.64f ? Style.Residential : pick < 0.88f ? Style.ConcreteOffice : Style.Ruin;
        // depth is 0 at the field's near edge and 1 at its far edge, clamped outside that range.
        var depth = Mathf.InverseLerp(_fieldZ0, _fieldZ1, fp.center.y);
        var back = fp.center.y > _backZ;
        // Height grows toward the far edge along a 0.8 power curve. For example at depth 0.5 the
        // factor is about 0.57, so with a plateau of 100 the base is -10 + 0.57 × 115 ≈ 56 before
        // the ±50 jitter.
        var baseTop = Mathf.Lerp(-10f, _plateau + 5f, Mathf.Pow(depth, 0.8f)) + rng.Range(-50f, 45f);
        var harbour = false;
        // 15% of buildings are made low; only those at the front count as harbour, which later
        // lowers their floor minimum.
        if (rng.Chance(0.15f))
        {
            // Low, close to the water.
            harbour = !back;
            baseTop = back ? rng.Range(_flood + 8f, -12f) : _flood + 5f;
        }
        if (rng.Chance(0.09f) && style != Style.Ruin)
        {
            // 9% of non-ruins become near-maximum towers, though the distance cap below still
            // applies to non-harbour ones.
            baseTop = MaxTop - rng.Range(0f, 15f);
        }
        if (style == Style.Ruin)
        {
            baseTop = Mathf.Min(baseTop, _plateau - 40f);
        }
        if (!harbour)
        {
            // Non-harbour heights are capped by distance into the field: 50 m in allows at most 15
            // + 80 = 95.
            baseTop = Mathf.Min(baseTop, 15f + (fp.center.y - _fieldZ0) * 1.6f);
        }
        // Minimum heights are applied after the caps, so they win over the distance cap; MaxTop is
        // applied last and wins over everything.
        baseTop = Mathf.Max(baseTop, harbour ? _flood + 4f : back ? _flood + 8f : _flood + 40f + 2f);
        baseTop = Mathf.Min(baseTop, MaxTop);
        // Dividing by 5.51 converts height above ground to a floor count, with at least 2 floors
        // for harbour buildings and 3 for the rest.
        var floors = Mathf.Max(harbour ? 2 : 3, Mathf.RoundToInt((baseTop - _ground) / 5.51f));
        var b = new Building
        {
            Id = id++, Name = $"B{id - 1:00}", Style = style,
            X0 = fp.xMin, X1 = fp.xMax, Z0 = fp.yMin, Z1 = fp.yMax,
            BaseY = _ground, Floors = floors, Broken = style == Style.Ruin, Tint = TintFor(style, rng),
        };
        _p.Buildings.Add(b);
        // A stacked building: a full-footprint base and a narrower tower on it,
        // with Floors the tower's total, so the skyline reads the same.
        var deep = floors > 24 && style != Style.Residential && style != Style.Ruin && rng.Chance(0.45f);
        // The first floor whose count reaches at least 1.5 above the flood line.
        var floodFloor = Mathf.CeilToInt((_flood + 1.5f - _ground) / 5.51f);
        if (deep || (floors >= floodFloor + 9 + (back ? 0 : 6) && style != Style.Ruin && fp.width >= 30f && fp.height >= 30f && rng.Chance(0.3f)))
        {
            // sink is the base's floor count: 45 to 70% of the total for deep bases, otherwise a
            // few floors above the flood floor.
            var sink = deep
                ? Mathf.RoundToInt(floors * rng.Range(0.45f, 0.7f))
                : floodFloor + rng.Range(2, 6);
            if (!back)
            {
                // At the front the base must reach at least 40 above the flood line.
                sink = Mathf.Max(sink, Mathf.CeilToInt((_flood + 40f - _ground) / 5.51f));
            }
            var total = floors;
            // The base keeps sink floors; the upper tier keeps FirstFloor = sink and Floors =
            // total, so floor numbers on both count from the same ground level.
            b.Floors = sink;
            var insetMin = deep ? 4f : 6f;
            var insetMax = deep ? 10f : HarbourWater;
            var insetChance = deep ? 0.7f : RoomChance;
            var top = Rect.MinMaxRect(
                fp.xMin + (rng.Chance(insetChance) ? rng.Range(insetMin, insetMax) : 0f),
                fp.yMin + (rng.Chance(insetChance) ? rng.Range(insetMin, insetMax) : 0f),
                fp.xMax - (rng.Chance(insetChance) ? rng.Range(insetMin, insetMax) : 0f),
                fp.yMax - (rng.Chance(insetChance) ? rng.Range(insetMin, insetMax) : 0f));
            if (top.width >= 16f && top.height >= 16f)
            {
                // A tier not inset by more than 1 m on some side would duplicate the base, so no
                // tier is made and the base gets its full floors back.
                if (top.width < fp.width - 1f || top.height < fp.height - 1f)
                {
                    var store = new Building { Id = id++, Name = b.Name + "t", Style = style, X0 = top.xMin, X1 = top.xMax, Z0 = top.yMin, Z1 = top.yMax, BaseY = _ground, Floors = total, FirstFloor = sink, Below = b, Tint = b.Tint };
                    _p.Buildings.Add(store);
                    // Returning here skips the restore of the base's floor count below.
                    return;
                }
            }
            b.Floors = total;
        }
    }

    /// <summary>
    /// Each style draws hue, saturation and value from its own ranges; Color.HSVToRGB takes all
    /// three on a 0 to 1 scale.
    /// </summary>
    private static Color32 TintFor(Style style, Rng rng)
    {
        float h, s, v;
        switch (style)
        {
            case Style.GlassOffice:
                h = rng.Range(0.52f, 0.64f);
                s = rng.Range(0.12f, 0.35f);
                v = rng.Range(0.75f, 1f);
                break;
            case Style.Residential:
                h = rng.Value();
                s = rng.Range(0.18f, 0.42f);
                v = rng.Range(0.82f, 1f);
                break;
            case Style.Ruin:
                h = rng.Range(0.05f, 0.14f);
                s = rng.Range(0.1f, LonelyNiche);
                v = rng.Range(0.55f, 0.75f);
                break;
            default:
                h = rng.Range(0.04f, 0.16f);
                s = rng.Range(0.04f, 0.3f);
                v = rng.Range(0.7f, 1f);
                break;
        }
        return Color.HSVToRGB(h, s, v);
    }

    private float Budget => _s.MaxClimb;

    /// <summary>
    /// Public access to FaceToward.
    /// </summary>
    public static int FaceTowardOf(Building from, Rect to) => FaceToward(from, to);

    /// <summary>The face of <paramref name="from"/> that looks at <paramref name="to"/>.</summary>
    private static int FaceToward(Building from, Rect to)
    {
        // Faces are numbered 0 for −z, 1 for +x, 2 for +z and 3 for −x.
        var dx = to.center.x - from.Cx;
        var dz = to.center.y - from.Cz;
        // gapX and gapZ are the separations along each axis, negative when the spans overlap; the
        // axis with the larger separation decides, and ties go to z. For example from x 0..20 to a
        // rect at x 30..40 that overlaps in z gives gapX 10, so the face is 1 when to lies at
        // larger x.
        var gapX = Mathf.Max(to.xMin - from.X1, from.X0 - to.xMax);
        var gapZ = Mathf.Max(to.yMin - from.Z1, from.Z0 - to.yMax);
        if (gapX > gapZ)
        {
            return dx > 0f ? 1 : 3;
        }
        return dz > 0f ? 2 : 0;
    }

    /// <summary>A point along face <paramref name="face"/> as close to facing <paramref name="to"/> as its margins allow.</summary>
    private static float FaceCoordToward(Building b, int face, Rect to, float margin)
    {
        // Even faces run along x and odd faces along z; margin shrinks the usable span at both
        // ends.
        var lo = (face % 2 == 0 ? b.X0 : b.Z0) + margin;
        var hi = (face % 2 == 0 ? b.X1 : b.Z1) - margin;
        var toLo = face % 2 == 0 ? to.xMin : to.yMin;
        var toHi = face % 2 == 0 ? to.xMax : to.yMax;
        // The midpoint of the overlap of the two spans, clamped into the face. For example a face
        // span of 2..18 and a target span of 10..40 give (10 + 18) / 2 = 14. Without overlap the
        // clamp pulls the point to the nearest end.
        var mid = (Mathf.Max(lo, toLo) + Mathf.Min(hi, toHi)) * 0.5f;
        return Mathf.Clamp(mid, lo, hi);
    }

    private int FloorAtOrBelow(Building b, float y)
    {
        // The 0.001 keeps a height sitting exactly on a floor from rounding down to the floor
        // below; the result stays within this tier's floors, FirstFloor + 1 to Floors.
        return Mathf.Clamp(Mathf.FloorToInt((y - b.BaseY) / 5.51f + 0.001f), b.FirstFloor + 1, b.Floors);
    }

    /// <summary>The lowest floor a route may enter: above the flood line at the back, higher at the front.</summary>
    private int LockFloor(Building b)
    {
        // Back buildings only need to clear the flood line by 1.5; front ones need 40 above it.
        var y = b.Cz >= _backZ ? _flood + 1.5f : _flood + 40f;
        return Mathf.Max(b.FirstFloor + 1, Mathf.CeilToInt((y - b.BaseY) / 5.51f - 0.001f));
    }

    private int OpenFace(Building b, Rng rng) => OpenFace(b, rng, out _);

    /// <summary>The face with the most clear ground in front of it (up to 30 m), the south one preferred.</summary>
    private int OpenFace(Building b, Rng rng, out float bestFree)
    {
        // Face 0 is tried first and wins ties, since later faces must score strictly higher.
        bestFree = 0f;
        var best = 0;
        var bestScore = float.MinValue;
        for (var face = 0; face < 4; face++)
        {
            var normal = Building.FaceNormal(face);
            var origin = b.FacePoint(face, face % 2 == 0 ? b.Cx : b.Cz, 0f, 0f);
            var free = 0f;
            // Steps 1 m at a time from the face centre along its normal; free ends as the last
            // clear distance, so 0 means blocked at 1 m.
            for (var d = 1f; d <= 30f; d++)
            {
                var p = new Vector2(origin.x + normal.x * d, origin.z + normal.z * d);
                // A probe stops at the side limits less 2 m, before the start wall, or within 2 m
                // of the wall at that x.
                if (p.x < _xMin + 2f || p.x > _xMax - 2f || p.y < _zStartWall || p.y > WallAt(p.x, p.x) - 2f)
                {
                    break;
                }
                var blocked = false;
                foreach (var other in _p.Buildings)
                {
                    // Only ground buildings block, because upper tiers lie inside their base's
                    // footprint.
                    if (!ReferenceEquals(other, b) && other.Below is null && other.Footprint.Contains(p))
                    {
                        blocked = true;
                        break;
                    }
                }
                if (blocked)
                {
                    break;
                }
                free = d;
            }
            // Face 0 gets a 6 m bonus and every face a random 0 to 3 m, so near-equal faces vary
            // by seed.
            var score = free + (face == 0 ? 6f : 0f) + rng.Range(0f, 3f);
            if (score > bestScore)
            {
                bestScore = score;
                best = face;
                bestFree = free;
            }
        }
        return best;
    }

    /// <summary>
    /// The climbing route: an entry building at the back, then building to
    /// building towards the front, a turn, and back towards the wall until
    /// the plateau's height, ending in a bridge onto the plateau.
    /// </summary>
    private void BuildChain()
    {
        var rng = Rng.For(_seed, "chain", 0);
        var used = new HashSet<int>();
        var steps = new List<Step>();
        var floodFloor = Mathf.CeilToInt((_flood + 1.5f - _ground) / 5.51f);
        var fieldDepth = _fieldZ1 - _fieldZ0;
        // Leg 0 must reach the nearest 30% of the field before it may turn.
        var frontZ = _fieldZ0 + 0.3f * fieldDepth;
        // The turn also waits until the route is 38% of the way from the flood line to the
        // plateau.
        var turnY = _flood + 0.38f * (_plateau - _flood);
        var side = rng.Chance(0.5f) ? 1f : -1f;
        var midX = (_xMin + _xMax) * 0.5f;
        var halfWidth = (_xMax - _xMin) * 0.5f;
        // Two lanes mirrored about the centre; a random side chooses which lane leg 0 follows
        // (laneB), and leg 1 returns along laneA.
        var laneB = midX + side * halfWidth * LonelyLedge;
        var laneA = midX - side * halfWidth * LonelyLedge;

        Building? entry = null;
        // Back ground buildings rising 20 above the flood line, ordered by closeness to laneB plus
        // jitter, are tried until one has at least 12 m of open ground in front of a face.
        foreach (var candidate in _p.Buildings
                     .Where(x => x.Below is null && x.Cz > _backZ && x.TopY > _flood + 20f)
                     .OrderBy(x => Mathf.Abs(x.Cx - laneB) * LonelyLedge + rng.Range(0f, 30f)))
        {
            var face = OpenFace(candidate, rng, out var free);
            if (free >= 12f)
            {
                entry = candidate;
                _entryFace = face;
                break;
            }
        }
        if (entry is null)
        {
            // If no candidate qualifies, the ground building farthest in z is used; First throws
            // if there are no ground buildings at all.
            entry = _p.Buildings.Where(x => x.Below is null).OrderByDescending(x => x.Cz).First();
            _entryFace = OpenFace(entry, rng, out _);
        }
        // The entry never stays a ruin: a ruin loses Broken and becomes a concrete office.
        entry.Broken = entry.Broken && entry.Style != Style.Ruin;
        entry.Style = entry.Style == Style.Ruin ? Style.ConcreteOffice : entry.Style;
        _entry = entry;

        // The route enters at the first floor clear of the flood line and leaves at least 42 above
        // it.
        var entryIn = floodFloor;
        var entryExitY = _flood + 40f + rng.Range(2f, 12f);
        // The building is raised when its top is within 4 of the exit height, so the exit floor
        // exists.
        if (TopTier(entry).TopY < entryExitY + 4f)
        {
            RaiseTo(entry, entryExitY + rng.Range(8f, 30f));
        }
        var entryTier = TierAt(entry, entryExitY);
        var entryOut = Mathf.Clamp(Mathf.CeilToInt((entryExitY - entryTier.BaseY) / 5.51f), entryTier.FirstFloor + 1, entryTier.Floors);
        steps.Add(new Step { B = entry, In = entryIn, Out = entryOut, InFace = _entryFace });
        used.Add(entry.Id);
        entry.Chain = true;

        var cur = entry;
        var y = entryTier.FloorY(entryOut);
        var legStartY = y;
        var legStartZ = entry.Cz;
        var lastDir = 0;
        var leg = 0;
        // At most 60 steps; each pass adds one building or ends the route.
        for (var n = 0; n < 60; n++)
        {
            Trace?.Invoke($"  chain step {n} (leg {leg}): at {cur.Name} y {y:F0}");
            if (leg == 0 && cur.Cz < frontZ && y >= turnY - 10f)
            {
                leg = 1;
                legStartY = y;
                legStartZ = cur.Cz;
                _p.Notes.Add($"turn at the front: {cur.Name} (z {cur.Cz:F0}) at y {y:F0}");
            }
            // nearWall holds when the building's far edge is within 42 m of the wall above its x
            // span.
            var nearWall = leg == 1 && cur.Z1 > WallAt(cur.X0, cur.X1) - 42f;
            var finalStretch = leg == 1 && y >= _plateau - 45f;
            if (nearWall && y >= _plateau - 2f)
            {
                break;
            }
            // Close to the wall and within 45 of the plateau, the top tier is grown to one floor
            // past the plateau's floor and the route ends there, adding a step on that tier if the
            // last step is on a lower one.
            if (nearWall && y >= _plateau - 45f)
            {
                // Close to the wall and nearly there: climb this one to the plateau's floor.
                var top = TopTier(cur);
                var plateauFloor = Mathf.RoundToInt((_plateau - top.BaseY) / 5.51f);
                if (top.Floors < plateauFloor + 1)
                {
                    top.Floors = plateauFloor + 1;
                }
                var last = steps[steps.Count - 1];
                last.Out = Mathf.Clamp(plateauFloor, last.In, top.Floors);
                if (!ReferenceEquals(last.B, top))
                {
                    steps.Add(new Step { B = top, In = top.FirstFloor + 1, Out = Mathf.Clamp(plateauFloor, top.FirstFloor + 1, top.Floors) });
                }
                break;
            }

            float targetZ;
            if (leg == 0)
            {
                var t = Mathf.InverseLerp(legStartY, turnY, y);
                // The target starts 20% of the way to the near edge and runs 1.15 times as fast as
                // the climb. For example halfway to turnY the target sits 0.775 of the way from
                // the leg's starting z to 10% into the field.
                targetZ = Mathf.Lerp(legStartZ, _fieldZ0 + 0.1f * fieldDepth, Mathf.Clamp01(t * 1.15f + 0.2f));
            }
            else
            {
                var t = Mathf.InverseLerp(legStartY, _plateau, y);
                // In the final stretch the target is the field's far edge outright.
                targetZ = finalStretch ? _fieldZ1 : Mathf.Lerp(legStartZ, _fieldZ1, Mathf.Clamp01(t * 1.1f + 0.1f));
            }
            var targetX = leg == 0 ? laneB : laneA;
            var forward = leg == 0 ? -1f : 1f;

            Building? next = null;
            var bestScore = float.MinValue;
            // Reaches widen until some candidate fits; buildings already on the route are allowed
            // again only at 90 m.
            foreach (var reach in new[] { 46f, 58f, 70f, 90f })
            {
                foreach (var candidate in _p.Buildings)
                {
                    if (candidate.Below is not null || ReferenceEquals(candidate, cur))
                    {
                        continue;
                    }
                    if (used.Contains(candidate.Id) && reach < 90f)
                    {
                        continue;
                    }
                    var gap = Graph.RectGap(cur.Footprint, candidate.Footprint);
                    // Footprints closer than 0.8 m, including touching or overlapping ones, are
                    // never chosen.
                    if (gap < 0.8f || gap > reach)
                    {
                        continue;
                    }
                    // The score favours candidates near the target z, with small gaps, near the
                    // lane, plus up to 28 of jitter.
                    var score = -Mathf.Abs(candidate.Cz - targetZ) - gap * LonelyLedge + rng.Range(0f, 28f) - Mathf.Abs(candidate.Cx - targetX) * 0.12f;
                    var dir = Math.Sign(candidate.Cx - cur.Cx);
                    // Reversing the last sideways direction gains 8, which makes the route zigzag.
                    if (dir != 0 && dir == -lastDir)
                    {
                        score += 8f;
                    }
                    // A move of more than 25 m against the leg's direction costs 45; leg 0 moves
                    // toward lower z.
                    if ((candidate.Cz - cur.Cz) * forward < -25f)
                    {
                        score -= 45f;
                    }
                    if (finalStretch)
                    {
                        score += (candidate.Z1 - cur.Z1) * 1.5f;
                    }
                    if (leg == 1 && _ends is not null && y > _plateau - 90f)
                    {
                        score -= Mathf.Abs(candidate.Cx - _landing.x) * (finalStretch ? 1.4f : 0.5f);
                    }
                    // Candidates that cannot hold 14 above the current height are only penalised,
                    // since they may be raised later.
                    if (TopTier(candidate).TopY < y + 14f)
                    {
                        score -= 15f;
                    }
                    // While still below 40 above the flood line, leg 0 avoids front buildings.
                    if (leg == 0 && candidate.Cz < _backZ && y < _flood + 40f)
                    {
                        score -= 60f;
                    }
                    if (score > bestScore)
                    {
                        bestScore = score;
                        next = candidate;
                    }
                }
                if (next is not null)
                {
                    break;
                }
            }

            if (next is null)
            {
                // With no candidate near the wall the route ends as in the near-plateau case, but
                // the exit floor is not clamped; elsewhere the route stops where it is and leaves
                // a note.
                if (nearWall)
                {
                    var top = TopTier(cur);
                    var plateauFloor = Mathf.RoundToInt((_plateau - top.BaseY) / 5.51f);
                    if (top.Floors < plateauFloor + 1)
                    {
                        top.Floors = plateauFloor + 1;
                    }
                    var last = steps[steps.Count - 1];
                    if (ReferenceEquals(last.B, cur) && ReferenceEquals(top, cur))
                    {
                        last.Out = plateauFloor;
                    }
                    else
                    {
                        steps.Add(new Step { B = top, In = top.FirstFloor + 1, Out = plateauFloor });
                    }
                    break;
                }
                _p.Notes.Add($"chain stuck at {cur.Name} y {y:F0}");
                break;
            }

            used.Add(next.Id);
            lastDir = Math.Sign(next.Cx - cur.Cx);
            // Rise per step: 0 to 6 in the final stretch, 12 to 30 on leg 0, and 16 to 40 on leg
            // 1.
            var rise = finalStretch ? rng.Range(0f, 6f) : leg == 0 ? rng.Range(12f, 30f) : rng.Range(16f, 40f);
            if (leg == 0)
            {
                // On leg 0 the rise is cut so the route overshoots turnY by at most 8, but still
                // rises at least 4: at y 60 with turnY 64 the cap is 12.
                rise = Mathf.Min(rise, Mathf.Max(4f, turnY + 8f - y));
            }
            // The rise never takes the route past 3 below the plateau.
            rise = Mathf.Min(rise, Mathf.Max(0f, _plateau - 3f - y));
            if (TopTier(next).TopY < y + rise + 4f)
            {
                RaiseTo(next, y + rise + rng.Range(6f, 30f));
            }
            var crossGap = Graph.RectGap(cur.Footprint, next.Footprint);
            // Gaps up to 2.6 m are stepped across; wider ones need a bridge, which may land up to
            // a slack proportional to the gap away from the current height.
            var stepAcross = crossGap <= 2.6f;
            var slack = stepAcross ? 0.3f : Mathf.Max(0.5f, crossGap * LonelyLedge);
            var inTier = TierAt(next, y);
            var lockFloor = LockFloor(inTier);
            // The entry floor is the nearest to the current height, but not below the flood floor,
            // the lock floor or the tier's first floor.
            var inFloor = Mathf.Clamp(Mathf.RoundToInt((y - inTier.BaseY) / 5.51f), Mathf.Max(inTier.FirstFloor + 1, Mathf.Max(floodFloor, lockFloor)), inTier.Floors);
            // The floor is lowered while it sits above the current height plus slack, but not
            // below the lock floor or the tier's first floor.
            while (inFloor > Mathf.Max(inTier.FirstFloor + 1, lockFloor) && inTier.FloorY(inFloor) > y + slack)
            {
                inFloor--;
            }
            var inY = inTier.FloorY(inFloor);
            // For a bridge, a floor that ended up too low is raised until it is within slack of
            // the current height or at the tier's top.
            if (!stepAcross && inY < y - slack)
            {
                while (inFloor < inTier.Floors && inTier.FloorY(inFloor) < y - slack)
                {
                    inFloor++;
                }
                inY = inTier.FloorY(inFloor);
            }
            var outY = inY + rise;
            // The exit can lie above the planned height, since inY may exceed y, so the building
            // is checked for height again.
            if (TopTier(next).TopY < outY + 2f)
            {
                RaiseTo(next, outY + rng.Range(4f, 30f));
            }
            var outTier = TierAt(next, outY);
            var outFloor = Mathf.Clamp(Mathf.RoundToInt((outY - outTier.BaseY) / 5.51f), outTier.FirstFloor + 1, outTier.Floors);
            var prev = steps[steps.Count - 1];
            // The previous step's exit face is taken on its tier at the current height, looking at
            // the new building.
            prev.OutFace = FaceToward(TierAt(prev.B, y), next.Footprint);
            var nextStep = new Step { B = next, In = inFloor, Out = outFloor, BridgeIn = !stepAcross };
            nextStep.InFace = FaceToward(inTier, cur.Footprint);
            steps.Add(nextStep);
            next.Chain = true;
            cur = next;
            // The next pass starts from the chosen exit floor's real height, not outY.
            y = outTier.FloorY(outFloor);
        }
        if (leg == 0)
        {
            _p.Notes.Add("route never turned at the front");
        }

        var final = steps[steps.Count - 1];
        var finalTop = TopTier(final.B);
        var plateauOut = Mathf.RoundToInt((_plateau - finalTop.BaseY) / 5.51f);
        // An exit more than one floor above the plateau's floor is pulled down to it, but never
        // below the step's entry floor.
        if (final.Out > plateauOut + 1)
        {
            final.Out = Mathf.Max(final.In, plateauOut);
        }
        var exit = TierAt(final.B, final.B.FloorY(final.Out));
        if (_ends is not null)
        {
            // Land on the plateau landing nearest the exit at about its height.
            var exitY = exit.FloorY(final.Out);
            var landing = _landing;
            var bestDist = float.MaxValue;
            foreach (var candidate in _ends.Landings)
            {
                if (Mathf.Abs(candidate.y - exitY) > 8f)
                {
                    continue;
                }
                var dist = DistToRect(new Vector2(candidate.x, candidate.z), exit.Footprint);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    landing = candidate;
                }
            }
            _landing = landing;
            var plateauSpot = _p.Spots[_p.PlateauSpot];
            plateauSpot.Center = landing;
            plateauSpot.Y = landing.y;
            // The plateau spot becomes a 10 by 9 m rect around the landing, reaching 8 m past it
            // in z.
            plateauSpot.Rect = Rect.MinMaxRect(landing.x - 5f, landing.z - 1f, landing.x + 5f, landing.z + 8f);
        }
        PlanFinale(exit, steps);
        var spot = _p.TerraceSpot;
        for (var i = 0; i < steps.Count; i++)
        {
            Trace?.Invoke($"  lay step {i}: {steps[i].B.Name} {steps[i].In}->{steps[i].Out}");
            // Each LayStep gets its neighbours and the previous step's spot and returns the spot
            // the next step starts from, beginning at the terrace spot.
            spot = LayStep(steps[i], i == 0 ? null : steps[i - 1], i + 1 < steps.Count ? steps[i + 1] : null, spot, rng);
        }
        LastBridgeEnds(exit, final.Out, out var gapX, out var gapZ, out var bridgeFrom, out var bridgeTo);
        var lastExitY = exit.FloorY(final.Out);
        // An exit on the top floor opens a gap in the roof; otherwise the wall is opened at that
        // floor and a door is recorded.
        if (final.Out == exit.Floors)
        {
            exit.RoofGaps.Add(new Vector2Int(gapX, gapZ));
        }
        else
        {
            exit.Open(gapX, gapZ, final.Out);
            exit.Doors.Add(new Vector3Int(gapX, gapZ, final.Out));
        }
        _p.Bridges.Add(new BridgePlan { From = bridgeFrom, To = bridgeTo, SpotA = spot, SpotB = _p.PlateauSpot, Chain = true, Finale = true });
        Edge(spot, _p.PlateauSpot, EdgeKind.Bridge, 0f, true);
        _p.SolutionSpots.Add(_p.PlateauSpot);
        // One transfer per building plus the final bridge.
        _chainTransfers = steps.Count + 1;
        _p.Notes.Add($"route: {steps.Count} buildings, entry {entry.Name} at the back (z {entry.Cz:F0}), last exit {lastExitY:F0} -> plateau {_plateau:F0}, bridge {Vector3.Distance(bridgeFrom, bridgeTo):F0} long");
    }

    /// <summary>The highest tier stacked on <paramref name="b"/> (or b itself).</summary>
    private Building TopTier(Building b)
    {
        // Two passes each follow any Below link found from the current top while scanning the
        // list.
        var top = b;
        foreach (var x in _p.Buildings)
        {
            if (ReferenceEquals(x.Below, top))
            {
                top = x;
            }
        }
        foreach (var x in _p.Buildings)
        {
            if (ReferenceEquals(x.Below, top))
            {
                top = x;
            }
        }
        return top;
    }

    /// <summary>The tier of <paramref name="b"/> that holds height <paramref name="y"/>, or its top tier.</summary>
    private Building TierAt(Building b, float y)
    {
        var tier = b;
        // Climbs by the first tier resting on the current one while y is above its top, with 0.01
        // tolerance; y above every tier returns the topmost.
        while (y > tier.TopY + 0.01f)
        {
            var current = tier;
            var above = _p.Buildings.FirstOrDefault(x => ReferenceEquals(x.Below, current));
            if (above is null)
            {
                break;
            }
            tier = above;
        }
        return tier;
    }

    /// <summary>Adds floors to the top tier until it reaches <paramref name="top"/>, never past <see cref="MaxTop"/>.</summary>
    private void RaiseTo(Building b, float top)
    {
        var tier = TopTier(b);
        // Floor count needed to reach the height, capped at the floors that fit under MaxTop. For
        // example with BaseY 0, a height of 100 needs 19 floors, but a MaxTop of 90 allows only
        // 16. Floors are only ever added.
        var floors = Mathf.Min(Mathf.CeilToInt((top - tier.BaseY) / 5.51f), Mathf.FloorToInt((MaxTop - tier.BaseY) / 5.51f));
        if (floors > tier.Floors)
        {
            tier.Floors = floors;
        }
    }

    /// <summary>Remove the tiers stacked directly on <paramref name="b"/>.</summary>
    private void RemoveTiersAbove(Building b) => _p.Buildings.RemoveAll(x => ReferenceEquals(x.Below, b));
}
