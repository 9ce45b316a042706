/*
 * Places and builds the port's wooden walks and jetties and their geometry. PortWalks gathers
 * candidate roots on both dock sides and at the middle of shore-ledge runs, and hands them to
 * Boardwalk until two walks succeed. Boardwalk surveys the rock off toward open water, fits deck
 * pieces into that corridor and checks each against the plan. It notes each failure in plan.Why,
 * and on success takes the area, adds the decks and queues DeckBuild in plan.Parts. PortJetties
 * roots jetties along walks already in plan.Decks, quay runs and platforms, so walks must be
 * placed first to count. DeckBuild later turns each deck into posts, braces, stringers, planks,
 * signs and extras.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LostCity.Core;

namespace LostCity.Gen;

public static partial class CityGenerator {
    // ----------------------------------------------------------- world coordinates

    private sealed partial class Geo {
        // ----------------------------------------------------- the port: placement

        /// <summary>Up to two wooden walks, rooted off the dock's sides or on a shore ledge,
        /// the widest candidates tried first.</summary>
        private void PortWalks(PortPlan plan, Rng rng) {
            // The tuple's width is only a sort key: Boardwalk is always given the shared width
            // `first`.
            Rect dock = plan.Dock;
            var roots = new List<(Vector2 at, int side, bool dockRoot, float width)>();
            foreach (int side in new[] { -1, 1 }) {
                // Dock roots score 3.0 to 4.0, while shore roots score at most 2.5, so both dock
                // sides are always tried before any shore root.
                roots.Add((new Vector2(side < 0 ? dock.xMin - Sink : dock.xMax + Sink, dock.center.y),
                    side, true, 3.0f + rng.Range(0f, 1f)));
            }
            // Scans the water-line samples for runs of consecutive shore ledges and takes one root
            // pair at the middle sample of each run.
            int n = _ends.WaterLine.Length;
            for (int i = 0; i < n; i++) {
                if (!ShoreLedge(plan, i)) continue;
                int j = i;
                while (j + 1 < n && ShoreLedge(plan, j + 1)) j++;
                int mid = (i + j) / 2;
                float x = _ends.X0 + mid * _ends.WaterStep;
                // A run needs at least two samples and must lie clear of the dock, e.g. centre x
                // 50 and width 20 need |x - 50| above 15. Shore roots farther from the dock score
                // lower.
                if (j > i && Mathf.Abs(x - dock.center.x) > dock.width * 0.5f + 5)
                    foreach (int side in new[] { -1, 1 })
                        roots.Add((new Vector2(x, _ends.WaterLine[mid]), side, false,
                            rng.Range(0f, 2.5f) - Mathf.Abs(x - dock.center.x) * 0.02f));
                // Jumps to the run's last sample so the loop's increment resumes after the run.
                i = j;
            }

            int made = 0;
            // One walk width is drawn for every attempt, so both walks come out equally wide.
            float first = rng.Range(2.4f, 3.0f);
            foreach (var (at, side, dockRoot, width) in roots.OrderByDescending(t => t.width)) {
                if (made >= 2) break;
                // Failed attempts only add to plan.Why; the loop moves on to the next candidate.
                if (Boardwalk(plan, at, side, dockRoot, first, rng)) made++;
            }
        }

        /// <summary>
        /// Appends e.g. "walk from (12,40) -x: too short" with a comma separator. Returning false
        /// lets callers write `return Failed(...)`.
        /// </summary>
        private static bool Failed(PortPlan plan, Vector2 root, int side, string why) {
            plan.Why += string.Format("{0}walk from ({1:F0},{2:F0}) {3}: {4}",
                plan.Why.Length > 0 ? ", " : "", root.x, root.y, side < 0 ? "-x" : "+x", why);
            return false;
        }

        /// <summary>
        /// Names the first of its checks that the quad breaks, or null if none does; it is only
        /// used to explain a failed fit.
        /// </summary>
        private string WhyNot(PortPlan plan, Vector2[] quad, float top, float limit,
                              Func<float, float> line, float gap) {
            Rect r = Bounds(quad);
            // Taller reservations need more clearance, e.g. top at flood + 3.6 gives rise 0.6, so
            // stones then need a 2.2 m gap.
            float rise = Mathf.Max(0, top - (_flood + 1.6f)) * 0.3f;
            if (r.yMax > limit) return "past the dock line";
            // Starts at stone 1, so stone 0 is never checked here.
            for (int i = 1; i < _plan.Stones.Count; i++)
                if (Graph.RectGap(r, _plan.Stones[i].Rect) < 1.6f + rise)
                    return "stone " + i;
            foreach (var b in _plan.Buildings)
                if (b.Below == null && Graph.RectGap(r, b.Footprint) < 6 + rise)
                    return b.Name;
            if (!PortFree(r, top, limit)) return "sunken tower, park or edge";
            // Samples the quad every 0.5 m in x and fails where its lowest z comes within gap of
            // the rock line.
            for (float x = r.xMin; x <= r.xMax; x += 0.5f)
                if (MinZAt(quad, x) < line(x) + gap)
                    return string.Format("rock at x {0:F1} (z {1:F1}, rock {2:F1})",
                        x, MinZAt(quad, x), line(x));
            return null;
        }

        /// <summary>
        /// A ledge is a water-line sample with shoreline ground between flood - 0.5 and DeckY +
        /// 0.5.
        /// </summary>
        private bool ShoreLedge(PortPlan plan, int i) {
            // the ground above the flood but no higher than the dock deck — usable stone.
            return _ends.Shoreline(i, out _, out float top, out _) && top <= plan.DeckY + 0.5f && top >= _flood - 0.5f;
        }

        private bool Boardwalk(PortPlan plan, Vector2 root, int side, bool dockRoot,
                               float width, Rng rng) {
            Rect dock = plan.Dock;
            float halfW = width * 0.5f, step = _ends.WaterStep;
            // Depth a piece must reach past the rock line, e.g. width 2.6 gives halfW 1.3 and
            // pierce 0.5 + 1.7 * 1.25 + 0.05 = 2.675.
            float pierce = 0.5f + (halfW + 0.4f) * 1.25f + 0.05f;
            float top;
            if (dockRoot) {
                // Takes the rock three times 2.5 m apart. Negative infinity means no rock there,
                // and the walk then starts at the dock's centre line.
                float above = Mathf.Max(DeckZ(root.x - 2.5f), DeckZ(root.x), DeckZ(root.x + 2.5f));
                top = Mathf.Max(float.IsNegativeInfinity(above) ? dock.center.y : above + pierce,
                                dock.yMin + halfW * Sink);
                // The start must stay inside the dock's side and leave at least halfW + 0.2 below
                // the water limit.
                if (top > dock.yMax - halfW * Sink || top + halfW > plan.WaterLimit - 0.2f)
                    return Failed(plan, root, side, "rock too close to the dock");
            } else {
                top = Mathf.Max(DeckZ(root.x - 2.5f), DeckZ(root.x), DeckZ(root.x + 2.5f)) + pierce;
            }

            // the surveyed rock along the run, step by step off toward open water
            var ends = new List<Vector3> { new Vector3(root.x, top, top) };   // (x, rwy, hrz) at root
            float reach = rng.Range(16f, 36f);
            int start = Mathf.RoundToInt((root.x - _ends.X0) / step);
            // Steps along water-line samples in the direction of side, skipping samples within 1 m
            // of the root and stopping past the random reach.
            for (int i = start + side; i >= 0 && i < _ends.WaterLine.Length; i += side) {
                float x = _ends.X0 + i * step;
                if ((x - root.x) * side < 1) continue;
                if (Mathf.Abs(x - root.x) > reach) break;
                // Ground is the higher rock half a step either side, so a piece clears rock
                // between samples too.
                float ground = Mathf.Max(DeckZ(x - step * 0.5f), DeckZ(x + step * 0.5f));
                float rwy = float.IsNegativeInfinity(ground) ? top - 8 : ground + pierce;
                float hrz = Mathf.Min(plan.WaterLimit - halfW - 0.3f,
                    float.IsNegativeInfinity(ground) ? top + 6 : ground + 16);
                // The corridor closes where the lowest allowed z passes the highest, ending the
                // survey.
                if (rwy > hrz) break;
                ends.Add(new Vector3(x, rwy, hrz));
            }

            var decks = new List<Deck>();
            // Each fitted piece spans corridor entries s to e, starts at z = rt and climbs pitch
            // per metre of x.
            foreach (var (s, e, rt, pitch) in FitPieces(ends, top, 4, 2, 0.75f, 1f, true)) {
                Vector2 r0 = new Vector2(ends[s].x, rt),
                        r1 = new Vector2(ends[e].x, rt + pitch * (ends[e].x - ends[s].x));
                var d = new Deck {
                    Kind = DeckKind.Walk, Root = r0, Dir = (r1 - r0).normalized,
                    Length = Vector2.Distance(r0, r1), Width = width,
                    Y = plan.DeckY + (decks.Count & 1) * 0.02f,
                    Lead = decks.Count > 0 ? 0.35f : 0,
                };
                Vector2[] quad = d.Quad(0.4f, d.Skip > 0 ? d.Skip : -d.Lead, d.Length);
                // The first dock piece may come within 0.3 of rock, since it starts against the
                // dock; other pieces need 2. The previous piece is passed along too.
                if (!Fits(plan, quad, d.Y + 3.4f, plan.WaterLimit, dockRoot && decks.Count == 0 ? 0.3f : 2,
                          DeckZ, 0.5f, decks.Count > 0 ? decks[decks.Count - 1] : null)) {
                    Failed(plan, root, side, (decks.Count > 0 ? "piece " + (decks.Count + 1) + ": " : "")
                        + (WhyNot(plan, quad, d.Y + 3.4f, plan.WaterLimit, DeckZ, 0.5f) ?? "other parts"));
                    // A failed piece ends the walk, but the pieces before it are kept.
                    break;
                }
                decks.Add(d);
            }
            // Walks under 8 m in total are dropped, e.g. pieces of 3 and 4 m. Runs with no pieces
            // and a surveyed corridor return false with no further note.
            if (decks.Sum(d => d.Length) < 8) {
                if (decks.Count <= 0 && ends.Count >= 3) return false;
                return Failed(plan, root, side, ends.Count < 3 ? "no room along the rock" : "too short");
            }
            if (dockRoot && decks.Count > 0) decks[0].Sign = "PORT";
            else if (decks.Count > 0) decks[0].Sign = "QUAY";
            foreach (var d in decks) {
                // Takes the same quad that passed the fit check, reserved up to 3.4 above the
                // deck.
                Take(plan, d.Quad(0.4f, d.Skip > 0 ? d.Skip : -d.Lead, d.Length),
                     d.Y + 3.4f, "boardwalk", d);
                plan.Decks.Add(d);
                // Each foreach iteration captures its own d, so each queued build gets its own
                // deck.
                plan.Parts.Add(pc => DeckBuild(pc, plan, d, rng));
            }
            // probe on the first piece
            if (plan.Probes.All(t => t.where != "port boardwalk")) {
                // The probe stands 3 m along the first piece, or at its middle if that piece is
                // shorter than 6 m; only one walk probe is added.
                Vector2 p = decks[0].At(Mathf.Min(3, decks[0].Length * 0.5f), 0);
                plan.Probes.Add(("port boardwalk", new Vector3(p.x, decks[0].Y, p.y)));
            }
            return true;
        }

        private void PortJetties(PortPlan plan, Rng rng) {
            // candidate roots every couple of metres along the walks, quay runs and platforms
            var cands = new List<(Vector2 at, float heading, float room, float rate, object clears)>();
            // Candidates lie every 2 m on each walk's outer edge, facing outward, and keep 2 m
            // clear of the ends.
            foreach (var d in plan.Decks.Where(d => d.Kind == DeckKind.Walk))
                for (float L = 2; L <= d.Length - 2; L += 2)
                    Consider(d.At(L, d.Out * d.Width * 0.5f), d.Normal, d);
            foreach (var r in plan.Runs)
                for (float L = 2.5f; L <= r.Length - 2.5f; L += 2)
                    Consider(r.At(L, 0.1f), r.N, r);
            // Platforms are tried along both long sides.
            foreach (var p in plan.Decks.Where(d => d.Kind == DeckKind.Platform))
                foreach (float side in new[] { -1f, 1f })
                    for (float L = 2; L <= p.Length - 2; L += 2)
                        Consider(p.At(L, side * p.Width * 0.5f), p.Side * side, p);

            // Skips any root whose 2 by 3 patch straight out would fail WhyNot. It records the
            // heading in degrees from +z, e.g. normal (1,0) gives 90.
            void Consider(Vector2 at, Vector2 normal, object clears) {
                if (WhyNot(plan, Corners(at, normal, -1, 1, 0, 3), plan.DeckY + 3.4f, plan.WaterLimit,
                           DeckZ, 0.5f) != null) return;
                // Room is the distance to the dock limit where there is no rock, else the rock
                // depth plus 0.75.
                cands.Add((at, Mathf.Atan2(normal.x, normal.y) * Mathf.Rad2Deg,
                           float.IsNegativeInfinity(DeckZ(at.x)) ? DockLimit(plan, at) - at.y
                               : -DeckZ(at.x) + 0.75f, DeckRate(plan, at, normal), clears));
            }

            string[] named = { "PIER A", "PIER B", "PIER C" };
            int want = rng.Range(2, 4);
            // Best-rated roots first; the loop stops once want jetties exist.
            foreach (var (root, heading, room, _, clears) in cands.OrderByDescending(c => c.rate)) {
                if (plan.Decks.Count(d => d.Kind == DeckKind.Jetty) >= want) break;
                // Keeps 8.5 m from every deck root, walks included.
                if (plan.Decks.Any(d => Vector2.Distance(root, d.Root) < 8.5f)) continue;
                if (clears is QuayRun run) {
                    float z = Vector2.Dot(root - run.A, run.U);
                    // On a quay run, the 4.4 m stretch of front centred on the root must still be
                    // open.
                    if (!QuayRun.Open(run.Front, z - 2.2f, z + 2.2f)) continue;
                }

                var jetty = new Deck {
                    Kind = DeckKind.Jetty, Root = root, Dir = Heading(heading + rng.Range(-4f, 4f)),
                    Width = rng.Range(2.2f, 2.9f), Y = plan.DeckY + 0.01f,
                };
                // Tries lengths from the random maximum, capped by room, down to 5 m in 1 m steps.
                // The footprint carries 0.8 margins and HouseT beyond the end. If none fits, no
                // length is set and the check below skips the root.
                for (float L = Mathf.Min(rng.Range(12f, 20f), room); L >= 5; L--) {
                    Vector2[] q = Corners(jetty.Root, jetty.Dir, -jetty.Width * 0.5f - 0.8f,
                                          jetty.Width * 0.5f + 0.8f, 0, L + HouseT);
                    if (Fits(plan, q, jetty.Y + 3.4f, plan.WaterLimit, 2, DeckZ, 0.5f, clears)) {
                        jetty.Length = L;
                        break;
                    }
                }
                if (jetty.Length <= 0) continue;

                int serial = plan.Decks.Count(d => d.Kind == DeckKind.Jetty);
                // Only the first and third jetty may get a gap, and only if at least 8.5 m long.
                // The third gets one half the time.
                bool gap = serial == 0 ? jetty.Length >= 8.5f
                    : serial == 2 && jetty.Length >= 8.5f && rng.Chance(0.5f);
                // Ungapped jetties of 7 m or more sag at the end, always for the first two and 40%
                // of the time after that. E.g. a 7.5 m first jetty sags.
                bool sag = !gap && (serial <= 1 || rng.Chance(0.4f)) && jetty.Length >= 7;
                if (gap) {
                    jetty.GapLen = rng.Range(1.6f, 2.3f);
                    // Keeps at least 2.2 m of deck past the gap. E.g. length 10, GapLen 2 and
                    // fraction 0.6 give min(6, 5.8) = 5.8.
                    jetty.GapAt = Mathf.Min(jetty.Length * rng.Range(0.45f, 0.62f),
                                            jetty.Length - jetty.GapLen - 2.2f);
                } else if (sag) {
                    jetty.SagAt = jetty.Length - rng.Range(3f, 4.5f);
                    jetty.SagAngle = rng.Range(14f, 24f);
                }
                // Davits only go on jetties without a sag, where SagAt is below zero.
                jetty.Davit = jetty.SagAt < 0 && rng.Chance(0.6f);
                jetty.Sign = named[serial];

                if (clears is QuayRun owner) {
                    float z = Vector2.Dot(jetty.Root - owner.A, owner.U);
                    // Marks the jetty's span plus 0.2 m either side as used on the run's front,
                    // blocking later candidates there.
                    owner.Front.Add(new Vector2(z - jetty.Width * 0.5f - 0.2f, z + jetty.Width * 0.5f + 0.2f));
                }
                Take(plan, Corners(jetty.Root, jetty.Dir, -jetty.Width * 0.5f - 0.8f,
                    jetty.Width * 0.5f + 0.8f, 0, jetty.Length + HouseT), jetty.Y + 3.4f, "jetty", jetty);
                plan.Decks.Add(jetty);
                plan.Parts.Add(pc => DeckBuild(pc, plan, jetty, rng));
                if (serial == 0)
                    plan.Probes.Add(("port jetty", new Vector3(jetty.At(1.1f, 0).x, jetty.Y,
                                                               jetty.At(1.1f, 0).y)));
            }
            // Records the failure only when no jetty at all was placed.
            if (plan.Decks.All(d => d.Kind != DeckKind.Jetty))
                plan.Why += (plan.Why.Length > 0 ? ", " : "") + "no room for a jetty";
        }

        // ----------------------------------------------------- the port: geometry

        private void DeckBuild(Piece p, PortPlan plan, Deck d, Rng rng) {
            // Frame coordinates are x across the deck, y up and z along it from the root.
            var f = new Frame(d.Root, YawOf(d.Dir));
            float dt = d.Y, hw = d.Width * 0.5f;
            // True when span z0 to z1 overlaps the gap.
            bool inGap(float z0, float z1) => d.GapAt > 0 && z1 > d.GapAt && z0 < d.GapAt + d.GapLen;

            float runStart = float.NaN, runEnd = 0;
            // Emits one board under the open plank run; NaN in runStart means no run is open.
            void CloseRun() {
                if (!float.IsNaN(runStart))
                    f.Box(p, -hw, dt - 0.1f, runStart, hw, dt, runEnd, Surface.Wood, true, false);
                runStart = float.NaN;
            }
            // Posts, stringers and level planks stop where the sag begins, or at the full length.
            float sagStart = d.SagAt > 0 ? d.SagAt : d.Length;
            float plankFrom = -d.Lead;
            float[] stringers = d.Width > 4
                ? new[] { -(hw - 0.4f), 0f, hw - 0.4f }
                : new[] { -(hw - 0.4f), hw - 0.4f };

            // posts from the bed up to the deck, one on each side and one down the middle on
            // wider decks, with a cap beam and cross braces at each
            int beams = Mathf.Max(2, Mathf.CeilToInt((sagStart - 1.1f) / 2.4f) + 1);
            for (int i = 0; i < beams; i++) {
                float L = Mathf.Lerp(Mathf.Max(0.9f, d.Skip), sagStart - 0.2f, i / (beams - 1f));
                // The last bent of an unsagged jetty gets tall mooring posts.
                bool mooring = i == beams - 1 && d.SagAt < 0 && d.Kind == DeckKind.Jetty;
                foreach (float side in d.Width > 4
                             ? new[] { -(hw + 0.17f), 0f, hw + 0.17f }
                             : new[] { -(hw + 0.17f), hw + 0.17f }) {
                    // Post tops end free above the deck; the middle post stops 0.42 below it.
                    float free = side == 0 ? -0.42f : mooring ? rng.Range(Sink, 0.9f) : rng.Range(0.05f, 0.2f);
                    p.Tint = Weathered;
                    p.Prism(f.P(side, _bed - 0.5f, L), 0.17f, dt + free - (_bed - 0.5f),
                            6, Surface.Wood, true, true);
                    p.Tint = Piece.White;
                    // A grime collar at the waterline around each post.
                    p.Prism(f.P(side, _flood - 0.6f, L), 0.19f, rng.Range(0.75f, 1.1f), 6, Surface.Grime);
                }
                f.Box(p, -hw - 0.2f, dt - 0.66f, L - 0.13f, hw + 0.2f, dt - 0.4f, L + 0.13f, Surface.Wood);
                // Two crossed braces per bent, from deck level down below the flood.
                p.Tube(f.P(-hw - 0.17f, dt - 0.7f, L), f.P(hw + 0.17f, _flood - 2.2f, L), 0.07f, 5, Surface.Wood);
                p.Tube(f.P(hw + 0.17f, dt - 0.7f, L), f.P(-hw - 0.17f, _flood - 2.2f, L), 0.07f, 5, Surface.Wood);
                if (i > 0) {
                    float above = Mathf.Lerp(Mathf.Max(0.9f, d.Skip), sagStart - 0.2f, (i - 1f) / (beams - 1f));
                    foreach (float side in new[] { -(hw + 0.17f), hw + 0.17f }) {
                        // Side braces between neighbouring bents appear 60% of the time and never
                        // across the gap.
                        if (inGap(above, L) || !rng.Chance(0.6f)) continue;
                        p.Tube(f.P(side, dt - 0.7f, above), f.P(side, _flood - 1.8f, L),
                               0.06f, 5, Surface.Wood);
                    }
                }
            }

            // stringers under the planks, broken where the deck has a gap
            foreach (float x in stringers) {
                if (d.GapAt > 0) {
                    // Stringers stop at the gap and resume after it.
                    f.Box(p, x - 0.11f, dt - 0.4f, plankFrom, x + 0.11f, dt - 0.1f, d.GapAt,
                          Surface.Wood, true, true);
                    f.Box(p, x - 0.11f, dt - 0.4f, d.GapAt + d.GapLen, x + 0.11f, dt - 0.1f, sagStart,
                          Surface.Wood, true, true);
                } else {
                    f.Box(p, x - 0.11f, dt - 0.4f, plankFrom, x + 0.11f, dt - 0.1f, sagStart,
                          Surface.Wood, true, true);
                }
            }

            // deck planks, a few missing; each unbroken run gets a board beneath it
            runStart = float.NaN;
            runEnd = 0;
            float inset = d.Kind == DeckKind.Jetty ? 0.07f : 0.03f;
            // Planks are 0.27 wide on a 0.32 pitch. Past QuayBand and short of the sag, planks go
            // missing at 7% on jetties and 3% on walks. Each gap or missing plank closes the run
            // beneath.
            for (float z = plankFrom + 0.02f; z + 0.27f <= sagStart; z += 0.32f) {
                if (inGap(z, z + 0.27f) || (z > QuayBand && z < sagStart - Sink && rng.Chance(inset)))
                    CloseRun();
                else {
                    if (float.IsNaN(runStart)) runStart = z;
                    runEnd = z + 0.27f;
                    byte b = (byte)rng.Range(170, 256);
                    // b is at least 170, so b - 18 never wraps below zero.
                    p.Tint = new Color32(b, (byte)(b - 6), (byte)(b - 18), 0xFF);
                    p.Rotated(f.P(rng.Range(-0.08f, 0.08f), dt - 0.05f + rng.Range(-0.012f, 0.012f),
                                  z + 0.135f), new Vector3(d.Width + rng.Range(-0.15f, 0.1f), 0.1f, 0.27f),
                        f.R * Quaternion.Euler(0, rng.Range(-0.8f, 0.8f), 0), Surface.Wood);
                }
            }
            // Closes the last run, which the loop leaves open.
            CloseRun();

            // a gap in the deck: a fallen beam into the water and a broken board hanging at
            // the far edge
            p.Tint = Piece.White;
            if (d.GapAt > 0) {
                float sign = rng.Chance(0.5f) ? 1 : -1;
                // A beam falls from a stringer line at the gap's near edge down to below the
                // flood, on a random side.
                p.Beam(f.P(sign * (hw - 0.4f), dt - 0.1f, d.GapAt),
                       f.P(sign * (hw - 0.4f) * 0.8f, _flood - 0.7f, d.GapAt + 1.1f), 0.22f, 0.3f,
                       Surface.Wood);
                // A broken board tilts down 35 degrees from the gap's far edge.
                var built = new Frame(f.P(0, dt - 0.1f, d.GapAt + d.GapLen),
                                      f.R * Quaternion.Euler(-35, rng.Range(-10f, 10f), 0));
                built.Box(p, -hw * Sink, 0, -0.27f, hw * 0.7f, 0.1f, 0, Surface.Wood);
            }

            // the end sagging into the water: rails, planks with a few gone, a pad beneath,
            // and two posts at the foot
            if (d.SagAt > 0) {
                // The sagging part spans the last mw metres and is built in its own frame, tilted
                // by SagAngle.
                float mw = d.Length - d.SagAt;
                var house = new Frame(f.P(0, dt, d.SagAt), f.R * Quaternion.Euler(d.SagAngle,
                    rng.Range(-4f, 4f), rng.Range(-5f, 5f)));
                foreach (float s in new[] { -1f, 1f })
                    house.Box(p, s * (hw - 0.4f) - 0.11f, -0.4f, 0, s * (hw - 0.4f) + 0.11f, -0.1f,
                              mw, Surface.Wood, true, true);
                for (float z = 0.02f; z + 0.27f <= mw; z += 0.32f)
                    if (!rng.Chance(0.12f))   // a plank gone
                        house.Box(p, -hw + rng.Range(-0.1f, 0.1f), -0.1f, z, hw + rng.Range(-0.1f, 0.1f),
                                  0, z + 0.27f, Surface.Wood);
                // A pad under the whole sagging part, below its planks.
                house.Box(p, -hw, -0.1f, 0, hw, 0, mw, Surface.Wood, true, false);
                Vector3 toe = f.P(-hw - 0.17f, _bed - 0.5f, d.SagAt + mw * Sink);
                p.Prism(toe, 0.17f, _flood + rng.Range(0.1f, 0.4f) - toe.y, 6, Surface.Wood,
                        true, true);
                Vector3 mark = f.P(hw + 0.17f, _bed - 0.5f, d.SagAt + mw * 0.8f);
                p.Tube(mark, mark + (Vector3.up * (_flood - _bed + 0.8f) + f.D(0.25f, 0, -1)),
                       0.17f, 6, Surface.Wood, collider: true);
            }

            // metal plates along the outer edge every few metres
            for (float s = 1.6f; s < sagStart - 0.5f; s += rng.Range(3f, 5f))
                if (!inGap(s - HouseT, s + HouseT))
                    f.Box(p, d.Out * (hw - 0.18f) - 0.06f, dt, s - 0.22f, d.Out * (hw - 0.18f) + 0.06f,
                          dt + 0.1f, s + 0.22f, Surface.Metal);

            // signage: boards or an open arch
            if (d.Sign != null) {
                // Walks get a board on their inner side, starting past any Skip; jetties and other
                // decks get an arch.
                if (d.Kind == DeckKind.Walk)
                    NameBoard(p, f, -d.Out * (hw + 0.12f), d.Out, dt,
                              Mathf.Max(d.Skip, 0) + VendLowBoost, d.Sign, rng);
                else
                    NameArch(p, f, hw, dt, d.Sign, rng);
            }

            // davit: a rusted post and arm with a hook block and a rope hanging to the water
            if (d.Davit) {
                // The davit stands on the outer edge 0.7 m before the deck's level end. Its arm
                // reaches out from a 2.5 m post.
                Vector3 root = f.P(d.Out * (hw - HouseT), dt, sagStart - 0.7f),
                        top = root + Vector3.up * 2.5f,
                        beam = top + f.D(d.Out * 1.1f, 0.2f, HouseT);
                p.Tint = Rust;
                p.Prism(root, 0.12f, 0.2f, 6, Surface.Metal, false, true);
                p.Tube(root, top, 0.08f, 6, Surface.Metal, collider: true);
                p.Tube(top - Vector3.up * 0.1f, beam, 0.07f, 6, Surface.Metal, collider: true);
                p.Tube(top - Vector3.up * 0.9f, top + f.D(d.Out * Sink, 0, 0.15f),
                       0.04f, 5, Surface.Metal);
                p.Tint = Piece.White;
                p.MinMax(beam + new Vector3(-0.1f, -0.25f, -0.1f), beam + new Vector3(0.1f, 0, 0.1f), Surface.Steel);
                // Sag 0 keeps the hanging rope straight.
                Rope(p, beam + Vector3.down * 0.25f, new Vector3(beam.x, _flood - 0.3f, beam.z), 0);
            }
        }

        /// <summary>
        /// Hangs one name board between two posts across the deck entrance and letters it on both
        /// faces.
        /// </summary>
        private static void NameArch(Piece p, Frame f, float hw, float dt, string name, Rng rng) {
            p.Tint = Weathered;
            foreach (float s in new[] { -hw - 0.05f, hw + 0.05f })
                f.Box(p, s - 0.09f, dt - 0.1f, 0.12f, s + 0.09f, dt + 3.25f, 0.3f, Surface.Wood, true, true);
            p.Tint = Piece.White;
            f.Box(p, -hw - 0.2f, dt + 2.85f, 0.18f, hw + 0.2f, dt + 3.3f, 0.24f, Surface.SignBlue);
            float a = Letters.Width(name, 0.048f);
            // The two faces run in opposite directions, so the name reads correctly from either
            // side.
            Letters.Draw(p, f.P(-a * 0.5f, dt + 2.91f, 0.18f), f.D(1, 0, 0), Vector3.up, f.D(0, 0, -1), name,
                         0.048f, 0.02f, Surface.Paint, rng);
            Letters.Draw(p, f.P(a * 0.5f, dt + 2.91f, 0.24f), f.D(-1, 0, 0), Vector3.up, f.D(0, 0, 1), name,
                         0.048f, 0.02f, Surface.Paint, rng);
        }

        /// <summary>
        /// The board is 0.4 longer than the name and stands on two posts from below the flood.
        /// </summary>
        private void NameBoard(Piece p, Frame f, float x, float out_, float dt, float z,
                               string name, Rng rng) {
            float w = Letters.Width(name, 0.07f) + 0.4f;
            p.Tint = Weathered;
            foreach (float s in new[] { z, z + w })
                f.Box(p, x - 0.07f, _flood - 0.5f, s - 0.07f, x + 0.07f, dt + 2.6f, s + 0.07f, Surface.Wood,
                      true, true);
            p.Tint = Piece.White;
            f.Box(p, x - 0.04f, dt + 1.7f, z, x + 0.04f, dt + 2.45f, z + w, Surface.SignYellow);
            // Letters start 0.2 in from whichever end keeps them reading forward on the side that
            // out_ faces.
            Vector3 on = f.P(x + out_ * 0.04f, dt + 1.83f, out_ > 0 ? z + 0.2f : z + w - 0.2f);
            Letters.Draw(p, on, f.D(0, 0, out_), Vector3.up, f.D(out_, 0, 0), name, 0.07f, 0.02f,
                         Surface.Paint, rng);
        }

        private static void Rope(Piece p, Vector3 a, Vector3 b, float sag = -1) {
            // By default the rope sags 12% of its span, at most 0.6, e.g. 0.36 for 3 m.
            if (sag < 0) sag = Mathf.Min(0.6f, Vector3.Distance(a, b) * 0.12f);
            Vector3 bight = (a + b) * 0.5f + Vector3.down * sag;
            p.Tube(a, bight, 0.035f, 4, Surface.Wood);
            p.Tube(bight, b, 0.035f, 4, Surface.Wood);
        }

        /// <summary>A rowboat with its own size, pitch, roll and hull paint.</summary>
        private static Hull Rowboat(Rng rng) => new Hull {
            Length = rng.Range(4.2f, 5.2f), Beam = rng.Range(1.6f, 1.9f), Depth = 0.7f,
            Pitch = rng.Range(-3f, 3f), Roll = rng.Range(-6f, 6f),
            Paint = rng.Pick(HullPaints),
        };
    }
}
