/*
 * Builds the geometry for a flooded city's set pieces and scatter: tower cranes, a sunken tower, a
 * rubble heap standing in for a statue on a roof, and props on the streets under the flood. It
 * also has the tests that place them, which check ivy crowding, inside wall lining, jetty reach
 * and facade openings. Each builder makes one Piece, adds boxes, tubes and quads to it, appends it
 * to _lay.Pieces, and often adds probes, camera views or notes as well. Roof reservations go into
 * a RoofArea's Used list. Street placement shares the _streetProps rectangle list, which
 * BuildSunken also feeds, so a sunken tower built before Streets keeps props off its bounds.
 */
using System;
using System.Collections.Generic;

using System.Linq;

using UnityEngine;
using Rng = LostCity.Core.Rng;

namespace LostCity.Gen
{
    public static partial class CityGenerator
    {
        private sealed partial class Geo
        {
            /// <summary>
            /// Marks the roof space a crane takes on its own building (counter-jib to tip) and the space its jib end
            /// covers on its target building as used.
            /// </summary>
            private void ReserveCranes(RoofArea r, Building b)
            {
                // A crane can reserve on this building twice, once as the building its mast stands
                // on and once as its target, and both checks run for every crane.
                foreach (var c in _plan.Cranes)
                {
                    if (c.Building == b.Id)
                    {
                        // c0 is one unit past the end of the counter-jib and c1 is the jib tip.
                        // The rectangle spans that whole line with 2 units of padding. For
                        // example, a mast at x=0 with Dir +x, CounterLength 5 and Length 30 gives
                        // x from -8 to 32 and z from -2 to 2.
                        var c0 = c.Mast - c.Dir * (c.CounterLength + 1f);var c1 = c.Mast + c.Dir * c.Length;
                        // Min and Max are needed because Dir may point toward negative x or z.
                        r.Used.Add(Rect.MinMaxRect(Mathf.Min(c0.x, c1.x) - 2f,Mathf.Min(c0.z, c1.z) - 2,Mathf.Max(c0.x, c1.x) + 2,Mathf.Max(c0.z, c1.z) + 2));
                    }
                    if (c.Target == b.Id)
                    {
                        // On the target roof only the last 6 units of the jib are reserved, from
                        // the tip back toward the mast, with 3 units of padding. A tip at x=30
                        // gives t1.x=24 and a rectangle from x=21 to 33.
                        var t0 = c.Mast + c.Dir * c.Length;
                        var t1 = t0 - c.Dir * 6;
                        r.Used.Add(Rect.MinMaxRect(Mathf.Min(t0.x, t1.x) - 3f,Mathf.Min(t0.z, t1.z) - 3,Mathf.Max(t0.x, t1.x) + 3,Mathf.Max(t0.z, t1.z) + 3));
                    }
                }
            }

            /// <summary>
            /// Builds one tower crane as a single "Crane" piece: pedestal, lattice mast, cab, jib,
            /// an optional counter-jib and a hook, then a probe and a camera view. The mast height
            /// h runs from the mast base to 0.25 under the jib; a base at 40 and JibY 70 give h =
            /// 29.75.
            /// </summary>
            private void BuildCrane(Crane c, Rng rng)
            {
                var p = new Piece("Crane");
                // side is the horizontal normal to the jib. For fwd = +z it comes out as +x.
                Vector3 up = Vector3.up;var fwd=c.Dir;var side=Vector3.Cross(up,fwd);
                float baseY = c.Mast.y;var top=c.JibY-0.25f;float h=top-baseY;
                // yaw turns each Rotated box so its local z follows the crane's heading.
                Vector3 o=c.Mast;Quaternion yaw=Quaternion.LookRotation(fwd,up);
                // pedestal
                p.MinMax(o+new Vector3(-1.6f,0,-1.6f),o+new Vector3(1.6f,Sink,1.6f),Surface.Concrete);
                // lattice mast: core, corner poles and bracing, rotated with the crane
                p.Rotated(o+up*(h*0.5f),new Vector3(VendFront,h,VendFront),yaw,Surface.SignYellow,true,false);
                // The four corner poles sit at ±0.9 along fwd and side. They are listed in order
                // round the square, so corner[(i+1)%4] is always the next corner.
                Vector3[] corner={fwd*.9f+side*.9f,fwd*.9f-side*.9f,-fwd*.9f-side*.9f,-fwd*.9f+side*.9f};
                foreach(var rel in corner){p.Rotated(o+rel+up*(h*.5f),new Vector3(.2f,h,.2f),yaw,Surface.SignYellow,false,true);}
                // Bracing repeats every QuayBand from Sink up to h. Each level gets a ring of four
                // horizontal tubes, plus a diagonal to the next corner one level up, but only
                // while that level is still below h.
                for(float by=Sink;by<h;by+=QuayBand)for(int i=0;i<4;i++)
                {
                    Vector3 a=o+corner[i]+up*by,b=o+corner[(i+1)%4]+up*by;
                    p.Tube(a,b,.06f,4,Surface.SignYellow,false);
                    if(by+QuayBand<h)p.Tube(a,o+corner[(i+1)%4]+up*(by+QuayBand),.05f,4,Surface.SignYellow,false); // diagonal brace
                }
                // operator cab at the top of the mast
                p.Rotated(o+up*(h-.3f),new Vector3(2.4f,Sink,2.4f),yaw,Surface.Steel);
                // The cab hangs 1.9 to the side of the mast at the top, and its two glass panes
                // sit just outside its side face and front face.
                Vector3 cab=o+side*1.9f+up*(h-QuayBand);
                p.Rotated(cab,new Vector3(1.9f,2f,2f),yaw,Surface.SignYellow);
                p.Rotated(cab+side*.96f+up*.3f,new Vector3(.02f,.9f,1.6f),yaw,Surface.Glass,false);
                p.Rotated(cab+fwd*1.01f+up*.3f,new Vector3(1.5f,.9f,.02f),yaw,Surface.Glass,false);
                // jib: deck, top chords, posts and lattice bracing
                Vector3 j0=o-fwd*VendLowBoost,j1=o+fwd*c.Length;float plen=c.Length+VendLowBoost;
                Vector3 mid=(j0+j1)*.5f;
                p.Rotated(new Vector3(mid.x,c.JibY-.11f,mid.z),new Vector3(1.4f,.22f,plen),yaw,Surface.Steel);
                // Each of the two sides gets a top chord 0.68 out, vertical posts every 3 units
                // along it, and a lower chord that slopes from 1.4 below the jib at the rear to
                // 0.5 below it at the tip.
                for(int s=-1;s<=1;s+=2)
                {
                    Vector3 at=mid+side*(s*.68f);
                    p.Rotated(new Vector3(at.x,c.JibY+1.05f,at.z),new Vector3(.08f,.08f,plen-1.5f),yaw,Surface.SignYellow);
                    // The posts start 0.8 in from the rear end and stop at least 0.6 short of the
                    // front.
                    for(float z=-plen*.5f+.8f;z<plen*.5f-.6f;z+=3f)
                    {
                        var v=at+fwd*z;
                        p.MinMax(new Vector3(v.x-.04f,c.JibY,v.z-.04f),new Vector3(v.x+.04f,c.JibY+1.1f,v.z+.04f),Surface.SignYellow,true,true);
                    }
                    p.Tube(new Vector3(j0.x,c.JibY-1.4f,j0.z)+side*(s*Sink),new Vector3(j1.x,c.JibY-0.5f,j1.z)+side*(s*HouseT),.07f,4,Surface.SignYellow,false);
                }
                // A diagonal every PortStoneClearance runs from the lower chord at fraction t up
                // to the top line at the next step's fraction tb. tb is clamped to 1, so the last
                // brace ends at the tip rather than past it.
                for(float z=0;z<plen-.5f;z+=PortStoneClearance)
                {
                    float t=z/plen,tb=Mathf.Min(1f,(z+PortStoneClearance)/plen);
                    var a=Vector3.Lerp(new Vector3(j0.x,c.JibY-1.4f,j0.z),new Vector3(j1.x,c.JibY-0.5f,j1.z),t);
                    var b2=Vector3.Lerp(new Vector3(j0.x,c.JibY-.2f,j0.z),new Vector3(j1.x,c.JibY-.2f,j1.z),tb);
                    for(int s=-1;s<=1;s+=2)p.Tube(a+side*(s*.55f),b2+side*(s*.65f),.045f,4,Surface.SignYellow,false);
                }
                // boom tip beacon
                p.MinMax(new Vector3(j1.x-.15f,c.JibY+.05f,j1.z-.15f),new Vector3(j1.x+.15f,c.JibY+.4f,j1.z+.15f),Surface.SignRed,false);
                // counter-jib with concrete ballast blocks
                if (c.CounterLength > 2f)
                {
                    var cw0 = o - fwd * c.CounterLength;
                var cwm=(o+cw0)*.5f;
                    p.Rotated(new Vector3(cwm.x, c.JibY - 0.11f, cwm.z), new Vector3(PortStoneClearance, 0.22f, c.CounterLength), yaw, Surface.Steel);
                    // One ballast block per 2.4 units of counter-jib, from 1 to 3 blocks. A length
                    // of 6 gives 2 blocks and a length of 10 gives 4, which is clamped to 3.
                    int nb = Mathf.Clamp(Mathf.FloorToInt(c.CounterLength / 2.4f), 1, 3);
                    for (int b = 0; b < nb; b++)
                    {
                        // Blocks are placed from the far end of the counter-jib inward, at 0.8,
                        // 2.1 and 3.4.
                        var bt = cw0 + fwd * (0.8f + b * 1.3f);
                        p.Rotated(
                            new Vector3(bt.x, c.JibY - 1.3f, bt.z),
                            new Vector3(2.2f, 2f, 1.1f), yaw, Surface.Concrete);
                    }
                }
                // load hook on a cable, partway along the jib
                float hx = c.Length * rng.Range(0.45f, 0.8f);
                var hp = o + fwd * hx;
                p.Rotated(new Vector3(hp.x, c.JibY - 0.55f, hp.z), new Vector3(VendLowBoost, 0.5f, 1f), yaw, Surface.Steel, false);
                float clen = rng.Range(2.5f, 6f);
                var hk=new Vector3(hp.x,c.JibY-.8f-clen,hp.z);
                p.Tube(new Vector3(hp.x,c.JibY-.8f,hp.z)+side*0.15f, hk+side*0.15f+up*.4f, 0.03f, 4, Surface.Steel, false);
                p.Tube(new Vector3(hp.x,c.JibY-.8f,hp.z)-side*0.15f, hk-side*0.15f+up*.4f, 0.03f, 4, Surface.Steel, false);
                p.Rotated(hk, new Vector3(Sink, 0.8f, 0.4f), yaw, Surface.SignYellow, false);
                p.Tube(hk-up*0.4f, hk-up*.9f+fwd*.2f, 0.07f, 5, Surface.Steel, false);
                _lay.Pieces.Add(p);
                // o.y is the mast base, so adding JibY - baseY puts the probe at jib height,
                // halfway along the jib.
                _lay.Probes.Add(("crane jib", new Vector3(0, c.JibY - baseY, 0) + o + fwd * (c.Length * 0.5f)));
                // The camera sits 16 to the side, 6 behind and 4 above the mast top, and looks at
                // mid-jib at mast-top height.
                _lay.Views.Add(("crane", o + side * 16f - fwd * 6f + up * (h + 4f), o + fwd * (c.Length * 0.5f) + up * h));
            }

            /// <summary>
            /// The sunken tower: a tilted, rolled block lying between its two ends, with windows, broken
            /// stubs and rods at its top, and debris islands along it.
            /// </summary>
            private void BuildSunken(SunkenTower t, Rng rng)
            {
                var p = new Piece("SunkenTower");
                p.Tint = Color.HSVToRGB(rng.Range(0.05f, 0.14f), rng.Range(0.05f, 0.2f), rng.Range(0.75f, 0.95f));
                // dir runs from A to B and len normalises it. It is also the tower's length, and
                // the tower's local z runs from A toward B.
                Vector3 dir = t.B - t.A;float len= dir.magnitude;
                float w = t.Width;
                // LookRotation lays local z along the axis, then Roll turns the block about that
                // axis.
                Quaternion rot = Quaternion.LookRotation(dir / len, Vector3.up) * Quaternion.Euler(0, 0, t.Roll);
                Vector3 mid = (t.A + t.B) * 0.5f;
                // the carcass, with window panes on three sides
                Vector3 corner = mid - rot * new Vector3(0, w * 0.5f, 0);
                p.Rotated(corner, new Vector3(w, w, len), rot, Surface.Concrete);
                // Columns are about w/4.35 and at least 2, while bays are floor(len/5.51). For
                // example, w=20 gives 5 columns of width 4, and len=60 gives 10 bays.
                int cols = Mathf.Max(2, Mathf.RoundToInt(w / 4.3500004f));
                float facadeW = w / cols, bays = Mathf.FloorToInt(len / 5.51f);
                // Side 0 is the local top (+y), side 1 is +x and side 2 is -x. The local -y face
                // gets no panes.
                for (int side = 0; side < 3; side++)
                    for (int bi = 0; bi < bays; bi++)
                        for (int ci = 0; ci < cols; ci++)
                        {
                            // Each pane has a 12% chance to be left out, independently of the
                            // others.
                            if (rng.Chance(0.12f))
                            {
                                continue; // a hole where panes fell out
                            }

                            // A pane is 2.4 long along the axis, starting VendLowBoost into its
                            // 5.51 bay. Across, it starts HouseT into its column and is facadeW -
                            // Sink wide. It sits 0.03 outside the concrete face.
                            float s0 = -len * 0.5f + bi * 5.51f+VendLowBoost, s1 = s0 + 2.4f;
                            float t0 = -w * 0.5f + ci * facadeW + HouseT, t1 = t0 + facadeW - Sink;
                            var off = w * 0.5f + 0.03f ;
                            Vector3 qa, qb, qc, qd, n;
                            if (side == 0)
                            {
                                // Corners are built in the local frame, with a and b first along
                                // the column and c and d at the far end of the pane. They are then
                                // rotated and offset from corner.
                                qa = new Vector3(t0, off, s0); qb = new Vector3(t1, off, s0);
                                qc = new Vector3(t1, off, s1); qd = new Vector3(t0, off, s1); n = Vector3.up;
                            }
                            else
                            {
                                var sgn = side == 1 ? 1f : -1f; float ox = sgn * off;
                                qa = new Vector3(ox, t0, s0); qb = new Vector3(ox, t1, s0);
                                qc = new Vector3(ox, t1, s1); qd = new Vector3(ox, t0, s1); n = Vector3.right * sgn;
                            }

                            p.Quad(corner + rot * qa, corner + rot * qb, corner + rot * qc, corner + rot * qd, rot * n, Surface.Window, false);
                        }

                // broken stubs and rods at the top end, and a rim at the bottom end
                Vector3 top = corner + rot * new Vector3(0, 0, len * 0.5f);
                Vector3 bot = corner - rot * new Vector3(0, 0, len * 0.5f);
                for (int k = 0; k < 6; k++)
                {
                    // Each of the six stubs is tz long and centred at tz/2, so it starts at the
                    // top end face and juts outward.
                    float tx = rng.Range(-w * 0.4f, w * 0.4f), ty = rng.Range(-w * 0.4f, w * 0.4f), tz = rng.Range(Sink, 3.5f);
                    float thick = rng.Range(VendLowBoost, 3f);
                    p.Rotated(top + rot * new Vector3(tx, ty, tz * 0.5f), new Vector3(thick, thick, tz), rot, Surface.Concrete);
                }

                // Fourteen rods stick out of the top end, each within 35 degrees of the axis and
                // 0.8 to 2.6 long.
                for (int k = 0; k < 14; k++)
                {
                    Vector3 a = top + rot * new Vector3(rng.Range(-w * 0.45f, w * 0.45f), rng.Range(-w * 0.2f, w * 0.48f), 0.1f);
                    p.Tube(a, a + rot * (Quaternion.Euler(rng.Range(-35f, 35f), rng.Range(-35f, 35f), 0) * Vector3.forward) * rng.Range(0.8f, 2.6f), 0.05f, 4, Surface.Metal, false);
                }

                // One rim slab per side of the bottom end, each 1.4 deep and set 0.7 back from the
                // end face. Slabs on the ±x sides are thin in x and span the width in y; the other
                // two are the reverse.
                foreach (var ce in new[] { new Vector2(1, 0), new Vector2(-1, 0), new Vector2(0, 1), new Vector2(0, -1) })
                {
                    Vector3 s = ce.x != 0 ? new Vector3(0.5f, w, 1.4f) : new Vector3(w, 0.5f, 1.4f);
                    p.Rotated(bot + rot * new Vector3(ce.x * (w * 0.5f - 0.25f), ce.y * (w * 0.5f - 0.25f), -0.7f), s, rot, Surface.Concrete);
                }

                // debris islands along it
                for (float s = 6f; s < len - 6f; s += rng.Range(9f, 16f))
                {
                    Vector3 at = Vector3.Lerp(t.A, t.B, s / len) + Vector3.Cross(Vector3.up, dir / len) * rng.Range(-w * 0.3f, w * 0.3f);
                    _lay.Decor.Add(new DecorSpot
                    {
                        Position = at,
                        Kind = DecorKind.Island,
                        Clearance = 30f,
                        Radius = Mathf.Min(3f, w * 0.3f),
                    });
                }

                // The xz bounds of A and B are padded by w/2 + 1 in z but only by 1 in x.
                // StreetFree keeps every later prop at least 1.5 away from this rectangle.
                _streetProps.Add(Rect.MinMaxRect(Mathf.Min(t.A.x, t.B.x) - 1, Mathf.Min(t.A.z, t.B.z) - w * 0.5f - 1, Mathf.Max(t.A.x, t.B.x) + 1, Mathf.Max(t.A.z, t.B.z) + w * 0.5f + 1));
                _lay.Pieces.Add(p);
                _lay.Probes.Add(("sunken tower", mid));
                // The camera is 15% along from A, 9 up, 14 back against the axis and 4 to the
                // side, and looks at the midpoint.
                var look = Vector3.Lerp(t.A, t.B, 0.15f);
                _lay.Views.Add(("sunken", look + Vector3.up * 9f - dir / len * 14f+Vector3.Cross(Vector3.up,dir/len)*4, Vector3.Lerp(t.A, t.B, 0.5f)));
            }

            /// <summary>
            /// Places the amulet statue on a high roof near the front row: lowest suitable roof first, then nearest
            /// the middle; the tall-neighbour rule is dropped if no roof fits with it.
            /// </summary>
            private void AmuletStatue()
            {
                var size = _s.StatueSize;
                // Ground tiers (Below == null) are used only to find the front row, the smallest
                // Z0. With none, no statue is placed and no note is written.
                var cand = _plan.Buildings.Where(b => !b.IsPseudo && b.Below == null).ToList();
                if (cand.Count == 0)
                {
                    return;
                }

                var front = cand.Min(b => b.Z0);
                // Candidates are top tiers that no building rests on, not pseudo and not broken,
                // with roofs more than 8 above the flood, whose ground tier starts within 15 of
                // the front row. They are ordered by lowest roof, then by distance from x = 0.
                var order = _plan.Buildings.Where(b => !b.IsPseudo && !b.Broken
                    && b.TopY > _flood + 8 && _plan.Buildings.All(o => o.Below != b)
                    && RootTier(b).Z0 <= front + 15)
                    .OrderBy(b => b.TopY).ThenBy(b => Mathf.Abs(b.Footprint.center.x)).ToList();
                // The strict pass runs over every candidate before the relaxed one does. A strict
                // fit on a higher roof therefore wins over a relaxed fit on a lower roof.
                foreach (bool strict in new[] { true, false })
                {
                    foreach (var b in order)
                    {
                        var r = RoofAreaOf(b);
                        if (FitStatue(r, size, strict, out var rect))
                        {
                            // The spot is reserved so later roof placements on this building avoid
                            // it.
                            r.Used.Add(rect);
                            // The recorded statue position is Sink below the roof, while the heap
                            // is built at roof height.
                            _lay.Statue = new StatuePlan{ Position = new Vector3(rect.center.x, b.TopY - Sink, rect.center.y),Building = b.Id };
                            StatueHeap(new Vector3(rect.center.x, b.TopY, rect.center.y), size);
                            var at = new Vector3(rect.center.x, b.TopY + size.y * .5f, rect.center.y);
                            _lay.Views.Add(("statue", at + new Vector3(size.x * 0.4f, size.y * Sink, -size.z * PortStoneClearance - 6), at));
                            _lay.Notes.Add($"amulet statue: on {b.Name} (roof {b.TopY - _flood:F0} over the flood, front {RootTier(b).Z0 - front:F0} behind the front row's), spot {rect.center}, {(strict ? "clear of taller neighbours" : "tall neighbour rule dropped")}; {order.Count} front-row roofs");
                            return;
                        }
                    }
                }

                // Only reached when neither pass fits any candidate; "BAD" marks the failure in
                // the notes.
                _lay.Notes.Add($"amulet statue: BAD no front-row roof with room for {size.x:F0} x {size.z:F0} ({order.Count} candidates)");
            }

            /// <summary>
            /// The statue as a heap of rubble on the roof: large chunks near the centre, smaller ones further out.
            /// </summary>
            private void StatueHeap(Vector3 c, Vector3 size)
            {
                var p = new Piece("StatueHeap");
                // The heap draws from its own stream keyed by the seed and a fixed name, not from
                // a stream passed in, so it depends only on _seed and its arguments.
                var rng = Rng.For(_seed, "statueheap");
                // r is half the smaller horizontal side of the statue.
                float r = Mathf.Min(size.x, size.z) * 0.5f;
                // large chunks near the centre
                for (int i = 0; i < 7; i++)
                {
                    // Inner chunks sit at d = up to HouseT times r from the centre. Their height
                    // is 14 to 26 percent of the statue's, scaled by 1 - 0.5·d/r; at d = r/2 that
                    // factor is 0.75. Each is centred so its bottom sinks 0.35 into the roof.
                    float a = rng.Range(0, Mathf.PI * 2);float d=rng.Range(0,HouseT)*r;
                    var s = r* rng.Range(0.45f, 0.65f);float y=size.y*rng.Range(0.14f,0.26f)*(1f-0.5f*d/r);
                    p.Rotated(new Vector3(c.x + Mathf.Cos(a) * d, c.y + y * 0.5f - 0.35f, c.z + Mathf.Sin(a) * d),
                        new Vector3(s * 1.3f, y, s), Quaternion.Euler(rng.Range(-10f, 10f), rng.Range(0f, 360f), rng.Range(-10f, 10f)),
                        Surface.Rubble);
                }

                // smaller chunks further out
                for (int i = 0; i < 9; i++)
                {
                    // Outer chunks lie 55 to 90 percent of r from the centre and are 0.5 to 1.3 in
                    // size. Each is equally likely to be rubble or concrete.
                    float a = rng.Range(0, Mathf.PI * 2), d = rng.Range(0.55f, 0.9f) * r;
                    var s = rng.Range(0.5f, 1.3f);
                    p.Rotated(
                        new Vector3(c.x + Mathf.Cos(a) * d, c.y + s * 0.3f, c.z + Mathf.Sin(a) * d),
                        new Vector3(s * 1.4f, s, s * 1.1f),
                        Quaternion.Euler(rng.Range(-25f, 25f), rng.Range(0f, 360f), rng.Range(-25f, 25f)),
                        rng.Chance(0.5f) ? Surface.Rubble : Surface.Concrete);
                }

                _lay.Pieces.Add(p);
            }

            /// <summary>
            /// Scans the inner roof on a 1-unit grid for a footprint of size plus VendLowBoost in x
            /// and z. Strict mode needs Free, given the statue height and Sink; relaxed mode only
            /// avoids Used rectangles. The lowest score wins, and the method returns false if the
            /// footprint is bigger than the inner rectangle or no cell is clear.
            /// </summary>
            private static bool FitStatue(RoofArea r, Vector3 size, bool strict, out Rect best)
            {
                best = default;
                float w = size.x + VendLowBoost, d = size.z + VendLowBoost;
                if (w > r.Inner.width || d > r.Inner.height)
                {
                    return false;
                }

                float bestD = float.MaxValue;
                // The 0.01 tolerance keeps the last position, where the footprint ends exactly at
                // the inner edge, despite float error.
                for (float y = r.Inner.yMin; y <= r.Inner.yMax - d + 0.01f; y++)
                {
                    for (float x = r.Inner.xMin; x <= r.Inner.xMax - w + 0.01f; x++)
                    {
                        var candidate = new Rect(x, y, w, d);
                        if (strict ? !Free(r, candidate, size.y, Sink) : r.Used.Any(u => u.Overlaps(candidate)))
                        {
                            continue;
                        }

                        // The score is depth from the inner yMin plus 0.3 times the offset from
                        // the centre in x. For example, 2 deep and 5 off scores 3.5, so it loses
                        // to 0 deep and 10 off at 3.0; depth dominates.
                        var distance = (y - r.Inner.yMin) + 0.3f * Mathf.Abs(candidate.center.x - r.Inner.center.x);
                        if (distance < bestD)
                        {
                            bestD = distance;
                            best = candidate;
                        }
                    }
                }

                return bestD < float.MaxValue;
            }

            /// <summary>
            /// A prop rectangle fails if it is within 6 of the x bounds, or closer than clearance
            /// to the start z or to the wall height over its x span. It also fails if it is closer
            /// than clearance to any ground-tier footprint, by Graph.RectGap, or closer than 1.5 to
            /// any rectangle already in _streetProps.
            /// </summary>
            private bool StreetFree(Rect r, float clearance)
            {
                if (r.xMin < _xMin + 6 || r.xMax > _xMax - 6)
                {
                    return false;
                }

                if (r.yMin < _zStart + clearance || r.yMax > _pl.WallAt(r.xMin, r.xMax) - clearance)
                {
                    return false;
                }

                foreach (var b in _plan.Buildings)
                {
                    if (b.Below != null)
                    {
                        continue;
                    }

                    if (Graph.RectGap(r, b.Footprint) < clearance)
                    {
                        return false;
                    }
                }

                foreach (var o in _streetProps)
                {
                    if (Graph.RectGap(r, o) < 1.5f)
                    {
                        return false;
                    }
                }

                return true;
            }

            private void Streets(Rng rng)
            {
                var p = new Piece("Streets");
                // About one prop per 1500 square units. For example, 300 by 400 gives a target of
                // 80, with at most 960 tries; the loop stops early once 80 are placed.
                float area = (_xMax - _xMin) * (_zWall - _zStart);
                int target = Mathf.RoundToInt(area / 1500f);
                int placed = 0;
                // Repeats set the odds: car, lamp and rubble are each 3 in 16, raft is 2 in 16,
                // and bus, traffic, sign, log and container are 1 in 16 each.
                var kinds = new[] { "car", "car", "car", "bus", "lamp", "lamp", "lamp", "traffic", "sign", "raft", "raft", "log", "rubble", "rubble", "rubble", "container" };
                for (int i = 0; i < target * 12 && placed < target; i++)
                {
                    var kind = rng.Pick(kinds);
                    // Points are drawn 8 in from the bounds, and StreetFree then enforces its own
                    // margins on the footprint.
                    float x = rng.Range(_xMin + 8, _xMax - 8), z = rng.Range(_zStart + 8, _zWall - 8);
                    float yaw = StreetYaw(x, z, rng);
                    float len, wid;
                    // Footprint length and width per kind; the default covers lamp and sign.
                    switch (kind)
                    {
                        case "bus": len = 16.5f; wid = HouseH; break;
                        case "container": len = 17.6f; wid = HouseH; break;
                        case "car": len = TreeClearance; wid = 2.6f; break;
                        case "rubble": len = 8f; wid = 8f; break;
                        case "raft": len = 4.2f; wid = 3f; break;
                        case "log": len = 7.5f; wid = VendLowBoost; break;
                        case "traffic": len = 5.5f; wid = VendLowBoost; break;
                        default: len = HouseH; wid = VendLowBoost; break;
                    }
                    // Half extents of the rotated footprint's axis-aligned box. At yaw 0, fx =
                    // wid/2 and fz = len/2, so length runs along z; at yaw 90 the two swap.
                    float co = Mathf.Abs(Mathf.Cos(yaw * Mathf.Deg2Rad)), so = Mathf.Abs(Mathf.Sin(yaw * Mathf.Deg2Rad));
                    float fx = (so * len + co * wid) * 0.5f, fz = (co * len + so * wid) * 0.5f;
                    var r = Rect.MinMaxRect(x - fx, z - fz, x + fx, z + fz);
                    if (!StreetFree(r, 5f))
                    {
                        continue;
                    }

                    // The rectangle is reserved before the prop is built. A rejected try reserves
                    // nothing and places nothing.
                    _streetProps.Add(r);
                    placed++;

                    // Props are anchored on the bed, except the log, which floats as a 7-long tube
                    // from 0.05 to 0.15 above the flood.
                    var at = new Vector3(x, _bed, z);
                    switch (kind)
                    {
                        case "car":
                            Car(p, at, yaw, rng);
                            break;
                        case "bus":
                            Bus(p, at, yaw, rng);
                            break;
                        case "lamp":
                            this.LampPost(p, at, yaw, rng);
                            break;
                        case "traffic":
                            TrafficLight(p, at, yaw, rng);
                            break;
                        case "sign":
                            StreetSign(p, at, yaw, rng);
                            break;
                        case "raft":
                            Raft(p, at, yaw, rng);
                            break;
                        case "log":
                            p.Tube(new Vector3(x, _flood + 0.05f, z) + Quaternion.Euler(0, yaw, 0) * Vector3.forward * -3.5f,new Vector3(x, _flood + 0.15f, z) + Quaternion.Euler(0, yaw, 0) * Vector3.forward * 3.5f, rng.Range(0.35f, 0.55f), 7, Surface.Wood, true);
                            break;
                        case "rubble":
                            RubbleIsland(p, at, rng);
                            break;
                        case "container":
                            Container(p, at, yaw, rng);
                            break;
                    }

                    // Only the first six cars, buses or rubble heaps are recorded as marks, at
                    // flood height.
                    if (_streetMarks.Count < 6&&(kind=="car"||kind=="bus"||kind=="rubble"))
                    {
                        _streetMarks.Add((kind, new Vector3(x, _flood, z)));
                    }
                }

                _lay.Pieces.Add(p);
                _lay.Notes.Add($"street props: {placed} (target {target})");
            }

            /// <summary>
            /// Facing for a street prop: along the nearest building's closer side, jittered by up to 18 degrees
            /// and sometimes turned across.
            /// </summary>
            private float StreetYaw(float x, float z, Rng rng)
            {
                // For each ground tier, d is the sum of the x and z distances from the point to
                // its footprint, which is 0 inside it. The nearest building wins, and ties keep
                // the earlier one. When the point lies farther off in x than in z, the prop faces
                // yaw 0, along z and parallel to that side wall; otherwise it faces 90.
                float best = float.MaxValue,yaw=0;
                foreach (var b in _plan.Buildings)
                    if (b.Below == null)
                    {
                        var dx = Mathf.Max(0, Mathf.Max(b.X0 - x, x - b.X1));var dz=Mathf.Max(0,Mathf.Max(b.Z0-z,z-b.Z1));
                        float d = dx + dz;
                        if(d>=best)continue;
                        best=d;yaw=dx>dz?0:90;
                    }
                // The facing gets ±18 degrees of jitter, and 15% of props turn a further 90. With
                // no ground tiers the base yaw is 0.
                return yaw + rng.Range(-18f, 18f)+(rng.Chance(.15f)?90:0);
            }

            /// <summary>
            /// A uniform pick from six finishes.
            /// </summary>
            private Surface PaintJob(Rng rng) => rng.Pick(new[] { Surface.SignRed, Surface.SignBlue, Surface.SignYellow, Surface.Paint, Surface.Steel, Surface.Metal });

            /// <summary>
            /// A rubble mound from the bed up to just under a prop, <paramref name="below"/> under the flood.
            /// </summary>
            private void Mound(Piece p, Vector3 at, float below, float radius, Rng rng)
            {
                // The mound top is below the flood by the given amount. Four jittered rubble boxes
                // span from the bed to that top, plus Sink, and their centres are lowered by
                // HouseT.
                float top = _flood - below;
                for (int i = 0; i < 4; i++)
                {
                    float r = radius * rng.Range(0.7f, 1.1f);
                    p.Rotated(new Vector3(at.x + rng.Range(-radius, radius) * 0.4f, (_bed + top) * .5f-HouseT,
                            at.z + rng.Range(-radius, radius) * 0.4f),
                        new Vector3(r * PortStoneClearance, top - _bed + Sink, r * 1.3f),
                        Quaternion.Euler(rng.Range(-8f, 8f), rng.Range(0f, 360f), rng.Range(-8f, 8f)),
                        Surface.Rubble);
                }
            }

            /// <summary>
            /// A tilted car on a mound, its roof just above the flood.
            /// </summary>
            private void Car(Piece p, Vector3 at, float yaw, Rng rng)
            {
                // The roof ends 0.1 to 1.5 above the flood. body is the bottom of the body, which
                // is 1.15 tall, with a 0.95 cabin above it.
                float roof = _flood + rng.Range(0.1f, 1.5f);
                float body = roof - 1.15f - 0.95f;
                // Passing flood - body makes the mound's top meet the bottom of the car body.
                Mound(p, at, _flood - body, 2.6f, rng);
                var rot = Quaternion.Euler(rng.Range(-7f, 7f), yaw, rng.Range(-9f, 9f));
                var center = new Vector3(at.x, body + 2.5f * 0.23f, at.z);
                Surface paint = PaintJob(rng);
                p.Rotated(center, new Vector3(2.5f, 1.15f, 6.3f), rot, paint);
                // cabin
                var cabin = center + rot * new Vector3(0, 1.05f, -0.3f);
                p.Rotated(cabin, new Vector3(2.2f, 0.95f, 3.3f), rot, Surface.Glass);
                p.Rotated(cabin + rot * new Vector3(0, 0.515f, 0), new Vector3(2.25f, 0.08f, 3f), rot, paint,false);
                // bumpers
                p.Rotated(center + rot * new Vector3(0, -0.1f, 3.2f), new Vector3(2.4f, HouseT, 0.2f), rot, Surface.Steel, false);
                p.Rotated(center + rot * new Vector3(0, -0.1f, -3.2f), new Vector3(2.4f, HouseT, 0.2f), rot, Surface.Steel, false);
            }

            /// <summary>
            /// A bus on a mound, its roof above the flood (or at <paramref name="roof"/> when given), optionally level.
            /// </summary>
            private void Bus(Piece p, Vector3 at, float yaw, Rng rng, float roof = float.NaN, bool level = false)
            {
                float height = 3.1f;
                // Without roof, the roof stands 0.9 to 2 above the flood; with roof, it sits
                // exactly there. body is the bottom of the 3.1-tall box, and the mound rises to
                // meet it.
                float roofH = float.IsNaN(roof) ? rng.Range(0.9f, 2f) : roof - _flood;
                float body = _flood + roofH - height;
                Mound(p, at, _flood - body, 4f, rng);
                var rot = level ? Quaternion.Euler(0, yaw, 0) : Quaternion.Euler(rng.Range(-4f, 4f), yaw, rng.Range(-6f, 6f));
                Vector3 center = new Vector3(at.x, body + height * 0.5f, at.z);
                Surface paint = rng.Chance(0.5f) ? Surface.SignYellow : PaintJob(rng);
                p.Rotated(center, new Vector3(3.5f, height, 16f), rot, paint);
                for (int s = -1; s <= 1; s += 2)
                {
                    // The side windows sit at ±1.77, just outside the 1.75 half width, and the
                    // front glass sits at 8.02, just past the 8 half length.
                    p.Rotated(center + rot * new Vector3(s * 1.77f, height * .18f, 0.5f), new Vector3(0.04f, height * .35f, 13f), rot, Surface.Glass, false);
                }

                p.Rotated(center + rot * new Vector3(0, height * .18f, 8.02f), new Vector3(3.1f, height * .4f, 0.04f), rot, Surface.Glass, false);
            }

            /// <summary>
            /// Whether a giant ivy tangle reaching <paramref name="radius"/> round <paramref name="at"/> crowds only
            /// the walls it hangs from: no other building's stack and no other tangle comes within its reach.
            /// </summary>
            private bool Crowds(Vector3 at, float radius, Building a, Building b)
            {
                // b may be null, in which case only a's stack is exempt. Buildings are grouped by
                // ground tier so a whole stack is exempt or tested as one.
                Building ra = RootTier(a), rb = b == null ? null : RootTier(b);
                foreach (var o in _plan.Buildings)
                {
                    if (o.IsPseudo) continue;
                    var root = RootTier(o);
                    if (root == ra || root == rb) continue;
                    float dx = Mathf.Max(0f, Mathf.Max(o.X0 - at.x, at.x - o.X1));
                    float dy = Mathf.Max(0f, Mathf.Max(o.BaseY - at.y, at.y - o.TopY));
                    float dz = Mathf.Max(0f, Mathf.Max(o.Z0 - at.z, at.z - o.Z1));
                    // The distance is from the point to the building's 3D box, and it is 0 inside
                    // the box.
                    if (dx * dx + dy * dy + dz * dz < radius * radius) return false;
                }
                foreach (var t in _lay.Ivy)
                    if (Vector3.Distance(t.Anchor + t.Dir * t.Length * 0.25f, at) < radius) return false;
                return true;
            }

            /// <summary>
            /// One run of the inside lining of face <paramref name="f"/> between <paramref name="a0"/> and
            /// <paramref name="a1"/> along it: a plaster panel on the wall's inner side over each solid interval of
            /// <paramref name="segs"/>, cut to the storey between <paramref name="y"/> and <paramref name="ceil"/>.
            /// The wall is the zone's edge on that face, half a metre thick (as FaceBoxA builds it).
            /// </summary>
            private static void Run(float a0, float a1, List<Seg> segs, ref float y, ref float ceil, ref Piece p,
                ref Rect zone, ref Vector3 inward, int f)
            {
                // Faces are numbered 0 at zone yMin, 1 at xMax, 2 at yMax and 3 at xMin, matching
                // OnFacade. Runs shorter than 0.05 are dropped.
                if (a1 - a0 < 0.05f) return;
                float plane = f == 0 ? zone.yMin : f == 2 ? zone.yMax : f == 1 ? zone.xMax : zone.xMin;
                Vector3 inset = inward * 0.51f;
                // On even faces, a is x; on odd faces, a is z. The 0.51 inset puts the panel just
                // inside a 0.5 wall.
                Vector3 Q(float a, float h) => (f % 2 == 0 ? new Vector3(a, h, plane) : new Vector3(plane, h, a)) + inset;
                foreach (Seg s in segs)
                {
                    // Each solid interval is clipped to the storey, and a slice thinner than 0.05
                    // is skipped.
                    float lo = Mathf.Max(s.Y0, y), hi = Mathf.Min(s.Y1, ceil);
                    if (hi - lo < 0.05f) continue;
                    p.Quad(Q(a0, lo), Q(a1, lo), Q(a1, hi), Q(a0, hi), inward, Surface.Plaster, false);
                }
            }

            /// <summary>
            /// How far in z a jetty rooted at <paramref name="at"/> may reach: the port's water limit, or short of
            /// the dock when the dock lies ahead in its lane.
            /// </summary>
            private static float DockLimit(PortPlan plan, Vector2 at)
            {
                Rect dock = plan.Dock;
                // The dock only limits the jetty when the root's x is within the dock's x span
                // widened by 2 and the dock starts beyond the root in z. For example, a dock
                // starting at z 50 with a water limit of 60 gives 48.
                if (at.x > dock.xMin - 2f && at.x < dock.xMax + 2f && dock.yMin > at.y)
                    return Mathf.Min(plan.WaterLimit, dock.yMin - 2f);
                return plan.WaterLimit;
            }

            /// <summary>
            /// How good a root is for a jetty: the open water straight out along <paramref name="normal"/>, in metres
            /// (up to 20), before the line meets the dock limit, the rock in front, the dock or anything taken
            /// (bar what the root itself stands on).
            /// </summary>
            private float DeckRate(PortPlan plan, Vector2 at, Vector2 normal)
            {
                // The walk steps 0.5 at a time up to 20 and stops at the first blocked sample. The
                // result is the last clear distance, so it is 0 when the very first step is
                // blocked.
                float limit = DockLimit(plan, at);
                var own = new Rect(at.x - 0.5f, at.y - 0.5f, 1f, 1f);
                // Solids that overlap the 1 by 1 cell round the root are ignored, so the one the
                // root stands on does not block its own line.
                var others = plan.Solids.Where(o => !o.Area.Overlaps(own)).ToList();
                float free = 0f;
                for (float s = 0.5f; s <= 20f; s += 0.5f)
                {
                    Vector2 q = at + normal * s;
                    var r = new Rect(q.x - 0.25f, q.y - 0.25f, 0.5f, 0.5f);
                    float rock = DeckZ(q.x);
                    // A sample is blocked past the limit, or within 0.5 in front of the rock line
                    // (unless DeckZ gives negative infinity there). It is also blocked within 1 of
                    // the dock, or when it overlaps any other solid.
                    if (q.y > limit || (!float.IsNegativeInfinity(rock) && q.y < rock + 0.5f)
                        || Graph.RectGap(r, plan.Dock) < 1f || others.Any(o => o.Area.Overlaps(r)))
                        break;
                    free = s;
                }
                return free;
            }

            /// <summary>
            /// How far the inner side of the zone's wall on <paramref name="face"/> stands in from the zone's edge:
            /// a facade wall is half a metre thick, a room wall (RoomWalls) straddles the edge 0.15 either side.
            /// </summary>
            private static float WallInset(Building b, int floor, Rect zone, int face)
            {
                return OnFacade(b, zone, face) ? 0.5f : 0.15f;
            }

            /// <summary>
            /// Whether <paramref name="opening"/> is a door into the zone on this floor: a door of the building on
            /// the floor, in a facade wall of the zone and within its span.
            /// </summary>
            private static bool IsDoor(Building b, int floor, Rect zone, Vector3Int opening)
            {
                // An opening packs face in x, bay in y and floor in z.
                if (opening.z != floor || !b.Doors.Contains(opening) || !OnFacade(b, zone, opening.x)) return false;
                float c = b.BayCenter(opening.x, opening.y);
                // Even faces run along x, so the bay centre is tested against the zone's x span;
                // odd faces use its z span.
                return opening.x % 2 == 0 ? c > zone.xMin && c < zone.xMax : c > zone.yMin && c < zone.yMax;
            }

            /// <summary>
            /// Whether the zone's wall on <paramref name="face"/> is busy on this floor: a facade wall with an
            /// opening or a niche in it within the zone's span.
            /// </summary>
            private static bool IsBusyFace(Building b, int floor, Rect zone, int face)
            {
                if (!OnFacade(b, zone, face)) return false;
                // lo and hi are the zone's span along the face, using the same face parity as
                // IsDoor.
                float lo = face % 2 == 0 ? zone.xMin : zone.yMin, hi = face % 2 == 0 ? zone.xMax : zone.yMax;
                foreach (var o in b.Openings)
                {
                    if (o.z != floor || o.x != face) continue;
                    float c = b.BayCenter(face, o.y);
                    if (c > lo && c < hi) return true;
                }
                // Niches on this floor and face make the face busy wherever they lie along it,
                // with no span test.
                return b.Niches.Any(n => n.Floor == floor && n.Face == face);
            }

            /// <summary>
            /// A zone edge counts as facade when it lies within 0.01 of, or beyond, the building's
            /// matching edge.
            /// </summary>
            private static bool OnFacade(Building b, Rect zone, int face) =>
                face == 0 ? zone.yMin <= b.Z0 + 0.01f : face == 2 ? zone.yMax >= b.Z1 - 0.01f
                : face == 1 ? zone.xMax >= b.X1 - 0.01f : zone.xMin <= b.X0 + 0.01f;
        }
    }
}
