/*
 * Plans where boats and the harbour master's house go in the port district, and builds the boat
 * hulls. PortBoats and PortHouse check each candidate footprint with Fits and record it with Take.
 * They queue the geometry as lambdas on plan.Parts, so meshes are built later, and any rng
 * captured in a lambda is drawn from only when that part is built. PortBoats moors at most one
 * rowboat per deck and one against a quay wall, then places at most one tilted fishing hull;
 * BoatHull turns every Hull record into geometry. PortHouse tries a quay run first, then a new
 * platform deck, and hands the chosen frame to HousePlan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen {

public static partial class CityGenerator {

    // ---------------- port district ----------------

    sealed partial class Geo {

        /// <summary>
        /// Runs three passes over one plan: boats moored alongside decks, one boat against a quay
        /// wall, and one tilted fishing boat. Each candidate is a padded footprint around the hull
        /// that must pass Fits before Take records it, so later passes test against earlier boats.
        /// </summary>
        void PortBoats(PortPlan plan, Rng rng) {
            // rowboats moored alongside the decks
            foreach (Deck deck in plan.Decks.ToList()) {
                // ToList walks a copy of the deck list, so decks added to plan.Decks during this
                // pass are not visited. The mooring roll below happens only on the first attempt:
                // a failed roll means this deck gets no boat, while later attempts only retry
                // placement.
                for (int attempt = 0; attempt < 5; attempt++) {
                    if (attempt == 0 && !rng.Chance(deck.Kind == DeckKind.Jetty ? 0.85f : 0.7f)) break;
                    Hull hull = Rowboat(rng);
                    // Usable length ends at the sag point if there is one, otherwise at the gap
                    // point, otherwise at the full length. A value of zero or less means that
                    // feature is absent.
                    float reach = deck.SagAt > 0f ? deck.SagAt : deck.GapAt > 0f ? deck.GapAt : deck.Length;
                    // Requiring the hull length plus 2 keeps the along range non-empty, since its
                    // width is reach - length - 1.7, which is at least 0.3. Example: reach 12 and
                    // hull length 4 give along in [3.2, 9.5].
                    if (reach < hull.Length + 2f) break;
                    float along = rng.Range(1.2f + hull.Length * 0.5f, reach - hull.Length * 0.5f - 0.5f);
                    // Non-jetty decks moor on their Out side only; jetties pick a side at random.
                    float side = deck.Kind != DeckKind.Jetty ? deck.Out : rng.Chance(0.5f) ? 1f : -1f;
                    // The lateral offset is half the deck width plus half the beam plus 0.5, which
                    // leaves a 0.5 gap between the deck edge and the hull side.
                    Vector2 centre = deck.At(along, side * (deck.Width * 0.5f + 0.5f + hull.Beam * 0.5f));
                    Vector2 heading = deck.Dir * (rng.Chance(0.6f) ? 1f : -1f);
                    hull.Yaw = YawOf(heading) + rng.Range(-5f, 5f);
                    // The hull floats 0.42 to 0.58 above the flood level, and the height given to
                    // Fits and Take is 0.4 above that.
                    hull.At = new Vector3(centre.x, _flood + rng.Range(0.42f, 0.58f), centre.y);
                    Vector2[] foot = Corners(centre, heading,
                        -hull.Beam * 0.5f - 0.25f, hull.Beam * 0.5f + 0.25f,
                        -hull.Length * 0.5f - 0.25f, hull.Length * 0.5f + 0.25f);
                    // Unlike the quay pass, this one passes the deck as the last argument. A
                    // rejected spot retries with a fresh hull, up to five times per deck.
                    if (!Fits(plan, foot, hull.At.y + 0.4f, plan.WaterLimit, QuayBand, ShoreZ, 0.5f, deck)) continue;
                    Take(plan, foot, hull.At.y + 0.4f, "rowboat", null, false);
                    // The bow point is 0.45 of the length ahead of the centre along the heading.
                    Vector3 bow = hull.At + new Vector3(heading.x, 0f, heading.y) * hull.Length * 0.45f;
                    // The cleat is the bow projected onto the deck axis, clamped to [0.9, reach -
                    // 0.2] so it stays on the usable part of the deck. It sits 0.17 past the
                    // deck's half width, on the boat's side.
                    Vector2 cleat = deck.At(
                        Mathf.Clamp(Vector2.Dot(new Vector2(bow.x, bow.z) - deck.Root, deck.Dir), 0.9f, reach - 0.2f),
                        side * (deck.Width * 0.5f + 0.17f));
                    Vector3 tie = new Vector3(cleat.x, deck.Y + 0.05f, cleat.y);
                    // Only the hull and tie points are captured here; the lambda builds the hull
                    // and rope when plan.Parts is run.
                    plan.Parts.Add(pc => {
                        BoatHull(pc, hull);
                        Rope(pc, tie, bow, -1f);
                    });
                    break;
                }
            }

            // one more against a quay wall
            for (int attempt = 0; attempt < 10 && plan.Runs.Count > 0 && rng.Chance(0.9f); attempt++) {
                // The loop rolls 0.9 on every pass, so one failed roll ends the quay attempt, and
                // it never starts without quay runs.
                QuayRun run = plan.Runs[rng.Range(0, plan.Runs.Count)];
                Hull hull = Rowboat(rng);
                if (run.Length < hull.Length + 2f) continue;
                // This keeps 0.8 between each hull end and the run's ends. The length check above
                // leaves the range at least 0.4 wide.
                float along = rng.Range(hull.Length * 0.5f + 0.8f, run.Length - hull.Length * 0.5f - 0.8f);
                // The hull centre stands 0.45 plus half the beam off the run line.
                Vector2 centre = run.At(along, 0.45f + hull.Beam * 0.5f);
                Vector2 heading = run.U * (rng.Chance(0.5f) ? 1f : -1f);
                hull.Yaw = YawOf(heading) + rng.Range(-4f, 4f);
                hull.At = new Vector3(centre.x, _flood + rng.Range(0.4f, 0.55f), centre.y);
                Vector2[] foot = Corners(centre, heading,
                    -hull.Beam * 0.5f - 0.25f, hull.Beam * 0.5f + 0.25f,
                    -hull.Length * 0.5f - 0.25f, hull.Length * 0.5f + 0.25f);
                if (!Fits(plan, foot, hull.At.y + 0.4f, plan.WaterLimit, QuayBand, ShoreZ, 0.5f)) continue;
                Take(plan, foot, hull.At.y + 0.4f, "rowboat", null, false);
                Vector3 bow = hull.At + new Vector3(heading.x, 0f, heading.y) * hull.Length * 0.45f;
                // The ring sits on the other side of the run line (-0.35) and is shifted half a
                // hull plus 0.6 toward the end the bow points at. Dot(heading, run.U) is exactly
                // +1 or -1 here.
                Vector2 ring = run.At(along + Vector2.Dot(heading, run.U) * (hull.Length * 0.5f + 0.6f), -0.35f);
                // The tie point is on top of the coping, at this run's lift.
                Vector3 tie = new Vector3(ring.x, plan.Top + run.Lift + CopingH + 0.03f, ring.y);
                plan.Parts.Add(pc => {
                    BoatHull(pc, hull);
                    Rope(pc, tie, bow, -1f);
                });
                break;
            }

            // a fishing boat sunk by the bow off the waterfront
            var spots = new List<(Vector2 at, Vector2 off, Vector2 along)>();
            // Anchor spots are the midpoint of each walkway's outer edge, a point 60% along each
            // jetty at +half width, and each quay run's midpoint. Each spot carries an outward
            // direction and an along direction.
            foreach (Deck deck in plan.Decks.Where(d => d.Kind == DeckKind.Walk))
                spots.Add((deck.At(deck.Length * 0.5f, deck.Out * deck.Width * 0.5f), deck.Normal, deck.Dir));
            foreach (Deck deck in plan.Decks.Where(d => d.Kind == DeckKind.Jetty))
                spots.Add((deck.At(deck.Length * 0.6f, deck.Width * 0.5f), deck.Side, deck.Dir));
            foreach (QuayRun run in plan.Runs)
                spots.Add((run.At(run.Length * 0.5f, 0.1f), run.N, run.U));

            for (int attempt = 0; attempt < 40 && spots.Count > 0; attempt++) {
                var (spot, off, along) = spots[rng.Range(0, spots.Count)];
                // Under Unity's Euler convention a positive x rotation tips +z downward, so the
                // negative pitch here raises the hull's +z end. The roll lists the hull by up to
                // 15 degrees.
                Hull hull = new Hull {
                    Length = rng.Range(8f, 11f), Beam = rng.Range(2.8f, 3.4f), Depth = 2f, Cabin = true,
                    Pitch = -rng.Range(9f, 16f), Roll = rng.Range(-15f, 15f), Paint = rng.Pick(HullPaints),
                };
                // The centre is scattered up to 6 along the anchor and pushed out by 0.8 to 4 plus
                // half the beam, so the hull clears the edge.
                Vector2 centre = spot + along * rng.Range(-6f, 6f) + off * (rng.Range(0.8f, 4f) + hull.Beam * 0.5f);
                // The heading follows the anchor's along direction, flipped half the time and
                // skewed by up to 30 degrees.
                Vector2 heading = Heading(YawOf(along) + (rng.Chance(0.5f) ? 0f : 180f) + rng.Range(-30f, 30f));
                float dip = Mathf.Sin(-hull.Pitch * Mathf.Deg2Rad);
                hull.Yaw = YawOf(heading);
                // dip is the sine of the tilt, so the +z end rises 0.5 * length * dip above the
                // centre. Lowering the centre by that amount keeps the raised end 0.8 to 1.6 above
                // _flood. Example: length 10 and pitch -12 give dip ≈ 0.208, which lowers the
                // centre by about 1.04.
                hull.At = new Vector3(centre.x, _flood + rng.Range(0.8f, 1.6f) - 0.5f * hull.Length * dip, centre.y);
                // The reserved height is the higher of two values: the raised end plus 0.4, and
                // the mast tip, which stands 0.12 of the length forward of centre and rises about
                // 4.6.
                float top = Mathf.Max(hull.At.y + 0.5f * hull.Length * dip + 0.4f, hull.At.y + 0.12f * hull.Length * dip + 4.6f);
                // Sideways padding is 0.7 against 0.3 at the ends, and Fits gets band 2 instead of
                // QuayBand.
                Vector2[] foot = Corners(centre, heading,
                    -hull.Beam * 0.5f - 0.7f, hull.Beam * 0.5f + 0.7f,
                    -hull.Length * 0.5f - 0.3f, hull.Length * 0.5f + 0.3f);
                if (!Fits(plan, foot, top, plan.WaterLimit, 2f, ShoreZ, 0.5f)) continue;
                Take(plan, foot, top, "sunk fishing boat", null, false);
                // rng is captured here, so BoatHull draws the deck junk from it when the part is
                // built, not now.
                plan.Parts.Add(pc => BoatHull(pc, hull, rng));
                // Returning on the first success means there is at most one fishing boat.
                return;
            }
        }

        /// <summary>
        /// Builds a hull in its own frame: x across the beam, y up, and z from the transom at -0.45
        /// length to the tip at 0.5 length. The Frame applies At with pitch, yaw and roll to every
        /// point and facing. A null rng skips the deck junk; PortBoats passes rng only for the
        /// fishing boat.
        /// </summary>
        void BoatHull(Piece p, Hull h, Rng rng = null) {
            var f = new Frame(h.At, Quaternion.Euler(h.Pitch, h.Yaw, h.Roll));
            Vector3 W(Vector3 v) => f.P(v.x, v.y, v.z);
            void Q(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 facing, Surface surf) =>
                p.Quad(W(a), W(b), W(c), W(d), f.D(facing.x, facing.y, facing.z), surf, false);

            float len = h.Length;
            float half = h.Beam * 0.5f;
            float depth = h.Depth;
            Surface bottom = h.Paint == Surface.SignRed ? Surface.Grime : Surface.Window;

            // hull stations from stern to bow
            var sheer = new Vector3[10, 2];
            // There are ten stations from stern to tip. Each holds outer and inner sheer and bilge
            // points for both sides, plus centreline keel and floor points, with 0.07 between the
            // shells.
            var bilge = new Vector3[10, 2];
            var innerSheer = new Vector3[10, 2];
            var innerBilge = new Vector3[10, 2];
            var keel = new Vector3[10];
            var floor = new Vector3[10];
            for (int i = 0; i <= 9; i++) {
                float t = i / 9f;
                float z = Mathf.Lerp(-0.45f * len, 0.5f * len, t);
                // The beam grows from 0.8 of the half width at the transom to full width at
                // mid-length, then closes to zero at the tip. Max keeps the cosine from going
                // slightly negative at t = 1.
                float w = t < 0.5f
                    ? half * Mathf.Lerp(0.8f, 1f, Mathf.Sin(t / 0.5f * Mathf.PI * 0.5f))
                    : half * Mathf.Pow(Mathf.Max(0f, Mathf.Cos((t - 0.5f) / 0.5f * Mathf.PI * 0.5f)), 0.75f);
                // The sheer rises with t cubed toward the tip and is 1.6 times steeper for cabin
                // hulls. At t = 1 it reaches 0.36, or 0.54 with a cabin.
                float top = 0.06f + 0.3f * t * t * t * (h.Cabin ? 1.6f : 1f);
                // The keel stays at full depth over the aft 70% and rises to a quarter of the
                // depth at the tip.
                float low = -depth * (t < 0.7f ? 1f : Mathf.Lerp(1f, 0.25f, (t - 0.7f) / 0.3f));
                for (int s = 0; s < 2; s++) {
                    float sign = s == 0 ? -1f : 1f;
                    sheer[i, s] = new Vector3(sign * w, top, z);
                    bilge[i, s] = new Vector3(sign * w * 0.82f, Mathf.Lerp(top, low, 0.7f), z);
                    // Inner points are inset by 0.07 and clamped at zero, so the two sides never
                    // cross the centreline near the tip.
                    innerSheer[i, s] = new Vector3(sign * Mathf.Max(0f, w - 0.07f), top, z);
                    innerBilge[i, s] = new Vector3(sign * Mathf.Max(0f, w * 0.82f - 0.07f), Mathf.Lerp(top, low, 0.7f) + 0.07f, z);
                }
                keel[i] = new Vector3(0f, low, z);
                floor[i] = new Vector3(0f, low + 0.07f, z);
            }

            // Between neighbouring stations, each side gets five quads: the painted topside, the
            // bottom, two wooden inner faces, and a cap joining the outer and inner sheer.
            for (int i = 0; i < 9; i++) {
                for (int s = 0; s < 2; s++) {
                    float sign = s == 0 ? -1f : 1f;
                    Q(sheer[i, s], sheer[i + 1, s], bilge[i + 1, s], bilge[i, s], new Vector3(sign, 0.2f, 0f), h.Paint);
                    Q(bilge[i, s], bilge[i + 1, s], keel[i + 1], keel[i], new Vector3(sign * 0.5f, -1f, 0f), bottom);
                    Q(innerSheer[i, s], innerSheer[i + 1, s], innerBilge[i + 1, s], innerBilge[i, s], new Vector3(-sign, 0.2f, 0f), Surface.Wood);
                    Q(innerBilge[i, s], innerBilge[i + 1, s], floor[i + 1], floor[i], new Vector3(-sign * 0.5f, 1f, 0f), Surface.Wood);
                    Q(sheer[i, s], sheer[i + 1, s], innerSheer[i + 1, s], innerSheer[i, s], Vector3.up, Surface.Wood);
                }
            }

            // transom
            for (int s = 0; s < 2; s++) {
                // These quads close station 0 on each side. The centre panel is then emitted
                // twice: painted facing back and wooden facing forward. A quad whose last two
                // points repeat is a triangle.
                Q(sheer[0, s], innerSheer[0, s], innerBilge[0, s], bilge[0, s], Vector3.back, h.Paint);
                Q(bilge[0, s], innerBilge[0, s], floor[0], keel[0], Vector3.back, h.Paint);
            }
            Q(innerSheer[0, 0], innerSheer[0, 1], innerBilge[0, 1], innerBilge[0, 0], Vector3.back, h.Paint);
            Q(innerBilge[0, 0], innerBilge[0, 1], floor[0], floor[0], Vector3.back, h.Paint);
            Q(innerSheer[0, 0], innerSheer[0, 1], innerBilge[0, 1], innerBilge[0, 0], Vector3.forward, Surface.Wood);
            Q(innerBilge[0, 0], innerBilge[0, 1], floor[0], floor[0], Vector3.forward, Surface.Wood);

            float stern = -0.45f * len;
            float foreEnd = 0.22f * len;
            float floorTop = -depth + 0.07f + 0.12f;
            // Adds floorboards up to 0.3 length, a box along each side from the transom to
            // foreEnd, and a box across the stern.
            f.Box(p, -half * 0.6f, -depth + 0.07f, stern + 0.1f, half * 0.6f, floorTop, 0.3f * len, Surface.Wood, true, true);
            f.Box(p, -half * 0.92f, -depth * 0.55f, stern, -half * 0.92f + 0.14f, 0.06f, foreEnd, h.Paint, true, false);
            f.Box(p, half * 0.92f - 0.14f, -depth * 0.55f, stern, half * 0.92f, 0.06f, foreEnd, h.Paint, true, false);
            f.Box(p, -half * 0.8f, -depth * 0.6f, stern, half * 0.8f, 0.06f, stern + 0.14f, h.Paint, true, false);

            // bow planking
            foreach (float sign in new[] { -1f, 1f }) {
                // Each side gets one slab from the end of the side box to the tip at 0.49 length,
                // yawed by atan2 of its run so it follows the narrowing bow.
                Vector3 start = new Vector3(sign * half * 0.95f, 0f, foreEnd);
                Vector3 end = new Vector3(0f, 0f, 0.49f * len);
                Vector3 run = end - start;
                Vector3 mid = (start + end) * 0.5f;
                p.Rotated(f.P(mid.x * 0.9f, -depth * 0.25f + 0.1f, mid.z),
                    new Vector3(0.14f, depth * 0.5f + 0.2f, run.magnitude),
                    f.R * Quaternion.Euler(0f, Mathf.Atan2(run.x, run.z) * Mathf.Rad2Deg, 0f), h.Paint, true, false);
            }

            // Hulls without Cabin end here, with two thwarts and a bow seat.
            if (!h.Cabin) {
                // thwarts and bow seat
                foreach (float z in new[] { -0.25f * len, 0.05f * len })
                    f.Box(p, -half * 0.9f, -depth * 0.35f - 0.07f, z - 0.17f, half * 0.9f, -depth * 0.35f, z + 0.17f, Surface.Wood, true, true);
                f.Box(p, -half * 0.6f, -depth * 0.35f - 0.07f, 0.28f * len, half * 0.6f, -depth * 0.35f, 0.38f * len, Surface.Wood, true, true);
                return;
            }

            // deck and wheelhouse
            float deckY = -0.35f;
            // Cabin hulls get a deck at -0.35 and a narrower foredeck. The wheelhouse is 0.22 of
            // the length long and starts 0.7 ahead of the transom. Its steel roof overhangs by
            // 0.12, and by 0.2 at the front.
            f.Box(p, -half * 0.86f, deckY - 0.12f, stern + 0.1f, half * 0.86f, deckY, 0.3f * len, Surface.Wood, true, true);
            f.Box(p, -half * 0.45f, deckY - 0.12f, 0.3f * len, half * 0.45f, deckY, 0.42f * len, Surface.Wood, true, true);
            float cabinBack = stern + 0.7f;
            float cabinFront = cabinBack + len * 0.22f;
            float cabinHalf = half * 0.62f;
            f.Box(p, -cabinHalf, deckY, cabinBack, cabinHalf, 1.9f, cabinFront, Surface.Paint, true, true);
            f.Box(p, -cabinHalf - 0.12f, 1.9f, cabinBack - 0.12f, cabinHalf + 0.12f, 2.05f, cabinFront + 0.2f, Surface.Steel, true, true);
            f.Pane(p, -cabinHalf + 0.15f, 1f, -0.08f, 1.7f, cabinFront + 0.03f, Surface.Window, false);
            f.Pane(p, 0.08f, 1f, cabinHalf - 0.15f, 1.7f, cabinFront + 0.03f, Surface.Window, false);
            f.SidePane(p, cabinBack + 0.3f, 1f, cabinFront - 0.3f, 1.7f, cabinHalf + 0.03f, Surface.Window, false);
            f.SidePane(p, cabinBack + 0.3f, 1f, cabinFront - 0.3f, 1.7f, -cabinHalf - 0.03f, Surface.Window, true);

            // rusted mast, boom and stay
            p.Tint = Rust;
            // Rust tint applies only to the mast rig and is reset to white so later pieces on p
            // are not affected.
            Vector3 mast = f.P(0f, deckY, 0.12f * len);
            p.Tube(mast, mast + f.D(0f, 4.6f, 0.3f), 0.1f, 6, Surface.Steel, true);
            p.Tube(mast + f.D(0f, 1.3f, 0f), mast + f.D(0f, 1.5f, -len * 0.25f), 0.06f, 5, Surface.Steel, false);
            p.Tube(mast + f.D(0f, 4.4f, 0.28f), f.P(0f, 0.3f, 0.48f * len), 0.02f, 4, Surface.Steel, false);
            p.Tint = Piece.White;

            if (rng == null) return;

            // silt and junk on the deck of a sunk boat
            for (int i = 0; i < 5; i++) {
                float z = rng.Range(0.05f, 0.22f) * len;
                p.Rotated(f.P(rng.Range(-half * 0.4f, half * 0.4f), deckY + 0.15f, z),
                    new Vector3(rng.Range(0.8f, 1.4f), 0.32f, rng.Range(0.7f, 1.2f)),
                    f.R * Quaternion.Euler(rng.Range(-8f, 8f), rng.Range(0f, 180f), rng.Range(-8f, 8f)), Surface.Grime, false, true);
                p.Prism(f.P(rng.Range(-half * 0.5f, half * 0.5f), deckY + 0.28f, z), 0.12f, 0.16f, 6,
                    rng.Chance(0.5f) ? Surface.Grime : Surface.SignBlue, false, true, 0f);
            }
            f.Box(p, -half * 0.5f, deckY, 0.04f * len, half * 0.5f, deckY + 0.3f, 0.23f * len, Surface.Grime, true, false);
        }

        /// <summary>
        /// Tries a house on a quay run unless pierHead is set. Otherwise it builds a new 9.5 by 8
        /// platform deck at a shuffled spot and puts the house and cargo on it. If nothing fits, it
        /// can append a reason to plan.Why.
        /// </summary>
        void PortHouse(PortPlan plan, Rng rng, bool pierHead) {
            Rect dock = plan.Dock;
            // This is the height reserved above the base for every house footprint below.
            float houseH = 5.6499996f;

            // first try the quay itself
            for (int attempt = 0; attempt < 30 && plan.Runs.Count > 0 && !pierHead; attempt++) {
                QuayRun run = plan.Runs[rng.Range(0, plan.Runs.Count)];
                if (run.Length < 8.2f) continue;
                // The house is 6.6 wide (3.3 each way). along keeps at least 4.1 from both ends of
                // the run, which the 8.2 length check makes possible.
                float along = rng.Range(4.1f, run.Length - 3.3f - 0.8f);
                float back = -1.95f;
                Vector2[] foot = run.Quad(along - 3.3f - 0.4f, along + 3.3f + 0.4f, back - HouseD - 0.5f, back + 0.5f);
                Rect box = Bounds(foot);
                // Spots closer than 10 to the dock centre are rejected, measured along x only.
                if (Mathf.Max(0f, Mathf.Max(box.xMin - dock.center.x, dock.center.x - box.xMax)) < 10f) continue;
                if (!QuayRun.Open(run.Taken, along - 3.3f - 0.6f, along + 3.3f + 0.6f)) continue;
                if (!Fits(plan, foot, plan.Top + run.Lift + houseH, plan.ZLimit, 2f, run.ShownZ, 0.3f)) continue;
                Take(plan, foot, plan.Top + run.Lift + houseH, "harbour master's house", new object(), true);
                run.Taken.Add(new Vector2(along - 3.3f - 0.5f, along + 3.3f + 0.5f));
                // The wall frame is set back - run.Back from the run line. The front frame keeps
                // its position and rotation but is lifted to the quay top plus 0.06.
                var wall = new Frame(run.At(along, back - run.Back), run.Yaw);
                var front = new Frame(new Vector3(wall.O.x, plan.Top + run.Lift + 0.06f, wall.O.z), wall.R);
                HousePlan(plan, front, rng.Chance(0.5f), rng);
                return;
            }

            // otherwise a platform of its own off a deck, a quay or the shore
            var spots = new List<(Vector2 at, Vector2 dir, object owner)>();
            // A pier head uses only the end of each jetty without a sag. Otherwise spots are
            // placed every 1.5 along walkways and quay runs, keeping 5 from each end, plus shore
            // ledges. Example: a walkway of length 14 gives s = 5, 6.5 and 8.
            if (pierHead) {
                foreach (Deck deck in plan.Decks.Where(d => d.Kind == DeckKind.Jetty && d.SagAt < 0f))
                    spots.Add((deck.At(deck.Length, 0f), deck.Dir, deck));
            }
            foreach (Deck deck in plan.Decks.Where(d => d.Kind == DeckKind.Walk && !pierHead)) {
                for (float s = 5f; s <= deck.Length - 5f; s += 1.5f)
                    spots.Add((deck.At(s, deck.Out * deck.Width * 0.5f), deck.Normal, deck));
            }
            foreach (QuayRun run in plan.Runs.Where(r => !pierHead)) {
                for (float s = 5f; s <= run.Length - 5f; s += 1.5f)
                    spots.Add((run.At(s, 0.1f), run.N, run));
            }
            for (int i = 0; i < _ends.WaterLine.Length && !pierHead; i++) {
                if (!ShoreLedge(plan, i)) continue;
                float x = _ends.X0 + i * _ends.WaterStep;
                // A shore spot sits 0.95 past the highest DeckZ among x - 5, x and x + 5, faces
                // +z, and gets its own owner object.
                float z = Mathf.Max(DeckZ(x - 5f), DeckZ(x), DeckZ(x + 5f)) + 0.5f + 0.45f;
                spots.Add((new Vector2(x, z), Vector2.up, new object()));
            }

            // Sorting on fresh random keys shuffles the spots; the first one that fits wins.
            foreach (var (at, dir, owner) in spots.OrderBy(_ => rng.Value())) {
                if (Mathf.Abs(at.x - dock.center.x) < 9f) continue;
                Deck pl = new Deck {
                    Kind = DeckKind.Platform, Root = at,
                    Dir = Heading(YawOf(dir) + (pierHead ? 0f : rng.Range(-6f, 6f))),
                    Width = 9.5f, Length = 8f, Y = plan.DeckY + 0.015f,
                };
                Vector2[] foot = pl.Quad(0.4f, 0f, pl.Length + 0.5f);
                if (!Fits(plan, foot, pl.Y + houseH, plan.WaterLimit, 2.5f, DeckZ, 0.5f, owner)) continue;
                Take(plan, foot, pl.Y + houseH, "house platform", pl, false);
                // The new platform joins plan.Decks while the loop walks the separate spots list,
                // so the enumeration is unaffected.
                plan.Decks.Add(pl);
                plan.Parts.Add(pc => DeckBuild(pc, plan, pl, rng));

                float side = rng.Chance(0.5f) ? 1f : -1f;
                Frame pf = new Frame(pl.Root, YawOf(pl.Dir));
                // The door is 1.05 to one side and 1.6 in from the root. The house frame faces
                // back toward the root (yaw + 180), so its negative z runs out along the platform,
                // matching the reserved strip from 1.1 to 7.5.
                Vector3 door = pf.P(side * 1.05f, pl.Y + 0.06f, 1.6f);
                Frame front = new Frame(door, YawOf(pl.Dir) + 180f);
                Take(plan, Corners(pl.Root, pl.Dir, side * 1.05f - 3.3f - 0.4f, side * 1.05f + 3.3f + 0.4f, 1.1f, 7.5f),
                    pl.Y + houseH, "harbour master's house", new object(), false);
                HousePlan(plan, front, rng.Chance(0.5f), rng);

                // cargo beside the house
                float sx = -side * 3.55f;
                // Cargo goes on the side away from the door, 3.55 off the axis, in a row from 0.7
                // to 6.6 along. Its strip sx ± 1.2 is reserved 4.8 high.
                plan.Parts.Add(pc => {
                    CrateStack(pc, pf.P(sx, pl.Y, 6.6f), YawOf(pl.Dir) + 90f + rng.Range(-8f, 8f), 1.05f, 3, rng);
                    Drums(pc, new Frame(pf.P(sx, pl.Y, 4.2f), pf.R), rng);
                    NetHeap(pc, pf.P(sx + side * 0.2f, pl.Y, 2.3f), rng, 1f);
                    RopeCoil(pc, pf.P(sx - side * 0.4f, pl.Y, 0.7f));
                    LampPost(pc, pf, -side * 4.45f, 0.35f, pl.Y, rng.Range(-4f, 4f), -1f);
                });
                Take(plan, Corners(pl.Root, pl.Dir, sx - 1.2f, sx + 1.2f, 0.3f, 7.8f), pl.Y + 4.8f, "crates and drums", pl, false);
                return;
            }

            // Failure is reported only when a pier head was asked for or the plan has no jetty.
            // Entries in plan.Why are separated by commas.
            if (pierHead || plan.Decks.All(d => d.Kind != DeckKind.Jetty))
                plan.Why += (plan.Why.Length > 0 ? ", " : "") + "no room for the house";
        }

        /// <summary>
        /// Places everything through the front frame, where negative z runs into the house and side
        /// mirrors the layout toward the door. It sets plan.House and queues the house geometry,
        /// then adds one loot spot, a probe point and a camera view, each measured in that frame.
        /// </summary>
        void HousePlan(PortPlan plan, Frame front, bool doorLeft, Rng rng) {
            float side = doorLeft ? 1f : -1f;
            Vector3 chest = front.P(side * 1.95f, 0f, -4.1f);
            plan.House = front.P(0f, 0f, -2.7f);
            plan.Parts.Add(pc => HarbourHouse(pc, front, doorLeft, rng));
            plan.Decor.Add(new DecorSpot {
                Position = chest, Kind = DecorKind.Floor, Clearance = 2.5f, Radius = 0.9f,
                Loot = true, Rare = true, Legendary = true,
            });
            plan.Probes.Add(("port house", front.P(-side * 0.6f, 0f, -2.7f)));
            plan.Views.Add(("harbour_house", front.P(side * -2.4f, 2.1f, -0.7f), front.P(side * 1.6f, 0.6f, -4.2f)));
        }
    }
}
}
