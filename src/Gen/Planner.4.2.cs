using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen;

// What breaks the surface: a path of footings across the flooded streets, from
// the dock to the entry, through a wreckage of dead trucks, broken signs and
// rocks whose tops are awash.
public sealed partial class Planner
{
    private void LayWaterPath()
    {
        if (_entry == null) return;
        var rng = Rng.For(_seed, "water", 0);

        // A grid of clearance: how far each cell is from a facade, a square or
        // the wall.
        const float cell = 2f;
        float gx0 = _xMin + 3f, gz0 = _zStartWall - 2f;
        int nx = Mathf.CeilToInt((_xMax - 3f - gx0) / cell); float far = _zWall;
        for (int i = 0; i < nx; i++)
            far = Mathf.Max(far, WallAt(gx0 + (i + 0.5f) * cell, gx0 + (i + 0.5f) * cell));
        int nz = Mathf.CeilToInt((far - gz0) / cell);
        int nzFront = Mathf.CeilToInt((_zWall - gz0) / cell);
        var near = new float[nx, nz];
        for (int x = 0; x < nx; x++)
        for (int z = 0; z < nz; z++)
        {
            var c = new Vector2(gx0 + (x + 0.5f) * cell, gz0 + (z + 0.5f) * cell);
            float d = 99f;
            foreach (var b in _p.Buildings)
                if (b.Below == null) d = Mathf.Min(d, DistToRect(c, b.Footprint));
            foreach (var r in _p.Squares) d = Mathf.Min(d, Vector2.Distance(c, r.center) - 9f);
            d = Mathf.Min(d, WallAt(c.x, c.x) - c.y);   // is where the swimming ends
            near[x, z] = d;
        }
        Vector2 W(Vector2Int g) => new(gx0 + (g.x + 0.5f) * cell, gz0 + (g.y + 0.5f) * cell);

        // The path runs from the dock to a point just outside the entry.
        float dx = Mathf.Clamp(_entry.Cx * 0.3f, _xMin + 20f, _xMax - 20f);
        float dz = _zStartWall + 0.3f;
        if (_ends != null) { dx = _ends.DockX; dz = _ends.DockZ; }
        Vector3 entryW = EntryPoint();
        Vector3 outT = Building.FaceNormal(_entryFace);
        var to = new Vector2(entryW.x + outT.x * 7f, entryW.z + outT.z * 7f);

        Vector2Int S = Cell(new Vector2(dx, dz + 4f));
        Vector2Int G = Cell(to);
        var cost = new float[nx, nz];
        var from = new Vector2Int[nx, nz];
        float clear = 5f;
        Search();
        for (int pass = 0; pass < 2 && cost[G.x, G.y] == float.MaxValue; pass++)
        {
            clear = pass == 0 ? JumpMax : 2f;   // narrow the strait rather than close it
            Search();
        }
        if (cost[G.x, G.y] == float.MaxValue) { _p.Notes.Add("water path: no way through the streets to the entry"); return; }

        var path = new List<Vector2>(); var c0 = G;
        while (c0 != S) { path.Add(W(c0)); c0 = from[c0.x, c0.y]; }
        path.Add(new Vector2(dx, dz)); path.Reverse(); path.Add(to);
        var cum = new List<float> { 0f };
        for (int i = 1; i < path.Count; i++) cum.Add(cum[i - 1] + Vector2.Distance(path[i - 1], path[i]));
        float total = cum[cum.Count - 1];
        float top = _flood + 0.9f;

        // The first stone is the dock itself, walked onto from the terrace.
        AddStone(StoneKind.Rock, Rect.MinMaxRect(dx - 3f, dz, dx + 3f, dz + 4f), top, false, false, true);
        Edge(_p.TerraceSpot, _p.Stones[0].Spot, EdgeKind.Walk, 0f, true);

        // Pillars first, laid out along the path at the street's own rhythm, so
        // they are columns and not a fence across the inlet; a sunken tower in
        // the way serves as a footing of its own.
        var TowerRects = _p.Sunken.Select(t => Rect.MinMaxRect(Mathf.Min(t.A.x, t.B.x),
            t.A.z - t.Width * 0.5f, Mathf.Max(t.A.x, t.B.x), t.A.z + t.Width * 0.5f)).ToList();
        var prev = _p.Stones[0].Rect; float prevTop = top, prevZ = 0;
        float s = rng.Chance(0.5f) ? 1f : -1f;
        int hops = 0, longs = 0, rocks = 0, beside = 0;
        for (int tries = 0; tries++ < 300;)
        {
            // The rhythm: near the start only short hops; after that about a third
            // are short, most are longer, and some are long jumps.
            double kind = rng.Value();
            float gap = prevZ < 12f ? rng.Range(1.5f, 2.6f) : kind < 0.3 ? rng.Range(1.6f, 3.3f)
                : kind < 0.75 ? rng.Range(4.5f, 8.5f) : rng.Range(9f, 13f);
            float maxGap = gap + 2f;
            var foot = FootingSize(rng); StoneKind tryKind = foot.kind; float major = foot.major, minor = foot.minor;

            // Mostly alternate the side the footing leans to, and pick how far.
            if (rng.Chance(0.65f)) s = -s;
            bool tryAlongX = rng.Chance(0.45f);
            float lean = tryAlongX ? 1f : rng.Range(0.2f, 0.8f);
            bool placed = false; bool stuck = false;
            for (int attempt = 0; attempt < 14 && !placed; attempt++)  // walk the lean inward on each failure
            {
                Rect r = default; float dist = -1f; float gapMax = 0f; bool jump = true;
                for (float t = prevZ; t < total; t += LonelyLedge)   // the first piece out of there that fits
                {
                    Vector2 c = Eval(t, out var tan); jump = Mathf.Abs(tan.x) >= Mathf.Abs(tan.y);
                    float halfL = (jump ? major : minor) * 0.5f, halfW = (jump ? minor : major) * 0.5f;
                    float room = Mathf.Max(0f, GapAt(c) - Mathf.Max(halfL, halfW) - (tryAlongX ? 0.7f : 2.5f));
                    c += new Vector2(-tan.y, tan.x) * (s * lean * room);
                    r = Rect.MinMaxRect(c.x - halfL, c.y - halfW, c.x + halfL, c.y + halfW);
                    gapMax = Graph.RectGap(prev, r);
                    if (gapMax >= gap) { dist = t; break; }
                }
                // No room left before the end of the path: the spine stops here.
                if (dist < 0 || dist > total - 6f) { stuck = true; break; }
                // A sunken tower in the way is itself the next footing.
                int onTower = TowerRects.FindIndex(t => t.Overlaps(r));
                if (onTower >= 0)
                {
                    prev = TowerRects[onTower]; prevTop = _flood + 1f;
                    // Walk the line past the rect itself, not just past its centre.
                    while (dist < total && TowerRects[onTower].Overlaps(Rect.MinMaxRect(
                        Eval(dist, out _).x - 1f, Eval(dist, out _).y - 1f, Eval(dist, out _).x + 1f, Eval(dist, out _).y + 1f))) dist += 0.5f;
                    prevZ = dist; placed = true; break;
                }
                if (!StoneClear(r, 0.5f) || gapMax > maxGap) { lean *= 0.6f;
                    if (attempt == 4 || attempt == 9) { tryKind = StoneKind.Rock; major = Mathf.Max(5f, major * 0.7f);
                        minor = Mathf.Max(4.5f, major * 0.85f); }
                    else { major = Mathf.Max(5f, major * 0.88f); minor = Mathf.Max(tryKind == StoneKind.Rock ? 4.5f : minor, minor * 0.95f); }
                    if (attempt == 7) { gap = Mathf.Min(gap, 3f); maxGap = gap + 1.5f; } continue; }
                var footTop = FootingTop(tryKind, r, rng);
                if (gapMax <= JumpMax) footTop = Mathf.Min(footTop, prevTop + 0.5f);
                AddStone(tryKind, r, footTop, jump, gapMax > JumpMax, true);
                if (footTop > _flood + 3.4f) rocks++;
                if (gapMax > 2.5f && gapMax <= JumpMax) longs++; else if (gapMax <= 2.5f) hops++;
                if (FacadeGap(r) < 1.5f) beside++;
                prev = r; prevZ = dist; prevTop = footTop; placed = true;
            }
            if (stuck) break;
            if (!placed) prevZ += 1.5f;   // nothing fits at this gap; advance and try again
        }

        // The run: small rocks from the last pillar toward the entry door, each
        // at most 6 units from the one before, ending in a heap before the door.
        {
            Vector3 head = entryW;
            float headH = 2.6f, tailH = 2.8f;
            Rect runEnd = _entryFace % 2 == 0 ? Rect.MinMaxRect(head.x - headH, Mathf.Min(head.z, head.z + outT.z*(tailH+0.3f)), head.x + headH, Mathf.Max(head.z, head.z + outT.z*(tailH+0.3f)))
                : Rect.MinMaxRect(Mathf.Min(head.x, head.x + outT.x*(tailH+0.3f)), head.z - headH, Mathf.Max(head.x, head.x + outT.x*(tailH+0.3f)), head.z + headH);
            runEnd.position += new Vector2(outT.x, outT.z) * 0.3f;  // firm up outside the door, not in it
            for (int hop = 0; hop < 6 && Graph.RectGap(prev, runEnd) > 6f; hop++)
            {
                Vector2 o = prev.center, e = runEnd.center;
                float distO = Vector2.Distance(o, e);
                Vector2 heap = new Vector2(-(e - o).y, (e - o).x).normalized;  // sideways to the run
                Rect tried = default; bool done = false;
                foreach (float h in new[] { rng.Range(1.8f, 2.6f), 1.4f, 1.1f })
                {
                    foreach (float off in new[] { 0f, 1.6f, -1.6f, 3.0f, -3.0f })
                    {
                        float span = Mathf.Max(prev.width, prev.height) * 0.5f + rng.Range(2f, 4f) + h;
                        Vector2 c = Vector2.Lerp(o, e, Mathf.Clamp01(span / distO)) + heap * off;
                        tried = Rect.MinMaxRect(c.x - h, c.y - h, c.x + h, c.y + h);
                        if (tried.Overlaps(runEnd)) continue;      // that is the tail, not a hop past it
                        if (StoneClear(tried, h < 1.2f ? 1.3f : 2.2f) && Graph.RectGap(prev, tried) <= 6f) { done = true; break; }
                    }
                    if (done) break;
                }
                if (!done) break;
                top = Mathf.Clamp(top + rng.Range(-0.3f, 0.3f), _flood + 0.5f, _flood + 1.6f);
                AddStone(StoneKind.Rock, tried, top, false, Graph.RectGap(prev, tried) > JumpMax, true);
                prev = tried;
            }
            AddStone(StoneKind.Heap, runEnd, _flood + 1.4f, false, Graph.RectGap(prev, runEnd) > JumpMax, true);
        }

        // Fill: a loose scatter over the free cells in front of the wall, kept
        // away from the spine and from each other, so the streets fill with
        // wreckage without opening a second route along the line.
        int spine = _p.Stones.Count, inTheStreets = 0, basement = 0;
        var order = new List<int>();
        for (int i = 0; i < nx * nzFront; i++) order.Add(i);
        for (int i = order.Count - 1; i > 0; i--) { int j = rng.Range(0, i + 1); (order[i], order[j]) = (order[j], order[i]); }
        foreach (int o in order)
        {
            int x = o % nx, z = o / nx;
            var c = W(new Vector2Int(x, z)) + new Vector2(rng.Range(-0.9f, 0.9f), rng.Range(-0.9f, 0.9f));
            if (c.y < _zStartWall + HarbourWater) continue;   // already a stone of this ring runs out there
            if (near[x, z] < 2.6f) continue;                  // too close to a wall to matter
            float bestPillar = float.MaxValue, bestAny = float.MaxValue;
            foreach (var st in _p.Stones) { bestPillar = Mathf.Min(bestPillar, Vector2.Distance(c, st.Rect.center)); bestAny = Mathf.Min(bestAny, DistToRect(c, st.Rect)); }
            if (bestAny < 6f || bestPillar < rng.Range(HarbourWater, 19f)) continue;  // the scatter stays out where the line has the ground
            float gap = FacadeGap(c, out var away); bool alongX = StreetAlongX(c, NearAt);   // streets are where the stones come down
            double roll = rng.Value();
            StoneKind kind; float mj, mn;
            if (gap >= GroundBelowFlood && (roll < 0.6 || c.y < _fieldZ0))
            { kind = StoneKind.Rock; mj = 2f * Mathf.Min(gap - 0.7f, rng.Range(JumpMax, GroundBelowFlood)); mn = mj * rng.Range(0.75f, 1f); }
            else if (roll < 0.8 || gap < 4f) { kind = StoneKind.Truck; mj = rng.Range(13.5f, 16.5f); mn = TruckWidth; }
            else { kind = StoneKind.Sign; mj = rng.Range(9f, 12f); mn = SignWidth; }
            float halfX = (alongX ? mj : mn) * 0.5f, halfZ = (alongX ? mn : mj) * 0.5f;
            if (rng.Chance(0.45f) && gap < 40f)
            {
                float slid = Mathf.Abs(away.x) > Mathf.Abs(away.y) ? halfX : halfZ;
                c -= away * Mathf.Max(0f, gap - slid - 0.6f);
            }
            var r = Rect.MinMaxRect(c.x - halfX, c.y - halfZ, c.x + halfX, c.y + halfZ);
            if (!StoneClear(r, 0.5f) || r.yMin < _zStartWall + HarbourWater)
                continue;                                     // off a facade, or past the edge of the harbour
            bool touches = false;
            foreach (var st in _p.Stones) if (Graph.RectGap(r, st.Rect) < 4f) { touches = true; break; }  // keep a run a run
            if (touches) continue;
            AddStone(kind, r, FootingTop(kind, r, rng), alongX, false, false);
            inTheStreets++; if (r.center.y < _fieldZ0) basement++;   // in the basin before the first row
        }

        // How much of the open water has a footing within 9 units.
        int cells2 = 0, cells = 0;
        for (int x = 0; x < nx; x++) for (int z = 0; z < nzFront; z++)
        {
            var c = W(new Vector2Int(x, z));
            if (near[x, z] < 2.6f || c.y < _zStartWall + HarbourWater) continue;
            cells++; foreach (var st in _p.Stones) if (DistToRect(c, st.Rect) <= 9f) { cells2++; break; }
        }
        var kinds = _p.Stones.GroupBy(st => st.Kind).OrderBy(g => g.Key)
            .Select(g => $"{g.Count()} {g.Key}");
        _p.Notes.Add($"footing: {_p.Stones.Count} pieces ({string.Join(", ", kinds)}): spine {spine}, {inTheStreets} in the streets ({basement} in the basin before the first row, "
            + $"{_fieldZ0 - _zStartWall:F0} deep); {_p.Stones.Count(hasWall)} against a facade; open water within 9 of footing {cells2 * 100 / Mathf.Max(1, cells)}%");

        // The spine's hops: a sunken tower between two pieces counts as a
        // footing, and every hop past a jump is a dive or a wall climb.
        int dives = 0; float wide = 0f, maxG = 0f;
        for (int i = 1; i < spine; i++)
        {
            float hop = Graph.RectGap(_p.Stones[i - 1].Rect, _p.Stones[i].Rect);
            foreach (var t in TowerRects) hop = Mathf.Min(hop, Mathf.Max(Graph.RectGap(_p.Stones[i - 1].Rect, t), Graph.RectGap(t, _p.Stones[i].Rect)));
            if (hop > JumpMax) { dives++; wide = Mathf.Max(wide, hop); }
            else maxG = Mathf.Max(maxG, hop);
        }
        _p.Dives = dives;
        _p.Notes.Add($"water path: spine of {spine} pieces over {total:F0} units to {_entry.Name}: {hops} hops, {longs} long jumps, {dives} dives or wall climbs (longest {wide:F1}), "
            + $"{rocks} tall rocks, {beside} against a facade, widest jump {maxG:F1}"
            + (clear < 5f ? $"; squeezes through water only {clear * 2f:F0} wide" : ""));
    }

    // A footing's shape: a squarish rock, a truck or a sign.
    private static (StoneKind kind, float major, float minor) FootingSize(Rng rng)
    {
        double d = rng.Value();
        if (d < 0.55) { float m = rng.Range(7f, 12f); return (StoneKind.Rock, m, m * rng.Range(0.75f, 1.05f)); }
        if (d < 0.85) return (StoneKind.Truck, rng.Range(13.5f, 16.5f), TruckWidth);
        return (StoneKind.Sign, rng.Range(9f, 12f), SignWidth);
    }

    private float FootingTop(StoneKind kind, Rect r, Rng rng)
    {
        float top = kind switch
        {
            StoneKind.Sign  => _flood + rng.Range(0.9f, 1.7f),      // on the foot of the sign's columns, in the street
            StoneKind.Truck => _flood + rng.Range(1.3f, 2.3f),      // a roof
            _ => rng.Chance(0.15f) ? _flood + rng.Range(TruckWidth, 5.5f)  // a rare tall rock
                                   : _flood + rng.Range(1f, 3f),
        };
        // Close to a building at the back, a footing stands at most four units
        // above the water.
        foreach (var b in _p.Buildings)
            if (b.Below == null && b.Cz < _backZ && Graph.RectGap(r, b.Footprint) < 3f)
                top = Mathf.Min(top, _flood + 4f);
        return top;
    }

    private float FacadeGap(Rect r)                 // distance to the nearest facade
    {
        float g = float.MaxValue;
        foreach (var b in _p.Buildings) if (b.Below == null) g = Mathf.Min(g, Graph.RectGap(r, b.Footprint));
        return g;
    }

    private float FacadeGap(Vector2 c, out Vector2 away)   // nearest facade, and which way it faces
    {
        float g = float.MaxValue; away = Vector2.up;
        foreach (var b in _p.Buildings) if (b.Below == null)
        {
            var p = new Vector2(Mathf.Clamp(c.x, b.X0, b.X1), Mathf.Clamp(c.y, b.Z0, b.Z1));
            float d = Vector2.Distance(c, p);
            if (d < g) { g = d; away = d > 0.01f ? (c - p) / d : Vector2.up; }
        }
        return g;
    }

    // A street runs along x where there is at least as much room along x as
    // along z: +x and -x are the same street.
    private static bool StreetAlongX(Vector2 c, System.Func<Vector2, float> near)
        => Mathf.Min(near(c + new Vector2(5, 0)), near(c - new Vector2(5, 0))) >=
           Mathf.Min(near(c + new Vector2(0, 5)), near(c - new Vector2(0, 5)));

    private static Vector2 Turn(Vector2 v, float degrees)
    {
        float r = degrees * Mathf.Deg2Rad, cs = Mathf.Cos(r), sn = Mathf.Sin(r);
        return new(v.x * cs - v.y * sn, v.x * sn + v.y * cs);
    }

    private bool StoneClear(Rect r, float clearance)
    {
        foreach (var b in _p.Buildings)
            if (b.Below == null && Graph.RectGap(r, b.Footprint) < clearance) return false;
        foreach (var st in _p.Stones) if (st.Rect.Overlaps(r)) return false;
        // Within the harbour: clear of its sides and well short of the wall.
        return r.xMin > _xMin + 2f && r.xMax < _xMax - 2f
            && r.yMax < WallAt(r.xMin, r.xMax) - 3f;
    }

    // Why a candidate was refused, for reading in a build log.
    private string StoneWhy(Rect r, float clearance)
    {
        foreach (var b in _p.Buildings)
            if (b.Below == null && Graph.RectGap(r, b.Footprint) < clearance)
                return $"facade {b.Name} {Graph.RectGap(r, b.Footprint):F1}";
        foreach (var st in _p.Stones) if (st.Rect.Overlaps(r)) return "stone";
        return r.xMin > _xMin + 2f && r.xMax < _xMax - 2f
            ? (r.yMax < WallAt(r.xMin, r.xMax) - 3f ? "ok" : "wall") : "x";
    }

    private void AddStone(StoneKind kind, Rect r, float top, bool alongX, bool dive, bool spine)
    {
        int sp = AddSpot(new Spot { Kind = SpotKind.Stone, Building = -4, Y = top,
            Center = new Vector3(r.center.x, top, r.center.y), Rect = r, Label = $"stone {_p.Stones.Count} ({kind})" });
        _p.Stones.Add(new Stone { Kind = kind, Rect = r, Top = top, AlongX = alongX, Dive = dive, Spine = spine, Spot = sp });
        Edge(sp, _p.WaterSpot, EdgeKind.Walk, 0f, true);   // the water's own movement, not climbing
    }

    private Vector3 EntryPoint()
    {
        var e = _entryOpening;
        return _entry.FacePoint(_entryFace, _entry.BayCenter(_entryFace, e.y), _entry.FloorY(e.z), 0f);
    }

    // Distance from a point to a rectangle, zero inside it.
    private static float DistToRect(Vector2 c, Rect r)
    {
        float dx = Mathf.Max(0f, Mathf.Max(r.xMin - c.x, c.x - r.xMax));
        float dy = Mathf.Max(0f, Mathf.Max(r.yMin - c.y, c.y - r.yMax));
        return Mathf.Sqrt(dx * dx + dy * dy);
    }
}
