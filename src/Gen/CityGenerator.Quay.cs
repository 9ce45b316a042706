using System;
using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen
{
    public static partial class CityGenerator
    {
        private sealed partial class Geo
        {
            private void Port(Rng rng)
            {
                Geo.PortPlan plan;
                Piece mesh = new Piece("Port");
                try
                {
                    plan = PortLayout(rng);
                    if (plan.Runs.Count == 0 && plan.Decks.Count == 0)
                    {
                        _lay.Notes.Add("port: none (" + plan.Why + ")");
                        return;
                    }
                    foreach (Geo.QuayRun run in plan.Runs) QuayWall(mesh, plan, run, rng);
                    foreach (Action<Piece> part in plan.Parts) part(mesh);
                    mesh.Tint = Piece.White;
                }
                catch (Exception e)
                {
                    // Say why, so an empty port reads as a failure rather than as nothing there:
                    _lay.Notes.Add("port: failed (" + e.GetType().Name + ": " + e.Message + "), none built");
                    return;
                }
                _lay.Pieces.Add(mesh);
                // Into the street props' rects too: the city mustn't build through the fittings:
                foreach (Geo.Solid s in plan.Solids)
                    _streetProps.Add(Rect.MinMaxRect(s.Area.xMin - 0.5f, s.Area.yMin - 0.5f,
                        s.Area.xMax + 0.5f, s.Area.yMax + 0.5f));
                _lay.Decor.AddRange(plan.Decor);
                _lay.Probes.AddRange(plan.Probes);
                PortViews(plan);
                _lay.Views.AddRange(plan.Views);
                var detail = plan.Solids.Where(s => s.What != "quay")
                    .GroupBy(s => s.What).Select(g => g.Count() > 1 ? g.Count() + " " + g.Key : g.Key);
                _lay.Notes.Add($"port: {plan.Runs.Count} quay runs ({plan.Runs.Sum(r => r.Length):F0} long), " +
                    $"{plan.Decks.Count(d => d.Kind == Geo.DeckKind.Walk)} boardwalk pieces " +
                    $"({plan.Decks.Where(d => d.Kind == Geo.DeckKind.Walk).Sum(d => d.Length):F0} long), " +
                    $"{plan.Decks.Count(d => d.Kind == Geo.DeckKind.Jetty)} jetties " +
                    $"({plan.Decks.Count(d => d.GapAt > 0)} with a gap, " +
                    $"{plan.Decks.Count(d => d.SagAt > 0)} sagging); " + string.Join(", ", detail) +
                    (float.IsNaN(plan.House.x) ? "" : " (legendary chest inside the house at " + plan.House + ")") + (plan.Why.Length > 0 ? "; " + plan.Why : ""));
            }
            private Geo.PortPlan PortLayout(Rng rng)
            {
                var plan = new Geo.PortPlan();
                if (_ends == null || _plan.Stones.Count == 0 || _ends.WaterLine == null)
                {
                    plan.Why = _ends?.WaterLine == null ? "waterline not measured" : "no dock";
                    return plan;
                }
                plan.Dock = _plan.Stones[0].Rect;
                plan.ZLimit = plan.Dock.yMin - 2f;
                plan.WaterLimit = Mathf.Max(plan.Dock.yMax, _zStart + Geo.PortReach);
                plan.Top = _flood + rng.Range(Geo.VendLowBoost, Geo.QuayBand);
                plan.DeckY = _flood + 1f;
                QuayWings(plan, rng);
                PortWalks(plan, rng);
                if (plan.Runs.Count == 0 && plan.Decks.Count == 0)
                {
                    if (plan.Why.Length == 0) plan.Why = "no room in front of the rock";
                    return plan;
                }
                PortHouse(plan, rng, false);
                PortJetties(plan, rng);
                if (float.IsNaN(plan.House.x)) PortHouse(plan, rng, true);  // no jetty reached it
                PortBoats(plan, rng);
                QuayProps(plan, rng);
                DeckProps(plan, rng);
                QuayFittings(plan, rng);
                return plan;
            }
            // Clear of the measured stones bar the dock, the buildings and squares, and off the edge;
            // the higher the piece, the more room it needs:
            private bool PortFree(Rect area, float top, float limit)
            {
                float sink = Mathf.Max(0f, top - (_flood + Geo.PortStoneClearance)) * Geo.HouseT;
                if (area.yMax > limit || area.xMin < _xMin + 4f || area.xMax > _xMax - 4f) return false;
                for (int i = 1; i < _plan.Stones.Count; i++)
                    if (Graph.RectGap(area, _plan.Stones[i].Rect) < Geo.PortStoneClearance + sink) return false;
                foreach (Building b in _plan.Buildings)
                    if (b.Below == null && Graph.RectGap(area, b.Footprint) < 6f + sink) return false;
                foreach (SunkenTower t in _plan.Sunken)
                {
                    var rect = Rect.MinMaxRect(Mathf.Min(t.A.x, t.B.x), Mathf.Min(t.A.z, t.B.z) - t.Width * 0.5f,
                        Mathf.Max(t.A.x, t.B.x), Mathf.Max(t.A.z, t.B.z) + t.Width * 0.5f);
                    if (Graph.RectGap(area, rect) < Geo.PortStoneClearance + sink) return false;
                }
                foreach (Rect sq in _plan.Squares) if (Graph.RectGap(area, sq) < 6f) return false;
                return true;
            }
            // One test every walker uses: a footprint, its levels, the dock it mustn't touch, the other
            // solids bar those ignored, and the line it must stand in front of:
            private bool Fits(Geo.PortPlan plan, Vector2[] quad, float top, float limit, float dockGap,
                Func<float, float> line = null, float gap = 0f, params object[] ignore)
            {
                Rect area = Bounds(quad);
                if (!PortFree(area, top, limit) || Graph.RectGap(area, plan.Dock) < dockGap) return false;
                foreach (Geo.Solid s in plan.Solids)
                    if (s.What != "quay" && Array.IndexOf(ignore, s.Owner) < 0
                        && Graph.RectGap(area, s.Area) < Geo.HouseT && Apart(quad, s.Quad) < Geo.HouseT) return false;
                return line == null || InFront(quad, line, gap);
            }
            // How far apart two footprints are: the widest separating gap over both footprints' edge directions,
            // zero when they overlap. Bounding rects alone say two turned footprints touch when they don't:
            private static float Apart(Vector2[] a, Vector2[] b)
            {
                float best = 0f;
                foreach (var pair in new[] { a, b })
                for (int i = 0; i < pair.Length; i++)
                {
                    Vector2 edge = pair[(i + 1) % pair.Length] - pair[i];
                    if (edge.sqrMagnitude < 1e-8f) continue;
                    Vector2 n = new Vector2(-edge.y, edge.x).normalized;
                    float aLo = float.MaxValue, aHi = float.MinValue, bLo = float.MaxValue, bHi = float.MinValue;
                    foreach (Vector2 v in a) { float d = Vector2.Dot(v, n); aLo = Mathf.Min(aLo, d); aHi = Mathf.Max(aHi, d); }
                    foreach (Vector2 v in b) { float d = Vector2.Dot(v, n); bLo = Mathf.Min(bLo, d); bHi = Mathf.Max(bHi, d); }
                    best = Mathf.Max(best, Mathf.Max(bLo - aHi, aLo - bHi));
                }
                return best;
            }
            private static void Take(Geo.PortPlan plan, Vector2[] quad, float top, string what, object owner = null, bool onQuay = false)
            {
                plan.Solids.Add(new Geo.Solid { Quad = quad, Area = Bounds(quad), Top = top, What = what,
                    Owner = owner, OnQuay = onQuay });
            }

            // Straight pieces through a sequence of (x, low, high) bounds: each piece runs as far as one slope
            // keeps every point within its bounds, and turns from the last by no more than maxTurn:
            private static List<(int A, int B, float F0, float Slope)> FitPieces(List<Vector3> seq, float f0,
                int maxPieces, int minSteps, float maxSlope, float maxTurn = 0.45f, bool hug = false)
            {
                var done = new List<(int A, int B, float F0, float Slope)>();
                int i = 0;
                float last = float.NaN;
                while (i <= seq.Count - 1 - minSteps && done.Count < maxPieces)
                {
                    float lo = -maxSlope, hi = maxSlope;
                    if (!float.IsNaN(last)) { lo = Mathf.Max(lo, last - maxTurn); hi = Mathf.Min(hi, last + maxTurn); }
                    int reach = i;
                    for (int j = i + 1; j < seq.Count; j++)
                    {
                        float dx = seq[j].x - seq[i].x;
                        float a = (seq[j].y - f0) / dx, b = (seq[j].z - f0) / dx;
                        if (dx < 0f) (a, b) = (b, a);
                        float nlo = Mathf.Max(lo, a), nhi = Mathf.Min(hi, b);
                        if (nlo > nhi) break;
                        lo = nlo; hi = nhi; reach = j;
                    }
                    if (reach - i < minSteps) break;
                    // Midway between the bounds, or hugging the low side when asked to:
                    float slope = hug
                        ? (seq[reach].x > seq[i].x ? Mathf.Lerp(lo, hi, 0.25f) : Mathf.Lerp(lo, hi, 0.75f))
                        : (lo + hi) * 0.5f;
                    done.Add((i, reach, f0, slope));
                    // The next piece starts where this one ended:
                    f0 += slope * (seq[reach].x - seq[i].x);
                    last = slope;
                    i = reach;
                }
                return done;
            }
            // Along X from the dock, every WaterStep a column where the shore allows a quay: the bounds the
            // wall's front may sit between, and where its back meets the land. Runs are those columns
            // in a row, so the quay turns with the ground instead of cutting across it:
            private void QuayWings(Geo.PortPlan plan, Rng rng)
            {
                SlotEnds ends = _ends;
                Rect dock = plan.Dock;
                int n = ends.WaterLine.Length;
                var cols = new Geo.QuayCol[n];
                for (int i = 0; i < n; i++)
                {
                    float x = ends.X0 + i * ends.WaterStep;
                    if (!ends.Shoreline(i, out float lo0, out float lo1, out float land)
                        || x < _xMin + 8f || x > _xMax - 8f
                        || Mathf.Abs(x - dock.center.x) < dock.width * 0.5f + 3.5f) continue;
                    if (lo1 > plan.Top + Geo.Sink
                        || lo0 - land < Geo.PortStoneClearance) continue;
                    var col = new Geo.QuayCol { X = x, Lo = lo0 + 1f,
                        Hi = Mathf.Min(plan.ZLimit - Geo.HouseT, lo0 + 6f), Back = land - Geo.QuayBand };
                    float dzdx = (_flood + 3f - lo1) / Mathf.Max(0.5f, lo0 - land);
                    col.Shown = lo1 >= plan.Top ? lo0
                        : Mathf.Max(land, lo0 - (plan.Top - lo1) / Mathf.Max(0.05f, dzdx));
                    col.Ok = col.Lo <= col.Hi && col.Hi - col.Back <= 24f;
                    cols[i] = col;
                }
                int origin = Mathf.RoundToInt((dock.center.x - ends.X0) / ends.WaterStep);
                int made = 0;
                foreach (int side in new[] { -1, 1 })
                {
                    // Skip a column or two further out when the first start doesn't make a wing:
                    List<Geo.QuayRun> runs = null;
                    for (int skip = 0; skip <= 4 && runs == null; skip += 2) runs = QuayWing(plan, cols, origin, side, skip, rng);
                    if (runs == null) continue;
                    foreach (Geo.QuayRun run in runs)
                    {
                        run.Index = made++;
                        plan.Runs.Add(run);
                        Take(plan, run.Quad(-0.15f, run.Length + 0.15f, -run.Depth, 0.1f),
                            plan.Top + Geo.CopingH, "quay", run);
                    }
                }
            }
            // One wing: the columns in a row going away from the dock on one side, starting within reach
            // of it, then fitted with up to three straight runs:
            private List<Geo.QuayRun> QuayWing(Geo.PortPlan plan, Geo.QuayCol[] cols, int dockI, int side,
                int skip, Rng rng)
            {
                var columns = new List<Geo.QuayCol>();
                float step = _ends.WaterStep;
                int cap = Mathf.RoundToInt(rng.Range(28f, 56f) / step) + 1;
                int away = 0;
                for (int i = dockI + side; i >= 0 && i < cols.Length; i += side)
                {
                    if (columns.Count == 0)
                    {
                        // the wing must start near the dock, past the columns it was told to skip:
                        if (Mathf.Abs(i - dockI) * step > 40f) return null;
                        if (!cols[i].Ok) continue;
                        if (away++ < skip) continue;
                    }
                    else if (!cols[i].Ok) break;
                    columns.Add(cols[i]);
                    if (columns.Count >= cap) break;
                }
                if (columns.Count < 7) return null;
                // Start height from the first column's bounds, then follow the shore piece by piece:
                float f0 = Mathf.Clamp(columns[0].Lo + rng.Range(0.8f, Geo.VendFront), columns[0].Lo, columns[0].Hi);
                var done = FitPieces(columns.Select(c => new Vector3(c.X, c.Lo, c.Hi)).ToList(),
                    f0, 3, 4, Geo.Sink);
                var runs = new List<Geo.QuayRun>();
                foreach (var (a, b, piecef0, slope) in done)
                {
                    float f1 = piecef0 + slope * (columns[b].X - columns[a].X);
                    Vector2 first = new Vector2(columns[a].X, piecef0);
                    Vector2 last = new Vector2(columns[b].X, f1);
                    var run = new Geo.QuayRun { A = first.x < last.x ? first : last,
                        B = first.x < last.x ? last : first };
                    // How deep: the furthest the run's line stands off the land over the whole span:
                    float secant = Mathf.Sqrt(1 + slope * slope), gap = 0f;
                    for (int i = Mathf.Min(a, b); i <= Mathf.Max(a, b); i++)
                    {
                        float track = piecef0 + slope * (columns[i].X - columns[a].X);
                        gap = Mathf.Max(gap, (track - columns[i].Back) / secant);
                        run.Shown.Add(new Vector2(columns[i].X, columns[i].Shown));
                    }
                    float depth = gap + 1f;
                    if (!PortFree(Bounds(run.Quad(-0.15f, run.Length + 0.15f, -depth, 0.1f)),
                        plan.Top + Geo.CopingH, plan.ZLimit)) break;
                    run.Depth = depth;
                    runs.Add(run);
                }
                // No point in a wing of a handful of metres:
                return runs.Sum(r => r.Length) >= 12f ? runs : null;
            }
            // The wall: a plinth down to the bed with a coping along the top, laid in slabs of slightly
            // different tint and height, then grime at the waterline, streaks down the face and the odd
            // patch of ivy where the front is free:
            private void QuayWall(Piece p, Geo.PortPlan plan, Geo.QuayRun r, Rng rng)
            {
                Geo.Frame f = r.Frame;
                float w = r.Length, back = r.Back, top = plan.Top + r.Lift;
                f.Box(p, -0.15f, _bed - 1f, -r.Depth, w + 0.15f, top, -back, Surface.Dam, true, true);
                f.Box(p, -0.15f, top, -0.65f - back, w + 0.15f, top + Geo.CopingH, 0.1f - back, Surface.Concrete, true, false);
                for (float x = -0.15f; x < w + 0.1f; x += Geo.VendLowBoost)
                {
                    float x1 = Mathf.Min(w + 0.15f, x + 1.17f);
                    float rise = rng.Range(-0.012f, 0.012f);
                    p.Tint = new Color32((byte)rng.Range(200, 256), (byte)rng.Range(200, 250), (byte)rng.Range(190, 240), 255);
                    f.Box(p, x, top, -0.65f - back, x1, top + Geo.CopingH + rise, 0.1f - back, Surface.Concrete, false, true);
                }
                p.Tint = Piece.White;
                float grime = rng.Range(0.4f, 0.9f);
                float most = top - _flood - 0.25f;
                for (float x = 0f; x < w - 0.01f; x += 4f)
                {
                    grime = Mathf.Clamp(grime + rng.Range(-0.25f, 0.25f), Geo.HouseT, most);
                    f.Pane(p, x, _flood - 0.7f, Mathf.Min(w, x + 4f), _flood + grime, 0.03f - back, Surface.Grime, false);
                }
                for (float x = rng.Range(Geo.HouseT, 2f); x < w - 0.5f; x += rng.Range(Geo.PortStoneClearance, 4.5f))
                {
                    float streak = rng.Range(0.25f, 0.9f);
                    f.Pane(p, x, _flood + rng.Range(-0.3f, 0.4f), Mathf.Min(w - 0.1f, x + streak), top - 0.02f, 0.045f - back, Surface.Grime, false);
                    x += streak;
                }
                for (int n = rng.Range(0, 3); n > 0; n--)
                {
                    float len = rng.Range(Geo.VendLowBoost, 2.6f);
                    float x = rng.Range(0.2f, Mathf.Max(Geo.HouseT, w - len - 0.2f));
                    if (!Geo.QuayRun.Open(r.Front, x - Geo.HouseT, x + len + Geo.HouseT)) continue;
                    r.Front.Add(new Vector2(x, x + len));
                    f.Pane(p, x, _flood + rng.Range(0.2f, 0.8f), x + len, top + Geo.CopingH + 0.05f, 0.13f - back, Surface.Ivy, false);
                }
            }
            // A ladder on the quay face: two rails and rungs from below the water up past the coping,
            // hand-holds bent over the top, treads, and one body behind it all that the cursor hits:
            private void FaceLadder(Piece p, Geo.Frame f, float s, float back, float top)
            {
                float d = _flood - Geo.VendFront, x = top;
                float y1 = x;
                foreach (float side in new[] { -0.28f, 0.28f })
                {
                    // the rail, the hand-hold over the coping and its downturn:
                    f.Box(p, s + side - 0.035f, d, 0.13f - back, s + side + 0.035f, y1 + 0.85f, 0.2f - back, Surface.Ladder, false, true);
                    f.Box(p, s + side - 0.03f, y1 + 0.77f, -0.53f - back, s + side + 0.03f, y1 + 0.84f, 0.18f - back, Surface.Ladder, false, true);
                    f.Box(p, s + side - 0.03f, x, -0.56f - back, s + side + 0.03f, y1 + 0.84f, -0.48f - back, Surface.Ladder, false, true);
                    for (float y = d + Geo.Sink; y < x - Geo.HouseT; y += 2.2f)
                        f.Box(p, s + side - 0.03f, y - 0.04f, -back, s + side + 0.03f, y + 0.04f, 0.13f - back, Surface.Ladder, false, true);
                }
                for (float y = d + Geo.HouseT; y < x - 0.1f; y += 0.32f)
                    f.Box(p, s - 0.28f, y - 0.025f, 0.145f - back, s + 0.28f, y + 0.025f, Geo.DIvy - back, Surface.Ladder, false, true);
                f.Box(p, s - 0.36f, d, -back, s + 0.36f, x - Geo.CopingH, 0.22f - back, Surface.Ladder, true, false);
            }
            // Fittings along each run: ladders on the face, a lamp post on the coping, bollards,
            // and ropes ending in a ring and chain or a tyre:
            private void QuayFittings(Geo.PortPlan plan, Rng rng)
            {
                foreach (Geo.QuayRun r in plan.Runs)
                {
                    float back = r.Back, top = plan.Top + r.Lift;
                    // none on a short run, sometimes two on a long one:
                    int rungs = r.Length < 6f ? 0 : r.Length > 16f && rng.Chance(0.6f) ? 2 : 1;
                    for (int n = 0; n < 12 && rungs > 0; n++)
                    {
                        float s = rng.Range(Geo.QuayBand, r.Length - Geo.QuayBand);
                        if (!Geo.QuayRun.Open(r.Front, s - 0.9f, s + 0.9f)) continue;
                        r.Front.Add(new Vector2(s - 0.5f, s + 0.5f));
                        plan.Parts.Add(p => FaceLadder(p, r.Frame, s, back, top + Geo.CopingH));
                        rungs--;
                    }
                    if (rng.Chance(0.6f))
                        for (int n = 0; n < 6; n++)
                    {
                        float s = rng.Range(Geo.QuayBand, r.Length - Geo.QuayBand);
                        Vector2[] foot = r.Quad(s - Geo.HouseT, s + Geo.HouseT, -1.25f, -0.65f);
                        if (!Geo.QuayRun.Open(r.Front, s - 0.6f, s + 0.6f)
                            || !Fits(plan, foot, top + 4.8f, plan.ZLimit, 1f, r.ShownZ, 0.15f)) continue;
                        Take(plan, foot, top + 4.8f, "lamp post", null, true);
                        r.Front.Add(new Vector2(s - 0.4f, s + 0.4f));
                        float lean = rng.Range(-5f, 5f);
                        plan.Parts.Add(p => LampPost(p, r.Frame, s, Geo.BollardZ - back, top, lean, 1f));
                        break;
                    }
                    for (float s = rng.Range(Geo.VendLowBoost, 3f); s < r.Length - 0.8f; s += rng.Range(5.5f, 8.5f))
                    {
                        Vector2[] team = r.Quad(s - 0.42f, s + 0.42f, -1.37f, -0.53f);
                        if (!Geo.QuayRun.Open(r.Front, s - 0.55f, s + 0.55f) || !PortFree(Bounds(team), top + 0.8f, plan.ZLimit)
                            || !InFront(team, r.ShownZ, 0.1f)) continue;
                        Take(plan, team, top + 0.8f, "bollard", null, true);
                        r.Front.Add(new Vector2(s - 0.45f, s + 0.45f));
                        float bs = s;
                        plan.Parts.Add(p => Bollard(p, r.Frame.P(bs, top, Geo.BollardZ - back)));
                    }
                    // Ropes off the face: a ring with a chain falling below the water, or a tyre:
                    for (int l = rng.Range(1, 4); l > 0; l--)
                    {
                        float s = rng.Range(0.8f, r.Length - 0.8f);
                        if (!Geo.QuayRun.Open(r.Front, s - 0.6f, s + 0.6f)) continue;
                        r.Front.Add(new Vector2(s - 0.5f, s + 0.5f));
                        float y = _flood + rng.Range(0.2f, 0.7f);
                        float tilt = rng.Range(-12f, 12f);
                        bool ring = rng.Chance(0.4f);
                        plan.Parts.Add(p =>
                        {
                            Geo.Frame f = r.Frame;
                            if (ring)
                            {
                                Vector3 rim = f.P(s, top - 0.45f, 0.05f - back);
                                Ring(p, rim, f.D(0f, 0f, 1f), Geo.CopingH, 0.03f, Surface.Ladder);
                                Chain(p, rim + Vector3.down * Geo.CopingH, rim + Vector3.down * (top - _flood + 0.4f) + f.D(0.2f, 0f, 0.05f));
                            }
                            else Tyre(p, f, s, back, y, top, tilt);
                        });
                    }
                }
            }
            private static void Bollard(Piece p, Vector3 at)
            {
                p.Tint = Geo.Rust;
                p.Prism(at, 0.28f, 0.62f, 8, Surface.Metal, true);
                p.Prism(at + Vector3.up * 0.62f, 0.4f, 0.13f, 8, Surface.Metal);
                p.Tint = Piece.White;
            }
            // The dock lamp: a footing, a mast, an arm with a strut, and a head with a glass under it:
            private static void LampPost(Piece p, Geo.Frame f, float s, float z, float y, float lean, float dir)
            {
                Vector3 foot = f.P(s, y, z);
                // Lean by a few degrees around the run's line:
                Vector3 head0 = Quaternion.AngleAxis(lean, f.D(1f, 0f, 0f)) * Vector3.up;
                Vector3 head = foot + head0 * 4.6f;
                p.Tint = Geo.Rust;
                p.Prism(foot, 0.2f, 0.35f, 8, Surface.Metal, true);   // footing
                p.Tube(foot, head, 0.09f, 6, Surface.Steel, true);
                Vector3 arm = head + f.D(0f, 0.25f, 1.1f * dir);
                p.Tube(head - head0 * Geo.HouseT, arm, 0.05f, 5, Surface.Steel);
                p.Tube(head - head0 * 0.9f, head + f.D(0f, 0.05f, Geo.Sink * dir), 0.03f, 4, Surface.Steel);   // the arm's strut
                p.Tint = Piece.White;
                p.Rotated(arm + f.D(0f, -0.12f, 0.1f * dir), new Vector3(0.5f, 0.22f, 0.8f), f.R, Surface.Steel);
                p.Rotated(arm + f.D(0f, -0.25f, 0.1f * dir), new Vector3(0.4f, 0.03f, 0.65f), f.R, Surface.Glass);
            }
            // A tyre hung off the quay edge on a chain run up to the coping:
            private void Tyre(Piece p, Geo.Frame f, float s, float back, float y, float top, float tilt)
            {
                Vector3 hub = f.P(s, y, 0.2f - back);
                Vector3 across = Quaternion.AngleAxis(tilt, f.D(0f, 0f, 1f)) * f.D(0f, 0f, 0.13f);
                p.Tube(hub - across, hub + across, 0.42f, 10, Surface.Grime);
                Chain(p, hub + Vector3.up * 0.42f, f.P(s, top + 0.02f, 0.05f - back));
            }
            // A ring of ten tube segments around the normal, every other pair in the alternate surface if given:
            private static void Ring(Piece p, Vector3 c, Vector3 normal, float radius, float thick, Surface s, Surface alt = (Surface)(-1))
            {
                Vector3 u = Vector3.Cross(normal, Mathf.Abs(normal.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                Vector3 v = Vector3.Cross(normal, u);
                const int n = 10;
                for (int i = 0; i < n; i++)
                {
                    float a0 = i * Mathf.PI * 2f / n, a1 = (i + 1) * Mathf.PI * 2f / n;
                    Vector3 at0 = c + (u * Mathf.Cos(a0) + v * Mathf.Sin(a0)) * radius;
                    Vector3 at1 = c + (u * Mathf.Cos(a1) + v * Mathf.Sin(a1)) * radius;
                    p.Tube(at0, at1, thick, 5, alt >= 0 && (i / 2) % 2 == 1 ? alt : s);
                }
            }
            // A chain from a to b, its links oriented along the pull:
            private static void Chain(Piece p, Vector3 a, Vector3 b)
            {
                Vector3 d = b - a;
                float length = d.magnitude;
                if (length < 0.1f) return;
                Quaternion along = Quaternion.LookRotation(d / length, Mathf.Abs(d.y / length) > 0.95f ? Vector3.forward : Vector3.up);
                int n = Mathf.Min(30, Mathf.CeilToInt(length / 0.14f));
                p.Tint = Geo.Rust;
                for (int i = 0; i < n; i++)
                {
                    // every other link turned across, so the run reads as a chain:
                    Quaternion turn = along * Quaternion.Euler(0f, 0f, (i & 1) * 90f);
                    p.Rotated(a + d * ((i + 0.5f) / n), new Vector3(0.07f, 0.025f, length / n + 0.04f), turn, Surface.Ladder);
                }
                p.Tint = Piece.White;
            }
        }
    }
}
