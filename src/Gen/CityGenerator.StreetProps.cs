/*
 * Builds the embedded set dressing between and around the buildings. LampPost, TrafficLight,
 * StreetSign, Raft, RubbleIsland and Container each add shapes to a Piece the caller passes in,
 * placed at a given point and randomised by the Rng they are handed. DamDetail and Harbour each
 * create their own Piece, dress the dam wall at _zWall or the harbour front at _zStart, and append
 * it to _lay.Pieces. Along the way DamDetail fills _pipes and Harbour sets _harbourX for later
 * camera shots. FreeAhead walks a probe point outward in one-metre steps against padded building
 * boxes, and FaceView uses it to choose a camera stand-off in front of a facade.
 */
using System;
using System.Collections.Generic;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen;

public static partial class CityGenerator
{
    private sealed partial class Geo
    {
        // ---------------------------------------------------------------- //
        //  Embedded - streetscape furniture, waterside rubble, derelict     //
        //  traffic between the buildings                                    //
        // ---------------------------------------------------------------- //

        private void LampPost(Piece p, Vector3 at, float yaw, Rng rng)
        {
            // The pole's length is _flood + h - _bed, so when at.y equals _bed the head ends about
            // h above the water. For example, _bed -10, _flood 0 and h 3 give a 13 m pole.
            float h = rng.Range(2.5f, 5f);
            // A Chance(0.4f) roll picks a strong lean of up to ±22° of pitch; otherwise pitch
            // stays within ±4°. Roll is always within ±6°.
            Quaternion rot = Quaternion.Euler(rng.Chance(0.4f) ? rng.Range(-22f, 22f) : rng.Range(-4f, 4f), yaw, rng.Range(-6f, 6f));
            Vector3 head = at + rot * Vector3.up * (_flood + h - _bed);
            p.Tube(at, head, 0.17f, 6, Surface.Steel, collider: true);
            // The arm end is built in the post's local frame, so it follows both the yaw and the
            // tilt.
            Vector3 arm = head + rot * new Vector3(0f, Sink, 1.9f);
            // The arm starts HouseT below the head so it meets the pole. Only the pole gets a
            // collider; the arm and the lamp parts do not.
            p.Tube(head - rot * Vector3.up * HouseT, arm, 0.09f, 5, Surface.Steel, collider: false);
            p.Rotated(arm + rot * new Vector3(0f, -0.15f, 0.2f), new Vector3(0.55f, 0.25f, 1f), rot, Surface.Steel, collider: false);
            // A thin Paint plate sits 0.14 below the housing's centre, on the same rotation.
            p.Rotated(arm + rot * new Vector3(0f, -0.29f, 0.2f), new Vector3(0.45f, 0.03f, 0.85f), rot, Surface.Paint, collider: false);
        }

        private void TrafficLight(Piece p, Vector3 at, float yaw, Rng rng)
        {
            float h = rng.Range(3.5f, 5.5f);
            Quaternion rot = Quaternion.Euler(rng.Range(-6f, 6f), yaw, rng.Range(-6f, 6f));
            // The pole length uses the same _flood + h - _bed rule as the lamp post, but with a
            // 3.5–5.5 m height and a milder tilt.
            Vector3 top = at + rot * Vector3.up * (_flood + h - _bed);
            p.Tube(at, top, CopingH, 6, Surface.Steel, collider: true);
            // The arm reaches 3–5 m along the local +z axis and drops 0.2 m at its end.
            float arm = rng.Range(3f, 5f);
            Vector3 head = top + rot * new Vector3(0f, -0.2f, arm);
            p.Tube(top - rot * Vector3.up * 0.4f, head, 0.1f, 5, Surface.Steel, collider: false);
            Vector3 box = head + rot * new Vector3(0f, -0.9f, 0f);
            p.Rotated(box, new Vector3(0.5f, 1.4f, 0.5f), rot, Surface.Steel, collider: false);
            // The lenses are stacked top to bottom in array order, at local y +0.42, 0 and -0.42.
            // They sit at x -0.26, just outside the 0.25 half-width of the box.
            Surface[] lights = { Surface.SignRed, Surface.SignYellow, Surface.Glass };
            for (int i = 0; i < 3; i++)
                p.Rotated(box + rot * new Vector3(-0.26f, 0.42f - i * 0.42f, 0f), new Vector3(0.04f, 0.28f, 0.28f), rot, lights[i], collider: false);
        }

        private void StreetSign(Piece p, Vector3 at, float yaw, Rng rng)
        {
            // The sign height is drawn between QuayBand and 3 m above the flood.
            float h = rng.Range(QuayBand, 3f);
            Quaternion rot = Quaternion.Euler(rng.Range(-15f, 15f), yaw, rng.Range(-15f, 15f));
            Vector3 top = at + rot * Vector3.up * (_flood + h - _bed);
            p.Tube(at, top, 0.07f, 5, Surface.Steel, collider: true);
            // The blade hangs 0.75 out along local z. Its colour is yellow on a Chance(Sink) roll
            // and blue otherwise.
            p.Rotated(top + rot * new Vector3(0f, -0.2f, 0.75f), new Vector3(0.06f, 0.45f, PortStoneClearance), rot, rng.Chance(Sink) ? Surface.SignYellow : Surface.SignBlue, collider: false);
            // Half the signs get a second wide plate, set 0.75 along local x and 0.75 lower than
            // the top.
            if (rng.Chance(0.5f))
                p.Rotated(top + rot * new Vector3(0.75f, -0.75f, 0f), new Vector3(1.4f, 0.45f, 0.06f), rot, Surface.Paint, collider: false);
        }

        private void Raft(Piece p, Vector3 at, float yaw, Rng rng)
        {
            Quaternion rot = Quaternion.Euler(rng.Range(-3f, 3f), yaw, rng.Range(-3f, 3f));
            int n = rng.Range(3, 7);
            // The planks float at a fixed _flood + 0.12, whatever the height of at.
            float bob = _flood + 0.12f;
            for (int i = 0; i < n; i++)
            {
                // Each plank is skipped with chance 0.15, which leaves gaps in the deck.
                if (rng.Chance(0.15f)) continue;
                float len = rng.Range(2.6f, 4.2f);
                // Planks are spaced 0.42 apart across the raft. With n = 4, the offsets i - 2 give
                // -0.84, -0.42, 0 and 0.42.
                Vector3 center = new Vector3(at.x, bob, at.z)
                    + rot * new Vector3((i - n * 0.5f) * 0.42f, rng.Range(-0.03f, 0.03f), rng.Range(-0.4f, 0.4f));
                p.Rotated(center, new Vector3(0.38f, 0.18f, len), rot * Quaternion.Euler(0f, rng.Range(-6f, 6f), 0f), Surface.Wood, collider: true);
            }
            // Two battens lie across the deck at ±1.1 along its length. Their width n × 0.42 spans
            // every plank slot, including skipped ones.
            for (int s = -1; s <= 1; s += 2)
                p.Rotated(new Vector3(at.x, bob + 0.13f, at.z) + rot * new Vector3(0f, 0f, s * 1.1f), new Vector3(n * 0.42f, 0.08f, 0.25f), rot, Surface.Wood, collider: false);
        }

        private void RubbleIsland(Piece p, Vector3 at, Rng rng)
        {
            int lumps = rng.Range(1, 3);
            // top and hill track the highest large lump, so the decor marker can be placed on it.
            float top = _flood;
            Vector3 hill = at;
            for (int i = 0; i < lumps; i++)
            {
                float e = rng.Range(5f, 8f);
                float y = _flood + rng.Range(-0.4f, PortStoneClearance);
                Vector2 c = new Vector2(at.x + rng.Range(-2f, 2f), at.z + rng.Range(-2f, 2f));
                // A lump is only built where the value returned by FacadeRoom, minus 1 m, leaves
                // at least 2 m. That slack also caps the rock's height, together with e × 2.2.
                float slack = FacadeRoom(c) - 1f;
                if (slack < 2f) continue;
                // Lumps whose centre is more than HouseT above the flood are built with keepDry
                // set.
                Rock(new Vector3(c.x, y, c.y), Vector2.one * e * 0.5f, Mathf.Min(slack, e * 2.2f), rng, keepDry: y > _flood + HouseT);
                // A lump becomes the hill only if it is higher than the current top and its extent
                // e exceeds VendFront.
                if (y > top && e > VendFront) { top = y; hill = new Vector3(c.x, y, c.y); }
            }
            // A tilted floor slab with a collider sits at the island's nominal point, whether or
            // not any lumps were built.
            Vector3 deck = new Vector3(at.x, _flood + rng.Range(Sink, PortStoneClearance), at.z);
            Quaternion rot = Quaternion.Euler(rng.Range(-14f, 14f), rng.Range(0f, 360f), rng.Range(-10f, 10f));
            p.Rotated(deck, new Vector3(rng.Range(3f, 5f), 0.45f, rng.Range(2.5f, 4f)), rot, Surface.Floor, collider: true);
            // Metal rods stick out of the slab, each tilted up to 50° from vertical in a random
            // heading.
            for (int i = rng.Range(2, 5); i > 0; i--)
            {
                Vector3 b = deck + rot * new Vector3(rng.Range(-1.5f, QuayBand), 0.1f, rng.Range(-1.2f, VendLowBoost));
                p.Tube(b, b + Quaternion.Euler(rng.Range(-50f, 50f), rng.Range(0f, 360f), 0f) * Vector3.up * rng.Range(Sink, PortStoneClearance), 0.04f, 4, Surface.Metal, collider: false);
            }
            // Because top starts at _flood, the island decor spot is only added when some
            // qualifying lump rises more than 0.5 above the water.
            if (top > _flood + 0.5f)
                _lay.Decor.Add(new DecorSpot { Position = hill, Kind = DecorKind.Island, Clearance = 30f, Radius = QuayBand });
        }

        private void Container(Piece p, Vector3 at, float yaw, Rng rng)
        {
            bool box = rng.Chance(0.5f);
            // Two lengths are used, 17.4 and 8.7, each picked half the time.
            float len = box ? 17.4f : 8.7f;
            float a = rng.Range(10f, 24f);
            // The container is pitched by -a (10–24°) around its local x axis, so one end rises
            // out of the water.
            Quaternion rot = Quaternion.Euler(-a, yaw, rng.Range(-8f, 8f));
            float y = _flood + rng.Range(1f, 3f);
            // The centre is lowered by sin(a) × len / 2 + 1.3, which puts the raised end's
            // centreline at y - 1.3. For a = 20° and len 17.4, that drop is 2.98 + 1.3 m.
            Vector3 c = new Vector3(at.x, y - Mathf.Sin(a * Mathf.Deg2Rad) * len * 0.5f - 1.3f, at.z);
            Surface col = rng.Pick(new[] { Surface.SignRed, Surface.SignBlue, Surface.Metal, Surface.Steel });
            p.Rotated(c, new Vector3(3.5f, 3.8f, len), rot, col, collider: true);
            // Ribs are placed every 0.8 from 0.4 inside one end, on both sides at ±1.78, just
            // outside the 1.75 half-width. A length of 8.7 gives 11 ribs per side.
            for (float x = -len * 0.5f + 0.4f; x < len * 0.5f; x += 0.8f)
                for (int s = -1; s <= 1; s += 2)
                    p.Rotated(c + rot * new Vector3(s * 1.78f, 0f, x), new Vector3(0.06f, HouseH, 0.25f), rot, col, collider: false);
        }

        private void DamDetail(Rng rng)
        {
            // The whole wall's detail goes into this one Piece, which is added to _lay.Pieces at
            // the end.
            Piece p = new("DamDetail");
            float z = _zWall;
            // The strips run 28 m past each side of the city bounds.
            float left = _xMin - 28f, right = _xMax + 28f;
            const float nx = HouseT;
            Vector3 n = Vector3.back;

            // Each strip is an axis-aligned quad lying t in front of the wall plane, facing -z.
            // The varying t values keep overlapping strips from sharing a plane.
            void Strip(float xa, float xb, float ya, float yb, float t, Surface s)
            {
                p.Quad(new Vector3(xa, ya, z - t), new Vector3(xb, ya, z - t), new Vector3(xb, yb, z - t), new Vector3(xa, yb, z - t), n, s, collider: false);
            }

            // Strips stop nx below _lipStart.
            float top = _lipStart - nx;
            // Vertical seams are placed every 11–16 m from a random start and run from 0.5 below
            // the flood up to top.
            for (float x = left + rng.Range(4f, 12f); x < right; x += rng.Range(11f, 16f))
                Strip(x - 0.12f, x + 0.12f, _flood - 0.5f, top, 0.03f, Surface.Grime);
            // Horizontal joints are placed every 7 m, starting 7 m above the flood.
            for (float y = _flood + 7f; y < top; y += 7f)
                Strip(left, right, y - 0.06f, y + 0.06f, 0.025f, Surface.Grime);

            // There is one stain per 9 m of width, so a 180 m span gets 20 stains.
            int stains = Mathf.RoundToInt((right - left) / 9f);
            for (int i = 0; i < stains; i++)
            {
                float x = rng.Range(left, right), w = rng.Range(0.8f, 4f), rise = rng.Range(15f, (top - _flood) * 0.8f);
                // Each stain hangs down from top, and its bottom is clamped so it never goes below
                // the flood. The offset cycles through seven small steps so neighbouring stains
                // separate in depth.
                Strip(x - w * 0.5f, x + w * 0.5f, Mathf.Max(_flood, top - rise), top, 0.035f + (i % 7) * 0.002f, Surface.Grime);
            }

            {
                // The waterline band is a random walk in 4 m steps, clamped to 1–3.2 m. The 4.05 m
                // width makes neighbouring pieces overlap, so the band has no gaps.
                float wave = rng.Range(1.2f, 2.6f);
                for (float x = left; x < right; x += 4f)
                {
                    wave = Mathf.Clamp(wave + rng.Range(-0.6f, Sink), 1f, 3.2f);
                    Strip(x, x + 4.05f, _flood - Sink, _flood + wave, 0.05f, Surface.Grime);
                }
            }

            int intakes = rng.Range(2, 4);
            for (int i = 0; i < intakes; i++)
            {
                // Intakes are spread at slot centres (i + 0.5) / intakes between _xMin + 25 and
                // _xMax - 25, then jittered by ±10 m. With two intakes, the slots sit at 25% and
                // 75% of the span.
                float x = Mathf.Lerp(_xMin + 25f, _xMax - 25f, (i + 0.5f) / intakes) + rng.Range(-10f, 10f);
                float r = rng.Range(VendFront, 2.6f);
                // The centre sits 0.55 r above the flood, so the pipe's bottom is about 0.45 r
                // underwater.
                float y = _flood + r * 0.55f;
                // The tube runs from 1 m behind the wall plane out to 3–5 m in front of it.
                Vector3 mouth = new(x, y, z + 1f), back = new(x, y, z - rng.Range(3f, 5f));
                p.Tube(mouth, back, r, 14, Surface.Steel, collider: true);
                // The outer end is recorded in _pipes, and DevViews frames the first one.
                _pipes.Add(back);

                // A grime sleeve 0.25 thinner than the pipe lines its first half metre, and a
                // 14-segment Window disc closes the pipe at that depth.
                p.Tube(back + Vector3.back * 0.01f, back + Vector3.forward * 0.5f, r - 0.25f, 14, Surface.Grime, collider: false);
                for (int s = 0; s < 14; s++)
                {
                    float a0 = s * Mathf.PI * 2f / 14, a1 = (s + 1) * Mathf.PI * 2f / 14;
                    Vector3 c = back + Vector3.forward * 0.5f;
                    p.Tri(c, c + new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0f) * (r - 0.25f), c + new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0f) * (r - 0.25f), n, Surface.Window);
                }
                // A metal streak runs under each pipe, from HouseT below the flood up to just
                // under the pipe's bottom.
                Strip(x - r * Sink, x + r * Sink, _flood - HouseT, y - r + 0.1f, 0.06f, Surface.Metal);
            }

            float railZ = _zWall + 4f;
            List<float> bridgeXs = new List<float>();
            // Only bridges whose To.z is greater than 0 are used to thin out the railing posts.
            foreach (var bridge in _plan.Bridges) { if (bridge.To.z > 0f) bridgeXs.Add(bridge.To.x); }
            for (float x = _xMin + 10f; x < _xMax - 10f; x += 24f)
            {
                // A post is skipped if it falls within 6 m of such a bridge landing, so the posts
                // never block a landing.
                if (!bridgeXs.Exists(bx => Mathf.Abs(bx - x) < 6f))
                {
                    Vector3 foot = new(x, _h, railZ);
                    p.Prism(foot, CopingH, 4.2f, 6, Surface.Steel, true, true, 0f);
                    // Each post gets a short arm bending back toward the wall and a small box at
                    // the arm's end.
                    p.Tube(foot + Vector3.up * 4f, foot + new Vector3(0f, 4.3f, -1.4f), 0.07f, 5, Surface.Steel, false);
                    p.MinMax(foot + new Vector3(-0.3f, 4.05f, -1.75f), foot + new Vector3(HouseT, 4.3f, -1.05f), Surface.Steel, false, true);
                }
            }

            // The dam house goes on a random side at 0.55 of the half-width and is clamped to 14 m
            // inside the bounds.
            float x0 = (rng.Chance(0.5f) ? -1f : 1f) * (_lay.HalfWidth * 0.55f);
            x0 = Mathf.Clamp(x0, _xMin + 14f, _xMax - 14f);
            // The house is skipped if it would land within 25 m of x = 0. For example, HalfWidth
            // 40 gives x0 = ±22, so no house is built.
            if (Mathf.Abs(x0) > 25f)
            {
                Vector3 house = new(x0 - 6f, _h, _zWall + 12f), top2 = new(x0 + 6f, _h + 5.5f, _zWall + 20f);
                // The block is 12 m wide, 5.5 m tall and 8 m deep, with a roof slab overhanging it
                // by 0.4 m.
                p.MinMax(house, top2, Surface.Concrete, true, true);
                p.MinMax(house + new Vector3(-0.4f, 5.3f, -0.4f), top2 + new Vector3(0.4f, 0.4f, 0.4f), Surface.Concrete, true, true);
                for (int i = 0; i < 3; i++)
                {
                    // Three windows 3.5 m apart go on the face toward the wall, starting QuayBand
                    // in from the block's left edge.
                    float wx = house.x + QuayBand + i * 3.5f;
                    p.Quad(new Vector3(wx, _h + 2f, house.z - 0.03f), new Vector3(wx + 2f, _h + 2f, house.z - 0.03f),
                           new Vector3(wx + 2f, _h + 3.8f, house.z - 0.03f), new Vector3(wx, _h + 3.8f, house.z - 0.03f),
                           Vector3.back, Surface.Window, collider: false);
                }
                p.Prism(new Vector3(x0 + 4f, _h + 5.9f, _zWall + 18f), 0.12f, 6f, 4, Surface.Steel, collider: false, caps: true);
                Letters.Draw(p, new Vector3(x0 - 4.5f, _h + 4.2f, house.z - 0.02f), Vector3.right, Vector3.up, Vector3.back, "DAM", 0.32f, 0.08f, Surface.Paint, rng);
            }

            _lay.Pieces.Add(p);
        }

        private void Harbour(Rng rng)
        {
            Piece p = new("Harbour");
            // Every harbour feature is placed relative to the front plane at _zStart.
            float z = _zStart;

            for (float x = _xMin + 5f; x < _xMax - 5f; x += rng.Range(9f, 14f))
            {
                // Pylons are placed every 9–14 m, except within 4 m of x = 0.
                if (Mathf.Abs(x) < 4f) continue;
                Vector3 py = new(x, -0.15f, z - VendLowBoost);
                p.Prism(py, 0.38f, 0.75f, 8, Surface.Metal, true, true, 0f);
                p.Prism(py + Vector3.up * 0.75f, 0.5f, CopingH, 8, Surface.Metal, false, true, 0f);
            }

            Building anchor2 = null;
            // anchor2 is the Chain building with the smallest Z0. It stays null when no building
            // has Chain set.
            foreach (var a in _plan.Buildings) { if ((a.Chain) && (anchor2 == null || a.Z0 < anchor2.Z0)) anchor2 = a; }
            List<float> jettyXs = new();
            // The first jetty lands on the anchor, clamped to 3 m inside its x span.
            if (anchor2 != null) jettyXs.Add(Mathf.Clamp(anchor2.Cx + rng.Range(-4f, 4f), anchor2.X0 + 3f, anchor2.X1 - 3f));
            // _harbourX is read by DevViews for the harbour shot. It falls back to 0 when there is
            // no anchor.
            _harbourX = jettyXs.Count > 0 ? jettyXs[0] : 0f;
            // Two more jetties are added, one on each side of the centre: between _xMin + 15 and
            // -20, and between 20 and _xMax - 15.
            jettyXs.Add(rng.Range(_xMin + 15f, -20f));
            jettyXs.Add(rng.Range(20f, _xMax - 15f));
            foreach (var item in jettyXs)
            {
                float x = item;
                float deck = _flood - 0.5f;
                // Over the anchor building, the ladder starts HouseT above its top instead of 0.5
                // below the flood.
                if (anchor2 != null && x > anchor2.X0 && x < anchor2.X1) deck = anchor2.TopY + HouseT;
                // Each jetty is a ladder: two rails 0.4 either side of x rising to y 0.4, with
                // rungs every 0.62 m up to -0.2.
                for (int s = -1; s <= 1; s += 2)
                    p.MinMax(new Vector3(x + s * 0.4f - 0.05f, deck, z), new Vector3(x + s * 0.4f + 0.05f, 0.4f, z + 0.18f), Surface.Metal, false, true);
                for (float y = deck + HouseT; y < -0.2f; y += 0.62f)
                    p.MinMax(new Vector3(x - 0.4f, y - 0.03f, z + 0.1f), new Vector3(x + 0.4f, y + 0.03f, z + CopingH), Surface.Metal, false, true);
            }

            {
                float wave = QuayBand;
                // The grime waterline repeats the dam's random walk with a 1–3 m clamp, facing +z
                // on the harbour front.
                for (float x = _xMin - 10f; x < _xMax + 10f; x += 4f)
                {
                    wave = Mathf.Clamp(wave + rng.Range(-0.6f, Sink), 1f, 3f);
                    p.Quad(new Vector3(x, _flood - Sink, z + 0.05f), new Vector3(x + 4.05f, _flood - Sink, z + 0.05f),
                           new Vector3(x + 4.05f, _flood + wave, z + 0.05f), new Vector3(x, _flood + wave, z + 0.05f),
                           Vector3.forward, Surface.Grime, collider: false);
                }
            }

            for (int i = 0; i < 22; i++)
            {
                // There are 22 streaks, each hanging 4–30 m down from y -0.2.
                float x = rng.Range(_xMin, _xMax), w = rng.Range(Sink, 2.5f), rise = rng.Range(4f, 30f);
                p.Quad(new Vector3(x - w, -0.2f - rise, z + 0.04f), new Vector3(x + w, -0.2f - rise, z + 0.04f), new Vector3(x + w, -0.2f, z + 0.04f), new Vector3(x - w, -0.2f, z + 0.04f), Vector3.forward, Surface.Grime, collider: false);
            }

            _lay.Pieces.Add(p);
        }

        /// <summary>
        /// How far (m) from p can the player stand along dir before a building
        /// is in the way?
        /// </summary>
        private float FreeAhead(Vector3 p, Vector3 dir, float max)
        {
            // Samples are taken every metre. Each building's footprint is padded by 1 m, and its
            // vertical range runs from Bottom(b) to TopY + 3.
            for (float d = 1f; d <= max; d += 1f)
            {
                Vector3 c = p + dir * d;
                foreach (var b in _plan.Buildings)
                {
                    if (c.x > b.X0 - 1f && c.x < b.X1 + 1f && c.z > b.Z0 - 1f && c.z < b.Z1 + 1f
                        && c.y < b.TopY + 3f && c.y > Bottom(b))
                        return d - 1f;
                }
            }
            return max;
        }

        /// <summary>
        /// Stand clear of building <paramref name="b"/> side <paramref name="f"/> at height y and record a view
        /// back toward it; refuses if no direction offers at least 9 m of free view.
        /// </summary>
        private bool FaceView(string name, Building b, int f, float y, float want)
        {
            Vector3 n = Building.FaceNormal(f);
            // The target sits at the centre of the face: even faces use Cx and odd faces use Cz,
            // at height y.
            Vector3 on = b.FacePoint(f, f % 2 == 0 ? b.Cx : b.Cz, y, 0f);
            Vector3 side = Vector3.Cross(Vector3.up, n);
            float best = 0f;
            Vector3 org = Vector3.zero;
            // Three bearings are tried: leaning to one side, to the other, then straight out. Each
            // is tilted up by 0.15. Because the test is a strict >, a tie keeps the earlier
            // bearing.
            foreach (float s in new float[] { 0.35f, -0.35f, 0f })
            {
                Vector3 dir = (n + side * s + Vector3.up * 0.15f).normalized;
                float far = FreeAhead(on + n * 0.5f, dir, want);
                // The eye is placed one metre short of the last clear sample, measured from the
                // start half a metre off the face.
                if (far > best) { best = far; org = on + n * 0.5f + dir * (far - 1f); }
            }
            // If the best free run is under 9 m, the method returns false and adds nothing to
            // _lay.Views.
            if (best < 9f) return false;
            _lay.Views.Add((name, org, on));
            return true;
        }
    }
}
