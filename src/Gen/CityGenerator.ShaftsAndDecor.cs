/*
 * Builds facade, shaft, collapse and balcony geometry for the city's buildings and picks where
 * decor goes. Solid parts go into the passed Piece as boxes and panels, and decor and vine plans
 * go into _lay. WindowRows works out, bay by bay, which floors have room for a window, and Windows
 * turns those spans into glass panels. ShaftWalls builds a shaft's four walls and door pad, then
 * chooses between ShaftLadder and ShaftObstacles. Decor and HangingDecor walk _plan's spots and
 * buildings and append DecorSpot entries, and StandPoint gives the point a player stands on for a
 * spot. Every random choice draws from the passed Rng, so the count and order of draws shape the
 * whole output.
 */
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
            /// <summary>
            /// Removes the span a..b from a list of (start, end) intervals and keeps whatever lies
            /// outside it, so callers pass a below b. Intervals that only touch the span are kept
            /// whole. Example: [(0,10)] minus 3..5 becomes [(0,3),(5,10)], and minus 0..10 leaves
            /// the list empty.
            /// </summary>
            private static void Subtract(
                List<Vector2> intervals,
                float a,
                float b)
            {
                // The loop runs backwards so that pieces inserted at i or i+1 are never visited
                // again and the remaining indices stay valid.
                for (int i = intervals.Count - 1;
                    i >= 0;
                    i--)
                {
                    var s =
                        intervals[i];
                    if (
                        b <= s.x ||
                        a >= s.y)
                    {
                        continue;
                    }

                    intervals.RemoveAt(
                        i);
                    if (s.x <
                        a) intervals.Insert(i, new(s.x,
                        a ));
                    // The right piece goes after the left piece when one was inserted, and
                    // otherwise takes the freed slot i, which keeps the list in order.
                    if (b <
                        s.y) intervals.Insert(s.x <
                        a
                        ? i + 1
                        : i, new(b,
                        s.y));
                }
            }

            /// <summary>
            /// Picks the wall surface from the building's own style. The default case keys on the
            /// Id of the lowest building in the Below chain, so every building stacked on one root
            /// gets the same Stone or Concrete, chosen by whether that Id is odd (Id 7 gives Stone,
            /// Id 8 gives Concrete).
            /// </summary>
            private static Surface FacadeSurface(
                Building b)
            {
                Building root = b;
                while (root.Below != null)
                    root = root.Below;

                return b.Style switch
                       {
                           Style
                               .GlassOffice
                       => Surface
                           .Curtain,
                           Style
                               .Residential
                       => Surface
                           .Brick,
                           Style
                               .Ruin
                       => Surface
                           .Rock,
                           _ => (root
                                   .Id &
                                 1
                                ) !=
                                0
                             ? Surface
                               .Stone
                             : Surface
                               .Concrete
                       };
            }

            /// <summary>The plate of the component on the face plane (face f) over the bays b0..b1.</summary>
            private static void FaceBox(
                Piece p,
                Building b,
                int f,
                int b0,
                int b1,
                float y0,
                float y1,
                Surface surface,
                bool collider = true,
                bool visible = true)
            {
                // Faces 0 and 2 measure u along X from X0, and faces 1 and 3 measure it along Z
                // from Z0. b1 is inclusive. Example: X0 = 10, bay width 4, bays 1..2 on face 0
                // give u0 = 14 and u1 = 22.
                float w =
                    b
                        .BayWidth(
                            f
                        );
                float u0 = (f %
                            2 ==
                            0
                    ? b
                          .X0
                    : b
                          .Z0) +
                           (b0 *
                               w
                           );
                float u1 = (f %
                            2 ==
                            0
                    ? b
                          .X0
                    : b
                          .Z0) +
                           ((b1 +
                                 1 ) *
                               w
                           );
                FaceBoxA(p, b, f,
                    u0, u1, y0, y1, surface, collider, visible);
            }

            /// <summary>
            /// Distance cut from each side of a bay to size its window. Windows subtracts it from
            /// half the bay width, so a 4-wide residential bay gets a window 2 * (2 - 0.7) = 2.6
            /// wide.
            /// </summary>
            private static float WindowInsetOf(Building b)
            {
                if (b.Style == Style.GlassOffice)
                    return 0.15f;
                if (b.Style == Style.Residential)
                    return 0.7f;
                if (b.Style == Style.Ruin)
                    return 0.5f;
                return HouseT;
            }

            /// <summary>
            /// Returns one list per bay of (bottom, top) window heights. A floor gets a window in a
            /// bay only if a single wall segment of that bay covers the whole window height. Floors
            /// whose window would start below the flood level are skipped.
            /// </summary>
            private List<List<Vector2>> WindowRows(Building b, int f, List<List<Seg>> bays, Rng rng)
            {
                float sill = b.Sill;
                float height = b.Style == Style.GlassOffice ? 4.6600003f
                    : b.Style == Style.Residential ? 2.3f
                    : b.Style == Style.Ruin ? 2.6f
                    : 2.4f;
                // Starting floor is the building's FirstFloor or the first floor whose sill clears
                // _flood + HouseT, whichever is higher. 5.51 is the same step Windows uses to turn
                // a height back into a floor index.
                int first = Mathf.Max(b.FirstFloor, Mathf.CeilToInt((_flood + HouseT - sill - b.BaseY) / 5.51f));
                var rows = new List<List<Vector2>>(bays.Count);
                for (int bay = 0; bay < bays.Count; bay++)
                {
                    var row = new List<Vector2>();
                    for (int i = first; i < b.Floors; i++)
                    {
                        float y0 = b.FloorY(i) + sill;
                        float y1 = y0 + height;
                        // This check stays even with the computed first floor, because FloorY may
                        // not match the 5.51 estimate exactly.
                        if (y0 < _flood)
                            continue;

                        bool fits = false;
                        // A window that straddles two segments, for example across a gap in a
                        // damaged wall, counts as not fitting.
                        foreach (Seg seg in bays[bay])
                        {
                            if (seg.Y0 <= y0 && seg.Y1 >= y1)
                            {
                                fits = true;
                                break;
                            }
                        }

                        if (fits)
                            row.Add(new Vector2(y0, y1));
                    }
                    rows.Add(row);
                }
                return rows;
            }

            /// <summary>
            /// Emits one glass quad per entry of WindowRows, centered on its bay and set 0.15
            /// behind the face plane. Glass offices use the Curtain surface for their glass.
            /// </summary>
            private void Windows(Piece p, Building b, int f, List<List<Vector2>> rows)
            {
                float w = b.BayWidth(f);
                float half = w * 0.5f - WindowInsetOf(b);
                Surface glass = b.Style == Style.GlassOffice ? Surface.Curtain : Surface.Window;
                Vector3 normal = Building.FaceNormal(f);
                for (int bay = 0; bay < rows.Count; bay++)
                {
                    float u = b.BayCenter(f, bay);
                    foreach (Vector2 row in rows[bay])
                    {
                        p.Panels.Add(Oriented(
                            b.FacePoint(f, u - half, row.x, -0.15f),
                            b.FacePoint(f, u + half, row.x, -0.15f),
                            b.FacePoint(f, u + half, row.y, -0.15f),
                            b.FacePoint(f, u - half, row.y, -0.15f),
                            normal, glass));

                        // Recovers the floor index from the window bottom. The 0.001 keeps a
                        // bottom lying exactly on a floor boundary from rounding down to the floor
                        // below.
                        int floor = Mathf.FloorToInt((row.x - b.BaseY) / 5.51f + 0.001f);
                        // On open floors the inside of the window can be seen, so a second pane
                        // set deeper at -0.53 faces back into the building.
                        if (b.OpenFloors.Contains(floor))
                        {
                            const float inner = -0.53f;
                            p.Panels.Add(Oriented(
                                b.FacePoint(f, u - half, row.x, inner),
                                b.FacePoint(f, u + half, row.x, inner),
                                b.FacePoint(f, u + half, row.y, inner),
                                b.FacePoint(f, u - half, row.y, inner),
                                -normal, Surface.Window));
                        }
                    }
                }
            }

            /// <summary>
            /// Builds a quad whose winding makes its normal, cross(d - a, b - a), point along
            /// facing. When the normal points away, b and d are swapped, which reverses the winding
            /// and keeps the corners on the same outline.
            /// </summary>
            private static Panel Oriented(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 facing, Surface s)
            {
                Vector3 n = Vector3.Cross(d - a, b - a);
                if (Vector3.Dot(n, facing) < 0f)
                {
                    Vector3 t = b;
                    b = d;
                    d = t;
                }
                return new Panel { A = a, B = b, C = c, D = d, Surface = s, Tint = Piece.White };
            }

            /// <summary>
            /// Builds the shaft's four concrete walls from the From floor to just under the To+1
            /// floor or the roof, whichever is lower. 0.45 is also the slab depth subtracted under
            /// ceilings elsewhere in this code. Then it lays a landing pad at the upper door and
            /// fills the shaft with either a ladder or obstacles, each on a coin flip.
            /// </summary>
            private void ShaftWalls(Piece p, Building b, Shaft sh, Rng rng)
            {
                float y0 = b.FloorY(sh.From);
                float y1 = Mathf.Min(b.FloorY(sh.To + 1), b.TopY) - 0.45f;
                for (int face = 0; face < 4; face++)
                {
                    // Each wall runs HouseT past both shaft edges so that neighbouring walls
                    // overlap at the corners.
                    float a0 = face % 2 == 0 ? sh.X0 - HouseT : sh.Z0 - HouseT;
                    float a1 = face % 2 == 0 ? sh.X1 + HouseT : sh.Z1 + HouseT;
                    float mid = (a0 + a1) * 0.5f;
                    // The door wall leaves a 1.595-wide gap centered on the wall. The column above
                    // and between the two doorways, one at the From floor and one at the To floor,
                    // is then filled back in.
                    if (face == sh.DoorFace)
                    {
                        Strip(p, face, sh, a0, mid - 0.7975f, y0, y1, HouseT);
                        Strip(p, face, sh, mid + 0.7975f, a1, y0, y1, HouseT);
                        // Starts with the whole wall height and subtracts a 3.2-high doorway at
                        // each end. The upper cut begins 0.45 below the To floor so the landing
                        // slab is not walled over. What remains becomes filler strips.
                        var over = new List<Vector2> { new Vector2(y0, y1) };
                        Subtract(over, b.FloorY(sh.From), b.FloorY(sh.From) + 3.2f);
                        Subtract(over, b.FloorY(sh.To) - 0.45f, b.FloorY(sh.To) + 3.2f);
                        foreach (Vector2 span in over)
                            Strip(p, face, sh, mid - 0.7975f, mid + 0.7975f, span.x, span.y, HouseT);
                    }
                    else
                    {
                        Strip(p, face, sh, a0, a1, y0, y1, HouseT);
                    }
                }

                // A 1.8 x 1.8 slab, 0.45 thick, whose top is level with the To floor, just outside
                // the upper door.
                Vector3 door = DoorPoint(sh, b.FloorY(sh.To));
                p.MinMax(door + new Vector3(-0.9f, -0.45f, -0.9f), door + new Vector3(0.9f, 0f, 0.9f), Surface.Floor, true, true);
                if (rng.Chance(0.5f))
                {
                    ShaftLadder(p, sh, y0, y1);
                    return;
                }
                ShaftObstacles(p, b, sh, y0, y1, rng);
            }

            /// <summary>
            /// Point on the inner face of shaft wall f. a runs along the wall, y is height and d is
            /// the distance further into the shaft from the lip. Faces map as 0 to the Z0 wall, 1
            /// to X1, 2 to Z1 and 3 (the default) to X0, matching Strip and DoorPoint.
            /// </summary>
            private static Vector3 ShaftWallPoint(Shaft sh, int f, float a, float y, float d)
            {
                switch (f)
                {
                    case 0:
                        return new Vector3(a, y, sh.Z0 + ShaftLip + d);
                    case 2:
                        return new Vector3(a, y, sh.Z1 - ShaftLip - d);
                    case 1:
                        return new Vector3(sh.X1 - ShaftLip - d, y, a);
                    default:
                        return new Vector3(sh.X0 + ShaftLip + d, y, a);
                }
            }

            /// <summary>
            /// Puts the ladder on the wall after the door wall, 0.78 from the corner it shares with
            /// the door wall. Example: with the door on face 0 (Z0), the ladder goes on face 1 (X1)
            /// at z = Z0 + 0.78. With the door on face 1, it goes on face 2 at x = X1 - 0.78.
            /// </summary>
            private static void ShaftLadder(Piece p, Shaft sh, float y0, float y1)
            {
                int side = (sh.DoorFace + 1) % 4;
                float edge = sh.DoorFace == 0 ? sh.Z0
                    : sh.DoorFace == 2 ? sh.Z1
                    : sh.DoorFace == 1 ? sh.X1
                    : sh.X0;
                // Faces 0 and 3 sit at the low coordinate of the next wall's axis, so moving
                // inward is positive. Faces 1 and 2 sit at the high end, so it is negative.
                float dir = sh.DoorFace == 0 || sh.DoorFace == 3 ? 1f : -1f;
                float along = edge + dir * 0.78f;

                Vector3 At(float u, float y, float q)
                {
                    return ShaftWallPoint(sh, side, along + u, y, q);
                }

                // Corners may come out in any order depending on the wall's direction, so Min and
                // Max turn them into a proper axis-aligned box.
                void Bar(Vector3 c0, Vector3 c1)
                {
                    p.MinMax(Vector3.Min(c0, c1), Vector3.Max(c0, c1), Surface.Ladder, false, true);
                }

                float bottom = y0 + 0.02f;
                float top = y1 - 0.25f;
                // Two rails 0.56 apart, each 0.07 wide, standing 0.14 to 0.21 off the wall for the
                // full ladder height.
                foreach (float rail in new[] { -0.28f, 0.28f })
                    Bar(At(rail - 0.035f, bottom, 0.14f), At(rail + 0.035f, top, 0.21f));

                // Rungs every 0.32, starting HouseT above the bottom and stopping 0.1 short of the
                // top. They sit between the rails in depth.
                for (float y = bottom + HouseT; y < top - 0.1f; y += 0.32f)
                    Bar(At(-0.28f, y - 0.025f, 0.155f), At(0.28f, y + 0.025f, 0.195f));

                // Brackets every 2.2 run from the wall (depth 0) to the rails, so the rails are
                // visibly held to the wall.
                for (float y = bottom + 1f; y < top; y += 2.2f)
                {
                    foreach (float rail in new[] { -0.28f, 0.28f })
                        Bar(At(rail - 0.03f, y - 0.04f, 0f), At(rail + 0.03f, y + 0.04f, 0.15f));
                }

                // One box over the whole ladder volume (0.72 wide, 0.22 deep) uses the reverse
                // flags of the many thin bars.
                Vector3 c0 = At(-0.36f, bottom, 0f);
                Vector3 c1 = At(0.36f, top, 0.22f);
                p.MinMax(Vector3.Min(c0, c1), Vector3.Max(c0, c1), Surface.Ladder, true, false);
            }

            /// <summary>
            /// Fills a shaft that has no ladder with an optional cabinet, a few cross bars and a
            /// hanging chain. Positions are measured from the inner bounds inside the wall lip.
            /// </summary>
            private void ShaftObstacles(Piece p, Building b, Shaft sh, float y0, float y1, Rng rng)
            {
                float x0 = sh.X0 + ShaftLip;
                float x1 = sh.X1 - ShaftLip;
                float z0 = sh.Z0 + ShaftLip;
                float z1 = sh.Z1 - ShaftLip;
                float lowDoorTop = b.FloorY(sh.From) + HouseH;
                float highDoor = b.FloorY(sh.To) - Sink;

                // True when a band lies fully between the top of the lower doorway and the upper
                // door, or fully above the upper doorway. Bars must not block either doorway.
                bool ClearOfDoors(float ya, float yb)
                {
                    return ya > lowDoorTop && yb < highDoor || ya > b.FloorY(sh.To) + HouseH;
                }

                float cabinetTop = float.NaN;
                Vector3 cabinet = Vector3.zero;
                // A cabinet needs room for a random height range. y ranges from lowDoorTop + 1 to
                // highDoor - 3.7, which is only a valid range when the gap exceeds 4.7. The 5.7
                // threshold leaves at least 1 of play.
                if (highDoor - lowDoorTop > 5.7f)
                {
                    float y = rng.Range(lowDoorTop + 1f, highDoor - 2.7f - 1f);
                    float x = rng.Chance(0.5f) ? x1 - 1f : x0 + 1f;
                    float z = rng.Chance(0.5f) ? z1 - 1f : z0 + 1f;
                    // Whatever the coin flips chose, the cabinet is pushed to the wall opposite
                    // the door, so it never sits in front of it.
                    if (sh.DoorFace == 0)
                        z = z1 - 1f;
                    if (sh.DoorFace == 2)
                        z = z0 + 1f;
                    if (sh.DoorFace == 1)
                        x = x0 + 1f;
                    if (sh.DoorFace == 3)
                        x = x1 - 1f;

                    cabinet = new Vector3(x, y, z);
                    // A 2 x 2.7 x 2 steel body with a thin metal cap and window panels on its
                    // low-Z and high-Z faces. Only the body takes the true/true flags.
                    p.MinMax(cabinet + new Vector3(-1f, 0f, -1f), cabinet + new Vector3(1f, 2.7f, 1f), Surface.Steel, true, true);
                    p.MinMax(cabinet + new Vector3(-0.45f, 2.7f, -0.45f), cabinet + new Vector3(0.45f, 2.76f, 0.45f), Surface.Metal, false, true);
                    p.MinMax(cabinet + new Vector3(-0.5f, 0.1f, -1.03f), cabinet + new Vector3(0.5f, 2.45f, -1f), Surface.Window, false, true);
                    p.MinMax(cabinet + new Vector3(-0.5f, 0.1f, 1f), cabinet + new Vector3(0.5f, 2.45f, 1.03f), Surface.Window, false, true);
                    cabinetTop = y + 2.7f;
                }

                // Asks for one bar per TreeClearance of shaft height, at least 1. Only 12 random
                // heights are tried, so fewer bars may be placed.
                int bars = Mathf.Max(1, Mathf.FloorToInt((y1 - y0) / TreeClearance));
                for (int tries = 0; tries < 12 && bars > 0; tries++)
                {
                    float y = rng.Range(y0 + 1f, y1 - 1f);
                    if (!ClearOfDoors(y - 0.2f, y + 0.2f))
                        continue;
                    // Keeps bars out of a band from VendLowBoost below the cabinet to
                    // PortStoneClearance above its top, so the cabinet stays reachable. NaN marks
                    // that no cabinet was made.
                    if (!float.IsNaN(cabinetTop) && y > cabinet.y - VendLowBoost && y < cabinetTop + PortStoneClearance)
                        continue;

                    // Each bar is a 0.34-tall, 0.3-thick steel beam across the whole shaft,
                    // reaching 0.2 into the walls at both ends. It runs along X or along Z on a
                    // coin flip, shifted off center by offset.
                    float offset = rng.Range(-0.6f, Sink);
                    if (rng.Chance(0.5f))
                    {
                        p.MinMax(
                            new Vector3(x0 - 0.2f, y - 0.17f, (z0 + z1) * 0.5f + offset - 0.15f),
                            new Vector3(x1 + 0.2f, y + 0.17f, (z0 + z1) * 0.5f + offset + 0.15f),
                            Surface.Steel, true, true);
                    }
                    else
                    {
                        p.MinMax(
                            new Vector3((x0 + x1) * 0.5f + offset - 0.15f, y - 0.17f, z0 - 0.2f),
                            new Vector3((x0 + x1) * 0.5f + offset + 0.15f, y + 0.17f, z1 + 0.2f),
                            Surface.Steel, true, true);
                    }
                    bars--;
                }

                Vector3 from, to;
                // The chain hangs from just below the shaft top down to the cabinet's top if there
                // is one. Otherwise it reaches nearly the shaft bottom at a random corner 0.55 in
                // from the walls.
                if (!float.IsNaN(cabinetTop))
                {
                    from = new Vector3(cabinet.x, y1 - 0.05f, cabinet.z);
                    to = new Vector3(cabinet.x + 0.2f, cabinetTop + 0.08f, cabinet.z);
                }
                else
                {
                    Vector3 corner = new Vector3(
                        rng.Chance(0.5f) ? x0 + 0.55f : x1 - 0.55f,
                        0f,
                        rng.Chance(0.5f) ? z0 + 0.55f : z1 - 0.55f);
                    from = new Vector3(corner.x, y1 - 0.05f, corner.z);
                    to = new Vector3(corner.x + HouseT, y0 + 0.05f, corner.z + 0.2f);
                }

                // Chains with a drop of 4 or less are not planned. SpotA and SpotB of -1 tie the
                // vine to no spot.
                if (from.y - to.y > 4f)
                {
                    _lay.Vines.Add(new VinePlan
                    {
                        From = from,
                        To = to,
                        Hang = -0.25f,
                        Chain = true,
                        SpotA = -1,
                        SpotB = -1
                    });
                }
            }

            /// <summary>
            /// Point Sink outside the middle of the door wall at height y. ShaftWalls uses it to
            /// center the landing pad.
            /// </summary>
            private static Vector3 DoorPoint(Shaft sh, float y)
            {
                float cx = (sh.X0 + sh.X1) * 0.5f;
                float cz = (sh.Z0 + sh.Z1) * 0.5f;
                switch (sh.DoorFace)
                {
                    case 0:
                        return new Vector3(cx, y, sh.Z0 - Sink);
                    case 1:
                        return new Vector3(sh.X1 + Sink, y, cz);
                    case 2:
                        return new Vector3(cx, y, sh.Z1 + Sink);
                    default:
                        return new Vector3(sh.X0 - Sink, y, cz);
                }
            }

            /// <summary>
            /// Wall slab from t outside the shaft edge to ShaftLip inside it. The inner surface
            /// therefore lies at the lip, the base that ShaftWallPoint and ShaftObstacles measure
            /// from. Strips thinner than 0.05 in either span are dropped, which also drops the
            /// empty filler pieces left by Subtract.
            /// </summary>
            private static void Strip(Piece p, int f, Shaft sh, float a0, float a1, float y0, float y1, float t)
            {
                if (a1 - a0 < 0.05f || y1 - y0 < 0.05f)
                    return;

                switch (f)
                {
                    case 0:
                        p.MinMax(new Vector3(a0, y0, sh.Z0 - t), new Vector3(a1, y1, sh.Z0 + ShaftLip), Surface.Concrete, true, true);
                        return;
                    case 2:
                        p.MinMax(new Vector3(a0, y0, sh.Z1 - ShaftLip), new Vector3(a1, y1, sh.Z1 + t), Surface.Concrete, true, true);
                        return;
                    case 1:
                        p.MinMax(new Vector3(sh.X1 - ShaftLip, y0, a0), new Vector3(sh.X1 + t, y1, a1), Surface.Concrete, true, true);
                        return;
                    default:
                        p.MinMax(new Vector3(sh.X0 - t, y0, a0), new Vector3(sh.X0 + ShaftLip, y1, a1), Surface.Concrete, true, true);
                        return;
                }
            }

            /// <summary>
            /// h.x is the floor and h.y selects the hole passed to HoleRect. The Rect's y axis maps
            /// to world Z. A sloped beam of fallen floor runs from floor level 2.2 before the
            /// hole's near edge up to 3 below the ceiling near the hole's center, 0.8 narrower than
            /// the hole.
            /// </summary>
            private void Collapse(Piece p, Building b, Vector2Int h, Rng rng)
            {
                Rect hole = HoleRect(b, h.y);
                float floorY = b.FloorY(h.x);
                float ceiling = b.FloorY(h.x + 1) - 0.45f;
                Vector3 from = new Vector3(hole.center.x, floorY, hole.yMin - 2.2f);
                Vector3 to = new Vector3(hole.center.x, ceiling - 3f, hole.center.y - 0.4f);
                p.Beam(from, to, hole.width - 0.8f, 0.45f, Surface.Carpet);

                // Three rubble blocks of rising height are set just beside the hole on a random
                // side. They are spread along Z at fractions 1/6, 1/2 and 5/6 of the hole's
                // extended length.
                float[] heights = { Sink, 1.1f, PortStoneClearance };
                for (int i = 0; i < heights.Length; i++)
                {
                    float side = rng.Chance(0.5f) ? -1f : 1f;
                    float x = hole.center.x + side * (hole.width * 0.5f + rng.Range(0.2f, 0.9f));
                    float z = Mathf.Lerp(hole.yMin - PortStoneClearance, hole.yMax - Sink, (i + 0.5f) / heights.Length) + rng.Range(-0.3f, HouseT);
                    Vector3 size = new Vector3(rng.Range(1f, PortStoneClearance), heights[i] + rng.Range(-0.15f, 0.1f), rng.Range(1f, QuayBand));
                    // The center is placed at half the block's height above the floor minus 0.05,
                    // so the tilted block sinks slightly into the floor instead of floating.
                    p.Rotated(
                        new Vector3(x, floorY + size.y * 0.5f - 0.05f, z),
                        size,
                        Quaternion.Euler(rng.Range(-6f, 6f), rng.Range(0f, 360f), rng.Range(-6f, 6f)),
                        Surface.Carpet, true, true);
                }

                // Small scattered debris around and in front of the hole, scaled by one random s.
                // It uses the same flag pair as the ladder bars.
                for (int n = rng.Range(3, 7); n > 0; n--)
                {
                    float s = rng.Range(0.25f, Sink);
                    Vector3 at = new Vector3(
                        rng.Range(hole.xMin - 1f, hole.xMax + 1f),
                        floorY + s * HouseT,
                        rng.Range(hole.yMin - 2.5f, hole.yMax + 0.5f));
                    p.Rotated(
                        at,
                        new Vector3(s * QuayBand, s, s * VendLowBoost),
                        Quaternion.Euler(rng.Range(-25f, 25f), rng.Range(0f, 360f), rng.Range(-25f, 25f)),
                        rng.Chance(0.5f) ? Surface.Concrete : Surface.Rock, false, true);
                }
            }

            /// <summary>
            /// bal packs (face, bay, floor). The balcony starts at the left edge of the given bay
            /// and spans two bay widths. Example: bay width 4 with its center at u = 12 gives u
            /// from 10 to 18.
            /// </summary>
            private static void Balcony(Piece p, Building b, Vector3Int bal)
            {
                int face = bal.x;
                int bay = bal.y;
                int floor = bal.z;
                float w = b.BayWidth(face);
                float u0 = b.BayCenter(face, bay) - w * 0.5f;
                float u1 = u0 + 2f * w;
                float y = b.FloorY(floor);

                // The slab reaches from 0.3 behind the face plane to 2.175 in front of it, with
                // its top at floor level and 0.35 thick.
                Vector3 slab0 = b.FacePoint(face, u0, y - 0.35f, -0.3f);
                Vector3 slab1 = b.FacePoint(face, u1, y, 2.1750002f);
                p.MinMax(Vector3.Min(slab0, slab1), Vector3.Max(slab0, slab1), Surface.Floor, true, true);

                // The railing is the outermost 0.12 of the slab, 1.595 high.
                Vector3 rail0 = b.FacePoint(face, u0, y, 2.0550003f);
                Vector3 rail1 = b.FacePoint(face, u1, y + 1.595f, 2.1750002f);
                p.MinMax(Vector3.Min(rail0, rail1), Vector3.Max(rail0, rail1), Surface.Metal, true, true);
            }

            /// <summary>
            /// Converts each planned spot into DecorSpot entries according to its kind. Spots on
            /// the solution path are tracked so that floor loot is kept off them.
            /// </summary>
            private void Decor(Rng rng)
            {
                var solution = new HashSet<int>(_plan.SolutionSpots);
                foreach (Spot s in _plan.Spots)
                {
                    switch (s.Kind)
                    {
                        case SpotKind.Roof:
                        {
                            Building b = _plan.Buildings.First(x => x.Id == s.Building);
                            // Roofs less than 1 above the flood level get no decor.
                            if (b.TopY < _flood + 1f)
                                break;

                            RoofArea area = RoofAreaOf(b);
                            float roofSize = b.W * b.D;

                            // Each loot attempt tries a 2.2 square first and then a smaller
                            // PortStoneClearance square. Successes and failures are tallied in
                            // _roofLoot and _roofLootMissed.
                            for (int n = rng.Range(2, 4); n > 0; n--)
                            {
                                if (Place(area, rng, 2.2f, 2.2f, PortStoneClearance, out Rect lootRect, HouseT, 16)
                                    || Place(area, rng, PortStoneClearance, PortStoneClearance, PortStoneClearance, out lootRect, 0.1f, 16))
                                {
                                    _roofLoot++;
                                    _lay.Decor.Add(new DecorSpot
                                    {
                                        Position = new Vector3(lootRect.center.x, s.Y, lootRect.center.y),
                                        Kind = DecorKind.Roof,
                                        Clearance = 2f,
                                        Radius = 1.1f,
                                        Loot = true,
                                        Rare = rng.Chance(0.12f)
                                    });
                                }
                                else
                                {
                                    _roofLootMissed++;
                                }
                            }

                            // Tree count scales with roof area. Example: a 20 x 24 roof (480)
                            // gives RoundToInt(1.5) = 2, so the count is drawn from Range(0, 3).
                            int trees = rng.Range(0, Mathf.Clamp(Mathf.RoundToInt(roofSize / 320f), 1, 4) + 1);
                            for (int n = 0; n < trees; n++)
                            {
                                // Each tree tries clearances 19, then 14, then 8 and stops at the
                                // first that fits. Its footprint is 40 to 55 percent of that
                                // clearance.
                                foreach (float clearance in new[] { 19f, 14f, 8f })
                                {
                                    float size = clearance * rng.Range(0.4f, 0.55f);
                                    if (Place(area, rng, size, size, clearance, out Rect treeRect, 0.4f, 16))
                                    {
                                        _lay.Decor.Add(new DecorSpot
                                        {
                                            Position = new Vector3(treeRect.center.x, s.Y, treeRect.center.y),
                                            Kind = DecorKind.Roof,
                                            Want = DecorSize.Tree,
                                            Clearance = clearance,
                                            Radius = size * 0.5f
                                        });
                                        break;
                                    }
                                }
                            }

                            // Bushes come at one per 160 of roof area, clamped to 1..7. Smalls
                            // come at one per 55, clamped to 2..18. For the 480 roof that is 3
                            // bushes and 9 smalls. Placements that do not fit are skipped without
                            // a retry.
                            int bushes = Mathf.Clamp(Mathf.RoundToInt(roofSize / 160f), 1, 7);
                            for (int n = 0; n < bushes; n++)
                            {
                                float size = rng.Range(3f, 5.5f);
                                if (Place(area, rng, size, size, 4.5f, out Rect bushRect, HouseT, 16))
                                {
                                    _lay.Decor.Add(new DecorSpot
                                    {
                                        Position = new Vector3(bushRect.center.x, s.Y, bushRect.center.y),
                                        Kind = DecorKind.Roof,
                                        Want = DecorSize.Bush,
                                        Clearance = 4.5f,
                                        Radius = size * 0.5f,
                                        Food = rng.Chance(0.15f)
                                    });
                                }
                            }

                            int smalls = Mathf.Clamp(Mathf.RoundToInt(roofSize / 55f), 2, 18);
                            for (int n = 0; n < smalls; n++)
                            {
                                float size = rng.Range(PortStoneClearance, 3.2f);
                                if (Place(area, rng, size, size, VendLowBoost, out Rect smallRect, 0.15f, 16))
                                {
                                    _lay.Decor.Add(new DecorSpot
                                    {
                                        Position = new Vector3(smallRect.center.x, s.Y, smallRect.center.y),
                                        Kind = DecorKind.Roof,
                                        Want = DecorSize.Small,
                                        Clearance = 2.2f,
                                        Radius = size * 0.5f
                                    });
                                }
                            }
                            break;
                        }
                        case SpotKind.Floor:
                        {
                            Building b = _plan.Buildings.First(x => x.Id == s.Building);
                            // Head room from the spot up to the underside of the next floor's 0.45
                            // slab.
                            float clearance = b.FloorY(s.Floor + 1) - 0.45f - s.Y;
                            // Uses the first opening on this floor. With none, FirstOrDefault
                            // yields (0,0,0), that is face 0, bay 0.
                            Vector3Int opening = b.Openings.FirstOrDefault(q => q.z == s.Floor);
                            // Decor sits one bay width to the side of the opening's center and 1.6
                            // inside the face.
                            Vector3 pos = b.FacePoint(opening.x, b.BayCenter(opening.x, opening.y) + b.BayWidth(opening.x), s.Y, -1.6f);
                            _lay.Decor.Add(new DecorSpot
                            {
                                Position = pos,
                                Kind = DecorKind.Floor,
                                Clearance = clearance,
                                Radius = 1.3f,
                                Food = rng.Chance(0.25f)
                            });

                            // Floor loot is capped at two per building and MaxLoot overall, is
                            // never placed on a solution spot, and is then given an 18 percent
                            // chance. It goes one bay to the other side of the opening and 2.2
                            // inside.
                            int placed = _lootPerBuilding.TryGetValue(b.Id, out int had) ? had : 0;
                            if (!solution.Contains(s.Id) && placed < 2 && _lootPlaced < MaxLoot && rng.Chance(0.18f))
                            {
                                _lootPerBuilding[b.Id] = placed + 1;
                                _lootPlaced++;
                                Vector3 lootPos = b.FacePoint(opening.x, b.BayCenter(opening.x, opening.y) - b.BayWidth(opening.x), s.Y, -2.2f);
                                _lay.Decor.Add(new DecorSpot
                                {
                                    Position = lootPos,
                                    Kind = DecorKind.Floor,
                                    Clearance = clearance,
                                    Radius = 1.3f,
                                    Loot = true,
                                    Rare = rng.Chance(0.15f)
                                });
                            }
                            break;
                        }
                        case SpotKind.Balcony:
                            if (rng.Chance(0.8f))
                            {
                                _lay.Decor.Add(new DecorSpot
                                {
                                    Position = s.Center,
                                    Kind = DecorKind.Floor,
                                    Clearance = 5.01f,
                                    Radius = 1f
                                });
                            }
                            break;
                        // Plateau decor is scattered only when _ends is null. Up to 16 random
                        // points at height _h are tried, and any within 10 of (0, _l) in X/Z are
                        // dropped, keeping that area clear.
                        case SpotKind.Plateau:
                            if (_ends == null)
                            {
                                for (int n = 0; n < 16; n++)
                                {
                                    Vector3 pos = new Vector3(rng.Range(_xMin + 8f, _xMax - 8f), _h, rng.Range(_zWall + 8f, _l + 26f));
                                    if (new Vector2(pos.x, pos.z - _l).magnitude < 10f)
                                        continue;

                                    _lay.Decor.Add(new DecorSpot
                                    {
                                        Position = pos,
                                        Kind = DecorKind.Plateau,
                                        Clearance = 60f,
                                        Radius = 6f
                                    });
                                }
                            }
                            break;
                    }
                }
            }

            /// <summary>
            /// Adds hanging decor under roof edges and beside openings on buildings that stand at
            /// least 6 above the flood level. Drop and Clearance both measure from the anchor
            /// height down to the flood.
            /// </summary>
            private void HangingDecor(Rng rng)
            {
                var solution = new HashSet<int>(_plan.SolutionSpots);
                foreach (Building b in _plan.Buildings)
                {
                    if (b.TopY < _flood + 6f)
                        continue;

                    // Unbroken buildings hang theirs PortStoneClearance above the top. Ruins roll
                    // a larger count range than other styles.
                    float top = b.TopY + (b.Broken ? 0f : PortStoneClearance);
                    int count = rng.Range(0, b.Style == Style.Ruin ? 6 : 3);
                    for (int n = 0; n < count; n++)
                    {
                        int face = rng.Range(0, 4);
                        int bay = rng.Range(0, b.Bays(face));
                        // Bays listed in RoofGaps have no roof edge to hang from, so they are
                        // skipped.
                        if (b.RoofGaps.Contains(new Vector2Int(face, bay)))
                            continue;

                        Vector3 pos = b.FacePoint(face, b.BayCenter(face, bay), top, 0f);
                        _lay.Decor.Add(new DecorSpot
                        {
                            Position = pos,
                            Kind = DecorKind.Hanging,
                            Facing = Building.FaceNormal(face),
                            Drop = top - _flood,
                            Clearance = top - _flood,
                            Radius = b.BayWidth(face) * 0.5f
                        });
                    }

                    foreach (Vector3Int opening in b.Openings)
                    {
                        // Openings on the solution path of a building in the Chain get a 50
                        // percent chance, and all others 12 percent. The item hangs HouseT past
                        // either side of the opening, 0.4 above its bottom.
                        bool onPath = b.Chain && solution.Contains(FloorSpotId(b, opening.z));
                        if (!rng.Chance(onPath ? 0.5f : 0.12f))
                            continue;

                        OpeningSpan(b, opening, out float u0, out float u1, out _, out float y);
                        float u = rng.Chance(0.5f) ? u0 - HouseT : u1 + HouseT;
                        Vector3 pos = b.FacePoint(opening.x, u, y + 0.4f, 0f);
                        _lay.Decor.Add(new DecorSpot
                        {
                            Position = pos,
                            Kind = DecorKind.Hanging,
                            Facing = Building.FaceNormal(opening.x),
                            Drop = y - _flood,
                            Clearance = y - _flood,
                            Radius = 1f
                        });
                    }
                }
            }

            /// <summary>
            /// Linear search for the Floor spot of this building and floor. It returns -1 when
            /// there is none, and that value is then looked up in the solution set like any other
            /// id.
            /// </summary>
            private int FloorSpotId(Building b, int floor)
            {
                foreach (Spot s in _plan.Spots)
                {
                    if (s.Kind == SpotKind.Floor && s.Building == b.Id && s.Floor == floor)
                        return s.Id;
                }
                return -1;
            }

            /// <summary>
            /// Gives the point a player stands on for a spot. Floor spots use 1.5 inside the center
            /// of the first opening on that floor, and roof spots use 2 in from the building's
            /// X0/Z0 corner. The plateau uses a fixed point 4 before _l when _ends is null,
            /// otherwise _pl.Landing.
            /// </summary>
            private Vector3 StandPoint(Spot s)
            {
                switch (s.Kind)
                {
                    case SpotKind.Floor:
                    {
                        Building b = _plan.Buildings.First(x => x.Id == s.Building);
                        Vector3Int opening = b.Openings.FirstOrDefault(q => q.z == s.Floor);
                        return b.FacePoint(opening.x, b.BayCenter(opening.x, opening.y), s.Y, -1.5f);
                    }
                    case SpotKind.Roof:
                    {
                        Building b = _plan.Buildings.First(x => x.Id == s.Building);
                        return new Vector3(b.X0 + 2f, s.Y, b.Z0 + 2f);
                    }
                    case SpotKind.Terrace:
                        return new Vector3(0f, 0f, 4f);
                    case SpotKind.Plateau:
                        if (_ends == null)
                            return new Vector3(0f, _h, _l - 4f);
                        return _pl.Landing;
                    default:
                        return s.Center;
                }
            }
        }
    }
}
