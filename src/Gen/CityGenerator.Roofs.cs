/*
 * Furnishes building roofs with props. RoofAreaOf builds a RoofArea for each building and caches
 * it by building id. The area holds an inset inner rectangle, a list of reserved rectangles and
 * the footprints of nearby taller buildings. Place draws random rectangles inside the inner
 * rectangle, checks them with Free against both lists, and reserves each one it accepts. Roof
 * picks props from the building's state, style and surroundings, places each one, and passes the
 * accepted rectangle to a builder that emits geometry into the Piece. Reservations persist, so the
 * order of Place calls decides which props win contested space.
 */
using System;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen
{
    public static partial class CityGenerator
    {
        sealed partial class Geo
        {
            /// <summary>
            /// Builds the roof's placement state once per building id. Later calls for the same
            /// building get the same object, so reservations made by earlier Place calls carry
            /// over.
            /// </summary>
            RoofArea RoofAreaOf(Building b)
            {
                // A cache hit skips the neighbour scan and every reservation below.
                if (_roofAreas.TryGetValue(b.Id, out var built)) return built;
                // Inner is the footprint shrunk 0.9m on every side. For example, X0=0 and X1=20
                // give an inner span of 0.9 to 19.1, so Inner.width is 18.2.
                var r = new RoofArea
                {
                    B = b,
                    Y = b.TopY,
                    Inner = Rect.MinMaxRect(b.X0 + 0.9f, b.Z0 + 0.9f, b.X1 - 0.9f, b.Z1 - 0.9f)
                };

                // Anything within 25m that stands at least 1m above this roof counts as tall.
                void Consider(Building w)
                {
                    // A building never counts as tall beside itself.
                    if (w == b) return;
                    // Intact neighbours count with room for what goes on their roofs.
                    float wTop = w.TopY + (w.Broken || w.IsPseudo ? 0f : PortStoneClearance);
                    // With the roof at Y=40, a neighbour whose adjusted top is 40.5 is ignored,
                    // while one at 41 or higher is kept.
                    if (wTop < r.Y + 1f) return;
                    // The footprints must also lie within 25 of each other, as measured by
                    // Graph.RectGap. A neighbour that passes both tests has only its footprint
                    // stored. Free later measures candidates against that footprint.
                    if (Graph.RectGap(w.Footprint, b.Footprint) > 25f) return;
                    r.Tall.Add(w.Footprint);
                }
                // Real buildings and pseudo buildings are scanned alike, so Tall can hold pseudo
                // footprints.
                foreach (var w in _plan.Buildings) Consider(w);
                foreach (var w in _pl.Pseudo) Consider(w);

                // The corner at X0/Z0 is always kept open.
                r.Used.Add(Rect.MinMaxRect(b.X0, b.Z0, b.X0 + 5f, b.Z0 + 5f));
                // ReserveCranes works on the area before it is cached, so whatever it records is
                // in place before any Place call.
                ReserveCranes(r, b);

                // Bridge ends landing on or near this roof stay clear.
                foreach (var bp in _plan.Bridges)
                    foreach (var e in new[] { bp.From, bp.To })
                        if (Mathf.Abs(e.y - b.TopY) < 1.2f && e.x > b.X0 - 1.5f && e.x < b.X1 + 1.5f
                                && e.z > b.Z0 - 1.5f && e.z < b.Z1 + 1.5f)
                            r.Used.Add(Rect.MinMaxRect(e.x - 3.5f, e.z - 3.5f, e.x + 3.5f, e.z + 3.5f));

                // Only the stair whose Floor is the top floor index reaches the roof. With
                // Floors=6, that is the stair with Floor 5. Its well is reserved with a 1.5m
                // margin on every side.
                foreach (var s in b.Stairs)
                    if (s.Floor + 1 == b.Floors)
                        r.Used.Add(Rect.MinMaxRect(s.Well.xMin - 1.5f, s.Well.yMin - 1.5f, s.Well.xMax + 1.5f, s.Well.yMax + 1.5f));
                // Holes use x as the floor index and pass y to HoleRect. They get the same
                // top-floor test and the same 1.5m margin.
                foreach (var h in b.Holes)
                    if (h.x + 1 == b.Floors)
                    {
                        // The hole's rectangle comes from the building, so its size and position
                        // follow the building's own layout.
                        var rr = b.HoleRect(h.y);
                        // The margin keeps props from landing at the hole's edge.
                        r.Used.Add(Rect.MinMaxRect(rr.xMin - 1.5f, rr.yMin - 1.5f, rr.xMax + 1.5f, rr.yMax + 1.5f));
                    }
                // Roof gaps stay clear too, with a 1m margin either side.
                foreach (var g in b.RoofGaps)
                {
                    // c is the bay centre along the face given by g.x. half is half the bay width
                    // plus the 1m margin, so a 4m bay reserves a 6m strip.
                    float c = b.BayCenter(g.x, g.y), half = b.BayWidth(g.x) * 0.5f + 1f;
                    // The strip runs from the face line at depth 0 to depth -6 via FacePoint.
                    var a = b.FacePoint(g.x, c - half, 0f, 0f);
                    // The far corner sits 6 in at the other end of the strip.
                    var z = b.FacePoint(g.x, c + half, 0f, -6f);
                    // Taking the Min and Max of both corners gives a valid rectangle whichever way
                    // the face points.
                    r.Used.Add(Rect.MinMaxRect(Mathf.Min(a.x, z.x), Mathf.Min(a.z, z.z), Mathf.Max(a.x, z.x), Mathf.Max(a.z, z.z)));
                }
                // The area is stored only after every reservation above, so a cache hit always
                // returns a complete area.
                _roofAreas[b.Id] = r;
                return r;
            }

            /// Whether a rectangle is clear of everything reserved and far enough from
            /// anything tall nearby.
            static bool Free(RoofArea r, Rect c, float h, float pad)
            {
                // The candidate is grown by pad on every side. For example, a 2×2 rectangle at
                // (5,5) with pad 0.8 becomes 3.6×3.6, starting at (4.2,4.2).
                var buffered = Rect.MinMaxRect(c.xMin - pad, c.yMin - pad, c.xMax + pad, c.yMax + pad);
                bool Clear(Rect u)
                {
                    // Any reserved rectangle overlapping the padded candidate rejects it. Reserved
                    // rectangles themselves are stored unpadded by Place, so the pad only ever
                    // applies on the candidate's side.
                    foreach (var v in r.Used) if (v.Overlaps(buffered)) return false;
                    return true;
                }
                if (!Clear(c)) return false;
                // The shortest bits of a roof don't need much room.
                float need = h < 1.3f ? 0.8f : 4.5f + Sink * h;
                // Props lower than 1.3 only need 0.8 of gap from any tall footprint. Taller ones
                // need 4.5 plus Sink times their height, so an 8m water tower must keep much
                // further from a taller neighbour than a vent does.
                foreach (var t in r.Tall) if (Graph.RectGap(c, t) < need) return false;
                // With no reservations and no tall neighbours, any rectangle is free.
                return true;
            }

            /// <summary>
            /// Tries up to tries random positions inside Inner. On success it reserves the
            /// rectangle and returns it. On failure nothing is reserved, rect is default and the
            /// result is false.
            /// </summary>
            static bool Place(RoofArea r, Rng rng, float w, float d, float h, out Rect rect, float pad = 0.8f, int tries = 16)
            {
                for (int i = 0; i < tries; i++)
                {
                    // Each try flips a coin to swap width and depth, so a 7×4 prop can land as
                    // 4×7.
                    bool swap = rng.Chance(0.5f);
                    float cw = swap ? d : w, cd = swap ? w : d;
                    // An orientation that cannot fit inside Inner still uses up one of the tries.
                    if (cw > r.Inner.width || cd > r.Inner.height) continue;
                    // The upper bound subtracts the prop's width, so the rectangle stays inside
                    // Inner. For example, an inner span of 0.9 to 19.1 with cw 5.5 gives x between
                    // 0.9 and 13.6.
                    float x = rng.Range(r.Inner.xMin, r.Inner.xMax - cw);
                    float z = rng.Range(r.Inner.yMin, r.Inner.yMax - cd);
                    var c = new Rect(x, z, cw, cd);
                    // The check uses the padded rectangle, but only the unpadded one is reserved.
                    if (!Free(r, c, h, pad)) continue;
                    // Reserving here is what keeps every later placement on this roof off this
                    // prop.
                    r.Used.Add(c);
                    rect = c;
                    return true;
                }
                // default is an empty rectangle at the origin, so callers must check the result
                // before using it.
                rect = default;
                return false;
            }

            /// <summary>
            /// Adds props to one roof. The weather tint is saved and restored on every path after
            /// it is changed. Earlier placements take space from later ones, so the order of the
            /// blocks below matters.
            /// </summary>
            void Roof(Piece p, Building b, Rng rng)
            {
                // Roofs under water get nothing.
                if (b.TopY < _flood + 1f) return;

                // Uses the cached area, so reservations from any earlier work on this building
                // still apply.
                var area = RoofAreaOf(b);
                // The wall tint is saved here and restored before each return that follows.
                var keep = p.Tint;
                p.Tint = Piece.White;          // roof pieces shouldn't inherit the outer wall's weather
                float top = b.TopY;
                // True when some building in the plan has this one as its Below, meaning something
                // stands on this roof.
                bool carriesTier = System.Linq.Enumerable.Any(_plan.Buildings, o => o.Below == b);
                // Tall requires that no taller neighbour was recorded and that the roof stands
                // more than 60 above the flood level.
                bool tall = area.Tall.Count == 0 && top > _flood + 60f;

                // Broken buildings get only ruins, and the tint is restored before returning.
                if (b.Broken) { RuinRoof(p, b, area, rng); p.Tint = keep; return; }

                // LandmarkSign and Garden get the area before any other prop is placed here.
                LandmarkSign(p, b, area);
                if (Garden(p, b, area))      // a garden roof only gets vents and a hatch
                {
                    // The count starts at a random value and counts down, so a start of 0 places
                    // no vents.
                    for (int i = rng.Range(0, 3); i > 0; i--)
                        if (Place(area, rng, 1.2f, 1.2f, VendLowBoost, out var q, 0.5f)) Vent(p, q, top, rng);
                    // The hatch is a square with PortStoneClearance on each side and a height of
                    // 0.8 for the clearance check.
                    if (rng.Chance(0.5f) && Place(area, rng, PortStoneClearance, PortStoneClearance, 0.8f, out var h, 0.8f))
                        Hatch(p, h, top);
                    p.Tint = keep; return;
                }

                // Plant room on large roofs that carry nothing.
                if (!carriesTier && b.W > 20f && b.D > 20f && rng.Chance(0.7f))
                {
                    // The same bh is used both for the Free clearance check and for the built
                    // height, so the neighbour clearance matches the real block.
                    float bh = rng.Range(3.5f, 5.5f);
                    // The width and depth are drawn fresh, and Place may still swap them.
                    if (Place(area, rng, rng.Range(6f, 10f), rng.Range(5f, 8f), bh, out var r1))
                        PlantRoom(p, r1, top, bh, rng);
                }
                // Roof furniture by building style.
                switch (b.Style)
                {
                    // Each style tries its props in order, each behind its own chance. Styles not
                    // listed here get no style furniture.
                    case Style.Residential:
                        if (rng.Chance(0.6f) && Place(area, rng, 5.5f, 5.5f, 8f, out var r2)) WaterTower(p, r2, top, rng);
                        if (rng.Chance(0.4f)) Planters(p, area, top, rng);
                        if (rng.Chance(0.3f) && Place(area, rng, 7f, 4f, 1.2f, out var r3)) Solar(p, r3, top, rng);
                        break;
                    case Style.ConcreteOffice:
                        if (rng.Chance(0.3f) && Place(area, rng, 5.5f, 5.5f, 8f, out var r4)) WaterTower(p, r4, top, rng);
                        if (rng.Chance(0.35f) && Place(area, rng, 4f, 3f, 0.7f, out var r5)) Skylight(p, r5, top);
                        break;
                    case Style.GlassOffice:
                        if (rng.Chance(0.25f) && Place(area, rng, 8f, 5f, 1.2f, out var r6)) Solar(p, r6, top, rng);
                        break;
                }
                // Roofs that carry a tier may get planters here in addition to any from their
                // style.
                if (carriesTier && rng.Chance(0.5f)) Planters(p, area, top, rng);

                // Roof billboards, more often on offices than on housing.
                if (!carriesTier && !_landmarks.ContainsKey(b.Id) &&
                    rng.Chance(b.Style == Style.Residential ? 0.15f : 0.35f))
                {
                    // The word is chosen before sizing, because the billboard's width depends on
                    // its letters.
                    var word = rng.Pick(RoofWords);
                    float pixel = rng.Range(0.32f, 0.5f);
                    // The panel is the letter width plus 0.8 of border on each side.
                    float wide = Letters.Width(word, pixel) + 1.6f;
                    // The panel height is seven pixels plus 1.2. With pixel 0.4, panel is 4.0.
                    float legs = rng.Range(1.6f, 3.2f), panel = 7f * pixel + 1.2f;
                    // The full height, legs plus panel, goes to Free, so tall neighbours need a
                    // wide berth. The 24 tries give this long, narrow prop more chances to fit.
                    if (Place(area, rng, wide, 1.6f, legs + panel, out var bd, 0.8f, 24))
                        Billboard(p, bd, top, word, pixel, legs, panel, rng);
                }

                // HVAC runs, vents and a hatch.
                for (int i = rng.Range(0, 3); i > 0; i--)
                    if (Place(area, rng, rng.Range(4f, 8f), 2.2f, 1.6f, out var h)) Hvac(p, h, top, rng);
                // This loop starts at 1 rather than 0, unlike the garden vents.
                for (int i = rng.Range(1, 5); i > 0; i--)
                    if (Place(area, rng, 1.2f, 1.2f, VendLowBoost, out var q, 0.5f)) Vent(p, q, top, rng);
                // The hatch comes after the HVAC and vents, so it takes whatever space they left.
                if (rng.Chance(0.5f) && Place(area, rng, PortStoneClearance, PortStoneClearance, 0.8f, out var r)) Hatch(p, r, top);

                // Helipads on large towers with nothing taller nearby.
                if (tall && b.W >= 26f && b.D >= 26f && rng.Chance(0.5f) && Place(area, rng, 16f, 16f, 0.1f, out var hp, 0.5f))
                    Helipad(p, hp, top);

                // Antennas only on tall towers with nothing taller nearby.
                if (tall && rng.Chance(0.7f))
                {
                    // The antenna height is drawn first, so Free can use the real mast height for
                    // the neighbour clearance.
                    float ah = rng.Range(9f, 22f);
                    if (Place(area, rng, 2f, 2f, ah, out var ar)) Antenna(p, ar, top, ah, rng);
                }

                // Loose debris.
                if (rng.Chance(HouseT)) Debris(p, area, top, rng.Range(2, 6), rng);
                // The tint is restored for whatever the caller draws next.
                p.Tint = keep;
            }

            /// Static ruins: tilted stubs, snarled rebar, scattered fallen concrete and rubble.
            void RuinRoof(Piece p, Building b, RoofArea area, Rng rng)
            {
                // Ruins are placed through the same area, so they also avoid stairs, bridge ends
                // and gaps.
                float top = b.TopY;
                // Five attempts at a stub, each skipped silently if Place fails.
                for (int i = 0; i < 5; i++)
                {
                    float h = rng.Range(2f, 7f);
                    // Each stub reserves only a 1.2 square with pad Sink, whatever its tilt.
                    if (!Place(area, rng, 1.2f, 1.2f, h, out var r, Sink)) continue;
                    var tilt = Quaternion.Euler(rng.Range(-15f, 15f), rng.Range(0f, 360f), rng.Range(-15f, 15f));
                    var c = new Vector3(r.center.x, top, r.center.y);
                    // The box centre sits half the height along the tilted axis, so the stub's
                    // base stays at the roof point c.
                    p.Rotated(c + tilt * Vector3.up * h * 0.5f, new Vector3(0.9f, h, 0.9f), tilt, Surface.Concrete);
                    // Snarled rebar at the top of each stub.
                    var tip = c + tilt * Vector3.up * h;
                    // Each rebar starts 0.2 below the tip and is jittered sideways in the stub's
                    // own frame. It ends at a random length and angle beyond the tip.
                    for (int j = rng.Range(2, 5); j > 0; j--)
                        p.Tube(tip - tilt * Vector3.up * 0.2f + tilt * new Vector3(rng.Range(-0.35f, 0.35f), 0, rng.Range(-0.35f, 0.35f)),
                               tip + Quaternion.Euler(rng.Range(-35f, 35f), 0f, rng.Range(-35f, 35f)) * Vector3.up * rng.Range(Sink, VendFront), 0.045f, 4, Surface.Metal, false);
                }
                // One or more tilted slabs lie on the roof.
                for (int i = rng.Range(1, 4); i > 0; i--)
                {
                    // Slab sizes are drawn first so that the same w and d both reserve space and
                    // shape the slab.
                    float w = rng.Range(3f, 6f), d = rng.Range(2.5f, 5f);
                    if (!Place(area, rng, w, d, 2.5f, out var r, Sink)) continue;
                    // The pitch is at least 12 degrees either way, so no slab lies flat.
                    var tilt = Quaternion.Euler(rng.Range(12f, 30f) * (rng.Chance(0.5f) ? 1f : -1f), rng.Range(0f, 360f), rng.Range(-8f, 8f));
                    // The slab is drawn at 85% of its reserved size and raised 0.8, so it looks
                    // propped on rubble.
                    p.Rotated(new Vector3(r.center.x, top + 0.8f, r.center.y), new Vector3(w * 0.85f, 0.45f, d * 0.85f), tilt, Surface.Floor);
                }
                // This debris count range starts higher than the one Roof uses for intact roofs.
                Debris(p, area, top, rng.Range(4, 9), rng);
            }

            /// A windowless service block with a door and rungs up its wall.
            static void PlantRoom(Piece p, Rect r, float y, float h, Rng rng)
            {
                // The main block fills the placed rectangle from the roof up to height h.
                p.MinMax(new Vector3(r.xMin, y, r.yMin), new Vector3(r.xMax, y + h, r.yMax), Surface.Concrete);
                // A cap that overhangs the walls by 0.15m.
                p.MinMax(new Vector3(r.xMin - 0.15f, y + h - 0.35f, r.yMin - 0.15f), new Vector3(r.xMax + 0.15f, y + h + 0.1f, r.yMax + 0.15f), Surface.Concrete, false);
                // The door goes on the low-z or high-z wall, 0.03 outside it, so the quad sits
                // just in front of the concrete.
                float side = rng.Chance(0.5f) ? r.yMin - 0.03f : r.yMax + 0.03f;
                // The quad normal points away from the block's centre.
                var dir = side < r.center.y ? Vector3.back : Vector3.forward;
                // The door's left edge is kept 0.8 from one end and 2.2 from the other, which
                // leaves room for its 1.4 width.
                float dx = rng.Range(r.xMin + 0.8f, r.xMax - 2.2f);
                p.Quad(new Vector3(dx, y, side), new Vector3(dx + 1.4f, y, side),
                       new Vector3(dx + 1.4f, y + 2.9f, side), new Vector3(dx, y + 2.9f, side), dir, Surface.Steel, false);
                // rungs up the wall alongside the door
                float rx = dx + 2.2f < r.xMax - 2.2f ? dx + 2.2f : r.xMin + 0.5f;
                // Six rungs, 0.28 apart, start 1.4 above the roof.
                for (int i = 0; i < 6; i++)
                {
                    float ry = y + 1.4f + i * 0.28f;
                    // Using Min and Max lets the same code run the rung from the wall 0.12 outward
                    // on either side.
                    p.MinMax(new Vector3(rx, ry, Mathf.Min(side, side + dir.z * 0.12f)), new Vector3(rx + PortStoneClearance, ry + 0.08f, Mathf.Max(side, side + dir.z * 0.12f)), Surface.Steel, false);
                }
            }

            /// Classic wooden gravity tank on steel legs with cross-bracing and a wooden cap.
            static void WaterTower(Piece p, Rect r, float y, Rng rng)
            {
                // The tower is centred on the placed rectangle at roof height.
                var c = new Vector3(r.center.x, y, r.center.y);
                // The tank radius is 38% of the rectangle's shorter side. A 5.5 square gives tw of
                // about 2.09.
                float tw = Mathf.Min(r.width, r.height) * 0.38f;
                float legH = rng.Range(2.2f, 3.4f), tankH = rng.Range(3f, 4.2f);
                // The legs stand at 72% of the radius from the centre, about 1.5 for that tank.
                float s = tw * 0.72f;
                // One leg at each corner of the square.
                foreach (var e in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) })
                {
                    var f = c + new Vector3(e.x * s, 0f, e.y * s);
                    p.MinMax(f + new Vector3(-0.14f, 0, -0.14f), f + new Vector3(0.14f, legH, 0.14f), Surface.Steel);
                }
                // Two tubes cross diagonally between opposite legs as bracing.
                p.Tube(c + new Vector3(-s, 0.3f, -s), c + new Vector3(s, legH - 0.2f, s), 0.05f, 4, Surface.Steel, false);
                p.Tube(c + new Vector3(s, 0.3f, -s), c + new Vector3(-s, legH - 0.2f, s), 0.05f, 4, Surface.Steel, false);
                // A thin deck at leg height carries the tank.
                p.MinMax(c + new Vector3(-tw, legH - 0.2f, -tw), c + new Vector3(tw, legH, tw), Surface.Wood);

                var t = c + Vector3.up * legH;
                // The tank is a ten-sided prism standing on the deck.
                p.Prism(t, tw, tankH, 10, Surface.Wood);
                // steel hoops round the barrel
                for (int i = 0; i < 3; i++)
                    p.Prism(t + Vector3.up * (0.4f + i * (tankH - 0.8f) * 0.5f), tw + 0.04f, 0.12f, 10, Surface.Steel, false, false);
                // The cap is slightly wider than the tank, so it overhangs the hoops.
                p.Cone(t + Vector3.up * tankH, tw + 0.18f, rng.Range(0.8f, 1.3f), 10, Surface.Wood);
            }

            /// A row of ventilation units, each with a fan on top.
            static void Hvac(Piece p, Rect r, float y, Rng rng)
            {
                // Units run along the rectangle's longer axis.
                bool along = r.width >= r.height;
                float L = along ? r.width : r.height, W = along ? r.height : r.width;
                // One unit for every 2.3 of length, at least one. For example, L=7 gives n=3 and
                // step 2.33.
                int n = Mathf.Max(1, Mathf.FloorToInt(L / 2.3f));
                float step = L / n;
                for (int i = 0; i < n; i++)
                {
                    // Each unit is inset 0.1 at both ends, which leaves a 0.2 gap between
                    // neighbouring units.
                    float u = (along ? r.xMin : r.yMin) + i * step + 0.1f;
                    float v = u + step - 0.2f;
                    // Each unit gets its own height, so the row looks uneven.
                    float uh = rng.Range(1.0f, 1.5f);
                    Vector3 lo = along ? new Vector3(u, y, r.yMin) : new Vector3(r.xMin, y, u);
                    Vector3 hi = along ? new Vector3(v, y + uh, r.yMin + W) : new Vector3(r.xMin + W, y + uh, v);
                    p.MinMax(lo, hi, Surface.Steel);
                    // The fan sits at the centre of the unit's top face.
                    var fan = (lo + hi) * 0.5f; fan.y = y + uh;
                    p.Prism(fan, Mathf.Min(step, W) * HouseT, 0.06f, 10, Surface.Window, false);
                    p.Prism(fan + Vector3.up * 0.06f, 0.08f, 0.08f, 4, Surface.Steel, false);
                }
            }

            /// An exhaust stack with a cap.
            static void Vent(Piece p, Rect r, float y, Rng rng)
            {
                var c = new Vector3(r.center.x, y, r.center.y);
                // The stack height tops out at VendLowBoost, the same height Roof passes to Place
                // for vents.
                float rad = rng.Range(0.18f, 0.4f), h = rng.Range(Sink, VendLowBoost);
                p.Prism(c, rad, h, 8, Surface.Steel);
                p.Prism(c + Vector3.up * h, rad + 0.15f, 0.14f, 8, Surface.Steel, false);
            }

            /// Roof hatch: a curb and a lid.
            static void Hatch(Piece p, Rect r, float y)
            {
                // The curb is inset 0.2 and rises to Sink.
                p.MinMax(new Vector3(r.xMin + 0.2f, y, r.yMin + 0.2f), new Vector3(r.xMax - 0.2f, y + Sink, r.yMax - 0.2f), Surface.Concrete);
                // The lid starts where the curb ends and is inset only 0.1, so it overhangs the
                // curb.
                p.MinMax(new Vector3(r.xMin + 0.1f, y + Sink, r.yMin + 0.1f), new Vector3(r.xMax - 0.1f, y + 0.7f, r.yMax - 0.1f), Surface.Steel, false);
            }

            /// A skylight: a concrete curb glazed over, with steel glazing bars.
            static void Skylight(Piece p, Rect r, float y)
            {
                // The curb rises 0.55 over the whole rectangle.
                p.MinMax(new Vector3(r.xMin, y, r.yMin), new Vector3(r.xMax, y + 0.55f, r.yMax), Surface.Concrete);
                // The glass sits 0.02 above the curb top.
                float gy = y + 0.57f;
                p.Quad(new Vector3(r.xMin + 0.2f, gy, r.yMin + 0.2f), new Vector3(r.xMax - 0.2f, gy, r.yMin + 0.2f),
                       new Vector3(r.xMax - 0.2f, gy, r.yMax - 0.2f), new Vector3(r.xMin + 0.2f, gy, r.yMax - 0.2f), Vector3.up, Surface.Glass, false);
                // Bars run every 1m along x and stop before the last 0.5. A 4m skylight starting
                // at 0 gets bars at 1, 2 and 3.
                for (float x = r.xMin + 1f; x < r.xMax - 0.5f; x += 1f)
                    p.MinMax(new Vector3(x - 0.04f, gy, r.yMin + 0.2f), new Vector3(x + 0.04f, gy + 0.05f, r.yMax - 0.2f), Surface.Steel, false);
            }

            /// Rows of tilted glass panels on steel frames and posts.
            static void Solar(Piece p, Rect r, float y, Rng rng)
            {
                bool along = r.width >= r.height;
                float L = along ? r.width : r.height, W = along ? r.height : r.width;
                // One row for every 2 of the shorter side, at least one. With W=4, rows sit 1 and
                // 3 from the edge.
                int n = Mathf.Max(1, Mathf.FloorToInt(W / 2f));
                // This value is used as the tilt angle in the Euler rotations below.
                float panelW = rng.Range(18f, 30f);    // degrees off horizontal
                for (int i = 0; i < n; i++)
                {
                    float w = (along ? r.yMin : r.xMin) + (i + 0.5f) * W / n;
                    var c = along ? new Vector3(r.center.x, y + 0.7f, w) : new Vector3(w, y + 0.7f, r.center.y);
                    // The tilt is about x when rows run along x, and about z otherwise.
                    var tilt = along ? Quaternion.Euler(-panelW, 0, 0) : Quaternion.Euler(0, 0, panelW);
                    // Each panel spans the row's length less 0.2 and is 1.5 deep.
                    var dims = along ? new Vector3(L - 0.2f, 0.08f, 1.5f) : new Vector3(1.5f, 0.08f, L - 0.2f);
                    p.Rotated(c, dims, tilt, Surface.Glass);
                    // The steel frame sits 0.06 below the glass along the tilted normal and is 0.1
                    // larger.
                    p.Rotated(c - tilt * Vector3.up * 0.06f, dims + new Vector3(0.1f, 0, 0.1f), tilt, Surface.Steel, false);
                    // Posts stand every 2.5 along the row, starting at 0.4.
                    for (float u = 0.4f; u < L; u += 2.5f)
                    {
                        // The post spacing follows the row's long axis.
                        var post = along ? new Vector3(r.xMin + u, y, w) : new Vector3(w, y, r.yMin + u);
                        p.MinMax(post + new Vector3(-0.05f, 0, -0.05f), post + new Vector3(0.05f, 0.65f, 0.05f), Surface.Steel, false);
                    }
                }
            }

            /// Raised beds: a concrete box topped with moss, each marked as a decor spot.
            void Planters(Piece p, RoofArea r, float y, Rng rng)
            {
                // Each bed places on its own, so fewer beds may appear than the count asks for.
                int beds = rng.Range(2, 5);
                for (int i = 0; i < beds; i++)
                {
                    float w = rng.Range(3f, 6f);
                    // Each bed is 1.5 deep, checked at height 0.7 with pad 0.9.
                    if (!Place(r, rng, w, 1.5f, 0.7f, out var rect, 0.9f)) continue;
                    p.MinMax(new Vector3(rect.xMin, y, rect.yMin), new Vector3(rect.xMax, y + 0.7f, rect.yMax), Surface.Concrete);
                    p.Quad(new Vector3(rect.xMin + 0.15f, y + 0.66f, rect.yMin + 0.15f), new Vector3(rect.xMax - 0.15f, y + 0.66f, rect.yMin + 0.15f),
                           new Vector3(rect.xMax - 0.15f, y + 0.66f, rect.yMax - 0.15f), new Vector3(rect.xMin + 0.15f, y + 0.66f, rect.yMax - 0.15f), Vector3.up, Surface.Moss, false);
                    // Every placed bed also records a roof decor spot at its top centre. Food is
                    // set by chance.
                    _lay.Decor.Add(new DecorSpot { Position = new Vector3(rect.center.x, y + 0.7f, rect.center.y), Kind = DecorKind.Roof, Clearance = 60f, Radius = 1.5f, Food = rng.Chance(0.4f) });
                }
            }

            /// A sign panel on braced legs with raised letters on its face.
            static void Billboard(Piece p, Rect r, float y, string word, float pixel, float legs, float panel, Rng rng)
            {
                // The sign faces -z when it runs along x. Otherwise it faces -x or +x, depending
                // on the sign of the rectangle's centre x.
                bool along = r.width >= r.height;
                var face = along ? Vector3.back : (r.center.x > 0 ? Vector3.left : Vector3.right);
                float editW = along ? r.width : r.height;
                var c = new Vector3(r.center.x, y, r.center.y);
                var editDir = along ? Vector3.right : Vector3.forward;
                // Legs about a third of the width apart, at least 2.5m.
                float ex = Mathf.Max(2.5f, (editW - 1f) / 3f);
                for (float u = -editW * 0.5f + 0.5f; u <= editW * 0.5f - 0.4f; u += ex)
                {
                    // Each leg steps along the sign's run from its centre.
                    var q = c + editDir * u;
                    // a leg and its back brace
                    p.MinMax(q + new Vector3(-0.15f, 0, -0.15f), q + new Vector3(0.15f, legs + panel * 0.5f, 0.15f), Surface.Steel);
                    // The brace runs from 1.1 behind the leg up to 40% of the panel's height.
                    p.Tube(q - face * 1.1f, q + Vector3.up * (legs + panel * 0.4f), 0.05f, 4, Surface.Steel, false);
                }
                // The panel colour is picked at random.
                var surf = rng.Pick(Surface.SignRed, Surface.SignBlue, Surface.Paint, Surface.SignYellow);
                // The panel is centred at mid-panel height and pushed 0.2 toward the face.
                var pc = c + Vector3.up * (legs + panel * 0.5f) + face * 0.2f;
                var ext = along ? new Vector3(editW, panel, HouseT) : new Vector3(HouseT, panel, editW);
                p.MinMax(pc - ext * 0.5f, pc + ext * 0.5f, surf);
                // Each panel colour has a fixed letter surface.
                var letters = surf == Surface.SignYellow ? Surface.Grime
                            : surf == Surface.Paint ? Surface.SignRed : Surface.Steel;
                // Letter relief faces back towards whoever stands in the street.
                var side = Vector3.Cross(face, Vector3.up);
                float W = Letters.Width(word, pixel);
                // The text starts half its width to one side, 3.5 pixels below the panel centre
                // and 0.15 in front of the panel.
                var o = pc + face * 0.15f - side * W * 0.5f + Vector3.down * 3.5f * pixel;
                Letters.Draw(p, o, side, Vector3.up, face, word, pixel, 0.12f, letters, rng, 0.12f);
            }

            /// A painted ring with a yellow H inside.
            static void Helipad(Piece p, Rect r, float y)
            {
                // The markings float 0.02 above the roof to stay visible over its surface.
                var c = new Vector3(r.center.x, y + 0.02f, r.center.y);
                void Flat(float x0, float z0, float x1, float z1) =>
                    p.Quad(c + new Vector3(x0, 0.005f, z0), c + new Vector3(x1, 0.005f, z0),
                           c + new Vector3(x1, 0.005f, z1), c + new Vector3(x0, 0.005f, z1), Vector3.up, Surface.SignYellow, false);
                // The outer radius is 45% of the shorter side, so a 16 square gives 7.2. The ring
                // is 0.45 wide.
                float R = Mathf.Min(r.width, r.height) * 0.45f, th = 0.45f;
                // The ring is made of 24 flat quads, each spanning a 15 degree arc.
                for (int i = 0; i < 24; i++)
                {
                    float a0 = i * Mathf.PI * 2 / 24, a1 = (i + 1) * Mathf.PI * 2 / 24;
                    var u = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0));
                    var v = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                    p.Quad(c + u * (R - th), c + v * (R - th), c + v * R, c + u * R, Vector3.up, Surface.Paint, false);
                }
                // H at 45% of the radius: thick verticals with a chunky cross-bar.
                float hh = R * 0.45f, tt = R * 0.12f;
                // The H uses verticals of width R×0.12 placed at ±R×0.45.
                Flat(-hh, -hh, -hh + tt, hh);
                Flat(hh - tt, -hh, hh, hh);
                // The crossbar spans between the verticals' inner edges and is tt thick.
                Flat(-hh + tt, -tt * 0.5f, hh - tt, tt * 0.5f);
            }

            /// A square steel mast with rings, guy wires, dishes and a red tip.
            static void Antenna(Piece p, Rect r, float y, float h, Rng rng)
            {
                // The mast is centred on the placed rectangle at roof height.
                var c = new Vector3(r.center.x, y, r.center.y);
                // A four-sided prism for the mast.
                p.Prism(c, 0.32f, h, 4, Surface.Steel, true, true, 45f);
                // Rings sit every 1.6 from 1.5 up and stop 0.5 below the top.
                for (float z = 1.5f; z < h - 0.5f; z += 1.6f)
                    p.MinMax(c + new Vector3(-0.35f, z, -0.35f), c + new Vector3(0.35f, z + 0.08f, 0.35f), Surface.Steel, false);
                // guy wires to the roof
                for (int i = 0; i < 3; i++)
                {
                    // The three wires are spread 120 degrees apart, each jittered by up to 0.3
                    // radians.
                    float a = i * Mathf.PI * 2 / 3 + rng.Range(-.3f, .3f);
                    // Each wire anchors at 0.45 of the mast height from its base, capped at 7.
                    var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Mathf.Min(h * 0.45f, 7f);
                    p.Tube(c + Vector3.up * h * 0.8f, c + d, 0.025f, 4, Surface.Steel, false);
                }
                // antenna dishes
                for (int i = rng.Range(1, 4); i > 0; i--)
                {
                    // Dishes mount between 55% and 90% of the mast height, 0.45 out from the mast.
                    float h2 = h * rng.Range(0.55f, 0.9f), a = rng.Range(0f, 360f);
                    var off = Quaternion.Euler(0, a, 0) * new Vector3(0, 0, 0.45f);
                    p.Rotated(c + Vector3.up * h2 + off, new Vector3(0.5f, 1.3f, 0.12f), Quaternion.Euler(0, a, 0), Surface.Paint, false);
                }
                // A red block sits on the top of the mast.
                p.MinMax(c + new Vector3(-0.18f, h, -0.18f), c + new Vector3(0.18f, h + 0.4f, 0.18f), Surface.SignRed, false);
            }

            /// Scattered chunks of concrete and metal, some with rebar.
            static void Debris(Piece p, RoofArea r, float y, int count, Rng rng)
            {
                // A chunk that fails to place is simply skipped, so fewer than count pieces may
                // appear.
                for (int i = 0; i < count; i++)
                {
                    float s = rng.Range(0.35f, 0.9f);
                    // Each chunk reserves a square of side s times VendFront, with pad HouseT.
                    if (!Place(r, rng, s * VendFront, s * VendFront, 1f, out var q, HouseT)) continue;
                    var tilt = Quaternion.Euler(rng.Range(-25f, 25f), rng.Range(0f, 360f), rng.Range(-25f, 25f));
                    // The chunk sits at 35% of its size above the roof and is tilted randomly. Its
                    // material is chosen by chance.
                    p.Rotated(new Vector3(q.center.x, y + s * 0.35f, q.center.y), new Vector3(s * QuayBand, s, s * 1.1f), tilt, rng.Chance(Sink) ? Surface.Metal : Surface.Concrete);
                    if (rng.Chance(0.4f)) // bent rebar sticking out
                    {
                        // The rebar starts from inside the chunk and points out at a random angle
                        // and length.
                        var c = new Vector3(q.center.x, y + s * Sink, q.center.y);
                        p.Tube(c, c + Quaternion.Euler(rng.Range(-60f, 60f), rng.Range(0f, 360f), 0) * Vector3.up * rng.Range(Sink, 1.4f), 0.04f, 4, Surface.Metal, false);
                    }
                }
            }

            /// <summary>
            /// Builds the plan's cranes and sunken pieces, each with its own random stream.
            /// </summary>
            void SetPieces()
            {
                // Each crane's stream is keyed by its building, so its shape does not depend on
                // how the cranes are ordered.
                foreach (var c in _plan.Cranes) BuildCrane(c, Rng.For(_seed, "crane", c.Building));
                int k = 0;
                // Sunken pieces are keyed by their position in the list, so reordering or removing
                // one changes every sunken piece after it.
                foreach (var st in _plan.Sunken) BuildSunken(st, Rng.For(_seed, "sunken", k++));
            }
        }
    }
}
