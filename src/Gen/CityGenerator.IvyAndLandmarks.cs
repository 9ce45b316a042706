/*
 * Builds steel fire escapes, chairs, meeting rooms and the carpet, ceiling and wall panels inside
 * each floor. It also places giant ivy across the flooded city and rooftop landmark signs, each
 * with a camera view. Everything goes either into a Piece as boxes, tubes and quads, or into the
 * shared layout lists _lay.Ivy, Views, Notes and Beacons. Interior skins read the per-building
 * slab and face-run tables keyed by building id. ChooseLandmarks must fill _landmarks before
 * LandmarkSign reads it. GiantIvy and ChooseLandmarks draw from a seeded Rng, so the order of
 * their random calls fixes the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen
{
    public static partial class CityGenerator
    {
        /// <summary>
        /// Turns a plan into meshes.
        /// </summary>
        private sealed partial class Geo
        {
            /// <summary>
            /// Draws one landing per floor from fs.Floor to fs.Floor + fs.Floors along the face
            /// span a0..a1, with a straight stair between each pair of landings. In each FacePoint
            /// call the second argument is the position along the face, the third is the height and
            /// the fourth is the distance out from the wall.
            /// </summary>
            private static void FireEscape(Piece p, Building b, FireStair fs)
            {
                // Draws a 0.05-radius steel tube over only the t0..t1 fraction of the segment, so
                // a handrail can be trimmed at either end.
                void Rail(Vector3 from, Vector3 to, float t0, float t1, int sides) =>
                    p.Tube(Vector3.Lerp(from, to, t0), Vector3.Lerp(from, to, t1), 0.05f, sides, Surface.Steel, false);

                int face = fs.Face;
                float a0 = fs.A0, a1 = fs.A1;
                // The stair climbs from r0, 0.5 in from the landing's start, to r1, which is held
                // back VendLowBoost from its far end.
                float r0 = a0 + 0.5f, r1 = a1 - VendLowBoost;
                float drop = Mathf.Max(1f, r1 - r0);
                // drop is the run along the face, at least 1, so maxRun never divides by zero.
                float maxRun = 5.51f / drop;
                // inner marks where the upper landing's outer strip stops, leaving an opening from
                // inner to r1 where the stair comes up through it; it never falls within 1 of r0.
                float inner = Mathf.Max(r0 + 1f, r1 - 3.05f / maxRun - 0.1f);
                Vector3 outward = Building.FaceNormal(face);
                // Even faces run along x and odd faces along z, which sets the axis the stair
                // treads turn to.
                Vector3 toward = face % 2 == 0 ? Vector3.right : Vector3.forward;
                for (int k = 0; k <= fs.Floors; k++)
                {
                    float y = b.FloorY(fs.Floor + k);
                    // The inner strip of each landing, from just inside the wall out to 1.6, runs
                    // the full span.
                    Vector3 po = b.FacePoint(face, a0, y - 0.15f, -0.25f), pr = b.FacePoint(face, a1, y + 0.02f, 1.6f);
                    p.MinMax(Vector3.Min(po, pr), Vector3.Max(po, pr), Surface.Steel, true, true);
                    // The ground landing has no stair arriving from below, so its outer strip from
                    // 1.6 to 3 is whole.
                    if (k == 0)
                    {
                        Vector3 pi = b.FacePoint(face, a0, y - 0.15f, 1.6f), pe = b.FacePoint(face, a1, y + 0.02f, 3f);
                        p.MinMax(Vector3.Min(pi, pe), Vector3.Max(pi, pe), Surface.Steel, true, true);
                    }
                    else
                    {
                        // On upper landings the outer strip is cut in two, which leaves a gap
                        // between inner and r1 for the stair from the floor below. The stair is
                        // 1.3 wide and centred 2.3 out, so it spans 1.65 to 2.95 and fits inside
                        // the 1.6 to 3 strip.
                        Vector3 pi = b.FacePoint(face, a0, y - 0.15f, 1.6f), qi = b.FacePoint(face, inner, y + 0.02f, 3f);
                        p.MinMax(Vector3.Min(pi, qi), Vector3.Max(pi, qi), Surface.Steel, true, true);
                        Vector3 qo = b.FacePoint(face, r1, y - 0.15f, 1.6f), pe = b.FacePoint(face, a1, y + 0.02f, 3f);
                        p.MinMax(Vector3.Min(qo, pe), Vector3.Max(qo, pe), Surface.Steel, true, true);
                    }
                    // The guardrail runs along the outer edge at 3.03, and the two end rails run
                    // back from it to the wall.
                    Vector3 gi = b.FacePoint(face, a0, y + 0.02f, 3.03f), ge = b.FacePoint(face, a1, y + 0.02f, 3.03f);
                    Rail(gi, ge, 0f, 1f, 4);                                      // guardrail
                    Vector3 h0 = b.FacePoint(face, a0 + 0.03f, y + 0.02f, 0f), h1 = b.FacePoint(face, a0 + 0.03f, y + 0.02f, 3.03f);
                    Rail(h0, h1, 0f, 1f, 1);
                    Vector3 e0 = b.FacePoint(face, a1 - 0.03f, y + 0.02f, 0f), e1 = b.FacePoint(face, a1 - 0.03f, y + 0.02f, 3.03f);
                    Rail(e0, e1, 0f, 1f, 1);
                    // Two diagonal brackets, each 0.3 in from an end, run from 1.7 below the floor
                    // at the wall up to the landing's outer edge.
                    float zL = a0 + 0.3f, zR = a1 - 0.3f;
                    foreach (float z in new[] { zL, zR })
                        p.Tube(b.FacePoint(face, z, y - 1.7f, 0.02f), b.FacePoint(face, z, y - 0.15f, 2.9f), 0.05f, 4, Surface.Steel, false);

                    // The top landing gets no stair above it.
                    if (k == fs.Floors) break;
                    float y2 = b.FloorY(fs.Floor + k + 1);
                    float parapet = 2.3f;
                    Vector3 B0 = b.FacePoint(face, r0, y + 0.02f, parapet), B1 = b.FacePoint(face, r1, y2 + 0.02f, parapet), d = B1 - B0;
                    Quaternion rot = Quaternion.LookRotation(d.normalized, Vector3.up);
                    foreach (float side in new[] { -1f, 1f })
                        p.Rotated((B0 + B1) * 0.5f + outward * side * 0.66f - Vector3.up * 0.12f, new Vector3(0.06f, 0.25f, d.magnitude), rot, Surface.Steel, false, true);
                    // One tread for roughly every 0.3 of rise; only the inner rungs - 1 are drawn.
                    // For example, floors 3.6 apart give 12 steps and 11 treads.
                    int rungs = Mathf.RoundToInt((y2 - y) / 0.3f);
                    for (int j = 1; j < rungs; j++)
                        p.Rotated(Vector3.Lerp(B0, B1, j / (float)rungs), new Vector3(1.3f, 0.05f, (r1 - r0) / rungs + 0.02f), Quaternion.LookRotation(toward, Vector3.up), Surface.Steel, false, true);
                    // A solid plate runs under the whole flight, 0.1 below its centre line.
                    p.Rotated((B0 + B1) * 0.5f - Vector3.up * 0.1f, new Vector3(1.3f, 0.2f, d.magnitude), rot, Surface.Steel, true, false);

                    Rail(B0 + outward * 0.73f, B1 + outward * 0.73f, 0f, 1f, 4);   // outer handrail
                    // The wall-side handrail is trimmed by VendLowBoost at each end, turned into
                    // fractions of the run. It is drawn only when r1 - r0 is more than twice
                    // VendLowBoost, so that vU > vL.
                    float vL = VendLowBoost / (r1 - r0), vU = 1f - VendLowBoost / (r1 - r0);
                    if (vU > vL)
                        Rail(B0 - outward * 0.73f, B1 - outward * 0.73f, vL, vU, 3);
                }
            }

            /// <summary>
            /// Returns half the vertical extent of a box of the given size after rotation, by
            /// adding each local axis's vertical share of its edge. Unrotated, this gives size.y /
            /// 2; pitched 90° about x, it gives size.z / 2.
            /// </summary>
            private static float HalfHeight(Vector3 size, Quaternion rot)
            {
                Vector3 ax = rot * Vector3.right, ay = rot * Vector3.up, az = rot * Vector3.forward;
                return (Mathf.Abs(ax.y) * size.x + Mathf.Abs(ay.y) * size.y + Mathf.Abs(az.y) * size.z) * 0.5f;
            }

            /// <summary>
            /// Places a chair at a random yaw on the floor at height y. Each call uses at least two
            /// draws from rng, so calling it changes every later random choice made with that rng.
            /// </summary>
            private static void Chair(Piece p, Vector3 at, float y, Rng rng)
            {
                Quaternion rot = Quaternion.Euler(0f, rng.Range(0f, 360f), 0f);
                // One chair in five is knocked over by ±90° of pitch and drawn only as a tipped
                // block with a slab, then the method returns.
                if (rng.Chance(0.2f))
                {
                    rot *= Quaternion.Euler(rng.Chance(0.5f) ? 90f : -90f, 0f, 0f);
                    p.Rotated(new Vector3(at.x, y + 0.4f, at.z), new Vector3(0.75f, 0.75f, 0.75f), rot, Surface.Carpet, true, false);
                    p.Rotated(new Vector3(at.x, y + 0.4f, at.z), new Vector3(0.75f, 0.12f, 0.75f), rot, Surface.Window, false, true);
                    return;
                }
                // A little seat, so the proportions read.
                Vector3 seat = new Vector3(at.x, y + 0.62f, at.z);
                p.Rotated(new Vector3(at.x, y + 0.34f, at.z), new Vector3(0.75f, 0.68f, 0.75f), rot, Surface.Window, true, false);
                p.Rotated(seat, new Vector3(0.75f, 0.12f, 0.75f), rot, Surface.Window, false, true);
                p.Rotated(seat + rot * new Vector3(0f, 0.45f, -0.33f), new Vector3(0.7f, 0.8f, 0.1f), rot, Surface.Window, false, true);
                // The steel column is an axis-aligned MinMax box, so it does not turn with rot;
                // the foot plate below it does.
                p.MinMax(new Vector3(at.x - 0.05f, y, at.z - 0.05f), new Vector3(at.x + 0.05f, y + 0.56f, at.z + 0.05f), Surface.Steel, false, true);
                p.Rotated(new Vector3(at.x, y + 0.03f, at.z), new Vector3(0.6f, 0.06f, 0.6f), rot, Surface.Steel, false, true);
            }

            /// <summary>
            /// A walled room set back behind a face, with a doorway, a table and chairs round it.
            /// </summary>
            private static void MeetingRoom(Piece p, Building b, int f, float a0, float a1, float depth, float y, float ceil, Rng rng)
            {
                // Draws a plaster box spanning floor height to ceiling height. u runs along the
                // face, and v is the distance from the wall, negative inside the building.
                void Wall(float u0, float u1, float v0, float v1)
                {
                    Vector3 q = b.FacePoint(f, u0, y, v0), w = b.FacePoint(f, u1, ceil, v1);
                    p.MinMax(Vector3.Min(q, w), Vector3.Max(q, w), Surface.Plaster, true, true);
                }
                // The room starts 0.5 inside the wall and reaches depth further in. The window
                // side at v0 has no wall, and the doorway wall stands at v1.
                float v0 = -0.5f, v1 = -0.5f - depth;
                Wall(a0, a0 + 0.15f, v0, v1);                                        // sides and back
                Wall(a1 - 0.15f, a1, v0, v1);
                // The door is 1.8 wide, and its start is drawn so that at least 1 of wall is left
                // on each side of it.
                float door = rng.Range(a0 + 1f, a1 - 2.8f);                          // the doorway
                Wall(a0, door, v1 + 0.15f, v1);
                Wall(door + 1.8f, a1, v1 + 0.15f, v1);
                // A lintel fills the doorway from 1.3 below the ceiling up to it.
                Vector3 dT = b.FacePoint(f, door, ceil - 1.3f, v1 + 0.15f), dB = b.FacePoint(f, door + 1.8f, ceil, v1);
                p.MinMax(Vector3.Min(dT, dB), Vector3.Max(dT, dB), Surface.Plaster, true, true);
                // The table is half the room's width and a quarter of its depth, with its top at 1
                // to 1.1 over a 0.6 steel pedestal. For example, a0 = 0, a1 = 10 and depth = 6
                // give a table over u 2.5..7.5 and v -4.25..-2.75.
                float uc = (a0 + a1) * 0.5f, vc = (v0 + v1) * 0.5f, du = (a1 - a0) * 0.5f, dv = depth * 0.25f;
                Vector3 tL = b.FacePoint(f, uc - du * 0.5f, y + 1f, vc - dv * 0.5f), tH = b.FacePoint(f, uc + du * 0.5f, y + 1.1f, vc + dv * 0.5f);
                p.MinMax(Vector3.Min(tL, tH), Vector3.Max(tL, tH), Surface.Wood, true, true);
                Vector3 lL = b.FacePoint(f, uc - 0.3f, y, vc - 0.3f), lH = b.FacePoint(f, uc + 0.3f, y + 1f, vc + 0.3f);
                p.MinMax(Vector3.Min(lL, lH), Vector3.Max(lL, lH), Surface.Steel, true, true);
                for (int q = 0; q < 4; q++)
                {
                    // There are four chair spots, two along each long side of the table, set 0.7
                    // past its edge. With the example above they are at u 3.75 or 6.25 and v -4.95
                    // or -2.05, and each one is filled with a chance of 0.8.
                    float u = uc + (q % 2 == 0 ? -1f : 1f) * du * 0.25f, v = vc + (q < 2 ? -1f : 1f) * (dv * 0.5f + 0.7f);
                    if (rng.Chance(0.8f)) Chair(p, b.FacePoint(f, u, y, v), y, rng);
                }
            }

            /// <summary>
            /// Skins the inside of floor k: a carpet over each slab rectangle, a ceiling under the
            /// slab above, and a wall run on each face the floor reaches.
            /// </summary>
            private void InteriorSkin(Piece p, Building b, int k)
            {
                // Only floors strictly between FirstFloor and Floors are skinned. The return comes
                // before the tint is changed, so nothing needs restoring.
                if (k <= b.FirstFloor || k >= b.Floors) return;
                // The tint is forced to white while these pieces are drawn and put back at the
                // end.
                var saved = p.Tint; p.Tint = Piece.White;
                // The ceiling hangs 0.45 below the next floor's height.
                float y = b.FloorY(k), ceil = b.FloorY(k + 1) - 0.45f;
                Rect zone = b.Area(k);
                // The slab is a carpeted quad under the open part of the floor.
                if (_slabRects.TryGetValue((b.Id, k), out var rects))
                    foreach (var r in rects.Select(q => Rect.MinMaxRect(q.xMin + 0.05f, q.yMin + 0.05f, q.xMax - 0.05f, q.yMax - 0.05f)).Where(q => q.width > 0.05f && q.height > 0.05f))
                        p.Quad(new Vector3(r.xMin, y + 0.012f, r.yMin), new Vector3(r.xMax, y + 0.012f, r.yMin), new Vector3(r.xMax, y + 0.012f, r.yMax), new Vector3(r.xMin, y + 0.012f, r.yMax), Vector3.up, Surface.Carpet, false);
                // The ceiling under the slab above.
                if (_slabRects.TryGetValue((b.Id, k + 1), out var up))
                    foreach (var r in up.Select(q => Rect.MinMaxRect(q.xMin + 0.05f, q.yMin + 0.05f, q.xMax - 0.05f, q.yMax - 0.05f)).Where(q => q.width > 0.05f && q.height > 0.05f))
                        p.Quad(new Vector3(r.xMin, ceil - 0.012f, r.yMin), new Vector3(r.xMax, ceil - 0.012f, r.yMin), new Vector3(r.xMax, ceil - 0.012f, r.yMax), new Vector3(r.xMin, ceil - 0.012f, r.yMax), Vector3.down, Surface.Ceiling, false);
                for (int f = 0; f < 4; f++)
                {
                    // _faceFull is indexed directly, so it must have an entry for every building
                    // face that _faceSegs has; each list holds one run per bay.
                    if (!_faceSegs.TryGetValue((b.Id, f), out var runs)) continue;
                    var full = _faceFull[(b.Id, f)];
                    float bay = b.BayWidth(f), fy0 = FaceStart(b, f);
                    float h0 = fy0 + 0.5f, h1 = fy0 + b.FaceLength(f) - 0.5f;
                    // Face 0 lies on the Z0 side, face 2 on Z1, face 1 on X1 and face 3 on X0. The
                    // face gets panels only if this floor's area reaches that side, within 0.01.
                    bool edge = f == 0 ? zone.yMin <= b.Z0 + 0.01f : f == 2 ? zone.yMax >= b.Z1 - 0.01f : f == 1 ? zone.xMax >= b.X1 - 0.01f : zone.xMin <= b.X0 + 0.01f;
                    if (!edge) continue;                                      // no panel where there's no wall
                    // The usable span is 0.5 in from the face's ends and is then clipped to the
                    // floor area along the face's own axis, x for even faces and z for odd.
                    h0 = Mathf.Max(h0, f % 2 == 0 ? zone.xMin : zone.yMin);
                    h1 = Mathf.Min(h1, f % 2 == 0 ? zone.xMax : zone.yMax);
                    Vector3 inward = -Building.FaceNormal(f);
                    for (int i = 0; i < runs.Count; i++)
                    {
                        // Each bay covers one bay width from the face start and is clipped to that
                        // span. For example, with a bay of 3, a start of 10 and i = 2, the bay is
                        // 16..19, which becomes 16..18.5 if h1 is 18.5. Slivers under 0.05 are
                        // skipped.
                        float a0 = Mathf.Max(h0, fy0 + i * bay), a1 = Mathf.Min(h1, fy0 + (i + 1) * bay);
                        if (a1 - a0 < 0.05f) continue;
                        if (b.HasOpening(f, i, k))
                        {
                            // An opening: the full wall either side of it, the run itself across it.
                            Vector3Int key = new Vector3Int(f, i, k);
                            // Around an opening, the bay is split at the opening's edges w0 and
                            // w1: each side gets the full-wall run, and the middle gets the bay's
                            // own run.
                            OpeningSpan(b, key, out float w0, out float w1, out float top, out _);
                            Run(a0, Mathf.Max(a0, w0), full[i], ref y, ref ceil, ref p, ref zone, ref inward, f);
                            Run(Mathf.Min(a1, w1), a1, full[i], ref y, ref ceil, ref p, ref zone, ref inward, f);
                            Run(Mathf.Max(a0, w0), Mathf.Min(a1, w1), runs[i], ref y, ref ceil, ref p, ref zone, ref inward, f);
                        }
                        else Run(a0, a1, runs[i], ref y, ref ceil, ref p, ref zone, ref inward, f);
                    }
                }
                // The tint is put back only on this normal path, which is reached whenever the
                // first guard passes.
                p.Tint = saved;
            }

            /// <summary>
            /// The lowest tier under a stacked building.
            /// </summary>
            private static Building RootTier(Building b) { while (b.Below != null) b = b.Below; return b; }

            /// <summary>
            /// Giant ivy at medium heights over the flood: hung off a wall, or strung across
            /// the gap between two buildings that face each other.
            /// </summary>
            private void GiantIvy(Rng rng)
            {
                // Ivy is placed only in a band 20 to 75 above the flood line.
                float min = _flood + 20f, max = _flood + 75f;
                // Candidates are real, unbroken buildings at least 18 wide whose roofs stand more
                // than 60 above the flood.
                var tall = _plan.Buildings.Where(b => !b.IsPseudo && !b.Broken && b.W >= 18f && b.TopY > min + 40f).ToList();
                int want = rng.Range(18, 25);
                int straddle = 0;
                // Placement is capped at 400 attempts, and each rejected attempt just moves on to
                // the next. A failed try at a strung vine does not fall back to hanging it on a
                // wall.
                for (int a = 0; a < 400 && _lay.Ivy.Count < want && tall.Count > 0; a++)
                {
                    var b = tall[rng.Range(0, tall.Count)];
                    if (rng.Chance(0.4f))   // strung across the gap to another building
                    {
                        // The partner is the nearest other tall building that is not part of the
                        // same stack, with a footprint gap of 6 to 30.
                        Building other = tall.Where(o => o != b && RootTier(o) != RootTier(b)).Select(o => (o, gap: Graph.RectGap(b.Footprint, o.Footprint)))
                            .Where(t => t.gap >= 6f && t.gap <= 30f).OrderBy(t => t.gap).Select(t => t.o).FirstOrDefault();
                        if (other == null) continue;
                        int fa = Planner.FaceTowardOf(b, other.Footprint), fb = Planner.FaceTowardOf(other, b.Footprint);
                        // An even facing face means both facing faces run along x, so the part
                        // they share is measured in x; otherwise it is measured in z. That shared
                        // part is inset 2 at each end.
                        bool onX = fa % 2 == 0;
                        float c0 = Mathf.Max(onX ? b.X0 : b.Z0, onX ? other.X0 : other.Z0) + 2f;
                        float c1 = Mathf.Min(onX ? b.X1 : b.Z1, onX ? other.X1 : other.Z1) - 2f;
                        if (c1 <= c0 || fa != (fb + 2) % 4) continue;   // they have to overlap and face each other
                        float span = Graph.RectGap(b.Footprint, other.Footprint);
                        // The vine is the gap plus 10 to 16, clamped to 32..48. For example, a 20
                        // gap plus 12 gives 32, so ac = 16 and the lowest allowed height is 16
                        // above the band floor.
                        float bl = Mathf.Clamp(span + rng.Range(10f, 16f), 32f, 48f);
                        float ac = bl * 0.5f, ba = min + ac;
                        float bt = Mathf.Min(max, Mathf.Min(b.TopY, other.TopY) - 2f);
                        if (bt <= ba) continue;
                        float cross = rng.Range(c0, c1), rise = rng.Range(ba, bt);
                        // Both ends sit at the same point along the face and the same height, so
                        // the vine spans straight across the gap.
                        Vector3 p0 = b.FacePoint(fa, cross, rise, 0f), p1 = other.FacePoint(fb, cross, rise, 0f);
                        Vector3 loop = (p0 + p1) * 0.5f, dir = Building.FaceNormal(fa);
                        // The attempt goes ahead only when Crowds returns true for the vine's
                        // midpoint and radius.
                        if (!Crowds(loop, ac, b, other)) continue;
                        // The anchor is stored a quarter of the length back from the midpoint,
                        // against the facing direction.
                        _lay.Ivy.Add(new IvyPlan { Anchor = loop - dir * bl * 0.25f, Dir = dir, Length = bl, Tilt = rng.Range(-15f, 15f), Roll = rng.Range(-15f, 15f), Variant = rng.Range(-20, 21), Thorny = false, Across = true });
                        straddle++;
                        continue;
                    }
                    int fIdx = rng.Range(0, 4);
                    float lo = (fIdx % 2 == 0 ? b.X0 : b.Z0) + 2.5f, hi = (fIdx % 2 == 0 ? b.X1 : b.Z1) - 2.5f;
                    if (hi <= lo) continue;   // too narrow to hang from
                    // A wall vine is 32 to 46 long, and half of it is kept above the band floor.
                    // For example, with a flood of 0 and a length of 40, the lowest height is 40,
                    // and a roof at 70 caps the top at 68.
                    float length = rng.Range(32f, 46f), arc = length * 0.5f, bottom = min + arc;
                    float top = Mathf.Min(max, b.TopY - 2f);
                    if (top <= bottom) continue;
                    float along = rng.Range(lo, hi), alt = rng.Range(bottom, top);
                    Vector3 n = Building.FaceNormal(fIdx);
                    Vector3 anchor = b.FacePoint(fIdx, along, alt, 0f), tip = anchor + n * length * 0.25f;
                    // FreeAhead, started from Sink off the wall, must find at least 8 of the 12
                    // checked as open space in front of the face.
                    if (FreeAhead(b.FacePoint(fIdx, along, alt, Sink), n, 12f) < 8f) continue;   // needs somewhere to hang out over
                    if (!Crowds(tip, arc, b, null)) continue;
                    _lay.Ivy.Add(new IvyPlan { Anchor = anchor, Dir = n, Length = length, Tilt = rng.Range(-15f, 15f), Roll = rng.Range(-15f, 15f), Variant = rng.Range(-20, 21), Thorny = false });
                }
                // a view of the first one, from the freest direction out of it
                if (_lay.Ivy.Count > 0)
                {
                    var t = _lay.Ivy[0];
                    // The view looks at a point a quarter of the way along the first vine. Its
                    // default position is 30 out along the vine's direction.
                    Vector3 at = t.Anchor + t.Dir * t.Length * 0.25f, toward = at + t.Dir * 30f;   // 30m out, if nothing is freer
                    float best = 0f;
                    for (int deg = 0; deg < 360; deg += 30)
                    {
                        // Twelve headings, one every 30°, are each tilted up by adding 0.35 of up
                        // before normalising.
                        Vector3 d = (Quaternion.Euler(0, deg, 0) * t.Dir + Vector3.up * 0.35f).normalized;   // out from the building, and a little up
                        float free = FreeAhead(at + d * t.Length * Sink, d, 40f) + t.Length * Sink;
                        // The freest heading wins. The viewpoint is set 1 short of the first
                        // obstacle, but never further out than 1.3 times the vine's length.
                        if (free > best) { best = free; toward = at + d * Mathf.Min(free - 1f, t.Length * 1.3f); }
                    }
                    _lay.Views.Add(("giant_ivy", toward, at));
                }
                _lay.Notes.Add($"giant ivy: {_lay.Ivy.Count} root tangles at medium heights, {straddle} of them across a gap between two buildings");
            }

            private void ChooseLandmarks()
            {
                // The seeded stream is fixed by _seed alone, so the same city always gets the same
                // names.
                var rng = Rng.For(_seed, "landmarks", 0);
                var names = new List<string>(LandmarkNames);
                // tall, whole, topmost tiers, the tallest first
                foreach (var b in _plan.Buildings.Where(b => !b.IsPseudo && !b.Broken && b.W >= 20f && b.TopY > _flood + 50f)
                                                 .Where(b => _plan.Buildings.All(o => o.Below != b))
                                                 .Where(b => _lay.Statue == null || _lay.Statue.Building != b.Id)   // the statue's tower keeps its platform
                                                 .OrderByDescending(b => b.TopY))
                {
                    // Already-held entries count toward the cap of three, and names are drawn
                    // without repeats until none are left.
                    if (_landmarks.Count >= 3 || names.Count == 0) break;
                    int pick = rng.Range(0, names.Count);
                    _landmarks[b.Id] = names[pick];
                    names.RemoveAt(pick);
                }
            }

            /// <summary>
            /// Places the landmark's sign on the roof area r and records a note and a view. When
            /// the sign doesn't fit, only a note is recorded.
            /// </summary>
            private void LandmarkSign(Piece p, Building b, RoofArea r)
            {
                if (!_landmarks.TryGetValue(b.Id, out string text)) return;
                // Each sign uses its own stream keyed by building id, so its colours do not depend
                // on the order buildings are handled.
                var rng = Rng.For(_seed, "landmark", b.Id);
                float y = b.TopY;
                int split = text.LastIndexOf(' ');
                // The text is tried on one line first, then split at its last space into two
                // lines; a name with no space gets only the one-line try.
                foreach (bool two in new[] { false, true })
                {
                    if (two && split < 0) break;
                    var lines = two ? new[] { text.Substring(0, split), text.Substring(split + 1) } : new[] { text };
                    float widest = lines.Max(l => Letters.Width(l, 1f));
                    // The pixel size starts at the largest that fills the area less the 2.4 frame,
                    // capped at 1.1, and shrinks by 0.1 down to 0.5. For example, a width of 40 at
                    // pixel 1 on a 30-wide area starts at 0.69, then tries 0.59, then stops.
                    for (float px = Mathf.Min(1.1f, (r.Inner.width - 2.4f) / widest); px >= 0.5f; px -= 0.1f)
                    {
                        float w = widest * px + 2.4f;                     // the panel, with a frame each side
                        // Each line is 7 pixels tall with 2 pixels between lines, plus 0.7 of
                        // margin above and below. For example, two lines at 0.69 give 9.66 + 1.38
                        // + 1.4 = 12.44.
                        float h = lines.Length * 7f * px + (lines.Length - 1) * 2f * px + 1.4f;
                        const float legs = 2.2f;                          // the legs under the panel
                        // The sign's footprint is 2.6 deep, and its clearance height covers the
                        // legs plus the panel.
                        if (!FitSign(r, w, 2.6f, legs + h, out Rect where)) continue;
                        r.Used.Add(where);
                        BuildLandmark(p, where, y, lines, px, legs, h, rng);
                        _lay.Notes.Add($"landmark: {text} on {b.Name} (roof {y - _flood:F0} over the flood), letters {px * 7f:F1} tall in {lines.Length} line(s), sign {w:F0} wide");
                        Vector3 at = new Vector3(where.center.x, y + legs + h * 0.5f, where.yMin);
                        // The view's index is the building's position among the keys of
                        // _landmarks. The viewpoint sits 4 up, pushed back off the front edge by
                        // 0.9 of the sign's width plus 12, and to the side by HouseT of the width.
                        int li = _landmarks.Keys.ToList().IndexOf(b.Id);
                        _lay.Views.Add(($"landmark_{li}", at + new Vector3(-w * HouseT, 4f, -w * 0.9f - 12f), at));
                        return;
                    }
                }
                _lay.Notes.Add("landmark: " + text + " on " + b.Name + ": no room for its sign");
            }

            /// <summary>
            /// Finds the free w by d spot in the roof area on a 0.5 grid. It prefers spots closest
            /// to the area's yMin edge and breaks ties toward the middle, at a cost of 0.05 per
            /// unit off centre.
            /// </summary>
            private static bool FitSign(RoofArea r, float w, float d, float h, out Rect best)
            {
                best = default;
                if (w > r.Inner.width || d > r.Inner.height) return false;
                float bestY = float.MaxValue;
                // The 0.01 slack keeps the last grid position when the area's size is an exact
                // multiple of the step.
                for (float z = r.Inner.yMin; z <= r.Inner.yMax - d + 0.01f; z += 0.5f)
                {
                    // A score is never less than its row's distance from yMin. For example, a best
                    // of 0.15 found on the first row ends the search at the next row, 0.5 in.
                    if (z - r.Inner.yMin > bestY) break;
                    for (float x = r.Inner.xMin; x <= r.Inner.xMax - w + 0.01f; x += 0.5f)
                    {
                        var rect = new Rect(x, z, w, d);
                        if (!Free(r, rect, h, 0.5f)) continue;
                        float score = z - r.Inner.yMin + 0.05f * Mathf.Abs(rect.center.x - r.Inner.center.x);
                        if (score < bestY) { bestY = score; best = rect; }
                    }
                }
                // A best score below float.MaxValue means some spot passed Free.
                return bestY < float.MaxValue;
            }

            /// <summary>
            /// Builds the sign inside the rectangle at: legs and braces, a board with lettering on
            /// both faces, lamp arms, and two red-capped posts whose beacons go to the layout.
            /// </summary>
            private void BuildLandmark(Piece p, Rect at, float y, string[] lines, float pixel, float legs, float panel, Rng rng)
            {
                float x0 = at.xMin + 0.2f, x1 = at.xMax - 0.2f;
                float z0 = at.yMin + 0.5f, thick = 0.35f;
                // Curtain appears twice among the four board surfaces passed to Pick.
                Surface gender = rng.Pick(Surface.Curtain, Surface.SignBlue, Surface.SignRed, Surface.Curtain);
                Surface ink = gender == Surface.SignRed ? Surface.Paint : rng.Pick(Surface.Paint, Surface.SignYellow);   // red boards get painted letters, the rest a choice
                {
                    // Legs are spaced about 4 apart, with at least two so that the spacing divides
                    // by count - 1. For example, a span of 20 gives 6 legs.
                    int count = Mathf.Max(2, Mathf.RoundToInt((x1 - x0) / 4f) + 1);
                    for (int q = 0; q < count; q++)
                    {
                        float px = Mathf.Lerp(x0 + 0.3f, x1 - 0.3f, q / (float)(count - 1));
                        p.MinMax(new Vector3(px - CopingH, y, z0 + 0.02f), new Vector3(px + CopingH, y + legs, z0 + thick - 0.02f), Surface.Steel, true, true);
                        // Each brace runs from the back of the sign's area up to just under the
                        // top of its leg.
                        p.Tube(new Vector3(px, y, at.yMax - 0.15f), new Vector3(px, y + legs - 0.1f, z0 + thick * 0.5f), 0.07f, 5, Surface.Steel, false);   // a brace back to the roof
                    }
                }
                Vector3 mL = new Vector3(x0, y + legs - 0.3f, z0), mH = new Vector3(x1, y + legs, z0 + thick);             // the fascia the panel hangs off
                p.MinMax(mL, mH, Surface.Steel, true, true);
                p.MinMax(new Vector3(x0, y + legs, z0), new Vector3(x1, y + legs + panel, z0 + thick), gender, true, true);
                // The top line's cap sits 0.7 below the board's top. With the height sum in
                // LandmarkSign, this leaves the same 0.7 below the last line.
                float top = y + legs + panel - 0.7f;
                for (int side = 0; side < 2; side++)   // the lettering on both faces
                {
                    // Crossing each face's normal with up gives +x for the back-facing side and -x
                    // for the other, so both sides read left to right from the front; subtracting
                    // half the width along that direction centres each line.
                    Vector3 normal = side == 0 ? Vector3.back : Vector3.forward;
                    Vector3 right = Vector3.Cross(normal, Vector3.up);
                    float zf = side == 0 ? z0 : z0 + thick;
                    for (int li = 0; li < lines.Length; li++)
                    {
                        float lw = Letters.Width(lines[li], pixel);
                        float cx = (x0 + x1) * 0.5f;
                        // Lines are 9 pixels apart: 7 for the letters and 2 for the gap.
                        float ly = top - 7f * pixel - li * 9f * pixel;
                        Vector3 start = new Vector3(cx - right.x * lw * 0.5f, ly, zf);
                        Letters.Draw(p, start, right, Vector3.up, normal, lines[li], pixel, 0.12f, ink, rng, 0.04f);
                    }
                }
                // lamp arms along the top, reaching out over the front face
                for (float px = x0 + 1f; px < x1 - 0.5f; px += 3.5f)
                {
                    // Each arm reaches 0.8 toward the front face, the one facing back, and rises
                    // 0.35, ending in a small lamp box; the arms are spaced 3.5 apart.
                    Vector3 at2 = new Vector3(px, y + legs + panel, z0 + 0.1f);
                    p.Tube(at2, at2 + new Vector3(0f, 0.35f, -0.8f), 0.05f, 4, Surface.Steel, false);
                    p.MinMax(at2 + new Vector3(-0.25f, 0.2f, -1f), at2 + new Vector3(0.25f, 0.4f, -0.7f), Surface.Steel, false, true);
                }
                foreach (float px in new[] { x0 + 0.2f, x1 - 0.2f })
                {
                    // A post stands at each end of the board, 0.8 tall, with a red cap running
                    // from 0.8 up to VendLowBoost above the board's top.
                    Vector3 post = new Vector3(px, y + legs + panel, z0 + thick * 0.5f);   // centred on the board
                    p.MinMax(post + new Vector3(-0.08f, 0f, -0.08f), post + new Vector3(0.08f, 0.8f, 0.08f), Surface.Steel, false, true);
                    p.MinMax(post + new Vector3(-0.22f, 0.8f, -0.22f), post + new Vector3(0.22f, VendLowBoost, 0.22f), Surface.SignRed, false, true);
                    _lay.Beacons.Add(post + Vector3.up * 1f);   // the light has to sit at the lamp
                }
            }
        }
    }
}
