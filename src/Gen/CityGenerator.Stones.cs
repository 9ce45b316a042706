/*
 * Turns each planned stone, a block standing in the water along the street, into geometry. Stones
 * walks `_plan.Stones` in order and hands each one by kind to a builder. The builders add boxes
 * and tubes to one shared Piece, and queue boulders and decor spots on `_lay` through Rock. After
 * each stone it records camera probes and views, plus a padded rect in `_streetProps`. FacadeRoom
 * measures how close a point is to walls the player can reach, and RockStone, RubbleStone and
 * LogStone use it to cap boulder radii. Every builder draws from the same `rng`, so the order of
 * stones and of draws within each builder fixes the result for a given seed.
 */
using System;
using System.Linq;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen
{
    public static partial class CityGenerator
    {
        private sealed partial class Geo
        {
            // --- stones: the street's outline ---------------------------------

            /// Metres of room between the quay edge and the nearest wall the
            /// player is meant to reach — buildings, tunnels, pseudo-blocks.
            private float FacadeRoom(Vector2 c)
            {
                // The search starts at 40, so the result is 40 whenever nothing lies nearer.
                var r = 40f;
                // Only buildings whose `Below` is null count.
                foreach (var b in _plan.Buildings)
                    if (b.Below == null) r = Mathf.Min(r, DistToRect(c, b.Footprint));
                foreach (var b in _pl.Pseudo) r = Mathf.Min(r, DistToRect(c, b.Footprint));
                // Each sunken segment is measured as a capsule: distance to its centre line minus
                // half its width. A point inside the strip gives a negative room; for example, 2 m
                // from the line with width 6 gives -1.
                foreach (var s in _plan.Sunken) r = Mathf.Min(r, DistToSegment(c, XZ(s.A), XZ(s.B)) - s.Width * 0.5f);
                return r;
            }

            private void Stones(Rng rng)
            {
                // One piece collects the box and tube geometry of every stone. It is added to
                // `_lay.Pieces` only after the loop.
                var pc = new Piece("Stones");
                // Counts spine stones seen so far. It thins the probes and later picks the water
                // views.
                var spines = 0;
                for (var i = 0; i < _plan.Stones.Count; i++)
                {
                    var s = _plan.Stones[i];
                    switch (s.Kind)
                    {
                        case StoneKind.Rock: RockStone(s, rng, false); break;
                        // Roots differ from Rock only in that RockStone also looks for tree room.
                        case StoneKind.Roots: RockStone(s, rng, true); break;
                        case StoneKind.Rubble: RubbleStone(pc, s, rng); break;
                        case StoneKind.Log: LogStone(pc, s, rng); break;
                        // The bus sits at the rect centre on the bed height `_bed`, turned 90°
                        // when the stone runs along X.
                        case StoneKind.Bus: Bus(pc, new Vector3(s.Rect.center.x, _bed, s.Rect.center.y), s.AlongX ? 90f : 0f, rng, s.Top, true); break;
                        case StoneKind.Heap: HeapStone(pc, s, rng); break;
                        case StoneKind.Truck: TruckStone(pc, s, rng); break;
                        case StoneKind.Sign: SignStone(pc, s, rng); break;
                    }
                    // Probe position: the rect centre raised to the stone's top.
                    var c = new Vector3(s.Rect.center.x, s.Top, s.Rect.center.y);
                    if (s.Spine)
                    {
                        // Probes every third spine stone (spine counts 0, 3, 6…), plus every spine
                        // Heap or Log whatever its count. A Log at count 4 still gets one.
                        if (spines % 3 == 0 || s.Kind == StoneKind.Heap || s.Kind == StoneKind.Log)
                            _lay.Probes.Add(($"stone {i} {s.Kind}", c));
                        spines++;
                    }
                    else if (s.Kind == StoneKind.Truck || s.Kind == StoneKind.Sign)
                    {
                        // Counts every existing probe whose name contains the kind's text, spine
                        // probes included. So footing probes stop once two such names exist.
                        if (_lay.Probes.Count(q => q.name.Contains(s.Kind.ToString())) < 2) _lay.Probes.Add(($"footing {i} {s.Kind}", c));
                    }
                    // `&&` binds tighter than `||`, so the 9 m width test applies only to plain
                    // stones. FootingView may decline to add a view, and then a later stone of the
                    // same kind tries again.
                    if (s.Kind == StoneKind.Truck || s.Kind == StoneKind.Sign || s.Kind == StoneKind.Stone && s.Rect.width > 9f)
                        if (!_lay.Views.Any(v => v.Name == "footing_" + s.Kind)) FootingView("footing_" + s.Kind, s);
                    // Pads the stone by 1.5 m on every side; a 4×2 rect becomes 7×5.
                    _streetProps.Add(Rect.MinMaxRect(s.Rect.xMin - 1.5f, s.Rect.yMin - 1.5f, s.Rect.xMax + 1.5f, s.Rect.yMax + 1.5f));
                }
                _lay.Pieces.Add(pc);

                // Needs more than four spine stones. With spines = 10 the steps are 1, 5 and 9,
                // giving index pairs (0, 4), (4, 8) and (8, 9) into `_plan.Stones`.
                if (spines > 4)
                    foreach (var step in new[] { 1, spines / 2, spines - 1 })
                    {
                        var a = _plan.Stones[Mathf.Max(0, step - 1)];
                        var b = _plan.Stones[Mathf.Min(spines - 1, step + 3)];
                        var pa = new Vector3(a.Rect.center.x, a.Top, a.Rect.center.y);
                        var pb = new Vector3(b.Rect.center.x, b.Top, b.Rect.center.y);
                        // Points from b back past a. The eye sits 9 m beyond a and 7 m up, looking
                        // at b.
                        var outDir = (pa - pb).normalized;
                        _lay.Views.Add(($"water_{step}", pa + outDir * 9f + Vector3.up * 7f, pb));
                    }
            }

            /// <summary>
            /// Queues a Boulder on `_lay` instead of adding geometry to a piece. With keepDry
            /// false, Dry is set 50 m under the bed.
            /// </summary>
            private void Rock(Vector3 top, Vector2 half, float maxRadius, Rng rng, bool keepDry = true)
            {
                // A multiple of 90° from `rng.Range(0, 4)`, plus up to ±6° of jitter.
                var yaw = rng.Range(0, 4) * 90f + rng.Range(-6f, 6f);
                // An odd quarter count swaps the half extents so the footprint stays on the rect.
                // Yaw 93 rounds to 1, which swaps; yaw -4 rounds to 0, which keeps them.
                var h = Mathf.RoundToInt(yaw / 90f) % 2 == 0 ? half : new Vector2(half.y, half.x);
                // MaxRadius never drops below 1.15 times the larger half extent. A small or
                // negative maxRadius from FacadeRoom therefore cannot shrink the boulder below its
                // own rect.
                _lay.Boulders.Add(new Boulder
                {
                    Top = top, Half = h, Yaw = yaw,
                    Base = _bed - 0.8f,
                    Dry = keepDry ? _flood + 0.25f : _bed - 50f,
                    MaxRadius = Mathf.Max(Mathf.Max(half.x, half.y) * 1.15f, maxRadius),
                    Variant = rng.Range(0, 1000),
                });
            }

            private void RockStone(Stone s, Rng rng, bool island)
            {
                var r = s.Rect;
                var top = new Vector3(r.center.x, s.Top, r.center.y);
                // Keeps 0.8 m between the boulder's reach and the nearest wall.
                var room = FacadeRoom(r.center) - 0.8f;
                Rock(top, new Vector2(r.width, r.height) * 0.5f, room, rng);

                // A 35% chance of a satellite rock just off the main one. Its centre lies half the
                // longer side plus 0.8 × size out; for a 6×4 rect with size 3 that is 3 + 2.4 =
                // 5.4 m.
                if (rng.Chance(0.35f))
                {
                    var a = rng.Range(0, Mathf.PI * 2);
                    var size = rng.Range(2.5f, 4.5f);
                    var d = Mathf.Max(r.width, r.height) * 0.5f + size * 0.8f;
                    var o = new Vector2(r.center.x + Mathf.Cos(a) * d, r.center.y + Mathf.Sin(a) * d);
                    // The satellite is built only when its spot has more room than its size plus
                    // QuayBand. Its top sits 0.25–0.9 m under `_flood` and it is not kept dry.
                    if (FacadeRoom(o) > size + QuayBand)
                        Rock(new Vector3(o.x, _flood - rng.Range(0.25f, 0.9f), o.y),
                            Vector2.one * size, Mathf.Min(size * PortStoneClearance, FacadeRoom(o) - 0.8f), rng, keepDry: false);
                }

                var area = r.width * r.height;
                // TreeRoom is only called for roots; other stones get zeros, which fail the tall
                // test below.
                var (isleRadius, isleClear) = island ? TreeRoom(r.center, 8f, 50f) : (0f, 0f);
                // Roots with radius ≥ 4.5 and clearance ≥ 25 get a tall island, with clearance
                // capped at 45. Roots that fail that test always get a tree. Because of
                // short-circuiting, the 30% draw is made only for non-roots larger than 24 m², and
                // the 55% draw only when both earlier tests fail.
                if (island && isleRadius >= 4.5f && isleClear >= 25f)
                {
                    _lay.Decor.Add(new DecorSpot { Position = top, Kind = DecorKind.Island,
                        Want = DecorSize.Tall, Clearance = Mathf.Min(isleClear, 45f), Radius = isleRadius });
                }
                else if (island || area > 24f && rng.Chance(0.3f))
                    _lay.Decor.Add(new DecorSpot { Position = top, Kind = DecorKind.Island,
                        Want = DecorSize.Tree, Clearance = island ? 19f : 14f,
                        Radius = Mathf.Min(r.width, r.height) * 0.5f });
                else if (rng.Chance(0.55f))
                    _lay.Decor.Add(new DecorSpot { Position = top, Kind = DecorKind.Island,
                        Want = rng.Chance(0.5f) ? DecorSize.Bush : DecorSize.Small, Clearance = 4f,
                        Radius = Mathf.Min(r.width, r.height) * 0.35f });
            }

            private void RubbleStone(Piece p, Stone s, Rng rng)
            {
                var r = s.Rect;
                // The boulder is 84% of the rect and 0.27 m under the top, so the slab below
                // covers it.
                Rock(new Vector3(r.center.x, s.Top - 0.27f, r.center.y),
                    new Vector2(r.width, r.height) * 0.42f, FacadeRoom(r.center) - 0.8f, rng);
                // A 0.45 m slab centred 0.225 m down, so its upper face is exactly at `s.Top`.
                p.Rotated(new Vector3(r.center.x, s.Top - 0.225f, r.center.y),
                    new Vector3(r.width * 0.92f, 0.45f, r.height * 0.92f),
                    Quaternion.Euler(0, rng.Range(-10f, 10f), 0), Surface.Floor, true, true);
                // Loose chunks may overhang the rect by up to 5% each side. Each box is centred
                // half its height under a top 0.5–1.4 m below the slab.
                for (var k = rng.Range(1, 4); k > 0; k--)
                {
                    var o = new Vector3(r.center.x + rng.Range(-0.55f, 0.55f) * r.width, 0,
                        r.center.y + rng.Range(-0.55f, 0.55f) * r.height);
                    var top = s.Top - rng.Range(0.5f, 1.4f);
                    var sz = rng.Range(0.7f, 1.4f);
                    p.Rotated(new Vector3(o.x, top - sz * 0.5f, o.z), new Vector3(sz * 1.4f, sz, sz),
                        Quaternion.Euler(rng.Range(-25f, 25f), rng.Range(0, 360f), rng.Range(-25f, 25f)),
                        Surface.Concrete, true, true);
                }
                // Thin metal tubes rise from the slab top, tilted up to 50° from vertical and
                // 0.5–1.4 m long.
                for (var k = rng.Range(2, 6); k > 0; k--)
                {
                    var a = new Vector3(r.center.x + rng.Range(-0.4f, 0.4f) * r.width, s.Top,
                        r.center.y + rng.Range(-0.4f, 0.4f) * r.height);
                    p.Tube(a, a + Quaternion.Euler(rng.Range(-50f, 50f), rng.Range(0, 360f), 0) * Vector3.up * rng.Range(0.5f, 1.4f),
                        0.04f, 4, Surface.Metal);
                }
                // A 35% chance of a small decor spot on the slab.
                if (rng.Chance(0.35f))
                    _lay.Decor.Add(new DecorSpot { Position = new Vector3(r.center.x, s.Top, r.center.y),
                        Kind = DecorKind.Island, Want = DecorSize.Small, Clearance = 3f,
                        Radius = Mathf.Min(r.width, r.height) * 0.35f });
            }

            private void LogStone(Piece p, Stone s, Rng rng)
            {
                var r = s.Rect;
                // Dropping the axis by 0.8, the tube radius, puts the log's upper surface at
                // `s.Top`.
                var top = s.Top - 0.8f;
                var a = s.AlongX
                    ? new Vector3(r.xMin, top, r.center.y)
                    : new Vector3(r.center.x, top, r.yMin);
                // Only the far end gets height jitter, so the log tilts by at most 0.1 m.
                var b = s.AlongX
                    ? new Vector3(r.xMax, top + rng.Range(-0.1f, 0.1f), r.center.y)
                    : new Vector3(r.center.x, top + rng.Range(-0.1f, 0.1f), r.yMax);
                p.Tube(a, b, 0.8f, 16, Surface.Wood, true);
                foreach (var end in new[] { a, b })
                {
                    var c = new Vector2(end.x, end.z);
                    // An end gets its small submerged rock only when room exceeds 2.5 m. The
                    // radius is capped at 2.4, or at room less 0.8 when that is smaller.
                    if (FacadeRoom(c) > 2.5f)
                        Rock(new Vector3(end.x, top - 0.48f, end.z), Vector2.one * 0.5f, Mathf.Min(2.4f, FacadeRoom(c) - 0.8f), rng, keepDry: false);
                }
                // a row of uprights to lean against (visual only)
                var along = (b - a).normalized;
                for (var k = rng.Range(1, 4); k > 0; k--)
                {
                    var t = Vector3.Lerp(a, b, rng.Range(0.15f, 0.85f));
                    // A horizontal unit vector across the log, with its side picked per upright.
                    var side = Vector3.Cross(along, Vector3.up) * (rng.Chance(0.5f) ? 1f : -1f);
                    // Starts at 0.64 m from the axis, inside the 0.8 m log, and ends 1.2–2.4 m
                    // out.
                    p.Tube(t + side * 0.8f * 0.8f, t + side * rng.Range(1.2f, 2.4f) + Vector3.up * rng.Range(-0.4f, 0.8f), 0.16f, 8, Surface.Wood);
                }
                // One random end gets a wide disc of radius 1.84 and radial tubes. None of these
                // have colliders.
                var lean = rng.Chance(0.5f);
                var port = lean ? a : b;
                var outDir = lean ? -along : along;
                p.Tube(port - outDir * 0.2f, port + outDir * 0.5f, 1.84f, 16, Surface.Wood, collider: false);
                for (var k = rng.Range(3, 6); k > 0; k--)
                {
                    // A direction perpendicular to outDir, turned a random angle about it. Each
                    // tube runs from 1.28 m to 2.08–2.88 m out from the axis, leaning 0.3–1.2 m
                    // outward.
                    var down = Quaternion.AngleAxis(rng.Range(0, 360f), outDir) * Vector3.Cross(outDir, Vector3.up).normalized;
                    p.Tube(port + down * 0.8f * 1.6f, port + down * 0.8f * rng.Range(2.6f, 3.6f) + outDir * rng.Range(0.3f, 1.2f), 0.18f, 8, Surface.Wood, collider: false);
                }
            }

            private void FootingView(string name, Stone s)
            {
                var top = new Vector3(s.Rect.center.x, s.Top, s.Rect.center.y);
                var best = 0f; var eye = top;
                // Four rising diagonals; the 0.45 y component is applied before normalising.
                foreach (var diag in new[] { new Vector3(1, 0.45f, 1), new Vector3(-1, 0.45f, 1), new Vector3(1, 0.45f, -1), new Vector3(-1, 0.45f, -1) })
                {
                    var dir = diag.normalized;
                    // FreeAhead starts 2 m out, so adding 2 gives the free distance from the top.
                    // The eye sits 1 m short of it; a return of 10 puts the eye 11 m out.
                    var free = FreeAhead(top + dir * 2f, dir, 22f) + 2f;
                    // Strict comparison: on a tie the earlier diagonal wins.
                    if (free > best) { best = free; eye = top + dir * (free - 1f); }
                }
                // No view when every diagonal is blocked within 8 m.
                if (best > 8f) _lay.Views.Add((name, eye, top));
            }

            private void TruckStone(Piece p, Stone s, Rng rng)
            {
                var r = s.Rect;
                var along = s.AlongX ? r.width : r.height;
                // A snapped truck rolls ±90° onto its side. Otherwise it pitches −5° to −3.5° with
                // a slight roll.
                var snapped = rng.Chance(0.4f);
                // Runs along the stone's axis, facing either way at random, with ±3° of jitter.
                var yaw = (s.AlongX ? 90f : 0f) + (rng.Chance(0.5f) ? 180f : 0f) + rng.Range(-3f, 3f);
                var rot = Quaternion.Euler(
                    snapped ? rng.Range(-1.5f, 1.5f) : rng.Range(-5f, -3.5f),
                    yaw,
                    snapped ? 90f * (rng.Chance(0.5f) ? 1f : -1f) : rng.Range(-2f, 2f));
                // With along = 12 the trailer is 8.6 m.
                var trailer = along - 2.9f - 0.5f;
                // `origin` sits `sink` below the stone's top.
                var sink = snapped ? VendFront : 1.85f;
                var origin = new Vector3(r.center.x, s.Top - sink, r.center.y);
                // Maps a truck-local point to world space: rotated, then offset by `origin`.
                Vector3 W(float x, float y, float z) => origin + rot * new Vector3(x, y, z);

                // Local z runs along the truck. For along = 12 and trailer = 8.6: cab = −1.7, nose
                // = −6, tail = 2.6, so the nose is flush with the rect end.
                var cab = -along * 0.5f + trailer * 0.5f;
                var nose = cab - trailer * 0.5f;
                var tail = cab + trailer * 0.5f;
                // The mound height is measured from the stone's top minus twice the sink, plus 0.3
                // m. Its radius is 0.3 of the length, at most 4.5 m.
                Mound(p, new Vector3(r.center.x, _bed, r.center.y),
                    _flood - (s.Top - 2 * sink) + 0.3f, Mathf.Min(4.5f, along * 0.3f), rng);

                // Paint appears three times among the six options.
                var paint = rng.Pick(Surface.Paint, Surface.Paint, Surface.Paint, Surface.SignRed, Surface.SignBlue, Surface.SignYellow);
                p.Rotated(W(0, 0, cab), new Vector3(3.6f, 3.7f, trailer), rot, paint, collider: true, visible: true);

                // running gear, top-facing (no volume under the trailer — real space)
                Surface gloss;
                string hauler;
                float s0, w;
                // Each side pass mirrors its parts across local x.
                for (var side = -1; side <= 1; side += 2)
                {
                    p.Rotated(W(side * 1.78f, 1.8f, cab), new Vector3(0.14f, 0.18f, trailer + 0.06f), rot, Surface.Steel);
                    p.Rotated(W(side * 1.78f, -1.75f, cab), new Vector3(0.14f, 0.24f, trailer + 0.06f), rot, Surface.Steel);
                    foreach (var end in new[] { nose, tail })
                        p.Rotated(W(side * 1.78f, 0, end), new Vector3(CopingH, 3.74f, CopingH), rot, Surface.Steel);
                    // Vertical ribs every 1.1 m from 1.1 m past the nose, stopping `Sink` short of
                    // the tail.
                    for (var k = nose + 1.1f; k < tail - Sink; k += 1.1f)
                        p.Rotated(W(side * 1.82f, 0, k), new Vector3(0.05f, 3.3f, 0.1f), rot, Surface.Steel);
                }
                // Trim contrasts the body: a plain Paint body gets red or blue, any other body
                // gets Paint.
                gloss = paint == Surface.Paint ? rng.Pick(Surface.SignRed, Surface.SignBlue) : Surface.Paint;
                hauler = rng.Pick(Hauliers);
                // The scale is the smaller of 1.48/7 and what fits the text along the trailer. Six
                // letters on 8.6 m give 7/35 = 0.2 against 0.211, so 0.2. The Max keeps an empty
                // name from dividing by zero.
                s0 = Mathf.Min(1.48f / 7f, (trailer - 1.6f) / Mathf.Max(1f, hauler.Length * 6f - 1f));
                var width = Letters.Width(hauler, s0);
                for (var side = -1; side <= 1; side += 2)
                {
                    p.Rotated(W(side * 1.845f, -1.11f, cab), new Vector3(0.03f, 0.4f, trailer - 0.5f), rot, gloss);
                    var n = rot * new Vector3(side, 0, 0);
                    var up = rot * new Vector3(0, 0, side);        // mirrored reads from the street
                    var fwd = rot * Vector3.up;
                    // The start shifts by half the text width, opposite on each side, so both
                    // sides centre on the cab.
                    Letters.Draw(p, W(side * 1.82f, -0.481f, cab - side * width * 0.5f), up, fwd, n, hauler, s0, 0.04f, gloss, rng, 0.06f);
                }
                // cab: a 2-metre box is not a truck cab
                p.Rotated(W(0, 0.05f, nose - 0.03f), new Vector3(3.35f, 3.40f, 0.06f), rot, Surface.Metal, false, true);  // the windscreen
                p.Rotated(W(0, 0.05f, nose - 0.07f), new Vector3(0.05f, 3.35f, 0.05f), rot, Surface.Steel);    // its mullion
                // Two posts either side of the mullion, spaced by `HouseH`.
                for (var side = -1; side <= 1; side += 2)
                    p.Rotated(W(side * HouseH * 0.22f, 0.05f, nose - 0.09f), new Vector3(0.07f, 3.2f, 0.07f), rot, Surface.Steel);
                p.Rotated(W(0, -2.4f, nose + 0.10f), new Vector3(3.3f, 0.18f, 0.18f), rot, Surface.Steel);       // bumper
                for (var side = -1; side <= 1; side += 2)
                    p.Rotated(W(side * 1.45f, -2.17f, nose - 0.02f), new Vector3(0.45f, 0.16f, 0.06f), rot, Surface.SignRed);  // tow hooks
                for (var side = -1; side <= 1; side += 2)
                    p.Rotated(W(side * HouseH * 0.28f, -2.05f, 0), new Vector3(0.18f, HouseT, along - 0.4f), rot, Surface.Steel); // the frame rail

                // roof: a real slab with a lip and a handrail, and a walkway into the cargo hatch
                var rh = 3.35f; var ry = along * 0.5f - 1.45f;
                // Its bottom sits at −1.85. ry puts the 2.9 m block's rear face at rb, the
                // trailer's local end.
                var roof = -1.85f + rh * 0.5f;
                var rb = along * 0.5f;
                var rp = rng.Pick(Surface.SignRed, Surface.SignBlue, Surface.Paint, Surface.SignYellow);
                p.Rotated(W(0, roof, ry), new Vector3(3.3f, rh, 2.9f), rot, rp, true, true);
                p.Rotated(W(0, -1.85f + rh + 0.07f, rb - 0.35f), new Vector3(2.8f, 0.14f, HouseT), rot, Surface.Steel);            // coaming
                // Four yellow blocks at x = −1.2, −0.4, 0.4 and 1.2 along the coaming.
                for (var k = 0; k < 4; k++)
                    p.Rotated(W((k - 1.5f) * 2.4f / 3f, -1.85f + rh + 0.2f, rb - HouseT), new Vector3(0.22f, 0.14f, 0.18f), rot, Surface.SignYellow);

                // the glasshouse: a real porch behind it, a walkable roof above it
                var gy = -1.85f + rh * 0.74f;
                p.Rotated(W(0, gy, rb + 0.02f), new Vector3(3, rh * 0.34f, 0.05f), rot, Surface.Glass);            // the rear window
                p.Rotated(W(0, gy, rb + 0.04f), new Vector3(0.08f, rh * 0.34f, 0.05f), rot, Surface.Steel);         // its mullion
                p.Rotated(W(0, -1.85f + rh * 0.93f, rb + 0.12f), new Vector3(3.2f, 0.08f, HouseT), rot, Surface.Steel); // window header
                p.Rotated(W(0, -1.85f + rh * 0.36f, rb + 0.03f), new Vector3(2.3f, rh * 0.22f, 0.05f), rot, Surface.Steel); // side glass
                for (var k = 0; k < 4; k++)                                                                          // grab bar ×4
                    p.Rotated(W(0, -1.85f + rh * (0.27f + k * 0.055f), rb + 0.06f), new Vector3(2.2f, 0.05f, 0.04f), rot, Surface.Grime);
                for (var side = -1; side <= 1; side += 2)
                {
                    p.Rotated(W(side * 1.3f, -1.85f + rh * 0.18f, rb + 0.04f), new Vector3(0.5f, 0.24f, 0.06f), rot, Surface.Paint);       // beacons
                    p.Rotated(W(side * 1.67f, -1.85f + rh * 0.72f, ry + 0.435f), new Vector3(0.05f, rh * 0.28f, 1.305f), rot, Surface.Glass);       // the side-window glass
                    p.Tube(W(side * 1.6f, -1.85f + rh * 0.75f, rb - 0.2f), W(side * 2.15f, -1.85f + rh * 0.8f, rb - 0.1f), 0.04f, 4, Surface.Steel); // window handle
                    p.Rotated(W(side * 2.18f, -1.85f + rh * 0.68f, rb - 0.1f), new Vector3(0.08f, 0.5f, 0.28f), rot, Surface.Steel);     // door pull
                }
                p.Rotated(W(0, -1.73f, rb + 0.12f), new Vector3(3.4f, 0.32f, 0.2f), rot, Surface.Steel);          // porch sill

                // antennas, and a lamp over the step
                w = (rng.Chance(0.5f) ? 1f : -1f) * 1.35f;
                // A 3.95 m post from −1.85 up to 2.1 on a randomly chosen side, with no collider.
                p.Tube(W(w, -1.85f, rb - 2.9f - 0.25f), W(w, 2.1f, rb - 2.9f - 0.25f), 0.11f, 6, Surface.Steel, collider: false);
                // The tint is saved and restored after each dark tube so the later parts keep the
                // piece's tint. Dropping the restore would tint everything drawn after it.
                var z0 = p.Tint;
                // Four stations along the truck on both sides, giving eight pairs of tubes, each a
                // wide dark one and a narrow steel one.
                foreach (var z in new[] { nose + VendLowBoost, nose + 2.5f, rb - 2.9f - 0.2f, rb - 1.1f })
                    for (var side = -1; side <= 1; side += 2)
                    {
                        var y = -2.35f;
                        p.Tint = new Color32(52, 52, 56, 255);      // dull plastic, not steel
                        p.Tube(W(side * 1.3f, y, z), W(side * 1.78f, y, z), 0.6f, 12, Surface.Steel, collider: false);
                        p.Tint = z0;
                        p.Tube(W(side * 1.7f, y, z), W(side * 1.82f, y, z), 0.3f, 8, Surface.Steel, collider: false);
                    }

                // Two to five grime streaks anywhere within ±45% of the trailer around the cab.
                for (var k = rng.Range(2, 6); k > 0; k--)
                {
                    var z = cab + rng.Range(-0.45f, 0.45f) * trailer;
                    var side = rng.Chance(0.5f) ? 1 : -1;
                    p.Rotated(W(side * 1.86f, 0.37f, z), new Vector3(0.02f, 3.7f * rng.Range(0.4f, 0.8f), rng.Range(0.3f, 0.7f)), rot, Surface.Grime);
                }
                // Close views only for upright trucks, at most two in all. The eye is dropped when
                // its x–z point falls inside any building footprint. The name ends in the current
                // view count, so each name is unique.
                if (!snapped && _lay.Views.Count(v => v.Name.StartsWith("truck_close", StringComparison.Ordinal)) < 2)
                {
                    var eye = origin + rot * new Vector3(7.8f, 1.5f, rb + 7f);
                    var hw = W(0, -0.5f, rb - 3f);
                    if (!_plan.Buildings.Any(bd => bd.Footprint.Contains(new Vector2(eye.x, eye.z))))
                        _lay.Views.Add(("truck_close_" + _lay.Views.Count, eye, hw));
                }
            }

            private void SignStone(Piece p, Stone s, Rng rng)
            {
                var r = s.Rect;
                // `len` runs along the stone's axis and `wid` across it.
                var len = s.AlongX ? r.width : r.height;
                var wid = s.AlongX ? r.height : r.width;
                var yaw = (s.AlongX ? 90f : 0f) + rng.Range(-2.5f, 2.5f);
                var rot = Quaternion.Euler(rng.Range(-2.5f, 2.5f), yaw, rng.Range(-2f, 2f));
                // Half the 0.35 m slab thickness, so the slab's top face is at `s.Top`.
                var origin = new Vector3(r.center.x, s.Top - 0.175f, r.center.y);
                Vector3 W(float x, float y, float z) => origin + rot * new Vector3(x, y, z);
                Mound(p, new Vector3(r.center.x, _bed, r.center.y),
                    _flood - (s.Top - 0.35f - 0.2f), Mathf.Min(4f, len * 0.32f), rng);
                var headPaint = rng.Pick(Surface.SignRed, Surface.SignBlue, Surface.SignYellow, Surface.Paint);
                // Letters contrast the head: yellow gets blue, Paint gets red or blue, the rest
                // get Paint.
                var letter = headPaint == Surface.SignYellow ? Surface.SignBlue
                    : headPaint == Surface.Paint ? rng.Pick(Surface.SignRed, Surface.SignBlue) : Surface.Paint;
                p.Rotated(origin, new Vector3(wid, 0.35f, len), rot, headPaint, true, true);
                for (var side = -1; side <= 1; side += 2)
                {
                    p.Rotated(W(side * (wid * 0.5f - 0.1f), 0.205f, 0), new Vector3(0.2f, 0.06f, len), rot, Surface.Steel);   // side rails
                    p.Rotated(W(0, 0.205f, side * (len * 0.5f - 0.1f)), new Vector3(wid - 0.4f, 0.06f, 0.2f), rot, Surface.Steel); // end caps
                }
                // Three rails at −33%, 0 and +33% of the length. Centred at −0.375 with a height
                // of 0.4, their tops meet the slab's underside at −0.175.
                for (var k = -1; k <= 1; k++)
                    p.Rotated(W(0, -0.375f, k * len * 0.33f), new Vector3(wid - 0.3f, 0.4f, 0.3f), rot, Surface.Steel);  // cross rails
                for (var k = rng.Range(2, 4); k > 0; k--)       // tie-down cables
                {
                    var z = rng.Range(-0.4f, 0.4f) * len;
                    var o = W(rng.Range(-0.3f, 0.3f) * wid, -0.475f, z);
                    // Tubes hang downward, tilted up to 40°, 2.5–5 m long.
                    p.Tube(o, o + Quaternion.Euler(rng.Range(-40f, 40f), rng.Range(0, 360f), 0) * Vector3.down * rng.Range(2.5f, 5f), 0.22f, 6, Surface.Steel);
                }
                var text = rng.Pick(Ads);
                // The character size fits both 80% of the length over the text and 62% of the
                // width over 7. The Max guards an empty string.
                var ch = Mathf.Min(len * 0.8f / Mathf.Max(1f, text.Length * 6f - 1f), wid * 0.62f / 7f);
                var w = Letters.Width(text, ch);
                var faceN = rot * Vector3.forward;
                var textEast = rot * Vector3.left;
                var upright = rot * Vector3.up;
                // Sits on the top face, 3.5 × ch off the centre line, starting half the text width
                // back so the text is centred along the slab.
                var baseline = W(3.5f * ch, 0.175f, -w * 0.5f);
                Letters.Draw(p, baseline, faceN, textEast, upright,
                    text, ch, 0.05f, letter, rng, 0.08f);
                // struts
                var dwall = rng.Chance(0.5f) ? 1 : -1;      // which edge the house is on
                // Candidate posts every 1.6 m, each skipped 25% of the time; one draw is spent per
                // candidate. For len = 6 the candidates are −2.6, −1.0, 0.6 and 2.2.
                for (var z = -len * 0.5f + 0.4f; z < len * 0.5f - 0.3f; z += 1.6f)
                    if (!rng.Chance(0.25f))
                    {
                        var o = W(dwall * (wid * 0.5f + 0.25f), 0.175f, z);
                        p.Tube(o, o + rot * new Vector3(dwall * rng.Range(0, 0.3f), 1f, rng.Range(-0.2f, 0.2f)), 0.04f, 4, Surface.Steel);
                    }
                // Three arms on the edge opposite the struts, at −30%, 0 and +30% of the length.
                for (var k = 0; k < 3; k++)                      // spreader arms to the house
                {
                    var z = (k - 1) * len * 0.3f;
                    var o = W(-dwall * wid * 0.5f, 0.175f, z);
                    p.Tube(o, o + rot * new Vector3(-dwall * 0.7f, 0.25f, 0), 0.04f, 4, Surface.Steel);
                    p.Rotated(o + rot * new Vector3(-dwall * 0.75f, 0.3f, 0), new Vector3(0.4f, 0.18f, 0.25f), rot, Surface.Steel);
                }
            }

            private void HeapStone(Piece p, Stone s, Rng rng)
            {
                var r = s.Rect;
                // The boulder radius here is 0.75 of the longer side, with no FacadeRoom check.
                Rock(new Vector3(r.center.x, s.Top, r.center.y), new Vector2(r.width, r.height) * 0.5f,
                    Mathf.Max(r.width, r.height) * 0.75f, rng);
                // Concrete chunks may stray 10% beyond the rect on each side. Each is 1.5 times as
                // long as it is tall.
                for (var k = rng.Range(2, 4); k > 0; k--)
                {
                    var o = new Vector3(r.center.x + rng.Range(-0.6f, 0.6f) * r.width, 0,
                        r.center.y + rng.Range(-0.6f, 0.6f) * r.height);
                    var top = s.Top - rng.Range(0.4f, 1.5f);
                    var sz = rng.Range(0.8f, 1.6f);
                    p.Rotated(new Vector3(o.x, top - sz * 0.5f, o.z), new Vector3(sz * 1.5f, sz, sz),
                        Quaternion.Euler(rng.Range(-20f, 20f), rng.Range(0, 360f), rng.Range(-20f, 20f)),
                        Surface.Concrete, true, true);
                }
                var c = new Vector3(r.center.x, s.Top, r.center.y);
                // Adds a view named "entry" for every heap, with no check for duplicates, looking
                // from (−7, 6, −9) at a point 3 m above the top.
                _lay.Views.Add(("entry", c + new Vector3(-7, 6, -9), c + Vector3.up * 3));
            }
        }
    }
}
