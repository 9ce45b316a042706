using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LostCity.Core;

namespace LostCity.Gen;

public sealed partial class Planner
{
    // ---------------- extra vines and chains (between the finale vines and the bridges) -----------------

    /// <summary>A vine from this building across to another ground-level building 7 to 34 units away.</summary>
    private void VineAcross(Building b, Rng rng)
    {
        var hit = _p.Buildings.Where(o => o.Below == null && o != b && !EndPair(b, o)).Select(o => (o, gap: Graph.RectGap(b.Footprint, o.Footprint))).Where(t => t.gap > 7 && t.gap < 34).ToList();
        if (hit.Count == 0) return;
        var (other, gap) = hit[rng.Range(0, hit.Count)];
        var ea = VineEnds(b, other.Footprint, _flood + 4, rng);
        var eb = VineEnds(other, b.Footprint, _flood + 4, rng);
        if (ea.Count == 0 || eb.Count == 0) return;
        var (sa, p) = ea[rng.Range(0, ea.Count)];
        var want = p.y + rng.Range(-14f, 14f);        // level, sloping either way
        var pick = eb.Where(t => Mathf.Abs(t.p.y - p.y) < 0.7f * gap + 6f).OrderBy(t => Mathf.Abs(t.p.y - want) + rng.Range(0f, 6f)).Take(1).ToList();
        if (pick.Count == 0) return;
        var (sb, q) = pick[0];
        StringVine(p, q, sa, sb, rng.Chance(0.3f), rng, -1f);
    }

    /// <summary>A vine from this building down onto a nearby stone (not a log or a bus), landing on the stone's top.</summary>
    private void VineDown(Building b, Rng rng)
    {
        var anchors = _p.Stones.Where(st => st.Kind != StoneKind.Log && st.Kind != StoneKind.Bus)
            .Select(st => (st, d: DistToRect(st.Rect.center, b.Footprint)))
            .Where(t => t.d > 4 && t.d < 22).ToList();
        if (anchors.Count == 0) return;
        var (st, _) = anchors[rng.Range(0, anchors.Count)];
        var top = VineEnds(b, st.Rect, st.Top + 6f, rng).Where(t => t.p.y < st.Top + 45).ToList();
        if (top.Count == 0) return;
        var (sa, p) = top[rng.Range(0, top.Count)];
        var q = new Vector3(st.Rect.center.x, st.Top - 0.15f, st.Rect.center.y);
        StringVine(p, q, sa, st.Spot, false, rng, 0.05f);
    }

    /// <summary>A vine from this building to the top of a tree on a random square 9 to 40 units away.
    /// The tree end has no spot, so the vine adds no edges.</summary>
    private void VineToTree(Building b, Rng rng)
    {
        if (_p.Squares.Count == 0) return;
        var r = _p.Squares[rng.Range(0, _p.Squares.Count)];
        var d = DistToRect(r.center, b.Footprint);
        if (d < 9 || d > 40) return;
        var top = _flood + rng.Range(8f, 18f);
        var trunk = Rect.MinMaxRect(r.center.x - 1f, r.center.y - 1f, r.center.x + 1f, r.center.y + 1f);
        var ends = VineEnds(b, trunk, top + 3, rng);
        if (ends.Count == 0) return;
        var (sa, p) = ends[rng.Range(0, ends.Count)];
        var away = (new Vector2(p.x, p.z) - r.center).normalized;
        var q = new Vector3(r.center.x + away.x * 1.4f, top, r.center.y + away.y * 1.4f);
        if (StringVine(p, q, sa, -1, false, rng, 0.08f))
            _p.Vines[_p.Vines.Count - 1].Tree = true;
    }

    /// <summary>One or two chains per crane, from a hook under the jib down to a lower building end or onto a
    /// stone. After each chain the shortcut budget is checked; a chain that opens too short a route is taken
    /// back again.</summary>
    private void AddCraneChains(Rng rng)
    {
        var need = Mathf.Max(4, Mathf.RoundToInt(_chainTransfers * 0.6f));
        var existing = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
        if (existing >= 0) need = Mathf.Min(need, existing);

        foreach (var cr in _p.Cranes)
        {
            for (int added = rng.Range(1, 3); added > 0; added--)
            {
                var shot = Snapshot();
                // a hook somewhere along the jib, just below it
                var hook = cr.Mast + cr.Dir * cr.Length * rng.Range(0.45f, 0.95f);
                hook.y = cr.JibY - LonelyLedge;
                var hookRect = Rect.MinMaxRect(hook.x - 0.5f, hook.z - 0.5f, hook.x + 0.5f, hook.z + 0.5f);

                if (rng.Chance(0.6f))
                {   // down to a lower end on another building near the hook
                    var ends = _p.Buildings.Where(o => o.Below == null && o.Id != RootOf(cr.Building) &&
                                                       DistToRect(new Vector2(hook.x, hook.z), o.Footprint) < 26)
                        .SelectMany(o => VineEnds(o, hookRect, _flood + 4, rng))
                        .Where(t => t.p.y < hook.y - 3).ToList();
                    if (ends.Count == 0) continue;
                    var (sb, p) = ends[rng.Range(0, ends.Count)];
                    StringVine(hook, p, cr.Spot, sb, true, rng, 0.06f);
                }
                else
                {   // down onto a stone
                    var ledges = _p.Stones.Where(st => st.Kind != StoneKind.Log && DistToRect(new Vector2(hook.x, hook.z), st.Rect) < 14).ToList();
                    if (ledges.Count == 0) continue;
                    var st = ledges[rng.Range(0, ledges.Count)];
                    StringVine(hook, new Vector3(st.Rect.center.x, st.Top - 0.15f, st.Rect.center.y), cr.Spot, st.Spot, true, rng, 0.04f);
                }

                var now = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
                if (now >= 0 && now < need) Restore(shot);                // it opened a shortcut — take it back
            }
        }
    }

    /// <summary>
    /// Strings a vine along a quadratic arc from p to q. Refuses too short or too long spans, crowded ones,
    /// arcs that dip into the water before their end, and arcs that pass through a building. Adds vine edges
    /// both ways when the far end has a spot.
    /// </summary>
    private bool StringVine(Vector3 p, Vector3 q, int sa, int sb, bool chain, Rng rng, float sag = -1)
    {
        var gap = Vector3.Distance(p, q);
        if (gap < 6 || gap > 52) return false;
        if (Crowded(p, q, out var reads))
            if (reads || !rng.Chance(0.06f)) { _crowded++; return false; }

        var hang = -gap * (sag >= 0 ? sag : rng.Range(0.12f, 0.22f));
        var mid = (p + q) * 0.5f + Vector3.up * hang;
        const int n = 16;
        for (int t = 1; t < n; t++)
        {
            float u = t / (float)n;
            var at = (1 - u) * (1 - u) * p + 2 * (1 - u) * u * mid + u * u * q;
            if (at.y < _flood + 0.2f && t < n - 2) return false;     // runs under the water
            if (Vector3.Distance(at, p) < 1.3f || Vector3.Distance(at, q) < 1.3f) continue;
            foreach (var o in _p.Buildings)                          // and never into a building
                if (at.x > o.X0 - .6f && at.x < o.X1 + .6f && at.z > o.Z0 - .6f && at.z < o.Z1 + .6f
                    && at.y < o.TopY + .5f && at.y > o.BaseY - 1f) return false;
        }
        _p.Vines.Add(new VinePlan { From = p, To = q, Hang = hang, Chain = chain, SpotA = sa, SpotB = sb });
        if (sb >= 0)
        {
            // climbing up costs more than going down
            var up = _p.Spots[sb].Y - _p.Spots[sa].Y;
            float step = 0.45f, down = 0.18f;
            _p.Edges.Add(new PlanEdge { From = sa, To = sb, Kind = EdgeKind.Vine, Cost = up > 0 ? up * step : -up * down });
            _p.Edges.Add(new PlanEdge { From = sb, To = sa, Kind = EdgeKind.Vine, Cost = up < 0 ? -up * step : up * down });
        }
        return true;
    }

    // ---------------- the found places, and what the planner decided about them ----------------

    /// <summary>The ground-level building a stacked building stands on.</summary>
    private int RootOf(int id)
    {
        var b = _p.Buildings.FirstOrDefault(x => x.Id == id);
        if (b == null) return id;
        while (b.Below != null) b = b.Below;
        return b.Id;
    }

    private State Snapshot() => new()
    {
        Spots = _p.Spots.Count,
        Edges = _p.Edges.Count,
        Bridges = _p.Bridges.Count,
        Vines = _p.Vines.Count,
        Buildings = _p.Buildings.ToDictionary(b => b.Id, b => (b.Openings.Count, b.Balconies.Count, b.OpenFloors.ToArray(), b.Niches.Count, b.Doors.Count)),
        WaterEntries = _waterEntries.Count,
        FloorSpots = new Dictionary<long, int>(_floorSpot),
        Ledges = _p.Buildings.ToDictionary(b => b.Id, b => b.Ledges.Count),
        Inside = _p.Buildings.ToDictionary(b => b.Id, b => (b.Holes.Count, b.Stairs.Count, b.Shafts.Count, b.Rooms.Keys.ToArray())),
        FireStairs = _p.Buildings.ToDictionary(b => b.Id, b => b.FireStairs.Count),
    };

    private void Restore(State s)
    {
        _p.Spots.RemoveRange(s.Spots, _p.Spots.Count - s.Spots);
        _p.Edges.RemoveRange(s.Edges, _p.Edges.Count - s.Edges);
        _p.Bridges.RemoveRange(s.Bridges, _p.Bridges.Count - s.Bridges);
        _p.Vines.RemoveRange(s.Vines, _p.Vines.Count - s.Vines);
        foreach (var b in _p.Buildings)
        {
            if (!s.Buildings.TryGetValue(b.Id, out var open)) continue;
            b.Openings.RemoveRange(open.Item1, b.Openings.Count - open.Item1);
            b.Balconies.RemoveRange(open.Item2, b.Balconies.Count - open.Item2);
            b.Niches.RemoveRange(open.Item4, b.Niches.Count - open.Item4);
            if (s.Ledges.TryGetValue(b.Id, out var lc)) b.Ledges.RemoveRange(lc, b.Ledges.Count - lc);
            b.Doors.RemoveRange(open.Item5, b.Doors.Count - open.Item5);
            b.OpenFloors.Clear();
            foreach (var f in open.Item3) b.OpenFloors.Add(f);
            if (s.Inside.TryGetValue(b.Id, out var ins))
            {
                b.Holes.RemoveRange(ins.Item1, b.Holes.Count - ins.Item1);
                b.Stairs.RemoveRange(ins.Item2, b.Stairs.Count - ins.Item2);
                b.Shafts.RemoveRange(ins.Item3, b.Shafts.Count - ins.Item3);
                foreach (var z in b.Rooms.Keys.Except(ins.Item4).ToList()) b.Rooms.Remove(z);
            }
            if (s.FireStairs.TryGetValue(b.Id, out var fs)) b.FireStairs.RemoveRange(fs, b.FireStairs.Count - fs);
        }
        _floorSpot.Clear();
        foreach (var kv in s.FloorSpots) _floorSpot[kv.Key] = kv.Value;
        _waterEntries.RemoveRange(s.WaterEntries, _waterEntries.Count - s.WaterEntries);
    }

    /// <summary>Notes how many bridge ends land on a floor, how many of those are not at an opening, how many
    /// bridges end at a ledge, how many hang low in the back, and the bridge lengths.</summary>
    private void BridgeDoors()
    {
        int ends = 0, closed = 0;
        var log = new List<string>();
        foreach (var br in _p.Bridges)
        {
            foreach (var (sp, p) in new[] { (br.SpotA, br.From), (br.SpotB, br.To) })
            {
                if (sp < 0 || sp >= _p.Spots.Count || _p.Spots[sp].Kind != SpotKind.Floor) continue;
                var s = _p.Spots[sp];
                var b = _p.Buildings.FirstOrDefault(o => o.Id == s.Building);
                if (b == null) continue;
                ends++;
                var at = b.Openings.Any(o => o.z == s.Floor && Vector3.Distance(b.FacePoint(o.x, b.BayCenter(o.x, o.y), b.FloorY(o.z), 0), p) < b.BayWidth(o.x) * 0.5f + .3f);
                if (!at) { closed++; if (log.Count < 6) log.Add($"{b.Name} floor {s.Floor} at {p}"); }
            }
        }
        var ledges = _p.Bridges.Count(br => br.SpotB >= 0 && br.SpotB < _p.Spots.Count && _p.Spots[br.SpotB].Kind == SpotKind.Ledge);
        var low = _p.Bridges.Count(br => Mathf.Max(br.From.y, br.To.y) < _flood + 40 && (br.From.z + br.To.z) * .5f >= _backZ);
        _p.Notes.Add($"bridge ends at floors: {ends}, {closed} of them at a closed window; {ledges} dead ends (at a closed window, on a broken slab); {low} low in the back (under the lock height); " + "lengths " + Lengths() + (log.Count > 0 ? ": " + string.Join("; ", log) : ""));
        _p.Notes.Add(Variety());
    }

    /// <summary>How many planned bridges fall into each length band.</summary>
    private string Lengths()
    {
        var bands = new[] { 10f, 20f, 35f, 50f, 70f };
        var count = new int[bands.Length + 1];
        foreach (var br in _p.Bridges)
        {
            var d = Vector3.Distance(br.From, br.To);
            var i = 0;
            while (i < bands.Length && d >= bands[i]) i++;
            count[i]++;
        }
        return $"<10: {count[0]}, 10-20: {count[1]}, 20-35: {count[2]}, 35-50: {count[3]}, 50-70: {count[4]}, 70+: {count[5]}";
    }

    /// <summary>Gives some bridges a capacity of one or two scouts, drawn from their own RNG. Finale bridges and
    /// bridges ending at the plateau never break.</summary>
    private void WearBridges()
    {
        var rng = Rng.For(_seed, "wear", 0);
        int ones = 0, twos = 0;
        foreach (var br in _p.Bridges)
        {
            double r = rng.Value();
            br.Capacity = br.Finale || br.SpotB == _p.PlateauSpot || br.SpotA == _p.PlateauSpot
                ? 0
                : r < .25 ? 1 : r < .375 ? 2 : 0;
            if (br.Capacity == 1) ones++;
            if (br.Capacity == 2) twos++;
        }
        _p.Notes.Add($"bridge wear: {ones} hold one scout, {twos} hold two, {_p.Bridges.Count - ones - twos} never break");
    }

    private void Finish()
    {
        LinkFinale();
        FitRoomsToEntries();
        WearBridges();
        BridgeDoors();
        var g = MakeGraph(_s.MaxClimb);
        var route = g.Route(_p.TerraceSpot, _p.PlateauSpot);
        var transfers = g.MinTransfers(_p.TerraceSpot, _p.PlateauSpot);
        _p.MinTransfers = transfers;
        _p.Solvable = route.Count > 0;

        // the same question with the shortcut budget
        var with = MakeGraph(_s.ShortcutBudget).MinTransfers(_p.TerraceSpot, _p.PlateauSpot);

        _p.Notes.Add(route.Count > 0
            ? $"solvable with climb budget {_s.MaxClimb}: route of {route.Count} spots, {transfers} transfers (with budget {_s.ShortcutBudget}: {with})"
            : $"NOT SOLVABLE with climb budget {_s.MaxClimb} (planned route had {_chainTransfers} transfers)");

        if (route.Count == 0)
        {
            // the first planned spot the route cannot reach
            var reach = g.Reachable(_p.TerraceSpot);
            for (int i = 0; i < _p.SolutionSpots.Count; i++)
            {
                int s = _p.SolutionSpots[i];
                if (!reach[s])
                {
                    var prev = i > 0 ? _p.Spots[_p.SolutionSpots[i - 1]] : null;
                    var cur = _p.Spots[s];
                    _p.Notes.Add($"first unreachable planned spot: '{cur.Label}' y {cur.Y:F1} after '{prev?.Label}' y {prev?.Y:F1}");
                    break;
                }
            }
        }

        // a shortcut is when the shortcut budget needs far fewer transfers than the planned route
        var need = Mathf.Max(4, Mathf.RoundToInt(_chainTransfers * 0.5f));
        if (with >= 0 && with < need)
            _p.Notes.Add("SHORTCUT: " + string.Join(" > ", MakeGraph(_s.ShortcutBudget).Route(_p.TerraceSpot, _p.PlateauSpot).Select(i => _p.Spots[i].Label)));

        if (route.Count > 0)
        {
            _p.SolutionSpots.Clear();
            _p.SolutionSpots.AddRange(route);
        }
    }

    private float MaxTop => _plateau - 3;
    private bool IsEnd(Building b) => _p.FinaleTowers.Contains(b.Id);
}
