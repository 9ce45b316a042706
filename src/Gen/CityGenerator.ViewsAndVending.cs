/*
 * Gathers named camera shots and probe points for the generated set pieces into _lay.Views,
 * _lay.Probes and _lay.ShelterSpots. DevViews reads the finished plan together with _looks,
 * _roofAreas, _streetMarks, _pipes and _harbourX, so those must be filled before it runs. Most
 * shots follow one pattern: pick a target on a facade, vine or bridge, step away from it along a
 * tilted direction with FreeAhead, and keep the shot only if the free run passes a threshold.
 * VendingMachine makes a seeded roll for each building floor, then asks WallSpot for a spot.
 * WallSpot tries shuffled half-metre slots along the zone walls, quiet walls first, and claims the
 * first footprint that clears keep, voids and the door area.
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
            /// Dev views: fixed camera shots of the set pieces a generation change
            /// is most likely to break, plus probe points placed on them.
            /// </summary>
            private void DevViews()
            {
                // How far a bridge runs off the grid, in degrees (0..45).
                float Skew(BridgePlan br)
                {
                    // The run's horizontal angle from the z axis is folded into 0–45°. A run of
                    // (1, 0, 1) gives 45, and (1, 0, 3) gives about 18.4.
                    Vector3 run = br.To - br.From;
                    float deg = Mathf.Abs(Mathf.Atan2(run.x, run.z) * Mathf.Rad2Deg) % 90f;
                    return Mathf.Min(deg, 90f - deg);
                }

                // Shelters: the first dry floor with a door opening.
                int dry = Mathf.CeilToInt((_flood + QuayBand - _ground) / 5.51f);
                // dry is the index of the first floor above _flood + QuayBand, with floors 5.51 m
                // apart from _ground. A 12 m gap gives ceil(2.18) = 3.
                int shelterViews = 0;
                foreach (Building b in _plan.Buildings.Where(x =>
                    !x.IsPseudo && x.Below == null && x.Floors > dry && x.OpenFloors.Contains(dry)))
                {
                    // Openings store the face in x, the bay in y and the floor in z.
                    if (!b.Openings.Any(o => o.z == dry)) continue;
                    Vector3Int door = b.Openings.First(o => o.z == dry);
                    float along = b.BayCenter(door.x, door.y);
                    // The shelter spot sits at the door's bay centre on the dry floor, offset -1.8
                    // from the face.
                    Vector3 spot = b.FacePoint(door.x, along, b.FloorY(dry), -1.8f);
                    _lay.ShelterSpots.Add(spot);
                    // Every shelter is recorded, but only the first three get probes.
                    if (_lay.ShelterSpots.Count <= 3)
                        _lay.Probes.Add(("shelter " + b.Name, spot));
                    // The loop uses continue rather than break, so shelter spots are still
                    // collected after the two shelter shots are taken.
                    if (shelterViews >= 2) continue;
                    Vector3 target = b.FacePoint(door.x, along, b.FloorY(dry) + PortStoneClearance, 0f);
                    Vector3 normal = Building.FaceNormal(door.x);
                    // The camera direction leans up by 0.2 and sideways by HouseT. A shot needs at
                    // least 6 m of free run.
                    Vector3 dir = (normal + Vector3.up * 0.2f + Vector3.Cross(Vector3.up, normal) * HouseT).normalized;
                    float free = FreeAhead(target + normal * 0.5f, dir, 18f);
                    if (free < 6f) continue;
                    _lay.Views.Add(("shelter_" + b.Name, target + normal * 0.5f + dir * (free - 1f), target));
                    shelterViews++;
                }

                // Vines: look at the sag from whichever side is more open.
                foreach (var (name, vine) in new[]
                {
                    ("vine", _plan.Vines.FirstOrDefault(x => !x.Chain)),
                    ("chain", _plan.Vines.FirstOrDefault(x => x.Chain))
                })
                {
                    if (vine == null) continue;
                    // The target is the midpoint of the span, shifted vertically by half of Hang.
                    Vector3 mid = (vine.From + vine.To) * 0.5f + Vector3.up * vine.Hang * 0.5f;
                    Vector3 run = vine.To - vine.From;
                    run.y = 0f;
                    Vector3 side = Vector3.Cross(Vector3.up, run.normalized);
                    float best = 0f;
                    Vector3 eye = mid;
                    // Both sides of the span are tried, and the shot is kept only if the better
                    // side gives more than 5 m.
                    foreach (float sign in new[] { 1f, -1f })
                    {
                        Vector3 dir = (side * sign + Vector3.up * 0.25f).normalized;
                        float free = FreeAhead(mid, dir, 20f);
                        if (free > best)
                        {
                            best = free;
                            eye = mid + dir * (free - 1f);
                        }
                    }
                    if (best > 5f) _lay.Views.Add((name + "_side", eye, mid));
                }

                // One facade per style, tallest building first.
                foreach (Style style in new[] { Style.GlassOffice, Style.ConcreteOffice, Style.Residential })
                {
                    // found carries over between buildings, so each style gets at most one facade
                    // shot. That shot goes to the tallest building with any face that FaceView
                    // accepts.
                    bool found = false;
                    foreach (Building b in _plan.Buildings
                        .Where(x => x.Style == style && !x.Broken && x.Below == null)
                        .OrderByDescending(x => x.TopY))
                    {
                        for (int face = 0; face < 4 && !found; face++)
                            found = FaceView($"facade_{style}", b, face,
                                Mathf.Min(b.TopY - 8f, _flood + 30f), 30f);
                        if (found) break;
                    }
                }

                // Up to six shopfront buildings are tried, on faces 0 and 2 only. The first
                // success ends the loop, so there is at most one "shops" shot.
                foreach (Building b in _plan.Buildings
                    .Where(x => x.Below == null && _looks.TryGetValue(x.Id, out Look look) && look.Shopfront)
                    .Take(6))
                {
                    if (FaceView("shops", b, 0, _flood + 2f, 22f)) break;
                    if (FaceView("shops", b, 2, _flood + 2f, 22f)) break;
                }

                // Niches: the widest ones first.
                int niches = 0;
                foreach (var (b, niche) in _plan.Buildings
                    .SelectMany(x => x.Niches.Select(n => (x, n)))
                    .OrderByDescending(t => t.n.Bay1 - t.n.Bay0))
                {
                    if (niches >= 3) break;
                    // The target is the midpoint between the centres of the niche's first and last
                    // bays.
                    float along = (b.BayCenter(niche.Face, niche.Bay0) + b.BayCenter(niche.Face, niche.Bay1)) * 0.5f;
                    Vector3 target = b.FacePoint(niche.Face, along, b.FloorY(niche.Floor) + QuayBand, 0f);
                    Vector3 normal = Building.FaceNormal(niche.Face);
                    Vector3 dir = (normal + Vector3.up * HouseT + Vector3.Cross(Vector3.up, normal) * HouseT).normalized;
                    float free = FreeAhead(target + normal * 0.5f, dir, 16f);
                    if (free < 6f) continue;
                    _lay.Views.Add(($"niche_{b.Name}_{niche.Floor}", target + normal * 0.5f + dir * (free - 1f), target));
                    niches++;
                }

                // Ledges: long ones, lowest first, well above the flood.
                int ledges = 0;
                // Only ledges longer than 5 m are used, taken from the lowest floor upward.
                foreach (var (b, ledge) in _plan.Buildings
                    .SelectMany(x => x.Ledges.Select(e => (x, e)))
                    .Where(t => t.e.A1 - t.e.A0 > 5f)
                    .OrderBy(t => t.x.FloorY(t.e.Floor)))
                {
                    if (ledges >= 2) break;
                    float y = b.FloorY(ledge.Floor);
                    if (y < _flood + 10f) continue;
                    Vector3 normal = Building.FaceNormal(ledge.Face);
                    Vector3 target = b.FacePoint(ledge.Face, (ledge.A0 + ledge.A1) * 0.5f, y - 0.32f, ledge.Depth);
                    // The direction points down by 0.4, so the eye sits below the ledge and looks
                    // up at it.
                    Vector3 dir = (normal - Vector3.up * 0.4f + Vector3.Cross(Vector3.up, normal) * Sink).normalized;
                    float free = FreeAhead(target + normal * 0.5f, dir, 9f);
                    if (free < 4f) continue;
                    _lay.Views.Add(($"ledge_{ledges}", target + normal * 0.5f + dir * (free - 1f), target));
                    ledges++;
                }

                int escapes = 0;
                foreach (var (b, stair) in _plan.Buildings.SelectMany(x => x.FireStairs.Select(e => (x, e))))
                {
                    if (escapes >= 2) break;
                    Vector3 normal = Building.FaceNormal(stair.Face);
                    // The target height adds 2.755 × Floors, which is half of 5.51 per floor, so
                    // it lands midway up the stair's run.
                    Vector3 target = b.FacePoint(stair.Face, (stair.A0 + stair.A1) * 0.5f,
                        b.FloorY(stair.Floor) + 2.755f * stair.Floors, QuayBand);
                    Vector3 dir = (normal + Vector3.up * 0.25f + Vector3.Cross(Vector3.up, normal) * 0.5f).normalized;
                    // The probe starts 3.5 m out so the stair itself does not block the first
                    // samples. The same 3.5 is added back so free is measured from the target.
                    float free = FreeAhead(target + dir * 3.5f, dir, 16f) + 3.5f;
                    if (free < 8f) continue;
                    _lay.Views.Add(($"fire_escape_{escapes}", target + dir * (free - 1f), target));
                    escapes++;
                }

                // Dead ends: bridges that land on a ledge spot.
                int deadEnds = 0;
                foreach (BridgePlan br in _plan.Bridges)
                {
                    // A bridge is skipped when its SpotB index is outside _plan.Spots or does not
                    // point at a Ledge spot.
                    if (deadEnds >= 2 || br.SpotB < 0 || br.SpotB >= _plan.Spots.Count
                        || _plan.Spots[br.SpotB].Kind != SpotKind.Ledge) continue;
                    Vector3 run = br.To - br.From;
                    run.y = 0f;
                    Vector3 side = Vector3.Cross(Vector3.up, run.normalized);
                    Vector3 dir = (side - run.normalized * Sink + Vector3.up * 0.35f).normalized;
                    float free = FreeAhead(br.To + dir * 3f, dir, 14f) + 3f;
                    if (free < 6f) continue;
                    _lay.Views.Add(($"dead_end_{deadEnds}", br.To + dir * (free - 1f), br.To + Vector3.up * 1f));
                    Spot spot = _plan.Spots[br.SpotB];
                    // across is z when the spot's first anchor face is odd and x otherwise. It is
                    // then flipped to point away from the bridge's From end, putting the probe
                    // 1.45 m past the landing.
                    Vector3 across = spot.Anchors.Count > 0 && spot.Anchors[0].Face % 2 == 1
                        ? Vector3.forward : Vector3.right;
                    if (Vector3.Dot(br.From - br.To, across) > 0f) across = -across;
                    _lay.Probes.Add(($"dead end {deadEnds}", br.To + across * 1.45f + Vector3.up * 0.1f));
                    deadEnds++;
                }

                // Bridges into a floor: probe the most skewed landings.
                List<BridgePlan> floorBridges = _plan.Bridges.Where(x =>
                    !x.Chain && x.SpotB >= 0 && x.SpotB < _plan.Spots.Count
                    && _plan.Spots[x.SpotB].Kind == SpotKind.Floor).ToList();
                int ends = 0;
                // The three most skewed landings on floors get probes set back by
                // PortStoneClearance toward From. Each probe's label carries the angle.
                foreach (BridgePlan br in floorBridges.OrderByDescending(Skew).Take(3))
                    _lay.Probes.Add((string.Format("bridge end {0} ({1:F0} deg)", ends++, Skew(br)),
                        br.To + (br.From - br.To).normalized * PortStoneClearance + Vector3.up * 0.1f));

                // askew and steep are chosen from floor bridges, long and short from all bridges,
                // so one bridge can appear under several names.
                foreach (var (name, br) in new[]
                {
                    ("bridge_askew", floorBridges.OrderByDescending(Skew).FirstOrDefault()),
                    ("bridge_steep", floorBridges.OrderByDescending(x => Mathf.Abs(x.To.y - x.From.y)).FirstOrDefault()),
                    ("bridge_long", _plan.Bridges.OrderByDescending(x => Vector3.Distance(x.From, x.To)).FirstOrDefault()),
                    ("bridge_short", _plan.Bridges.OrderBy(x => Vector3.Distance(x.From, x.To)).FirstOrDefault())
                })
                {
                    if (br == null) continue;
                    Vector3 run = br.To - br.From;
                    run.y = 0f;
                    Vector3 mid = (br.From + br.To) * 0.5f;
                    Vector3 dir = (Vector3.Cross(Vector3.up, run.normalized) + Vector3.up * HouseT).normalized;
                    // The camera looks at the bridge's midpoint from one side and slightly above,
                    // and needs more than 8 m of free run.
                    float free = FreeAhead(mid + dir * 3f, dir, 30f) + 3f;
                    if (free > 8f) _lay.Views.Add((name, mid + dir * (free - 1f), mid));
                }

                // Busy roofs, lowest first.
                foreach (Building b in _plan.Buildings
                    .Where(x => !x.Broken && _roofAreas.TryGetValue(x.Id, out RoofArea roof) && roof.Used.Count > 4)
                    .OrderBy(x => x.TopY)
                    .Take(3))
                {
                    Vector3 top = new Vector3(b.Cx, b.TopY, b.Cz);
                    _lay.Views.Add(("roof_" + b.Name,
                        top + new Vector3(-b.W * Sink, Mathf.Max(b.W, b.D) * 0.45f + 6f, -b.D * Sink), top));
                }

                // Only the first broken building gets a ruin shot.
                Building ruin = _plan.Buildings.FirstOrDefault(x => x.Broken);
                if (ruin != null)
                {
                    Vector3 top = new Vector3(ruin.Cx, ruin.TopY, ruin.Cz);
                    _lay.Views.Add(("ruin_top", top + new Vector3(-ruin.W * 0.8f, 10f, -ruin.D * 0.8f), top));
                }

                // Street marks: look from the most open of the four directions.
                foreach (var (mark, at) in _streetMarks.Take(3))
                {
                    Vector3 eye = at + new Vector3(0f, 4f, 0f);
                    float best = 0f;
                    // From 4 m above the first three street marks, the four horizontal directions
                    // are tried. If every direction is blocked at once, the eye stays right above
                    // the mark.
                    foreach (Vector3 dir in new[] { Vector3.back, Vector3.forward, Vector3.left, Vector3.right })
                    {
                        float free = FreeAhead(at + Vector3.up * 4f, dir, 14f);
                        if (free > best)
                        {
                            best = free;
                            eye = at + Vector3.up * 4f + dir * (free - 1f);
                        }
                    }
                    _lay.Views.Add(("street_" + mark, eye, at + Vector3.up * 0.5f));
                }

                if (_pipes.Count > 0)
                    _lay.Views.Add(("dam_pipes", _pipes[0] + new Vector3(10f, 7f, -24f), _pipes[0]));

                // When _ends is null, the harbour and plateau shots are used. Otherwise the end
                // wall, landing and shore slope are framed from _pl and _lay.DockPoint.
                if (_ends == null)
                {
                    // The harbour target sits 16 m below zero at _harbourX on the front plane, and
                    // needs more than 6 m of free run.
                    Vector3 harbour = new Vector3(_harbourX, -16f, _zStart);
                    Vector3 dir = new Vector3(0.35f, 0.35f, 1f).normalized;
                    float free = FreeAhead(harbour + Vector3.forward * 0.5f, dir, 30f);
                    if (free > 6f)
                        _lay.Views.Add(("harbour", harbour + Vector3.forward * 0.5f + dir * (free - 1f), harbour));
                    _lay.Views.Add(("plateau", new Vector3(_xMax * 0.5f, _h + 9f, _zWall - 6f),
                        new Vector3(0f, _h + 2f, _zWall + 16f)));
                }
                else
                {
                    _lay.Views.Add(("end_wall", new Vector3(_xMax * Sink, _pl.Plateau + 40f, _zWall - 150f),
                        new Vector3(0f, _flood + 120f, _zWall + 20f)));
                    Vector3 landing = _pl.Landing;
                    _lay.Views.Add(("landing", landing + new Vector3(14f, 10f, -26f), landing));
                    Vector3 dock = _lay.DockPoint;
                    _lay.Views.Add(("shore_slope", dock + new Vector3(8f, 14f, -18f), dock + new Vector3(0f, 0f, 14f)));
                }

                FinaleViews();
            }

            private void FinaleViews()
            {
                List<BridgePlan> finale = _plan.Bridges.Where(bp => bp.Finale).ToList();
                // FinaleViews returns at once when no bridge is marked Finale.
                if (finale.Count == 0) return;

                Vector3 sum = Vector3.zero;
                foreach (BridgePlan br in finale) sum += br.From;
                // The wide shot aims 30 m above the average of the finale bridges' From points.
                Vector3 over = sum / finale.Count + Vector3.up * 30f;

                // Wide shot of the end towers from whichever bearing sees furthest.
                float best = 0f;
                Vector3 eye = Vector3.zero;
                // Three bearings are tried, all pointing toward -z and slightly up. The wide shot
                // needs more than 60 m of the 230 m allowed.
                foreach (float lean in new[] { 0f, 0.35f, -0.35f })
                {
                    Vector3 dir = new Vector3(lean, HouseT, -1f).normalized;
                    float free = FreeAhead(over, dir, 230f);
                    if (free > best)
                    {
                        best = free;
                        eye = over + dir * (free - 1f);
                    }
                }
                if (best > 60f) _lay.Views.Add(("end_towers", eye, over));

                for (int n = 0; n < finale.Count; n++)
                {
                    BridgePlan br = finale[n];
                    Vector3 run = br.To - br.From;
                    run.y = 0f;
                    run.Normalize();
                    _lay.Probes.Add(($"end landing {n}", br.To));
                    // The door probe sits QuayBand behind From, opposite to the flattened run.
                    // Chain finale bridges get probes but no landing shot.
                    _lay.Probes.Add(($"end door {n}", br.From - run * QuayBand));
                    if (!br.Chain)
                        _lay.Views.Add(($"landing_{n}", br.To + new Vector3(-14f, 10f, -26f), br.To));
                }
            }

            /// <summary>
            /// The cut is halfway between the flood and _h. With a flood of 0 and _h of 40,
            /// anything below 20 counts.
            /// </summary>
            private bool LowerHalf(float y) => y < _flood + (_h - _flood) * 0.5f;

            private void VendingMachine(Building b, int k, float y, Rect zone, List<Rect> keep, List<Rect> voids)
            {
                // Floors less than 0.5 m above the flood are rejected before any counter changes.
                if (y < _flood + 0.5f) return;
                // The four counters record floors considered, chances passed, machines placed and
                // placements in the lower half.
                _vendFloors++;
                // The Rng is seeded from _seed, the "vending" tag and the key b.Id × 1000 + k.
                Rng rng = Rng.For(_seed, "vending", b.Id * 1000 + k);
                // Lower floors get a boost: that is where the player spends time.
                if (!rng.Chance(Mathf.Clamp01(_s.VendingChance * (LowerHalf(y) ? VendLowBoost : 1f)))) return;
                _vendRolled++;
                // The machine footprint is 1.4 wide by 1.1 deep, needs VendFront of clear space in
                // front, and stands 0.06 off the wall.
                if (!WallSpot(b, k, y, zone, keep, voids, 1.4f, 1.1f, VendFront, 0.06f, rng,
                    out Vector3 pos, out int face)) return;
                _vendPlaced++;
                if (LowerHalf(y)) _vendLowPlaced++;
                _lay.Vending.Add(new VendingPlan
                {
                    Position = pos,
                    Facing = -Building.FaceNormal(face),
                    Variant = rng.Range(0, 2),
                    Building = b.Id,
                    Floor = k
                });
            }

            /// <summary>
            /// Find a spot against one of the zone's walls for a box of the given
            /// size, with a clear area in front of it. The spot is added to keep.
            /// </summary>
            private bool WallSpot(Building b, int k, float y, Rect zone, List<Rect> keep, List<Rect> voids,
                float width, float depth, float front, float gap, Rng rng, out Vector3 c, out int face)
            {
                float hw = width * 0.5f, hd = depth * 0.5f;
                c = default;
                face = 0;
                // The inner bounds come from WallInset for each wall index: 3 for xMin, 1 for
                // xMax, 0 for zMin and 2 for zMax. These match the cases of the switch below.
                float x0 = zone.xMin + WallInset(b, k, zone, 3);
                float x1 = zone.xMax - WallInset(b, k, zone, 1);
                float z0 = zone.yMin + WallInset(b, k, zone, 0);
                float z1 = zone.yMax - WallInset(b, k, zone, 2);

                // Keep both sides of the door clear.
                var blocked = new List<Rect>(keep);
                // door is the first opening IsDoor accepts. If none matches, it is the default (0,
                // 0, 0).
                Vector3Int door = b.Openings.FirstOrDefault(o => IsDoor(b, k, zone, o));
                foreach (var (side, inset) in new[] { (1f, -1.6f), (-1f, -2.2f) })
                {
                    // A square of half-size VendFront is blocked one bay width to each side of the
                    // door centre, at insets -1.6 and -2.2.
                    Vector3 p = b.FacePoint(door.x, b.BayCenter(door.x, door.y) + side * b.BayWidth(door.x), y, inset);
                    blocked.Add(Rect.MinMaxRect(p.x - VendFront, p.z - VendFront, p.x + VendFront, p.z + VendFront));
                }

                // Candidates every half metre along each wall; busy walls only as a fallback.
                var preferred = new List<(int, float)>();
                var fallback = new List<(int, float)>();
                for (int f = 0; f < 4; f++)
                {
                    // Even walls run along x and odd walls along z. Slots start hw + HouseT in
                    // from each end; with x0 = 0, x1 = 6 and hw = 0.7 they run from 0.7 + HouseT
                    // to 5.3 - HouseT.
                    float from = (f % 2 == 0 ? x0 : z0) + hw + HouseT;
                    float to = (f % 2 == 0 ? x1 : z1) - hw - HouseT;
                    for (float t = from; t <= to; t += 0.5f)
                        (IsBusyFace(b, k, zone, f) ? fallback : preferred).Add((f, t));
                }
                // The two lists are shuffled separately, so every slot on a quiet wall is tried
                // before any slot on a busy wall.
                Shuffle(preferred, rng);
                Shuffle(fallback, rng);

                foreach (var (f, t) in preferred.Concat(fallback))
                {
                    Vector3 p;
                    Rect area;
                    switch (f)
                    {
                        // Each area is the footprint widened by HouseT at both ends and extended
                        // by front toward the room's interior.
                        case 0:
                            p = new Vector3(t, y, z0 + gap + hd);
                            area = Rect.MinMaxRect(t - hw - HouseT, p.z - hd, t + hw + HouseT, p.z + hd + front);
                            break;
                        case 2:
                            p = new Vector3(t, y, z1 - gap - hd);
                            area = Rect.MinMaxRect(t - hw - HouseT, p.z - hd - front, t + hw + HouseT, p.z + hd);
                            break;
                        case 1:
                            p = new Vector3(x1 - gap - hd, y, t);
                            area = Rect.MinMaxRect(p.x - hd - front, t - hw - HouseT, p.x + hd, t + hw + HouseT);
                            break;
                        default:
                            p = new Vector3(x0 + gap + hd, y, t);
                            area = Rect.MinMaxRect(p.x - hd, t - hw - HouseT, p.x + hd + front, t + hw + HouseT);
                            break;
                    }
                    // An area that spills more than 1 cm past the inner bounds is rejected.
                    if (area.xMin < x0 - 0.01f || area.xMax > x1 + 0.01f
                        || area.yMin < z0 - 0.01f || area.yMax > z1 + 0.01f) continue;
                    if (blocked.Any(q => q.Overlaps(area)) || voids.Any(v => v.Overlaps(area))) continue;
                    // The winning area is added to keep, so later calls that share the same list
                    // avoid it.
                    keep.Add(area);
                    c = p;
                    face = f;
                    return true;
                }
                return false;
            }

            private static void Shuffle<T>(List<T> list, Rng rng)
            {
                // This is a Fisher–Yates shuffle from the end of the list, with j drawn by
                // rng.Range(0, i + 1). Lists with fewer than two items are left as they are.
                for (int i = list.Count - 1; i > 0; i--)
                {
                    int j = rng.Range(0, i + 1);
                    (list[i], list[j]) = (list[j], list[i]);
                }
            }
        }
    }
}
