/*
 * Adds trim, weathering and recess detail to building faces, and builds the walk route through the
 * solution spots. A face is split into bays, and each bay holds a list of solid height intervals
 * (Seg). Nearly every helper asks those intervals where wall exists: SolidOver tests one bay,
 * SolidRuns groups consecutive solid bays for horizontal bands, and BoundaryIntervals clips
 * vertical pieces at a bay boundary to heights solid on both sides. Out emits boxes and Flat emits
 * single quads, both placed with Building.FacePoint in (along, height, depth) face coordinates.
 * FacadeDetail layers these by style and by the Look cached per bottom-most building.
 */
using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen;

public static partial class CityGenerator
{
    private sealed partial class Geo
    {
        /// <summary>
        /// Walks the solution spots in order and links each one to the previous with a walk edge.
        /// Water spots add no route node but still anchor the edges on both sides of them.
        /// </summary>
        private void Route()
        {
            Vector3? prev = null;
            foreach (int si in _plan.SolutionSpots)
            {
                Spot s = _plan.Spots[si];
                Vector3 p = StandPoint(s);

                // The first three floor spots also add an interior view. The camera sits at depth
                // -0.8 at the bay centre of the building's opening on that floor, 1.9 above the
                // spot, and looks at the building centre. First throws if the building has no
                // opening on that floor.
                if (s.Kind == SpotKind.Floor && _lay.InteriorViews.Count < 3)
                {
                    Building b = _plan.Buildings.First(x => x.Id == s.Building);
                    Vector3Int op = b.Openings.First(q => q.z == s.Floor);
                    Vector3 from = b.FacePoint(op.x, b.BayCenter(op.x, op.y), s.Y + 1.9f, -0.8f);
                    _lay.InteriorViews.Add((from, new Vector3(b.Cx, s.Y + VendLowBoost, b.Cz)));
                }

                if (s.Kind != SpotKind.Water) _lay.RouteNodes.Add(p);
                if (prev.HasValue) _lay.Edge(prev.Value, p, RouteKind.Walk);
                prev = p;
            }
        }

        private Look LookOf(Building b)
        {
            // Looks are keyed by the bottom-most building in the Below chain and seeded from _seed
            // and that id. Stacked sections therefore share one look, and the result does not
            // depend on call order.
            Building t = b; while (t.Below != null) t = t.Below;
            if (_looks.TryGetValue(t.Id, out Look cached)) return cached;
            Rng r = Rng.For(_seed, "look", t.Id);
            // Ruins and warehouses get a shopfront 20% of the time, other styles 55%. Ivy chances
            // are 95% for ruins, 45% for warehouses and 70% otherwise.
            var l = new Look
            {
                PilasterEvery = r.Range(2, 4),
                BeltEvery = r.Range(6, 12),
                Shopfront = t.Style is not (Style.Ruin or Style.Warehouse) ? r.Chance(0.55f) : r.Chance(0.2f),
                Fascia = r.Pick(SignColours),
                ShopWord = r.Pick(ShopWords),
                DripBand = r.Chance(0.5f),
                Ivy = r.Chance(t.Style == Style.Ruin ? 0.95f : t.Style == Style.Warehouse ? 0.45f : 0.7f),
            };
            _looks[t.Id] = l;
            return l;
        }

        private static float Sill(Building b) => b.Sill;

        /// <summary>
        /// Streaks uses this inset to size streak width.
        /// </summary>
        private static float WindowInset(Building b) => b.Style switch
        {
            Style.GlassOffice => 0.15f,
            Style.Residential => 0.7f,
            Style.Ruin => 0.5f,
            _ => HouseT,
        };

        /// <summary>
        /// Builds an axis-aligned box between two face points. Min and Max make the result
        /// independent of the order of the depths, so callers can pass -0.02 and d directly.
        /// </summary>
        private static void Out(Piece p, Building b, int f, float a0, float a1, float y0, float y1,
            float d0, float d1, Surface s, bool collider = false)
        {
            Vector3 c = b.FacePoint(f, a0, y0, d0);
            Vector3 d = b.FacePoint(f, a1, y1, d1);
            p.MinMax(Vector3.Min(c, d), Vector3.Max(c, d), s, collider, visible: true);
        }

        /// <summary>
        /// Spans under 0.01 in either direction are skipped, so callers can pass ranges that were
        /// clipped to nothing.
        /// </summary>
        private static void Flat(Piece p, Building b, int f, float a0, float a1, float y0, float y1, float d, Surface s)
        {
            if (a1 - a0 < 0.01f || y1 - y0 < 0.01f) return;
            Vector3 c = b.FacePoint(f, a0, y0, d), e = b.FacePoint(f, a1, y0, d);
            Vector3 g = b.FacePoint(f, a1, y1, d), h = b.FacePoint(f, a0, y1, d);
            p.Quad(c, e, g, h, Building.FaceNormal(f), s, false);
        }

        /// <summary>
        /// True only when a single segment covers [y0, y1], within 0.01 at each end; two touching
        /// segments do not count.
        /// </summary>
        private static bool SolidOver(List<Seg> segs, float y0, float y1)
        {
            foreach (Seg s in segs)
                if (s.Y0 <= y0 + 0.01f && s.Y1 >= y1 - 0.01f) return true;
            return false;
        }

        /// <summary>
        /// Clips [lo, hi] to heights solid in both bays beside boundary i (bays i-1 and i); at a
        /// face end only one bay exists. Pieces 0.05 or shorter are dropped. Example: bay i-1 solid
        /// over [0,3] and [5,10], bay i over [2,8], and a range of [1,9] give [2,3] and [5,8].
        /// </summary>
        private static List<Vector2> BoundaryIntervals(List<List<Seg>> bays, int i, float lo, float hi)
        {
            var keep = new List<Vector2> { new(lo, hi) };
            for (int k = i - 1; k <= i; k++)
            {
                if (k < 0 || k >= bays.Count) continue;
                var next = new List<Vector2>();
                foreach (Vector2 r in keep)
                    foreach (Seg s in bays[k])
                    {
                        float a = Mathf.Max(r.x, s.Y0), b = Mathf.Min(r.y, s.Y1);
                        if (b - a > 0.05f) next.Add(new Vector2(a, b));
                    }
                keep = next;
            }
            return keep;
        }

        /// <summary>
        /// Returns maximal runs of neighbouring bays solid over [y0, y1] as inclusive index pairs.
        /// The loop goes one past the end so a run that reaches the last bay is closed. Example:
        /// solid, solid, open, solid gives (0,1) and (3,3).
        /// </summary>
        private static List<Vector2Int> SolidRuns(List<List<Seg>> bays, float y0, float y1)
        {
            var runs = new List<Vector2Int>();
            int start = -1;
            for (int i = 0; i <= bays.Count; i++)
            {
                bool on = i < bays.Count && SolidOver(bays[i], y0, y1);
                if (on && start < 0) start = i;
                if (!on && start >= 0) { runs.Add(new Vector2Int(start, i - 1)); start = -1; }
            }
            return runs;
        }

        /// <summary>
        /// Even faces run along x from X0, odd faces along z from Z0.
        /// </summary>
        private static float FaceStart(Building b, int f) => f % 2 == 0 ? b.X0 : b.Z0;

        /// <summary>
        /// Adds one box per solid run of bays. When given, solidTop lowers only the height tested
        /// for solidity, so a crown band can rise above a wall that ends at top.
        /// </summary>
        private static void Band(Piece p, Building b, int f, List<List<Seg>> bays,
            float y0, float y1, float d, Surface s, float solidTop = float.NaN)
        {
            float w = b.BayWidth(f), start = FaceStart(b, f);
            foreach (Vector2Int r in SolidRuns(bays, y0, float.IsNaN(solidTop) ? y1 : Mathf.Min(y1, solidTop)))
                Out(p, b, f, start + r.x * w, start + (r.y + 1) * w, y0, y1, -0.02f, d, s);
        }

        /// <summary>
        /// Builds the piece at the first or last boundary, w wide into the face. Only on even faces
        /// does it also reach d past the face end. It is clipped like a post and is the only trim
        /// piece given a collider.
        /// </summary>
        private static void Corner(Piece p, Building b, int f, List<List<Seg>> bays, int i,
            float lo, float hi, float w, float d, Surface s)
        {
            float center = FaceStart(b, f) + i * b.BayWidth(f);
            bool outer = i == 0, end = f % 2 == 0;
            float a0 = outer ? center - (end ? d : 0f) : center - w, a1 = outer ? center + w : center + (end ? d : 0f);
            foreach (Vector2 r in BoundaryIntervals(bays, i, lo, hi))
                Out(p, b, f, a0, a1, r.x, r.y, -0.02f, d, s, collider: true);
        }

        /// <summary>
        /// Builds a mullion or pilaster centred on boundary i, 2 * halfWidth wide and clipped to
        /// where both neighbouring bays are solid.
        /// </summary>
        private static void Post(Piece p, Building b, int f, List<List<Seg>> bays, int i,
            float lo, float hi, float halfWidth, float d, Surface s)
        {
            float c = FaceStart(b, f) + i * b.BayWidth(f);
            foreach (Vector2 r in BoundaryIntervals(bays, i, lo, hi))
                Out(p, b, f, c - halfWidth, c + halfWidth, r.x, r.y, -0.02f, d, s);
        }

        /// <summary>
        /// Adds style trim: corners, posts and floor bands, plus a crown band on unbroken
        /// buildings, for the glass, concrete and residential styles. Ruins get soot instead, and
        /// warehouses get no trim. Then it adds waterline grime and shopfronts on bottom-most
        /// sections, streaks on all but warehouses, and ivy as the look decides.
        /// </summary>
        private void FacadeDetail(Piece p, Building b, int f, List<List<Seg>> bays, float top, Rng rng)
        {
            Look look = LookOf(b);
            int n = bays.Count;
            // Vertical trim starts no lower than the building bottom or Sink below the flood.
            float floodTop = Mathf.Max(Bottom(b), _flood - Sink);
            // k0 is the first floor to get bands, above FirstFloor and clear of the flood.
            // Example: if _flood + HouseT - Sill - BaseY is 12, CeilToInt(12 / 5.51) is 3, so k0 =
            // max(FirstFloor + 1, 3).
            int k0 = Mathf.Max(b.FirstFloor + 1, Mathf.CeilToInt((_flood + HouseT - Sill(b) - b.BaseY) / 5.51f));
            Surface skin = FacadeSurface(b);
            bool standsToRooftop = !b.Broken;
            switch (b.Style)
            {
                case Style.GlassOffice:
                {
                    // Boundaries run from 0 to n, one more than the bays. The two ends get corners
                    // and every inner boundary gets a thin steel mullion.
                    for (int i = 0; i <= n; i++)
                    {
                        bool outer = i == 0 || i == n;
                        if (outer) Corner(p, b, f, bays, i, floodTop, top, HouseT, 0.20f, Surface.Steel);
                        else Post(p, b, f, bays, i, floodTop, top, 0.09f, 0.13f, Surface.Steel);
                    }
                    for (int k = k0; k < b.Floors; k++)
                        Band(p, b, f, bays, b.FloorY(k) - HouseT, b.FloorY(k) + 0.2f, 0.1f, Surface.Steel);
                    if (standsToRooftop)
                        Band(p, b, f, bays, b.TopY - VendLowBoost, top + 0.12f, 0.22f, Surface.Curtain, top);
                    break;
                }
                case Style.ConcreteOffice:
                {
                    for (int i = 0; i <= n; i++)
                    {
                        bool outer = i == 0 || i == n;
                        // Only every PilasterEvery-th inner boundary gets a pilaster.
                        if (!outer && i % look.PilasterEvery != 0) continue;
                        if (outer) Corner(p, b, f, bays, i, floodTop, top, 0.65f, HouseT, skin);
                        else Post(p, b, f, bays, i, floodTop, top, 0.32f, 0.17f, skin);
                    }
                    for (int k = k0; k < b.Floors; k++)
                    {
                        float sill = b.FloorY(k) + Sill(b);
                        Band(p, b, f, bays, sill - 0.22f, sill, 0.12f, skin);
                        // Belt courses land on floors where k - FirstFloor is a multiple of
                        // BeltEvery.
                        if ((k - b.FirstFloor) % look.BeltEvery == 0)
                            Band(p, b, f, bays, b.FloorY(k) - 0.55f, b.FloorY(k) + 0.1f, 0.26f, skin);
                    }
                    if (standsToRooftop)
                        Band(p, b, f, bays, b.TopY - 0.7f, top + 0.12f, 0.32f, skin, top);
                    break;
                }
                case Style.Residential:
                {
                    // Stepping by n visits only boundary 0 and boundary n, so only the two corners
                    // get stone.
                    for (int i = 0; i <= n; i += n)
                        Corner(p, b, f, bays, i, floodTop, top, 0.55f, CopingH, Surface.Stone);
                    for (int k = k0; k < b.Floors; k++)
                    {
                        float sillY = b.FloorY(k) + Sill(b);
                        Band(p, b, f, bays, sillY - 0.18f, sillY - 0.015f, 0.13f, Surface.Stone);
                        Band(p, b, f, bays, sillY + 2.315f, sillY + 2.52f, 0.09f, Surface.Stone);
                    }
                    if (standsToRooftop)
                        Band(p, b, f, bays, b.TopY - 0.5f, top + 0.12f, 0.35f, Surface.Stone, top);
                    break;
                }
                case Style.Ruin:
                    Soot(p, b, f, bays, k0, rng);
                    break;
            }

            // Only the bottom-most section, with nothing Below, gets waterline grime and a
            // shopfront.
            if (b.Below == null)
            {
                Waterline(p, b, f, bays, rng);
                if (look.Shopfront) Shopfront(p, b, f, bays, k0, look, rng);
            }
            if (b.Style != Style.Warehouse) Streaks(p, b, f, bays, floodTop, top, look, rng);
            if (look.Ivy) IvyCurtains(p, b, f, bays, floodTop, top, rng);
        }

        /// <summary>
        /// The grime height is capped 0.1 under the sill of the floor picked by the same flood
        /// formula as k0, but bounded by FirstFloor rather than FirstFloor + 1.
        /// </summary>
        private void Waterline(Piece p, Building b, int f, List<List<Seg>> bays, Rng rng)
        {
            float w = b.BayWidth(f), start = FaceStart(b, f);
            int k = Mathf.Max(b.FirstFloor, Mathf.CeilToInt((_flood + HouseT - b.Sill - b.BaseY) / 5.51f));
            float wall = b.FloorY(k) + b.Sill - 0.1f;
            float h = rng.Range(1.0f, 2.4f);
            for (int i = 0; i < bays.Count; i++)
            {
                // h drifts by up to 0.6 per bay and is clamped to [0.8, 2.9], so neighbouring bays
                // get similar heights. A bay is skipped if its stain would be under HouseT tall or
                // its wall is not solid from 0.5 below the flood.
                h = Mathf.Clamp(h + rng.Range(-0.6f, 0.6f), 0.8f, 2.9f);
                float his = Mathf.Min(_flood + h, wall);
                if (his - _flood < HouseT) continue;
                if (!SolidOver(bays[i], _flood - 0.5f, his)) continue;
                float a0 = start + i * w, a1 = a0 + w;
                Flat(p, b, f, a0, a1, _flood - Sink, his, DGrime, Surface.Grime);
                // 40% of bays get a moss patch, inset up to 30% of the bay on each side. It runs
                // from 0.2 below the flood to 0.4–1.1 above it, never past the grime top.
                if (rng.Chance(0.4f))
                {
                    float inset0 = rng.Range(0.0f, w * 0.3f), inset1 = rng.Range(0.0f, w * 0.3f);
                    Flat(p, b, f, a0 + inset0, a1 - inset1,
                         _flood - 0.2f, Mathf.Min(_flood + rng.Range(0.4f, 1.1f), his), DMoss, Surface.Moss);
                }
            }
        }

        private void Streaks(Piece p, Building b, int f, List<List<Seg>> bays, float lo, float top, Look look, Rng rng)
        {
            int n = bays.Count;
            float w = b.BayWidth(f), start = FaceStart(b, f);
            // Streak width is twice the window inset less 0.12, capped at 0.7. Example:
            // GlassOffice gives 0.18, while Residential and Ruin reach the 0.7 cap.
            float keep = Mathf.Min(0.7f, 2f * WindowInset(b) - 0.12f);
            // Unbroken buildings whose look has DripBand get a grime band just under TopY over
            // every solid run.
            if (look.DripBand && !b.Broken)
                foreach (Vector2Int r in SolidRuns(bays, b.TopY - 1.4f, b.TopY - 0.1f))
                    Flat(p, b, f, start + r.x * w, start + (r.y + 1) * w, b.TopY - 1.4f, b.TopY - 0.1f, DStreak, Surface.Grime);
            // Vertical streaks are skipped if they would be narrower than HouseT or the face has
            // fewer than three bays.
            if (keep < HouseT || n < 3) return;
            int runs = rng.Range(1, 6);
            var taken = new HashSet<int>();
            for (int k = 0; k < runs; k++)
            {
                // Streaks sit on inner boundaries. A repeated pick is dropped, so fewer streaks
                // than drawn may appear.
                int i = rng.Range(1, n);
                if (!taken.Add(i)) continue;
                float cx = start + i * w;
                float reach = rng.Range(4f, 32f);
                // Streaks start just under the drip band if there is one, otherwise 0.1 below the
                // top (TopY on broken buildings). They run down 4 to 32, but never below lo or 3.2
                // above the flood.
                float source = look.DripBand && !b.Broken ? b.TopY - 1.45f : (b.Broken ? b.TopY : top) - 0.1f;
                foreach (Vector2 r in BoundaryIntervals(bays, i, Mathf.Max(Mathf.Max(lo, _flood + 3.2f), source - reach), source))
                    Flat(p, b, f, cx - keep * 0.5f, cx + keep * 0.5f, r.x, r.y, DStreak, Surface.Grime);
            }
        }

        /// <summary>
        /// For ruins, each bay of each floor from firstK has a 6% chance of a two-step grime patch.
        /// The patch begins 2.68 above the floor's sill height.
        /// </summary>
        private void Soot(Piece p, Building b, int f, List<List<Seg>> bays, int firstK, Rng rng)
        {
            float w = b.BayWidth(f), start = FaceStart(b, f), sill = Sill(b);
            for (int k = firstK; k < b.Floors; k++)
                for (int i = 0; i < bays.Count; i++)
                {
                    if (!rng.Chance(0.06f)) continue;
                    float top = b.FloorY(k) + sill + 2.6f, bottom = b.FloorY(k + 1) + sill;
                    // The patch is 1.2 to 2.6 tall but stops 0.12 under the next floor's sill
                    // height, and it is skipped if that leaves under 0.6.
                    float y0 = top + 0.08f, y1 = Mathf.Min(y0 + rng.Range(1.2f, 2.6f), bottom - 0.12f);
                    if (y1 - y0 < 0.6f) continue;
                    if (!SolidOver(bays[i], y0, y1)) continue;
                    float cx = start + (i + 0.5f) * w;
                    float half = w * rng.Range(0.25f, 0.33f);
                    float yMid = Mathf.Lerp(y0, y1, rng.Range(0.5f, 0.7f));
                    // The lower part is full width and the upper part 60% as wide, split at 50–70%
                    // of the patch height.
                    Flat(p, b, f, cx - half, cx + half, y0, yMid, DSoot, Surface.Grime);
                    Flat(p, b, f, cx - half * 0.6f, cx + half * 0.6f, yMid, y1, DSoot, Surface.Grime);
                }
        }

        /// <summary>
        /// Builds glazing along each run of bays solid from Sink below the flood up to the coping,
        /// which is 0.45 under the sill of floor firstK.
        /// </summary>
        private void Shopfront(Piece p, Building b, int f, List<List<Seg>> bays, int firstK, Look look, Rng rng)
        {
            float dStone = _flood - Sink;
            float dCoping = b.FloorY(firstK) + Sill(b) - 0.45f;
            if (dCoping - _flood < PortStoneClearance) return;
            // The space above the flood must be at least PortStoneClearance. The fascia is 45% of
            // that space, at most 1: a space of 1.8 gives 0.81, and a space of 3 gives 1.
            float stallH = Mathf.Min(1f, (dCoping - _flood) * 0.45f);
            float hCurb = dCoping - stallH - 0.1f;

            float w = b.BayWidth(f);
            float start = FaceStart(b, f);
            foreach (Vector2Int r in SolidRuns(bays, dStone, dCoping))
            {
                float a0 = start + r.x * w, a1 = start + (r.y + 1) * w;
                // The glass is inset 0.1 at the run ends and stops 0.1 under the fascia.
                Flat(p, b, f, a0 + 0.1f, a1 - 0.1f, dStone, hCurb, DShopGlass, Surface.Window);
                // Steel mullions stand at every boundary of the run, including both ends.
                for (int k = r.x; k <= r.y + 1; k++)
                {
                    float cx = start + k * w;
                    Out(p, b, f, cx - 0.1f, cx + 0.1f, dStone, hCurb, -0.02f, 0.1f, Surface.Steel);
                }
                // Each bay's fascia panel has a 15% chance to be left out, and panels overlap
                // their neighbours by 0.01.
                for (int k = r.x; k <= r.y; k++)
                    if (!rng.Chance(0.15f))
                        Out(p, b, f, start + k * w - 0.01f, start + (k + 1) * w + 0.01f,
                            dCoping - stallH, dCoping, -0.02f, 0.14f, look.Fascia);
                float wordWidth = Letters.Width(look.ShopWord, stallH * 0.7f / 7f);
                // The word is placed three times in four, centred on the run, but only if the run
                // is wider than the word plus QuayBand.
                if (a1 - a0 > wordWidth + QuayBand && rng.Chance(0.75f))
                {
                    float cx = (a0 + a1) * 0.5f;
                    Surface ink = look.Fascia == Surface.Paint ? Surface.Concrete : Surface.Wood;
                    Letters.OnFace(p, b, f, look.ShopWord, cx, dCoping - stallH * 0.85f,
                        stallH * 0.7f / 7f, CopingH, ink, rng);
                }
            }
        }

        private void IvyCurtains(Piece p, Building b, int f, List<List<Seg>> bays, 
            float lo, float top, Rng rng)
        {
            // A quarter of faces get no ivy at all.
            if (!rng.Chance(0.75f)) return;
            float bw = b.BayWidth(f), a0 = FaceStart(b, f);
            float span = bays.Count * bw;
            // Hanging sheets start 0.05 under the top (TopY on broken buildings), while climbing
            // sheets start at lo.
            float yTop = (b.Broken ? b.TopY : top) - 0.05f, yBot = lo;

            var taken = new List<Rect>();
            // Places one ivy sheet centred at t along the face. Its envelope, padded by 0.1 and
            // 1.1 times the length, is tested against earlier sheets on this face, and any overlap
            // drops the whole sheet. The sheet is cut into strips about 0.9 wide, at least two.
            // Each strip is drawn only over solid wall in the bay where the strip starts.
            void Sheet(float t, float width, float len, bool down, float depth)
            {
                Rect env = down
                    ? Rect.MinMaxRect(t - width * 0.5f - 0.1f, yTop - len * 1.1f - 0.1f, t + width * 0.5f + 0.1f, yTop + 0.1f)
                    : Rect.MinMaxRect(t - width * 0.5f - 0.1f, yBot - 0.1f, t + width * 0.5f + 0.1f, yBot + len * 1.1f + 0.1f);
                foreach (Rect other in taken)
                    if (other.Overlaps(env)) return;
                taken.Add(env);

                int segs = Mathf.Max(2, Mathf.RoundToInt(width / 0.9f));
                float sw = width / segs;
                for (int s = 0; s < segs; s++)
                {
                    float s0 = t - width * 0.5f + s * sw, s1 = s0 + sw;
                    // Strips that pass either face end are skipped, not clipped.
                    if (s0 < a0 || s1 > a0 + span) continue;
                    // The taper shortens strips away from the sheet centre. Example: with four
                    // strips it gives 0.475, 0.825, 0.825 and 0.475 before the random factor.
                    float taper = 1f - Mathf.Abs((s + 0.5f) / segs - 0.5f) * 1.4f;
                    float drop = len * taper * rng.Range(0.6f, 1.1f);
                    float g0 = down ? Mathf.Max(yBot, yTop - drop) : yBot;
                    float g1 = down ? yTop : Mathf.Min(yTop, yBot + drop);
                    int bay = Mathf.Clamp(Mathf.FloorToInt((s0 - a0) / bw), 0, bays.Count - 1);
                    foreach (Seg sg in bays[bay])
                    {
                        float o0 = Mathf.Max(sg.Y0, g0), o1 = Mathf.Min(sg.Y1, g1);
                        // Ivy is drawn only where the overlap with a solid segment exceeds HouseT.
                        if (o1 - o0 > HouseT)
                            Flat(p, b, f, s0, s1, o0, o1, depth, Surface.Ivy);
                    }
                }
            }

            int down2 = rng.Range(1, 4);
            for (int k = 0; k < down2; k++)
            {
                float width = rng.Range(2f, 8f);
                Sheet(rng.Range(a0 + width * 0.5f, a0 + span - width * 0.5f), width, rng.Range(6f, 40f), true, DIvy);
            }
            // Climbing sheets go only on the bottom-most section.
            if (b.Below != null) return;
            int up = rng.Range(0, 4);
            for (int k = 0; k < up; k++)
            {
                float width = rng.Range(3f, 10f);
                Sheet(rng.Range(a0 + width * 0.5f, a0 + span - width * 0.5f), width, rng.Range(8f, 34f), false, DIvy);
            }
        }

        /// <summary>
        /// For each opening whose top is not above TopY, adds a short steel strip at one jamb with
        /// a 50% chance. The strip hangs 0.6 to 2.2 down from the opening top at depth -0.14 to
        /// -0.06. The tint is forced to white and then restored.
        /// </summary>
        private void OpeningDetail(Piece p, Building b, Rng rng)
        {
            Color32 prev = p.Tint;
            p.Tint = Piece.White;
            foreach (Vector3Int op in b.Openings)
            {
                int f = op.x;
                OpeningSpan(b, op, out float a0, out float a1, out _, out float y1);
                if (y1 > b.TopY) continue;
                if (!rng.Chance(0.5f)) continue;
                float end = rng.Chance(0.5f) ? a0 + 0.02f : a1 - 0.1f;
                Out(p, b, f, end, end + 0.08f, y1 - rng.Range(0.6f, 2.2f), y1, -0.14f, -0.06f, Surface.Steel);
            }
            p.Tint = prev;
        }

        /// <summary>
        /// Maps the facade surface to its trim surface. Curtain keeps its own surface, and any
        /// surface not listed gets concrete trim.
        /// </summary>
        private static Surface Trim(Building b) => FacadeSurface(b) switch
        {
            Surface.Stone => Surface.TrimStone,
            Surface.Brick => Surface.TrimBrick,
            Surface.Rock => Surface.TrimRock,
            Surface.Curtain => Surface.Curtain,
            _ => Surface.TrimConcrete,
        };

        /// <summary>
        /// Builds each ledge from quads: a top from 0.25 behind the face to depth d, a 0.32 front
        /// face, a sloped underside from the wall to the front lip, end caps, and a back part down
        /// to y - 0.48 without colliders.
        /// </summary>
        private void LedgeDetail(Piece p, Building b)
        {
            Surface skin = Trim(b);
            int k = 0;
            foreach (Ledge l in b.Ledges)
            {
                k++;
                int f = l.Face;
                Vector3 Q(float a, float yy, float w) => b.FacePoint(f, a, yy, w);
                float y = b.FloorY(l.Floor), d = l.Depth, mid = (l.A0 + l.A1) * 0.5f;
                Vector3 n = Building.FaceNormal(f), along = f % 2 == 0 ? Vector3.right : Vector3.forward;

                float sOuter = y - 0.32f;
                float sInner = y - Ledge.Under(d);
                p.Quad(Q(l.A0, y, -0.25f), Q(l.A1, y, -0.25f), Q(l.A1, y, d), Q(l.A0, y, d), Vector3.up, skin);
                p.Quad(Q(l.A0, sOuter, d), Q(l.A1, sOuter, d), Q(l.A1, y, d), Q(l.A0, y, d), n, skin);
                // The underside normal is perpendicular to the slope: the slope runs n * d + up *
                // (sOuter - sInner), and the given vector has a zero dot product with it.
                p.Quad(Q(l.A0, sInner, 0f), Q(l.A1, sInner, 0f), Q(l.A1, sOuter, d), Q(l.A0, sOuter, d),
                       n * (sOuter - sInner) - Vector3.up * d, skin);
                foreach ((float end, float sign) in new[] { (l.A0, -1f), (l.A1, 1f) })
                {
                    p.Quad(Q(end, y, 0f), Q(end, y, d), Q(end, sOuter, d), Q(end, sInner, 0f), along * sign, skin);
                    p.Quad(Q(end, y, -0.25f), Q(end, y, 0f), Q(end, y - 0.48f, 0f), Q(end, y - 0.48f, -0.25f),
                           along * sign, skin, collider: false);
                }
                p.Quad(Q(l.A0, sInner, 0f), Q(l.A1, sInner, 0f), Q(l.A1, y - 0.48f, 0f), Q(l.A0, y - 0.48f, 0f),
                       -n, skin, collider: false);
                p.Quad(Q(l.A0, y - 0.48f, -0.25f), Q(l.A1, y - 0.48f, -0.25f), Q(l.A1, y - 0.48f, 0f), Q(l.A0, y - 0.48f, 0f),
                       Vector3.down, skin, collider: false);

                // Probes only non-belt ledges that are the 1st, 41st, 81st and so on of this
                // building. _ledgeProbes is a field, so the cap of six holds across all buildings.
                // It increments only when the earlier tests pass.
                if (!l.Belt && k % 40 == 1 && _ledgeProbes++ < 6)
                    _lay.Probes.Add(($"ledge {b.Name} {l.Floor} depth {d:F2}", b.FacePoint(f, mid, y, d * 0.5f)));
            }
        }
            
        /// <summary>
        /// Builds each niche as a recess shell behind the face (floor, back wall, two sides and a
        /// lintel) and fills it with rubble and a leaning slab. It hangs wires and chunks at each
        /// bay's hole top and adds a probe and decor spots. Each niche gets its own Rng from _seed
        /// and b.Id * 64 plus its index, so its content does not depend on other buildings.
        /// </summary>
        private void NicheDetail(Piece p, Building b)
        {
            Color32 prev = p.Tint;
            p.Tint = Piece.White;
            int k = 0;
            foreach (Niche n in b.Niches)
            {
                Rng rng = Rng.For(_seed, "niche", b.Id * 64 + k++);
                int f = n.Face;
                float w = b.BayWidth(f), start = FaceStart(b, f);
                float x0 = start + n.Bay0 * w, x1 = start + (n.Bay1 + 1) * w;
                float floor = b.FloorY(n.Floor), depth = n.Depth, yTop = floor;
                Vector3 n1;
                // yTop is the highest hole top across the niche's bays, and never below the floor.
                for (int i = n.Bay0; i <= n.Bay1; i++)
                {
                    NicheHole(b, n, i, out _, out float topI);
                    yTop = Mathf.Max(yTop, topI);
                }
                n1 = Building.FaceNormal(f);
                float dSurf = floor + rng.Range(0.05f, 0.25f);
                void W(float a0, float a1, float y0, float y1, float d0, float d1, Surface s, bool col = true)
                {
                    Out(p, b, f, a0, a1, y0, y1, d0, d1, s, col);
                }
                // The walkable surface is raised 0.05 to 0.25 above the floor. Every shell part
                // reaches 0.5 past the niche depth.
                W(x0 - 0.1f, x1 + 0.1f, floor - 1f, dSurf, -(depth + 0.5f), -0.035f, Surface.Floor);
                W(x0 - 0.1f, x1 + 0.1f, floor - 1.02f, yTop + 0.48f, -(depth + 0.5f), -depth, Surface.Rubble);
                W(x0 - 0.45f, x0 + 0.02f, floor - 1f, yTop + 0.5f, -(depth + 0.5f), -0.05f, Surface.Concrete);
                W(x1 - 0.02f, x1 + 0.45f, floor - 1f, yTop + 0.5f, -(depth + 0.5f), -0.05f, Surface.Concrete);
                W(x0 - 0.45f, x1 + 0.45f, yTop - 0.03f, yTop + 0.5f, -(depth + 0.5f), -0.05f, Surface.Concrete);

                foreach (int _ in Enumerable.Range(0, rng.Range(3, 7)))
                {
                    float radius = rng.Range(0.35f, 0.8f);
                    Vector3 at = b.FacePoint(f, rng.Range(x0 + 0.4f, x1 - 0.4f),
                                             dSurf + radius * 0.3f, -rng.Range(depth * 0.72f, depth - 0.15f));
                    p.Rotated(at, new Vector3(radius * 1.5f, radius, radius * 1.2f),
                              Quaternion.Euler(rng.Range(-25f, 25f), rng.Range(0f, 360f), rng.Range(-25f, 25f)),
                              rng.Chance(0.6f) ? Surface.Floor : Surface.Rubble, true, true);
                }
                if (rng.Chance(0.7f))
                {
                    // 70% of niches get a slab at most 2.8 wide, tipped 64–74 degrees. Shifting it
                    // half its depth along its rotated forward axis puts one end at the chosen
                    // point.
                    float slabW = Mathf.Min(2.8f, x1 - x0 - 0.8f), slabD = 1.9f;
                    Quaternion rot = Quaternion.LookRotation(-n1, Vector3.up) * Quaternion.Euler(-rng.Range(64f, 74f), 0f, rng.Range(-8f, 8f));
                    Vector3 at = b.FacePoint(f, rng.Range(x0 + slabW * 0.5f + 0.2f, x1 - slabW * 0.5f - 0.2f),
                                             dSurf, -(depth - 0.7f));
                    p.Rotated(at + rot * new Vector3(0f, 0f, slabD * 0.5f), new Vector3(slabW, 0.45f, slabD), rot, Surface.Floor, true, true);
                }

                // Each bay gets one or more wires bent out from the hole top and then down, plus
                // concrete chunks along that top.
                for (int i = n.Bay0; i <= n.Bay1; i++)
                {
                    NicheHole(b, n, i, out _, out float topI);
                    float mx = start + i * w;
                    foreach (int __ in Enumerable.Range(0, rng.Range(1, 4)))
                    {
                        Vector3 top = b.FacePoint(f, rng.Range(mx + 0.2f, mx + w - 0.2f), topI + 0.05f, -0.15f);
                        Vector3 lip = top + n1 * rng.Range(0.2f, 0.6f) + Vector3.down * rng.Range(0.1f, 0.4f);
                        p.Tube(top, lip, 0.04f, 4, Surface.Metal, false );
                        p.Tube(lip, lip + Vector3.down * rng.Range(0.3f, 1.1f) +
                                      n1 * rng.Range(-0.1f, 0.2f), 0.04f, 4, Surface.Metal, false );
                    }
                    foreach (int __ in Enumerable.Range(0, rng.Range(1, 3)))
                    {
                        float r = rng.Range(0.2f, 0.45f);
                        Vector3 at = b.FacePoint(f, rng.Range(mx, mx + w), topI + r * 0.2f, -0.1f);
                        p.Rotated(at, new Vector3(r * 1.6f, r, r), Quaternion.Euler(rng.Range(-30f, 30f), rng.Range(0f, 360f), rng.Range(-30f, 30f)),
                                  Surface.Concrete, false, true);
                    }
                }
                // Short rods come out of both side edges, angled sideways in opposite directions
                // by a random part of 0.3.
                for (int side = 0; side < 2; side++)
                {
                    float sx = side == 0 ? x0 + 0.05f : x1 - 0.05f;
                    foreach (int __ in Enumerable.Range(0, rng.Range(0, 3)))
                    {
                        Vector3 at = b.FacePoint(f, sx, rng.Range(floor + 0.6f, yTop - 0.4f), -0.2f);
                        p.Tube(at, at + n1 * rng.Range(0.2f, 0.5f) +
                                      Vector3.Cross(Vector3.up, n1) * (side == 0 ? 0.3f : -0.3f) * rng.Value(), 0.04f, 4, Surface.Metal, false);
                    }
                }
                // Probes stop once the layout holds 12.
                if (_lay.Probes.Count < 12)
                    _lay.Probes.Add(($"niche {b.Name} {n.Floor}", b.FacePoint(f, (x0 + x1) * 0.5f, dSurf, -depth * 0.4f)));

                if (rng.Chance(0.5f))
                {
                    float dx = rng.Chance(0.5f) ? x0 + 0.7f : x1 - 0.7f;
                    // Adds a floor decor spot near one end, with clearance up to 0.6 under the
                    // niche top.
                    _lay.Decor.Add(new DecorSpot
                    {
                        Position = b.FacePoint(f, dx, dSurf, -depth * 0.82f),
                        Kind = DecorKind.Floor, Clearance = yTop - floor - 0.6f, Radius = 0.6f
                    });
                }
                // Adds a hanging spot on the lintel that faces out, with its drop and clearance
                // reaching down to the flood level.
                if (rng.Chance(0.4f))
                {
                    _lay.Decor.Add(new DecorSpot
                    {
                        Position = b.FacePoint(f, rng.Chance(0.5f) ? x0 + 0.5f : x1 - 0.5f, yTop, 0f),
                        Kind = DecorKind.Hanging, Facing = n1, Drop = yTop - _flood,
                        Clearance = yTop - _flood, Radius = 1f
                    });
                }
            }
            p.Tint = prev;
        }
    }
}
