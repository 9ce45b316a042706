/*
 * Furnishes one office floor of a generated building and builds the stair flights between floors.
 * Office first collects two lists of floor-plan rectangles: keep, the areas furniture must avoid,
 * and voids, the openings in the floor slab. It then places its items one group at a time. Each
 * candidate is tested with Free (against keep), Open (against voids) or Fits (inside the zone and
 * Open), and most placed items are added to keep. Because of this, groups placed earlier win space
 * over later ones, and reordering the steps changes the layouts that come out. RoomWalls and
 * StairFlight are standalone helpers that take the piece and the building as parameters.
 */
using System;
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
        /// Builds all geometry for floor k into piece p, drawing every random choice from rng in a
        /// fixed order, so the same seed gives the same layout.
        /// </summary>
        private void Office(Piece p, Building b, int k, Rng rng)
        {
            // Only floors strictly between FirstFloor and Floors get an office; for example,
            // FirstFloor 0 and Floors 5 furnishes floors 1 to 4.
            if (k <= b.FirstFloor || k >= b.Floors)
                return;

            // The incoming tint is saved and the piece draws in white until the last step restores
            // it; there is no return between here and that restore.
            Color32 tint = p.Tint;
            p.Tint = Piece.White;
            float y = b.FloorY(k);
            float ceil = b.FloorY(k + 1) - 0.45f;
            float pillarStep = 13.05f;
            float pillarSize = 0.9f;

            // A floor listed in Rooms is furnished only inside its rectangle and gets partition
            // walls; otherwise the whole footprint is used.
            bool zoned = b.Rooms.TryGetValue(k, out Rect zone);
            if (!zoned)
                zone = b.Footprint;
            float ax0 = zone.xMin;
            float ax1 = zone.xMax;
            float az0 = zone.yMin;
            float az1 = zone.yMax;
            if (zoned)
                RoomWalls(p, b, zone, y, ceil);

            // Areas that must stay clear of furniture.
            List<Rect> keep = new List<Rect>();
            // Each opening stores face in x, bay in y and floor in z; only openings on this floor
            // reserve space.
            foreach (Vector3Int opening in b.Openings)
            {
                if (opening.z == k)
                {
                    Vector3 at = b.FacePoint(opening.x, b.BayCenter(opening.x, opening.y), y, -3f);
                    // A 6 by 6 square around a point 3 off the face at the bay centre stays empty.
                    keep.Add(Rect.MinMaxRect(at.x - 3f, at.z - 3f, at.x + 3f, at.z + 3f));
                }
            }
            foreach (Shaft shaft in b.Shafts)
            {
                // Shafts cover floors From to To inclusive and reserve their outline plus 3 on
                // every side.
                if (k >= shaft.From && k <= shaft.To)
                    keep.Add(Rect.MinMaxRect(shaft.X0 - 3f, shaft.Z0 - 3f, shaft.X1 + 3f, shaft.Z1 + 3f));
            }
            foreach (Vector2Int hole in b.Holes)
            {
                // A hole recorded for floor hole.x affects that floor and the one above, so both
                // keep clear of it.
                if (hole.x == k || hole.x + 1 == k)
                {
                    Rect r = HoleRect(b, hole.y);
                    // The margin is wider in z (4) than in x (2.5).
                    keep.Add(Rect.MinMaxRect(r.xMin - 2.5f, r.yMin - 4f, r.xMax + 2.5f, r.yMax + 4f));
                }
            }
            foreach (Niche niche in b.Niches)
            {
                if (niche.Floor == k)
                {
                    // The niche spans from the start of bay Bay0 to the end of bay Bay1, stretched
                    // by 1 at each end and reaching Depth plus QuayBand from the face.
                    float from = FaceStart(b, niche.Face) + niche.Bay0 * b.BayWidth(niche.Face);
                    float to = FaceStart(b, niche.Face) + (niche.Bay1 + 1) * b.BayWidth(niche.Face);
                    Vector3 near = b.FacePoint(niche.Face, from - 1f, y, 0f);
                    Vector3 far = b.FacePoint(niche.Face, to + 1f, y, -niche.Depth - QuayBand);
                    // Min and max are taken because FacePoint can return the two corners in any
                    // order, depending on which face is used.
                    keep.Add(Rect.MinMaxRect(Mathf.Min(near.x, far.x), Mathf.Min(near.z, far.z), Mathf.Max(near.x, far.x), Mathf.Max(near.z, far.z)));
                }
            }
            foreach (Stair stair in b.Stairs)
            {
                // A stair occupies the floor it starts on and the floor it arrives at, plus 2 of
                // margin.
                if (stair.Floor == k || stair.Floor + 1 == k)
                    keep.Add(Rect.MinMaxRect(stair.Well.xMin - 2f, stair.Well.yMin - 2f, stair.Well.xMax + 2f, stair.Well.yMax + 2f));
            }

            // Openings in the floor slab.
            List<Rect> voids = new List<Rect>();
            // Void margins are tighter than keep margins: 0.5 for shafts and stair wells, and
            // HouseT for holes. Ducts, panels and other items test against these voids with Open.
            foreach (Shaft shaft in b.Shafts)
            {
                if (k >= shaft.From && k <= shaft.To)
                    voids.Add(Rect.MinMaxRect(shaft.X0 - 0.5f, shaft.Z0 - 0.5f, shaft.X1 + 0.5f, shaft.Z1 + 0.5f));
            }
            foreach (Vector2Int hole in b.Holes)
            {
                if (hole.x == k || hole.x + 1 == k)
                {
                    Rect r = HoleRect(b, hole.y);
                    voids.Add(Rect.MinMaxRect(r.xMin - HouseT, r.yMin - HouseT, r.xMax + HouseT, r.yMax + HouseT));
                }
            }
            foreach (Stair stair in b.Stairs)
            {
                if (stair.Floor == k || stair.Floor + 1 == k)
                    voids.Add(Rect.MinMaxRect(stair.Well.xMin - 0.5f, stair.Well.yMin - 0.5f, stair.Well.xMax + 0.5f, stair.Well.yMax + 0.5f));
            }

            // Both helpers receive the floor's two lists after they are filled and before any
            // other furniture is placed here.
            VendingMachine(b, k, y, zone, keep, voids);
            Fireplace(p, b, k, y, ceil, zone, keep, voids);

            // Structural pillars.
            for (float px = ax0 + pillarStep * 0.5f; px < ax1 - 2f; px += pillarStep)
            {
                for (float pz = az0 + pillarStep * 0.5f; pz < az1 - 2f; pz += pillarStep)
                {
                    // Pillars sit on a grid starting half a step in from the zone's corner. For x
                    // from 0 to 30, px takes 6.525 and 19.575, and stops before 32.625 because it
                    // passes 28. Pillars are not added to keep.
                    Rect pillar = Rect.MinMaxRect(px - pillarSize * 0.5f, pz - pillarSize * 0.5f, px + pillarSize * 0.5f, pz + pillarSize * 0.5f);
                    if (Free(pillar))
                        p.MinMax(new Vector3(pillar.xMin, y, pillar.yMin), new Vector3(pillar.xMax, ceil, pillar.yMax), Surface.Concrete, true, true);
                }
            }

            // Lift core with doors.
            bool hasShaft = b.Shafts.Any(sh => k >= sh.From && k <= sh.To);
            // A lift core is built only on an unzoned floor with no shaft on it, in a building
            // over 26 in both W and D.
            if (!zoned && !hasShaft && b.W > 26f && b.D > 26f)
            {
                // The core is 22% of each dimension and centred on the building; W = 40 gives a
                // width of 8.8.
                float coreW = b.W * 0.22f;
                float coreD = b.D * 0.22f;
                Rect core = Rect.MinMaxRect(b.Cx - coreW * 0.5f, b.Cz - coreD * 0.5f, b.Cx + coreW * 0.5f, b.Cz + coreD * 0.5f);
                if (Free(core))
                {
                    p.MinMax(new Vector3(core.xMin, y, core.yMin), new Vector3(core.xMax, ceil, core.yMax), Surface.Plaster, true, true);
                    for (int door = 0; door < 2; door++)
                    {
                        // The two doors start at 20% and 60% of the core width, are QuayBand wide
                        // and 3.1 tall, and sit 0.02 in front of the core's low-z side.
                        float dx = core.xMin + core.width * (0.2f + 0.4f * door);
                        p.Quad(new Vector3(dx, y, core.yMin - 0.02f), new Vector3(dx + QuayBand, y, core.yMin - 0.02f), new Vector3(dx + QuayBand, y + 3.1f, core.yMin - 0.02f), new Vector3(dx, y + 3.1f, core.yMin - 0.02f), Vector3.back, Surface.Steel, false);
                    }
                }
                // The core rectangle is reserved even when Free rejected it and nothing was drawn.
                keep.Add(core);
            }

            // Meeting room against a blank face.
            if (rng.Chance(0.5f) && !zoned)
            {
                // The 50% roll happens before the zoned test, so it consumes a random value on
                // every floor. A face that already has an opening or a niche on this floor is
                // skipped.
                int face = rng.Range(0, 4);
                bool busy = b.Openings.Any(op => op.z == k && op.x == face) || b.Niches.Any(ni => ni.Floor == k && ni.Face == face);
                float length = rng.Range(7f, 11f);
                float depth = rng.Range(5f, 7f);
                // Even faces run along x and odd faces along z. The room keeps 1.5 from each end:
                // for x from 0 to 30 and length 9, from is chosen between 1.5 and 19.5.
                float lo = (face % 2 == 0 ? ax0 : az0) + 0.5f + 1f;
                float hi = (face % 2 == 0 ? ax1 : az1) - 0.5f - 1f - length;
                if (!busy && hi > lo)
                {
                    float from = rng.Range(lo, hi);
                    float to = from + length;
                    // The room reaches from 0.5 to 0.5 plus depth off the face.
                    Vector3 near = b.FacePoint(face, from, y, -0.5f);
                    Vector3 far = b.FacePoint(face, to, y, -0.5f - depth);
                    Rect room = Rect.MinMaxRect(Mathf.Min(near.x, far.x), Mathf.Min(near.z, far.z), Mathf.Max(near.x, far.x), Mathf.Max(near.z, far.z));
                    Rect margin = Rect.MinMaxRect(room.xMin - 1f, room.yMin - 1f, room.xMax + 1f, room.yMax + 1f);
                    // The 1-unit margin must be clear of keep, and the room itself must lie inside
                    // the zone and clear of voids. Only the margin is reserved.
                    if (Free(margin) && Fits(room))
                    {
                        keep.Add(margin);
                        MeetingRoom(p, b, face, from, to, depth, y, ceil, rng);
                    }
                }
            }

            // Desk rows with screens and chairs.
            int rows = Mathf.Clamp(Mathf.RoundToInt((ax1 - ax0) * (az1 - az0) / 260f), 2, 9);
            // The row count grows with the zone's area at one row per 260 square units, clamped to
            // 2 to 9; a 40 by 30 zone gives 1200 / 260 ≈ 4.6, which rounds to 5. Each row gets one
            // random position and is dropped, without a retry, if that spot fails.
            for (int row = 0; row < rows; row++)
            {
                float cx = rng.Range(ax0 + 4f, ax1 - 4f);
                float cz = rng.Range(az0 + 4f, az1 - 4f);
                bool alongX = rng.Chance(0.5f);
                int seats = rng.Range(2, 5);
                // Each seat takes 2.32 along the row, so 3 seats make a row 6.96 long. The row is
                // always 5.2 across.
                float length = seats * 2.3200002f;
                Rect area = alongX
                    ? Rect.MinMaxRect(cx - length * 0.5f, cz - 2.6f, cx + length * 0.5f, cz + 2.6f)
                    : Rect.MinMaxRect(cx - 2.6f, cz - length * 0.5f, cx + 2.6f, cz + length * 0.5f);
                if (Free(area) && Fits(area))
                {
                    // The reserved area is the row grown by VendLowBoost on every side.
                    keep.Add(Rect.MinMaxRect(area.xMin - VendLowBoost, area.yMin - VendLowBoost, area.xMax + VendLowBoost, area.yMax + VendLowBoost));
                    Vector3 u = alongX ? Vector3.right : Vector3.forward;
                    Vector3 v = alongX ? Vector3.forward : Vector3.right;
                    Vector3 origin = new Vector3(cx, y, cz);

                    // Box builds an axis-aligned box in the row's own frame, with u along the row,
                    // v across it and h up from the floor. Min and Max sort the corners, so bounds
                    // given in reverse order, as on side -1, still work.
                    void Box(float u0, float u1, float v0, float v1, float h0, float h1, Surface surface, bool solid)
                    {
                        Vector3 first = origin + u * u0 + v * v0 + Vector3.up * h0;
                        Vector3 second = origin + u * u1 + v * v1 + Vector3.up * h1;
                        p.MinMax(Vector3.Min(first, second), Vector3.Max(first, second), surface, solid, true);
                    }

                    // Side -1 and side +1 mirror the desks on either side of the central divider.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        float inner = side * 0.1f;
                        float outer = side * 1.2600001f;
                        // The desktop runs from 0.1 to 1.26 across, at a height of about 1.01 to
                        // 1.09.
                        Box(-length * 0.5f, length * 0.5f, inner, outer, 1.0075f, 1.0875001f, Surface.Wood, true);
                        // A thin panel under the desk edge, 0.05 to 0.15 from the centre line.
                        Box(-length * 0.5f, length * 0.5f, inner + side * 0.05f, inner + side * 0.15f, 0f, 1.0875001f, Surface.Steel, false);
                        for (int seat = 0; seat < seats; seat++)
                        {
                            float at = -length * 0.5f + (seat + 0.5f) * 2.3200002f;
                            // A vertical panel at the start of each seat's slot acts as the desk's
                            // leg.
                            Box(at - 1.1600001f + 0.05f, at - 1.1600001f + 0.12f, inner, outer, 0f, 1.0875001f, Surface.Steel, false);
                            if (rng.Chance(0.65f))
                            {
                                // Monitors appear at 65% of seats, set 0.506 from the centre line,
                                // with a small stand below each screen.
                                float screen = side * 0.50600004f;
                                Box(at - 0.38f, at + 0.38f, screen - 0.03f, screen + 0.03f, 1.1875001f, 1.7075001f, Surface.Window, false);
                                Box(at - 0.06f, at + 0.06f, screen - 0.05f, screen + 0.05f, 1.0875001f, 1.2075001f, Surface.Steel, false);
                            }
                            if (rng.Chance(0.75f))
                                Chair(p, origin + u * (at + rng.Range(-0.3f, HouseT)) + v * side * 1.8600001f, y, rng);
                        }
                    }
                    // A central partition 1.74 tall runs the full length of the row.
                    Box(-length * 0.5f, length * 0.5f, -0.06f, 0.06f, 0f, 1.7400001f, Surface.Plaster, true);
                }
            }

            // Filing cabinets along the walls.
            for (int n = 0; n < 4; n++)
            {
                // Four attempts are made; each picks a face and a spot at least 3 from the zone's
                // ends along it.
                int face = rng.Range(0, 4);
                float along = rng.Range((face % 2 == 0 ? ax0 : az0) + 3f, (face % 2 == 0 ? ax1 : az1) - 3f);
                Vector3 at = b.FacePoint(face, along, y, -0.9f);
                Rect spot = Rect.MinMaxRect(at.x - 1.1f, at.z - 1.1f, at.x + 1.1f, at.z + 1.1f);
                // The zone.Contains test keeps cabinets out of other rooms when the face lies
                // outside a zoned rectangle.
                if (Free(spot) && zone.Contains(new Vector2(at.x, at.z)))
                {
                    keep.Add(spot);
                    Vector3 half = face % 2 == 0 ? new Vector3(1f, 0f, 0.45f) : new Vector3(0.45f, 0f, 1f);
                    // The cabinet is 2 by 0.9, turned to lie along its face, and 1.3 × 1.45 =
                    // 1.885 tall.
                    p.MinMax(at - half, at + half + Vector3.up * 1.3f * 1.45f, Surface.Metal, true, true);
                }
            }

            // Ceiling panels.
            for (float cx = ax0 + 3f; cx < ax1 - 3f; cx += 6f)
            {
                for (float cz = az0 + 3f; cz < az1 - 3f; cz += 6f)
                {
                    // About 35% of grid cells are skipped, and panels over voids are dropped.
                    // Panels are not tested against keep and are added to p.Panels rather than
                    // drawn as boxes.
                    if (!rng.Chance(0.35f) && Open(Rect.MinMaxRect(cx - Sink, cz - VendLowBoost, cx + Sink, cz + VendLowBoost)))
                    {
                        Vector3 lo = new Vector3(cx - Sink, ceil - 0.03f, cz - VendLowBoost);
                        Vector3 hi = new Vector3(cx + Sink, ceil - 0.03f, cz + VendLowBoost);
                        p.Panels.Add(Oriented(lo, new Vector3(hi.x, lo.y, lo.z), hi, new Vector3(lo.x, lo.y, hi.z), Vector3.down, Surface.Paint));
                    }
                }
            }

            // Ducts under the ceiling, some with a fallen section.
            for (int runs = rng.Range(1, 3); runs > 0; runs--)
            {
                // Each run lies on a random line across the zone and reaches from wall to wall,
                // inset by 0.5 plus HouseT.
                bool alongX = rng.Chance(0.5f);
                float line = alongX ? rng.Range(az0 + 3f, az1 - 3f) : rng.Range(ax0 + 3f, ax1 - 3f);
                float start = (alongX ? ax0 : az0) + 0.5f + HouseT;
                float end = (alongX ? ax1 : az1) - 0.5f - HouseT;
                float cut = rng.Range(start + 3f, end - 3f);
                // Half of the runs are split at cut with a gap of QuayBand to 4; the others get
                // gap 0, which leaves two pieces that meet at cut.
                float gap = rng.Chance(0.5f) ? rng.Range(QuayBand, 4f) : 0f;
                List<Vector2> spans = new List<Vector2> { new Vector2(start, cut), new Vector2(cut + gap, end) };
                // Each void reaching within 0.45 of the duct line is cut out of every span. For
                // example, span (1, 20) with a void from 8 to 11 becomes (1, 8) and (11, 20); a
                // void lying beyond one end leaves the span whole.
                foreach (Rect hole in voids)
                {
                    float across0 = alongX ? hole.yMin : hole.xMin;
                    float across1 = alongX ? hole.yMax : hole.xMax;
                    if (across1 < line - 0.45f || across0 > line + 0.45f)
                        continue;
                    float along0 = alongX ? hole.xMin : hole.yMin;
                    float along1 = alongX ? hole.xMax : hole.yMax;
                    List<Vector2> pieces = new List<Vector2>();
                    foreach (Vector2 span in spans)
                    {
                        if (along0 > span.x)
                            pieces.Add(new Vector2(span.x, Mathf.Min(span.y, along0)));
                        if (along1 < span.y)
                            pieces.Add(new Vector2(Mathf.Max(span.x, along1), span.y));
                    }
                    spans = pieces;
                }
                foreach (Vector2 span in spans)
                {
                    // Scraps under 0.5 long left by the cuts are not drawn.
                    if (span.y - span.x < 0.5f)
                        continue;
                    // The duct cross-section is 0.9 wide and hangs from 0.05 to 0.75 below the
                    // ceiling.
                    Vector3 lo = alongX ? new Vector3(span.x, ceil - 0.75f, line - 0.45f) : new Vector3(line - 0.45f, ceil - 0.75f, span.x);
                    Vector3 hi = alongX ? new Vector3(span.y, ceil - 0.05f, line + 0.45f) : new Vector3(line + 0.45f, ceil - 0.05f, span.y);
                    p.MinMax(lo, hi, Surface.Steel, false, true);
                }
                if (gap > 0f)
                {
                    // The fallen section lies on the floor under the middle of the gap, shifted up
                    // to 1 across the line.
                    Vector3 at = alongX
                        ? new Vector3(cut + gap * 0.5f, y + 0.4f, line + rng.Range(-1f, 1f))
                        : new Vector3(line + rng.Range(-1f, 1f), y + 0.4f, cut + gap * 0.5f);
                    Rect spot = Rect.MinMaxRect(at.x - PortStoneClearance, at.z - PortStoneClearance, at.x + PortStoneClearance, at.z + PortStoneClearance);
                    if (Free(spot) && Open(spot))
                    {
                        keep.Add(spot);
                        Vector3 size = alongX ? new Vector3(gap, Sink, 0.9f) : new Vector3(0.9f, Sink, gap);
                        Quaternion rot = Quaternion.Euler(0f, rng.Range(-30f, 30f), rng.Range(-12f, 12f));
                        // The box is lifted by HalfHeight of its rotated size, less 0.03, so that
                        // it tilts on the floor.
                        p.Rotated(new Vector3(at.x, y + HalfHeight(size, rot) - 0.03f, at.z), size, rot, Surface.Steel, true, true);
                    }
                }
            }

            // Loose tables.
            for (int n = 0; n < 3; n++)
            {
                // Three attempts each test a 2.8 square against both keep and voids.
                float tx = rng.Range(ax0 + 3f, ax1 - 3f);
                float tz = rng.Range(az0 + 3f, az1 - 3f);
                Rect spot = Rect.MinMaxRect(tx - 1.4f, tz - 1.4f, tx + 1.4f, tz + 1.4f);
                if (Free(spot) && Open(spot))
                {
                    keep.Add(spot);
                    Quaternion rot = Quaternion.Euler(rng.Range(-2.5f, 2.5f), rng.Range(0f, 360f), rng.Range(-2.5f, 2.5f));
                    Vector3 top = new Vector3(2.3200002f, 0.116000004f, 1.1600001f);
                    // The tabletop is lifted by HalfHeight less 0.02, matching the tilt given by
                    // rot.
                    float lift = HalfHeight(top, rot) - 0.02f;
                    p.Rotated(new Vector3(tx, y + lift, tz), top, rot, Surface.Wood, true, true);
                    foreach (Vector2 corner in new Vector2[] { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(-1f, 1f), new Vector2(1f, 1f) })
                    {
                        // Legs are placed 0.1 in from each corner in the top's rotated frame, so
                        // they turn and tilt with the top.
                        Vector3 leg = new Vector3(tx, y + lift, tz) + rot * new Vector3(corner.x * (top.x * 0.5f - 0.1f), top.y * 0.5f + 0.48375005f, corner.y * (top.z * 0.5f - 0.1f));
                        p.Rotated(leg, new Vector3(0.07f, 0.9675001f, 0.07f), rot, Surface.Steel, false, true);
                    }
                }
            }

            // Rubble piles.
            for (int piles = rng.Range(0, 3); piles > 0; piles--)
            {
                // Zero to two piles are made; each needs a QuayBand-radius square that is free and
                // lies inside the zone.
                float rx = rng.Range(ax0 + 2f, ax1 - 2f);
                float rz = rng.Range(az0 + 2f, az1 - 2f);
                Rect spot = Rect.MinMaxRect(rx - QuayBand, rz - QuayBand, rx + QuayBand, rz + QuayBand);
                if (Free(spot) && Fits(spot))
                {
                    keep.Add(spot);
                    for (int chunks = rng.Range(3, 7); chunks > 0; chunks--)
                    {
                        float size = rng.Range(0.25f, Sink);
                        // Chunks are scattered within 1 of the pile centre, sunk to 35% of their
                        // size, and are rubble or brick with equal odds.
                        p.Rotated(new Vector3(rx + rng.Range(-1f, 1f), y + size * 0.35f, rz + rng.Range(-1f, 1f)), new Vector3(size * PortStoneClearance, size, size * VendLowBoost), Quaternion.Euler(rng.Range(-25f, 25f), rng.Range(0f, 360f), rng.Range(-25f, 25f)), rng.Chance(0.5f) ? Surface.Rubble : Surface.Brick, true, true);
                    }
                }
            }

            // Fallen ceiling tiles.
            for (int tiles = rng.Range(4, 11); tiles > 0; tiles--)
            {
                // Tiles are not reserved and are not tested against voids, so they may overlap
                // each other or a slab opening.
                float fx = rng.Range(ax0 + QuayBand, ax1 - QuayBand);
                float fz = rng.Range(az0 + QuayBand, az1 - QuayBand);
                Rect spot = Rect.MinMaxRect(fx - 0.8f, fz - 0.8f, fx + 0.8f, fz + 0.8f);
                if (Free(spot))
                    p.Rotated(new Vector3(fx, y + 0.04f, fz), new Vector3(VendLowBoost, 0.04f, VendLowBoost), Quaternion.Euler(rng.Range(-4f, 4f), rng.Range(0f, 90f), rng.Range(-4f, 4f)), Surface.Paint, false, true);
            }

            // Grime patches on the floor.
            for (int patches = rng.Range(1, 4); patches > 0; patches--)
            {
                float gx = rng.Range(ax0 + 2f, ax1 - 2f);
                float gz = rng.Range(az0 + 2f, az1 - 2f);
                float hw = rng.Range(QuayBand, 4f);
                float hd = rng.Range(1f, 3f);
                // A patch is skipped when it touches a void; it is not tested against keep.
                if (Open(Rect.MinMaxRect(gx - hw, gz - hd, gx + hw, gz + hd)))
                {
                    // Each patch sits a little higher than the previous one (patches 3 gives y +
                    // 0.062), so overlapping quads never share a height.
                    float gy = y + 0.026f + patches * 0.012f;
                    p.Quad(new Vector3(gx - hw, gy, gz - hd), new Vector3(gx + hw, gy, gz - hd), new Vector3(gx + hw, gy, gz + hd), new Vector3(gx - hw, gy, gz + hd), Vector3.up, Surface.Grime, false);
                }
            }

            // Dangling cables.
            for (int cables = rng.Range(2, 7); cables > 0; cables--)
            {
                Vector3 top = new Vector3(rng.Range(ax0 + 2f, ax1 - 2f), ceil - 0.05f, rng.Range(az0 + 2f, az1 - 2f));
                Vector3 bottom = top + new Vector3(rng.Range(-0.8f, 0.8f), -rng.Range(0.8f, 2.2f), rng.Range(-0.8f, 0.8f));
                // Cables hang from 0.8 to 2.2 below the ceiling, with their lower end drifting up
                // to 0.8 sideways. They are skipped within 1 of a void.
                if (Open(Rect.MinMaxRect(top.x - 1f, top.z - 1f, top.x + 1f, top.z + 1f)))
                    p.Tube(top, bottom, 0.03f, 4, Surface.Window, false);
            }

            // Restores the tint that was saved at the start.
            p.Tint = tint;

            // Unity's Rect.Overlaps uses strict comparisons, so rectangles that only touch at an
            // edge count as free.
            bool Free(Rect r)
            {
                foreach (Rect taken in keep)
                {
                    if (taken.Overlaps(r))
                        return false;
                }
                return true;
            }

            bool Open(Rect r)
            {
                foreach (Rect gap in voids)
                {
                    if (gap.Overlaps(r))
                        return false;
                }
                return true;
            }

            // Fits requires the rectangle to lie inside the zone and clear of voids; it does not
            // test keep.
            bool Fits(Rect r) => r.xMin >= ax0 && r.xMax <= ax1 && r.yMin >= az0 && r.yMax <= az1 && Open(r);
        }

        /// <summary>
        /// A 0.3-thick partition is added on each zone edge that lies more than 0.01 inside the
        /// building's outline. Each wall's span is clamped to 0.51 in from the outer walls; zone
        /// xMin 10 with X0 0 gives a wall from 9.85 to 10.15.
        /// </summary>
        private static void RoomWalls(Piece p, Building b, Rect zone, float y, float ceil)
        {
            float x0 = Mathf.Max(zone.xMin, b.X0 + 0.5f + 0.01f);
            float x1 = Mathf.Min(zone.xMax, b.X1 - 0.5f - 0.01f);
            float z0 = Mathf.Max(zone.yMin, b.Z0 + 0.5f + 0.01f);
            float z1 = Mathf.Min(zone.yMax, b.Z1 - 0.5f - 0.01f);
            if (zone.xMin > b.X0 + 0.01f)
                p.MinMax(new Vector3(zone.xMin - 0.15f, y, z0), new Vector3(zone.xMin + 0.15f, ceil, z1), Surface.Plaster, true, true);
            if (zone.xMax < b.X1 - 0.01f)
                p.MinMax(new Vector3(zone.xMax - 0.15f, y, z0), new Vector3(zone.xMax + 0.15f, ceil, z1), Surface.Plaster, true, true);
            if (zone.yMin > b.Z0 + 0.01f)
                p.MinMax(new Vector3(x0, y, zone.yMin - 0.15f), new Vector3(x1, ceil, zone.yMin + 0.15f), Surface.Plaster, true, true);
            if (zone.yMax < b.Z1 - 0.01f)
                p.MinMax(new Vector3(x0, y, zone.yMax - 0.15f), new Vector3(x1, ceil, zone.yMax + 0.15f), Surface.Plaster, true, true);
        }

        /// <summary>
        /// Builds one flight from floor st.Floor to the floor above, filling the well in direction
        /// st.Dir.
        /// </summary>
        private void StairFlight(Piece p, Building b, Stair st, Rng rng)
        {
            float y0 = b.FloorY(st.Floor);
            float y1 = b.FloorY(st.Floor + 1);
            Rect well = st.Well;
            // Dir 0 to 3 map to +z, +x, -z and -x; even values climb along z, so the run is the
            // well's height.
            bool alongZ = st.Dir % 2 == 0;
            float run = alongZ ? well.height : well.width;
            float width = alongZ ? well.width : well.height;
            Vector3 fwd = st.Dir == 0 ? Vector3.forward : st.Dir == 1 ? Vector3.right : st.Dir == 2 ? Vector3.back : Vector3.left;
            // Cross(up, forward) is +x, so side points to the right of the climbing direction.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            // The flight starts at the well's back edge, half a run behind the centre.
            Vector3 foot = new Vector3(well.center.x, y0, well.center.y) - fwd * run * 0.5f;
            int steps = Mathf.RoundToInt((y1 - y0) / HouseT);
            // The rise is the floor height divided by the rounded step count, so any remainder is
            // spread evenly over all steps.
            float rise = (y1 - y0) / steps;
            float tread = run / steps;
            Quaternion rot = Quaternion.LookRotation(fwd, Vector3.up);

            for (int i = 0; i < steps; i++)
            {
                float top = y0 + (i + 1) * rise;
                // Each step is a block reaching at most 1.1 below its top, never below the lower
                // floor.
                float bottom = Mathf.Max(y0, top - 1.1f);
                Vector3 at = foot + fwd * (i + 0.5f) * tread;
                // A step can break only when it is not among the first two or last two. A broken
                // step is 55 to 80% wide and pushed to one side so that one edge stays flush with
                // the flight.
                bool broken = i > 1 && i < steps - 2 && rng.Chance(0.12f);
                float stepWidth = broken ? width * rng.Range(0.55f, 0.8f) : width;
                Vector3 shift = broken ? side * (width - stepWidth) * 0.5f * (rng.Chance(0.5f) ? 1f : -1f) : Vector3.zero;
                // Treads are 0.01 deeper than their spacing, so neighbouring steps overlap
                // slightly.
                p.Rotated(new Vector3(at.x, (top + bottom) * 0.5f, at.z) + shift, new Vector3(stepWidth, top - bottom, tread + 0.01f), rot, Surface.Carpet, false, true);
            }

            // Sloped underside used as the walkable ramp.
            Vector3 low = foot + Vector3.up * (rise * 0.5f);
            // The slab runs from half a rise above the foot to half a rise below the top; it is
            // centred 0.12 lower, so its upper face follows that line. Its flag pair is the
            // reverse of the steps'.
            Vector3 high = foot + fwd * run + Vector3.up * (y1 - y0 - rise * 0.5f);
            Vector3 slope = high - low;
            p.Rotated((low + high) * 0.5f - Vector3.up * 0.12f, new Vector3(width - 0.1f, 0.24f, slope.magnitude), Quaternion.LookRotation(slope.normalized, Vector3.up), Surface.Floor, true, false);

            // Railings around the well on the upper floor.
            Vector3 landing = new Vector3(well.center.x, y1, well.center.y);
            foreach (float sign in new float[] { -1f, 1f })
            {
                // The rails sit 0.06 outside each side of the well on the upper floor, and centred
                // on it.
                Vector3 rail = landing + side * sign * (width * 0.5f + 0.06f);
                p.Rotated(rail + Vector3.up * 1.4825001f, new Vector3(0.08f, 0.08f, run), rot, Surface.Steel, false, true);
                // Balusters 1.52 tall are spaced QuayBand apart, starting 0.1 in from the rail's
                // start.
                for (float t = -run * 0.5f + 0.1f; t <= run * 0.5f; t += QuayBand)
                    p.Rotated(rail + fwd * t + Vector3.up * 1.5225f * 0.5f, new Vector3(0.06f, 1.5225f, 0.06f), rot, Surface.Steel, false, true);
                p.Rotated(rail + Vector3.up * 1.5225f * 0.5f, new Vector3(0.06f, 1.5225f, run), rot, Surface.Steel, true, false);
            }
            // The back rail closes the upper-floor edge above the flight's foot, where the floor
            // drops away into the stair.
            Vector3 back = landing - fwd * (run * 0.5f + 0.06f);
            p.Rotated(back + Vector3.up * 1.4825001f, new Vector3(width + 0.2f, 0.08f, 0.08f), rot, Surface.Steel, true, true);
            p.Rotated(back + Vector3.up * 1.5225f * 0.5f, new Vector3(width + 0.2f, 1.5225f, 0.04f), rot, Surface.Steel, true, false);
        }
    }
}
