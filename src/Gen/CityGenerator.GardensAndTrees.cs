/*
 * Builds roof gardens, fireplaces, rebar on broken tops, park and street trees, and adds their
 * geometry to pieces and their decor spots, views, notes and plans to the layout. ChooseGardens
 * must run before Garden, because Garden only builds on buildings already stored in _gardens.
 * Parks and StreetTrees both call TreeRoom, which reads _streetProps. Both also add each tree's
 * trunk or island rect to _streetProps, so trees placed later keep clear of earlier ones. The
 * small static helpers at the end measure distances, turn yaw angles into directions and
 * quaternions, and test footprint polygons against shore and deck lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using UnityEngine;

namespace LostCity.Gen {

public static partial class CityGenerator {
         sealed partial class Geo {
        /// <summary>
        /// Only broken buildings get rods. A bay gets rods only where _stubs holds a lintel height
        /// under the key (building id, face, bay). Each rod starts 0.1 below that height and 0.25
        /// off the face.
        /// </summary>
        void RuinTop(Piece p, Building b, Rng rng) {
            if (!b.Broken) return;
            var t = p.Tint; p.Tint = Piece.White;             // rebar stubs are bare steel, not amber
            for (int fc = 0; fc < 4; fc++) {
                // Along the face, a bay covers start + bay*bw to start + (bay+1)*bw.
                float bw = b.BayWidth(fc), start = FaceStart(b, fc);
                for (int bay = 0; bay < b.Bays(fc); bay++)
                    if (_stubs.TryGetValue((b.Id, fc, bay), out float z)) {
                        int n = rng.Range(1, 4);               // 1–3 rods per lintel
                        for (int k = 0; k < n; k++) {
                            // Rods keep 0.2 clear of each bay edge; for example, start 0, bw 4 and
                            // bay 2 give t3 between 8.2 and 11.8.
                            float t3 = start + bay * bw + rng.Range(0.2f, bw - 0.2f);
                            var s = b.FacePoint(fc, t3, z - 0.1f, -0.25f);
                            // The tip is straight up, tilted up to 30° about both x and z, at a
                            // length of 0.8 to 2.6.
                            var tip = s + Quaternion.Euler(rng.Range(-30f, 30f), 0, rng.Range(-30f, 30f)) * Vector3.up * rng.Range(0.8f, 2.6f);
                            p.Tube(s, tip, 0.045f, 4, Surface.Metal, collider: false);
                        }
                    }
            }
            // The caller's tint is put back so its later quads are not drawn white.
            p.Tint = t;
        }

        /// <summary>
        /// Builds one brick fireplace on floor k and records a FireplacePlan for it. _fireFloors
        /// counts floors high enough for a fireplace. _fireRolled counts those that also pass the
        /// chance roll, whether or not WallSpot then finds room.
        /// </summary>
        void Fireplace(Piece p, Building b, int k, float y, float ceil,
            Rect zone, List<Rect> keep, List<Rect> voids) {
            if (y < _flood + 0.5f) return;
            _fireFloors++;
            // The stream is keyed per building and floor, so a given seed always rolls the same
            // outcome; building 7, floor 3 uses key 7003.
            var rng = Rng.For(_seed, "fireplace", b.Id * 1000 + k);
            if (!rng.Chance(_s.FireplaceChance)) return;
            _fireRolled++;
            // 2.9w x 1.05d x 2.4h against a wall, 2cm clear of it
            if (!WallSpot(b, k, y, zone, keep, voids, 2.9f, 1.05f, 2.4f, 0.02f, rng, out var at, out var fc))
                return;
            // nrm is the direction the block comes out of the wall, and u is nrm turned a quarter
            // turn in the ground plane; nrm (0,0,1) gives u (1,0,0).
            var nrm = -Building.FaceNormal(fc);
            var u = new Vector3(nrm.z, 0, -nrm.x);
            // at is the block's centre, so stepping back half of the 1.05 depth puts rear on the
            // wall.
            var rear = at - nrm * 0.525f;                  // the wall side of the block

            // model coords: x across the face, z out from the wall, h up from the floor
            Vector3 pr(float x, float z, float h) {
                // Only rear's horizontal position is used, and heights are measured from the floor
                // at y.
                var w = rear + u * x + nrm * z;
                return new Vector3(w.x, y + h, w.z);
            }
            // a box spanning [x0,x1] x [z0,z1] x [y0,y1] in model coords
            void pq(float x0, float x1, float z0, float z1, float y0, float y1, Surface sf, bool solid) {
                // Each quad is given the outward normal of its face: +z face nrm, -z face -nrm,
                // the x0 side -u, the x1 side u, then the top and the bottom.
                p.Quad(pr(x0, z1, y0), pr(x1, z1, y0), pr(x1, z1, y1), pr(x0, z1, y1), nrm, sf, solid);
                p.Quad(pr(x1, z0, y0), pr(x0, z0, y0), pr(x0, z0, y1), pr(x1, z0, y1), -nrm, sf, solid);
                p.Quad(pr(x0, z0, y0), pr(x0, z1, y0), pr(x0, z1, y1), pr(x0, z0, y1), -u, sf, solid);
                p.Quad(pr(x1, z1, y0), pr(x1, z0, y0), pr(x1, z0, y1), pr(x1, z1, y1), u, sf, solid);
                p.Quad(pr(x0, z1, y1), pr(x1, z1, y1), pr(x1, z0, y1), pr(x0, z0, y1), Vector3.up, sf, solid);
                p.Quad(pr(x0, z0, y0), pr(x1, z0, y0), pr(x1, z1, y0), pr(x0, z1, y0), Vector3.down, sf, solid);
            }
            // a flat soot sheet standing at depth z, from height y0 to y1
            void ps(float x0, float x1, float z, float y0, float y1, Vector3 n) {
                p.Quad(pr(x0, z, y0), pr(x1, z, y0), pr(x1, z, y1), pr(x0, z, y1), n, Surface.Grime, false);
            }

            var t = p.Tint;
            p.Tint = new Color32(214, 200, 186, 255);
            // tH is the height from floor to ceiling, so the chimney breast always meets the
            // ceiling.
            float tH = ceil - y;                           // fills to the ceiling
            // mw is half the 2.9 width. md is half the 1.75 mouth. lip 0.3 is the thickness of the
            // recess back, leaving a recess 0.75 deep. The mouth's top is at height back.
            float mw = 1.45f, md = 0.875f, back = QuayBand, lip = 1.05f - 0.75f;

            pq(-mw, mw, 0f, lip, 0f, tH, Surface.TrimBrick, true);            // back of the recess
            pq(-mw, -md, lip, 1.05f, 0f, tH, Surface.TrimBrick, true);        // left jamb
            pq(md, mw, lip, 1.05f, 0f, tH, Surface.TrimBrick, true);          // right jamb
            pq(-md, md, lip, 1.05f, back, tH, Surface.TrimBrick, true);       // over the mouth
            p.Tint = Piece.White;
            pq(-md, md, lip, 1.05f, 0f, 0.12f, Surface.Stone, true);          // hearth floor
            // The hearthstone reaches 0.25 past each side and 0.85 out into the room.
            pq(-mw - 0.25f, mw + 0.25f, 1.05f, 1.9f, 0f, 0.1f, Surface.Stone, true);   // hearthstone
            // The shelf starts 0.05 inside the front face, juts 0.3 past it, and sits 0.4 above
            // the top of the mouth.
            pq(-mw - 0.15f, mw + 0.15f, 1.05f - 0.05f, 1.05f - 0.05f + 0.35f, back + 0.4f,
                back + 0.55f, Surface.Wood, true);                            // mantle shelf
            // Each soot sheet sits 0.01 off the brick it stains, so it does not lie in the same
            // plane as the brick.
            ps(md - 0.02f, -md + 0.02f, lip + 0.01f, 0.12f, back - 0.02f, nrm);  // soot on the back
            // This quad faces down, just under the mouth top, and runs from the recess back to the
            // front face.
            p.Quad(pr(-md + 0.02f, lip + 0.02f, back - 0.01f),
                pr(md - 0.02f, lip + 0.02f, back - 0.01f),
                pr(md - 0.02f, 1.03f, back - 0.01f),
                pr(-md + 0.02f, 1.03f, back - 0.01f),
                Vector3.down, Surface.Grime, false);                          // soot under the lintel
            // This band is 85% of the mouth width, on the front face, and runs up 0.36 from the
            // top of the mouth.
            ps(md * 0.85f, -md * 0.85f, 1.06f, back, back + 0.36f, nrm);     // soot band above the mouth

            // two logs on the grate, a third laid across them
            float logZ = lip + 0.375f, logH = 0.22f;
            // j is only -1 and 1, giving two logs 0.13 either side of logZ, with their ends
            // jittered by up to 0.05 and 0.06.
            for (int j = -1; j <= 1; j += 2) {
                p.Tube(pr(-0.6f + rng.Range(-0.05f, 0.05f), logZ + j * 0.13f, logH),
                    pr(0.6f + rng.Range(-0.05f, 0.05f), logZ + j * 0.13f + rng.Range(-0.06f, 0.06f), logH),
                    0.09f, 6, Surface.Wood, collider: false);
            }
            // The third log runs diagonally across both of them, 0.14 to 0.16 higher.
            p.Tube(pr(-0.15f, logZ - 0.3f, logH + 0.16f),
                pr(0.2f, logZ + 0.3f, logH + 0.14f), 0.08f, 6, Surface.Wood, collider: false);
            p.Tint = t;

            // The plan marks the hearth floor's top, 0.12 up, under the logs, facing into the
            // room.
            _lay.Fireplaces.Add(new FireplacePlan {
                Position = pr(0f, logZ, 0.12f), Facing = nrm,
                Building = b.Id, Floor = k
            });
        }

        // Picks the roofs that carry a garden: tall, large, unbuilt-on, not a landmark or the statue's.
        void ChooseGardens() {
            // Rolls are drawn in the order of _plan.Buildings, so reordering that list changes
            // which roofs get gardens.
            var rng = Rng.For(_seed, "gardens", 0);
            var candidates = _plan.Buildings
                .Where(b => !b.IsPseudo && !b.Broken && b.TopY > _flood + 12f && b.W * b.D >= 450f
                    && _plan.Buildings.All(o => !ReferenceEquals(o.Below, b))
                    && !_landmarks.ContainsKey(b.Id)
                    && (_lay.Statue == null || _lay.Statue.Building != b.Id))
                .Select(b => (b, roll: rng.Value()))
                .ToList();
            // The count is about 30% of the candidates, at least 2 when there are that many, and
            // at most 6. For example, 1 candidate gives 1, 10 give 3, and 30 give 6.
            int count = Mathf.Clamp(Mathf.RoundToInt(candidates.Count * 0.3f), Mathf.Min(2, candidates.Count), 6);
            foreach (var pick in candidates.OrderBy(x => x.roll).Take(count))
                _gardens.Add(pick.b.Id);
        }

        /// <summary>
        /// Returns false and draws nothing for roofs not in _gardens. Each item is built only when
        /// Place finds a rect for it, so a small roof can end up with only some of them.
        /// </summary>
        bool Garden(Piece p, Building b, RoofArea r) {
            if (!_gardens.Contains(b.Id)) return false;
            var rng = Rng.For(_seed, "garden", b.Id);
            float top = b.TopY;
            int beds = 0, berries = 0;

            if (Place(r, rng, 3.6f, 3.6f, 3f, out var pergola, 0.6f, 24)) {
                Pergola(p, pergola, top, rng);
                if (rng.Chance(0.55f)) {
                    // The hive hangs 1.95 above the roof at the pergola's centre, under the 2.8
                    // beams.
                    _lay.Hives.Add(new Vector3(pergola.center.x, top + 1.95f, pergola.center.y));
                    _gardenHives++;
                }
            }

            // Every attempt uses one i, even when Place fails, so the i < 3 rule below counts
            // attempts, not beds.
            int want = rng.Range(3, 7);
            for (int i = 0; i < want; i++) {
                float len = rng.Range(3.5f, 6f);
                if (!Place(r, rng, len, 1.7f, 3f, out var bed, 0.9f, 16)) continue;
                Bed(p, bed, top);
                // Beds from the first three attempts always get berries, and later beds have a 30%
                // chance, capped at 3 berry beds.
                bool food = berries < 3 && (i < 3 || rng.Chance(0.3f));
                if (food) berries++;
                bool alongX = bed.width >= bed.height;
                float span = alongX ? bed.width : bed.height;
                // Spots are placed one per full 2.4 along the long side, at the centres of equal
                // parts. A 5.5 bed gives n = 2, at t = 0.25 and 0.75, just above the 0.6 rim.
                int n = Mathf.Max(1, Mathf.FloorToInt(span / 2.4f));
                for (int s = 0; s < n; s++) {
                    float t = (s + 0.5f) / n;
                    var pos = new Vector3(alongX ? Mathf.Lerp(bed.xMin, bed.xMax, t) : bed.center.x, top + 0.62f,
                        alongX ? bed.center.y : Mathf.Lerp(bed.yMin, bed.yMax, t));
                    // Only the first spot of a berry bed is marked Food and asks for Medium; the
                    // other spots ask for Small 60% of the time.
                    bool first = s == 0 && food;
                    _lay.Decor.Add(new DecorSpot {
                        Position = pos, Kind = DecorKind.Roof,
                        Want = first ? DecorSize.Medium : rng.Chance(0.6f) ? DecorSize.Small : DecorSize.Medium,
                        Clearance = 4f, Radius = 0.9f, Food = first
                    });
                }
                beds++;
            }
            _gardenBeds += beds;

            // patches of lawn
            for (int x = rng.Range(1, 3); x > 0; x--) {
                if (!Place(r, rng, rng.Range(4f, 7f), rng.Range(3f, 5f), 0.1f, out var lawn, 0.3f, 16)) continue;
                var tint = p.Tint;
                p.Tint = Lawn;
                // Lifted 0.015 so the lawn draws over the roof surface.
                p.Quad(new Vector3(lawn.xMin, top + 0.015f, lawn.yMin), new Vector3(lawn.xMax, top + 0.015f, lawn.yMin),
                    new Vector3(lawn.xMax, top + 0.015f, lawn.yMax), new Vector3(lawn.xMin, top + 0.015f, lawn.yMax),
                    Vector3.up, Surface.Rubble, false);
                p.Tint = tint;
                if (rng.Chance(0.6f))
                    _lay.Decor.Add(new DecorSpot {
                        Position = new Vector3(lawn.center.x, top, lawn.center.y), Kind = DecorKind.Roof,
                        Want = DecorSize.Small, Clearance = 3f, Radius = 1.2f
                    });
            }

            // water barrel with two hoops
            if (Place(r, rng, 1.2f, 1.2f, 1.2f, out var barrel, 0.4f, 16)) {
                var at = new Vector3(barrel.center.x, top, barrel.center.y);
                // The barrel has radius 0.45 and height 1.05. Its hoops stand slightly proud at
                // radius 0.47, at heights 0.2 and 0.8.
                p.Prism(at, 0.45f, 1.05f, 10, Surface.Wood, true, true, 0f);
                for (int h = 0; h < 2; h++)
                    p.Prism(at + Vector3.up * (0.2f + h * 0.6f), 0.47f, 0.08f, 10, Surface.Steel, false, false, 0f);
            }

            if (Place(r, rng, 4.5f, 4.5f, 8f, out var tree, 0.4f, 16))
                _lay.Decor.Add(new DecorSpot {
                    Position = new Vector3(tree.center.x, top, tree.center.y), Kind = DecorKind.Roof,
                    Want = DecorSize.Tree, Clearance = 8f, Radius = 2.2f
                });

            // Caps garden views at two across all roofs. The name uses this building's position in
            // _gardens when enumerated.
            if (_lay.Views.Count(v => v.Item1.StartsWith("garden_", StringComparison.Ordinal)) < 2) {
                var mid = new Vector3((b.X0 + b.X1) * 0.5f, top + 1f, (b.Z0 + b.Z1) * 0.5f);
                _lay.Views.Add(($"garden_{_gardens.ToList().IndexOf(b.Id)}",
                    mid + new Vector3(-b.W * 0.35f, 9f, -b.D * 0.5f - 4f), mid));
            }
            // F0 rounds the roof's height above the flood to whole units.
            _lay.Notes.Add($"garden on {b.Name} (roof {top - _flood:F0} over the flood): {beds} beds ({berries} with berries)");
            return true;
        }

        // A raised planter: wooden box, a rim of boards, soil just under the rim.
        static void Bed(Piece p, Rect c, float y) {
            // Draws a box up to 0.04 below the rim, then boards 0.12 wide around the top edge. The
            // soil is inset by the board width, 0.03 under the rim. The rect's y axis is world z.
            float rim = y + 0.6f;
            p.MinMax(new Vector3(c.xMin, y, c.yMin), new Vector3(c.xMax, rim - 0.04f, c.yMax), Surface.Wood, true, true);
            p.MinMax(new Vector3(c.xMin, rim - 0.04f, c.yMin), new Vector3(c.xMax, rim, c.yMin + 0.12f), Surface.Wood, false, true);
            p.MinMax(new Vector3(c.xMin, rim - 0.04f, c.yMax - 0.12f), new Vector3(c.xMax, rim, c.yMax), Surface.Wood, false, true);
            p.MinMax(new Vector3(c.xMin, rim - 0.04f, c.yMin), new Vector3(c.xMin + 0.12f, rim, c.yMax), Surface.Wood, false, true);
            p.MinMax(new Vector3(c.xMax - 0.12f, rim - 0.04f, c.yMin), new Vector3(c.xMax, rim, c.yMax), Surface.Wood, false, true);
            var t = p.Tint;
            p.Tint = Soil;
            p.Quad(new Vector3(c.xMin + 0.12f, rim - 0.03f, c.yMin + 0.12f), new Vector3(c.xMax - 0.12f, rim - 0.03f, c.yMin + 0.12f),
                new Vector3(c.xMax - 0.12f, rim - 0.03f, c.yMax - 0.12f), new Vector3(c.xMin + 0.12f, rim - 0.03f, c.yMax - 0.12f),
                Vector3.up, Surface.Rubble, false);
            p.Tint = t;
        }

        // Four posts, two beams, slats across them, and a bench with a backrest on one side.
        static void Pergola(Piece p, Rect r, float y, Rng rng) {
            // Posts are inset 0.2 from the rect. The beams run along x over both z edges and
            // overhang 0.3. Slats repeat every 0.45; a 3.6 rect gets 8 slats.
            float x0 = r.xMin + 0.2f, x1 = r.xMax - 0.2f, z0 = r.yMin + 0.2f, z1 = r.yMax - 0.2f;
            foreach (var c in new[] { new Vector2(x0, z0), new Vector2(x1, z0), new Vector2(x0, z1), new Vector2(x1, z1) })
                p.MinMax(new Vector3(c.x - 0.1f, y, c.y - 0.1f), new Vector3(c.x + 0.1f, y + 2.8f, c.y + 0.1f), Surface.Wood, true, true);
            foreach (float z in new[] { z0, z1 })
                p.MinMax(new Vector3(x0 - 0.3f, y + 2.8f, z - 0.1f), new Vector3(x1 + 0.3f, y + 2.8f + 0.22f, z + 0.1f), Surface.Wood, true, true);
            for (float x = x0 - 0.1f; x <= x1 + 0.15f; x += 0.45f)
                p.MinMax(new Vector3(x - 0.05f, y + 2.8f + 0.22f, z0 - 0.35f), new Vector3(x + 0.05f, y + 2.8f + 0.32f, z1 + 0.35f), Surface.Wood, false, true);
            bool near = rng.Chance(0.5f);
            // The bench sits on the z0 side or the z1 side. Its backrest stands 0.3 nearer the
            // posts than the seat centre.
            float seat = near ? z0 + 0.45f : z1 - 0.45f;
            float rest = near ? z0 + 0.15f : z1 - 0.15f;
            p.MinMax(new Vector3(x0 + 0.5f, y + 0.42f, seat - 0.22f), new Vector3(x1 - 0.5f, y + 0.5f, seat + 0.22f), Surface.Wood, true, true);
            foreach (float x in new[] { x0 + 0.65f, x1 - 0.65f })
                p.MinMax(new Vector3(x - 0.05f, y, seat - 0.18f), new Vector3(x + 0.05f, y + 0.42f, seat + 0.18f), Surface.Steel, false, true);
            p.MinMax(new Vector3(x0 + 0.5f, y + 0.6f, rest - 0.04f), new Vector3(x1 - 0.5f, y + 0.95f, rest + 0.04f), Surface.Wood, false, true);
        }

        static float DistToRect(Vector2 c, Rect r) {
            // Each axis measures how far c lies outside the rect, and zero inside. For c (3,4) and
            // rect (0,0)-(1,1), dx 2 and dz 3 give √13.
            float dx = Mathf.Max(0f, Mathf.Max(r.xMin - c.x, c.x - r.xMax));
            float dz = Mathf.Max(0f, Mathf.Max(r.yMin - c.y, c.y - r.yMax));
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        static float DistToSegment(Vector2 c, Vector2 a, Vector2 b) {
            var d = b - a;
            // The projection is clamped to the segment. A segment shorter than 0.01 is treated as
            // its point a.
            float t = d.sqrMagnitude < 0.0001f ? 0f : Mathf.Clamp01(Vector2.Dot(c - a, d) / d.sqrMagnitude);
            return Vector2.Distance(c, a + d * t);
        }

        static Vector2 XZ(Vector3 v) { return new Vector2(v.x, v.z); }

        // How wide a crown and how tall a trunk fit at c, clear of buildings, wrecks, cranes, props,
        // stones, the field edges, and anything spanning overhead.
        (float radius, float height) TreeRoom(Vector2 c, float maxRadius, float maxHeight) {
            float r = maxRadius;
            foreach (var b in _plan.Buildings)
                if (b.Below == null) r = Mathf.Min(r, DistToRect(c, b.Footprint) - TreeClearance);
            foreach (var b in _pl.Pseudo)
                r = Mathf.Min(r, DistToRect(c, b.Footprint) - TreeClearance);
            foreach (var s in _plan.Sunken)
                r = Mathf.Min(r, DistToSegment(c, XZ(s.A), XZ(s.B)) - s.Width * 0.5f - TreeClearance);
            foreach (var k in _plan.Cranes)
                r = Mathf.Min(r, Vector2.Distance(c, XZ(k.Mast)) - 2f - TreeClearance);
            foreach (var q in _streetProps)
                r = Mathf.Min(r, DistToRect(c, q) + 3f);
            foreach (var o in _plan.Stones)
                if (!o.Rect.Contains(c)) r = Mathf.Min(r, (DistToRect(c, o.Rect) - 1.5f) / 0.35f);
            r = Mathf.Min(r, c.x - _xMin - 2f, _xMax - c.x - 2f);

            // Only spans passing within r + TreeClearance of c limit the height, which is measured
            // up from _bed.
            float h = maxHeight;
            foreach (var q in _plan.Bridges) {
                if (DistToSegment(c, XZ(q.From), XZ(q.To)) > r + TreeClearance) continue;
                // The bridge underside is taken as its lower end minus a sag of 2 plus 10% of its
                // length. A 60-long bridge sags 8.
                float sag = 2f + 0.1f * Vector3.Distance(q.From, q.To);
                h = Mathf.Min(h, Mathf.Min(q.From.y, q.To.y) - sag - TreeClearance - _bed);
            }
            foreach (var k in _plan.Cranes) {
                var tip = k.Mast + k.Dir * k.Length;
                // The jib runs from the counterjib tail, behind the mast, to the tip.
                var tail = k.Mast - k.Dir * k.CounterLength;
                if (DistToSegment(c, XZ(tail), XZ(tip)) > r + TreeClearance) continue;
                h = Mathf.Min(h, k.JibY - TreeClearance - _bed);
            }
            return (r, h);
        }

        /// <summary>
        /// Each square gets one giant tree near its centre if it has room of r ≥ 12 and h ≥ 45. Its
        /// trunk square, 0.7r wide, is reserved as a street prop. Then up to four 8×8 rubble
        /// islands go 7 in from the corners, each kept only if StreetFree passes with margin 5.
        /// </summary>
        void Parks(Rng rng) {
            var piece = new Piece("Parks");
            int giants = 0;
            foreach (var sq in _plan.Squares) {
                var at = sq.center + new Vector2(rng.Range(-3f, 3f), rng.Range(-3f, 3f));
                var (r, h) = TreeRoom(at, 34f, 110f);
                if (r >= 12f && h >= 45f) {
                    _lay.Decor.Add(new DecorSpot {
                        Position = new Vector3(at.x, _bed, at.y), Kind = DecorKind.Plaza,
                        Want = DecorSize.Giant, Radius = r, Clearance = h
                    });
                    float trunk = r * 0.35f;
                    _streetProps.Add(Rect.MinMaxRect(at.x - trunk, at.y - trunk, at.x + trunk, at.y + trunk));
                    // Only the first giant tree gets the view.
                    if (giants++ == 0)
                        _lay.Views.Add(("giant_tree", new Vector3(at.x + r + 18f, _flood + 30f, at.y - r - 30f),
                            new Vector3(at.x, _flood + 28f, at.y)));
                }
                // rubble islands in the corners
                for (int j = 0; j < 4; j++) {
                    var c = new Vector2(j % 2 == 0 ? sq.xMin + 7f : sq.xMax - 7f, j < 2 ? sq.yMin + 7f : sq.yMax - 7f);
                    c += new Vector2(rng.Range(-2.5f, 2.5f), rng.Range(-2.5f, 2.5f));
                    var rc = Rect.MinMaxRect(c.x - 4f, c.y - 4f, c.x + 4f, c.y + 4f);
                    if (!StreetFree(rc, 5f)) continue;
                    _streetProps.Add(rc);
                    RubbleIsland(piece, new Vector3(c.x, _bed, c.y), rng);
                }
            }
            // All islands share one piece, which is added even when no island fit.
            _lay.Pieces.Add(piece);
            _lay.Notes.Add($"parks: {_plan.Squares.Count} open squares, {giants} giant trees");
        }

        void StreetTrees(Rng rng) {
            var placed = new List<Vector2>();
            // The target is one tree per 5500 square units of field. A 400×300 field targets 22
            // trees, with up to 660 tries.
            int target = Mathf.RoundToInt((_xMax - _xMin) * (_pl.FieldZ1 - _pl.FieldZ0) / 5500f);
            for (int i = 0; i < target * 30 && placed.Count < target; i++) {
                var c = new Vector2(rng.Range(_xMin + 8f, _xMax - 8f), rng.Range(_pl.FieldZ0, _pl.FieldZ1));
                // Trees are kept at least 24 apart.
                if (placed.Any(o => Vector2.Distance(o, c) < 24f)) continue;
                var (r, h) = TreeRoom(c, 9f, 60f);
                if (r < 4.5f || h < 30f) continue;
                placed.Add(c);
                _lay.Decor.Add(new DecorSpot {
                    Position = new Vector3(c.x, _bed, c.y), Kind = DecorKind.Plaza,
                    Want = DecorSize.Tall, Radius = r, Clearance = h
                });
                // The 3×3 reservation makes later TreeRoom calls give nearby trees less room.
                _streetProps.Add(Rect.MinMaxRect(c.x - 1.5f, c.y - 1.5f, c.x + 1.5f, c.y + 1.5f));
            }
            _lay.Notes.Add($"street trees: {placed.Count} (target {target})");
        }

        /// <summary>
        /// Yaw is measured from +y toward +x in degrees, and Heading inverts it: 90 gives (1,0).
        /// </summary>
        static float YawOf(Vector2 dir) { return Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg; }

        static Quaternion Yaw(float degrees) {
            // This is a rotation about the up axis by the given degrees, using the half-angle
            // form.
            float yaw = degrees * Mathf.Deg2Rad * 0.5f;
            return new Quaternion(0, Mathf.Sin(yaw), 0, Mathf.Cos(yaw));
        }

        static Vector2 Heading(float yaw) {
            return new Vector2(Mathf.Sin(yaw * Mathf.Deg2Rad), Mathf.Cos(yaw * Mathf.Deg2Rad));
        }

        static Vector2[] Corners(Vector2 o, Vector2 fwd, float x0, float x1, float z0, float z1) {
            // right is fwd turned clockwise; fwd (0,1) gives (1,0). The corners are returned in
            // loop order, so consecutive points form edges.
            var right = new Vector2(fwd.y, -fwd.x);
            return new[]{o + right * x0 + fwd * z0, o + right * x1 + fwd * z0,
                o + right * x1 + fwd * z1, o + right * x0 + fwd * z1};
        }

        static Rect Bounds(Vector2[] q) {
            // Starts from inverted extremes, so at least one point is needed for a real rect.
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            foreach (var v in q) {
                x0 = Mathf.Min(x0, v.x); x1 = Mathf.Max(x1, v.x); z0 = Mathf.Min(z0, v.y); z1 = Mathf.Max(z1, v.y);
            }
            return Rect.MinMaxRect(x0, z0, x1, z1);
        }

        // Lowest z of the polygon's edges crossing x.
        static float MinZAt(Vector2[] q, float x) {
            // Infinity means no edge spans x.
            float z = float.PositiveInfinity;
            for (int n = 0; n < q.Length; n++) {
                var a = q[n]; var c = q[(n + 1) % q.Length];
                // Edges wrap from the last corner to the first. An edge is used when x lies within
                // its x range, with 1e-4 slack.
                if (x < Mathf.Min(a.x, c.x) - 0.0001f || x > Mathf.Max(a.x, c.x) + 0.0001f) continue;
                // Vertical edges give their lower end. For the square (0,0),(2,0),(2,2),(0,2), x =
                // 1 gives 0.
                z = Mathf.Min(z, Mathf.Abs(c.x - a.x) < 1e-5f ? Mathf.Min(a.y, c.y)
                    : Mathf.Lerp(a.y, c.y, (x - a.x) / (c.x - a.x)));
            }
            return z;
        }

        // True when the polygon stays at least `gap` beyond `line(x)` across its whole x span.
        static bool InFront(Vector2[] q, Func<float, float> line, float gap) {
            // Samples every 0.5 or less, including both ends; a width of 3 gives 7 samples.
            var rc = Bounds(q); int steps = Mathf.Max(1, Mathf.CeilToInt(rc.width / 0.5f));
            for (int i = 0; i <= steps; i++) {
                float x = Mathf.Lerp(rc.xMin, rc.xMax, (float)i / steps), l = line(x);
                // A line value of negative infinity means there is no limit at that x.
                if (!float.IsNegativeInfinity(l) && MinZAt(q, x) < l + gap) return false;
            }
            return true;
        }

        float ShoreZ(float x) => RockZ(x, deck: false);
        float DeckZ(float x) => RockZ(x, deck: true);
        /// <summary>
        /// Checks the two water columns that bracket x, skips NaN columns, and keeps the higher
        /// value. With no valid column, it returns negative infinity, which InFront treats as no
        /// limit.
        /// </summary>
        float RockZ(float x, bool deck) {
            // With X0 0 and step 4, x = 10 checks columns 2 and 3.
            int c = Mathf.FloorToInt((x - _ends.X0) / _ends.WaterStep);
            float z = float.NegativeInfinity;
            for (int n = c; n <= c + 1; n++) {
                float sz = _ends.WaterAt(n);
                if (float.IsNaN(sz)) continue;
                // For the deck line, a shoreline column whose sea is within 0.55 of the flood uses
                // its dock value instead.
                if (deck && _ends.Shoreline(n, out _, out var sea, out var dock)
                    && sea <= _flood + 0.55f) sz = dock;
                z = Mathf.Max(z, sz);
            }
            return z;
        }
    }
    } }
