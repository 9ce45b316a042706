/*
 * Declares the data shapes and word tables that the city generator's Geo code shares: word and
 * colour tables for signs and paint, plain records for solids, hulls, facade looks, roof areas and
 * quay columns, and the port layout types. PortPlan collects a port's quay runs, decks, claimed
 * solids and deferred drawing actions in lists that later steps fill and read. QuayRun and Deck
 * each describe a straight strip by an origin and a direction, and map along and across offsets to
 * 2D points. Frame lifts such placements into 3D and emits boxes and panes onto a Piece in its own
 * rotated coordinates.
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
        private sealed partial class Geo
        {
            /// <summary>
            /// DeckProps gives Walk decks lamp posts and rope coils, gives other non-platform decks
            /// tip props, and skips Platform decks entirely.
            /// </summary>
            private enum DeckKind { Walk, Jetty, Platform }

            /// <summary>
            /// A footprint record with a corner quad, a Rect area, a top height, a label and an
            /// owner; it has no logic, and its fields start unset.
            /// </summary>
            private sealed class Solid { public Vector2[] Quad; public Rect Area; public float Top; public string What; public object Owner; public bool OnQuay; }

            /// <summary>
            /// Pose and size of a boat; QuayProps sets Roll near 180 to lay a hull keel up.
            /// </summary>
            private struct Hull { public Vector3 At; public float Yaw, Pitch, Roll, Length, Beam, Depth; public bool Cabin; public Surface Paint; }

            private static readonly string[] ShopWords = { "CAFE", "DELI", "BAR", "BOOKS", "PHARMACY", "BAKERY", "HOTEL", "DINER", "MARKET", "TAXI", "BANK", "PIZZA" };
            private static readonly Surface[] SignColours = { Surface.SignRed, Surface.SignBlue, Surface.SignYellow, Surface.Paint };
            /// <summary>
            /// Fixed, fully opaque tints; HarbourHouse uses Rust for the flag pole's base and
            /// shaft.
            /// </summary>
            private static readonly Color32 Lawn = new Color32(105, 150, 62, 255), Soil = new Color32(92, 68, 50, 255), Rust = new Color32(222, 160, 124, 255), Weathered = new Color32(200, 196, 182, 255);
            /// <summary>
            /// Paint is listed twice among these six entries.
            /// </summary>
            private static readonly Surface[] HullPaints = { Surface.SignRed, Surface.SignBlue, Surface.Paint, Surface.Paint, Surface.SignYellow, Surface.Steel };

            /// <summary>
            /// Groups one building's facade options; the fields start at 0, false or null until
            /// they are set.
            /// </summary>
            private sealed class Look
            {
                public int PilasterEvery, BeltEvery;
                public bool Shopfront;
                public Surface Fascia;
                public string ShopWord;
                public bool DripBand, Ivy;
            }

            private static readonly string[] LandmarkNames = {
                "BING BONG BANK", "SCOUT TOWER", "PEAK PLAZA", "SUMMIT HOTEL", "ASCENT TRUST",
                "GRANOLA CORP", "CAMPFIRE RADIO", "LANTERN BANK", "COCONUT TOWER", "BADGE CENTER",
                "ROPE WORKS", "SCOUTMASTER HQ", "MARSHMALLOW INN", "BEACON HOUSE" };

            private static readonly string[] RoofWords = { "HOTEL", "BANK", "PLAZA", "TOWER", "MOTEL", "OFFICE", "SCOUT", "PEAK", "BING BONG", "CINEMA", "RADIO", "NEWS", "TRUST", "METRO", "PARKING", "INSURANCE" };
            private static readonly string[] Hauliers = { "CARGO", "EXPRESS", "FRESH", "LOGISTIK", "FRACHT", "POST", "MILCH", "MOVERS" };
            private static readonly string[] Ads = { "COLA", "MOTEL", "SALE", "TAXI", "HOTEL", "PIZZA", "BANK", "OPEN", "DINER", "FUEL", "SODA", "CAFE" };

            /// <summary>
            /// A vertical span from Y0 to Y1.
            /// </summary>
            private struct Seg { public float Y0, Y1; }
            /// <summary>
            /// Why starts empty rather than null. The list fields are readonly and are created with
            /// the plan, so callers add to them but never replace them. Parts holds drawing actions
            /// that run later against a Piece, and Probes and Views store labelled points and
            /// segments.
            /// </summary>
            private sealed class PortPlan
            {
                public Rect Dock;
                /// <summary>
                /// QuaySpot passes ZLimit to Fits for quay props, and DeckProps passes WaterLimit
                /// for deck props. Top is the quay surface that quay props stand on.
                /// </summary>
                public float ZLimit, WaterLimit, Top, DeckY;
                public string Why = "";
                public readonly List<QuayRun> Runs = new List<QuayRun>();
                public readonly List<Deck> Decks = new List<Deck>();
                public readonly List<Solid> Solids = new List<Solid>();
                public readonly List<Action<Piece>> Parts = new List<Action<Piece>>();
                public readonly List<DecorSpot> Decor = new List<DecorSpot>();
                public readonly List<(string where, Vector3 at)> Probes = new List<(string, Vector3)>();
                public readonly List<(string why, Vector3 from, Vector3 to)> Views = new List<(string, Vector3, Vector3)>();
                /// <summary>
                /// House starts with a NaN x, which compares unequal to every number, including
                /// itself.
                /// </summary>
                public Vector3 House = new Vector3(float.NaN, 0, 0);
            }

            /// <summary>
            /// A straight quay edge from A to B, with an Index that alternates its small offsets.
            /// </summary>
            private sealed class QuayRun
            {
                public Vector2 A, B;
                public float Depth;
                public int Index;

                /// <summary>
                /// U is the unit direction and N is U turned 90° counter-clockwise, so U (1,0)
                /// gives N (0,1). At(s,o) is A plus s along U plus o along N, so the negative o
                /// that quay props use lies on the side opposite N.
                /// </summary>
                public Vector2 U => (B - A).normalized;
                public Vector2 N => new Vector2(-U.y, U.x);
                public float Length => Vector2.Distance(A, B);

                /// <summary>
                /// Lift and Back are zero for an even Index and 0.025 and 0.015 for an odd one, so
                /// neighbouring runs differ slightly.
                /// </summary>
                public float Lift => (Index & 1) * 0.025f;
                public float Back => (Index & 1) * 0.015f;
                public float Yaw => YawOf(N);

                public Frame Frame => new Frame(A, Yaw);
                public Vector2 At(float s, float o) => A + U * s + N * o;
                public Vector2[] Quad(float s0, float s1, float z0, float z1) => Corners(A, N, s0, s1, z0, z1);

                /// <summary>
                /// QuaySpot records claimed (start, end) spans along the run in Taken, and ShownZ
                /// reads (x, y) samples from Shown.
                /// </summary>
                public readonly List<Vector2> Shown = new List<Vector2>();
                public readonly List<Vector2> Taken = new List<Vector2>();
                public readonly List<Vector2> Front = new List<Vector2>();

                /// <summary>
                /// Returns the largest y among Shown samples lying within 2.01 of x. If none is
                /// that close, it returns the y of the nearest sample, and with no samples at all
                /// it returns negative infinity. For example, with samples (0,1), (3,4) and (10,2),
                /// x 1 reaches the first two and gives 4, while x 7 reaches none and falls back to
                /// the nearest sample, (10,2), giving 2.
                /// </summary>
                public float ShownZ(float x)
                {
                    float lo = float.NegativeInfinity, near = float.MaxValue, d0 = float.NegativeInfinity;
                    foreach (Vector2 t in Shown)
                    {
                        if (Mathf.Abs(t.x - x) <= 2.01f) lo = Mathf.Max(lo, t.y);
                        if (Mathf.Abs(t.x - x) < near) { near = Mathf.Abs(t.x - x); d0 = t.y; }
                    }
                    return lo > float.NegativeInfinity ? lo : d0;
                }

                /// <summary>True when the span from s0 to s1 overlaps none of the taken spans.</summary>
                public static bool Open(List<Vector2> taken, float s0, float s1)
                {
                    // The comparisons are strict, so spans that only touch count as open: taken
                    // (2,5) and asked (5,7) do not collide.
                    foreach (Vector2 t in taken) if (s1 > t.x && s0 < t.y) return false;
                    return true;
                }
            }

            /// <summary>
            /// A straight strip from Root along Dir, Length long and Width wide, at height Y. GapAt
            /// and SagAt are -1 when unset, and DeckProps tests their sign.
            /// </summary>
            private sealed class Deck
            {
                public DeckKind Kind;
                public Vector2 Root, Dir;
                public float Length, Width, Y, Lead, Skip, GapLen, SagAngle, GapAt = -1, SagAt = -1;
                public bool Davit;
                public string Sign;

                /// <summary>
                /// Side is Dir turned clockwise. Out is +1 when Side's y is zero or positive and -1
                /// otherwise, so Normal never has a negative y. For example, Dir (1,0) gives Side
                /// (0,-1), Out -1 and Normal (0,1).
                /// </summary>
                public Vector2 Side => new Vector2(Dir.y, -Dir.x);
                public float Out => Side.y >= 0 ? 1f : -1f;
                public Vector2 Normal => Side * Out;
                public Vector2 At(float s, float x) => Root + Dir * s + Side * x;
                /// <summary>
                /// Covers the full width plus pad on each side across Dir, and from `from` to `to`
                /// along it.
                /// </summary>
                public Vector2[] Quad(float pad, float from, float to) { return Corners(Root, Dir, -Width / 2 - pad, Width / 2 + pad, from, to); }
            }

            /// <summary>
            /// A fixed origin and rotation used to place local geometry.
            /// </summary>
            private readonly struct Frame
            {
                public readonly Vector3 O;
                public readonly Quaternion R;

                /// <summary>
                /// The 2D constructor maps a plan point (x, y) to the world point (x, 0, y).
                /// </summary>
                public Frame(Vector2 o, float yaw) : this(new Vector3(o.x, 0, o.y), Yaw(yaw)) { }
                public Frame(Vector3 o, float yaw) : this(o, Yaw(yaw)) { }
                public Frame(Vector3 o, Quaternion r) { O = o; R = r; }

                /// <summary>
                /// P rotates a local point and then offsets it by O; D only rotates, for directions
                /// and normals.
                /// </summary>
                public Vector3 P(float x, float y, float z) { return O + R * new Vector3(x, y, z); }
                public Vector3 D(float x, float y, float z) { return R * new Vector3(x, y, z); }
                public void Box(Piece p, float x0, float y0, float z0, float x1, float y1, float z1, Surface s, bool solid = true, bool cap = true)
                {
                    // Accepts two opposite corners in either order and draws one rotated box
                    // centred between them. It draws nothing when any side is under 0.005, which
                    // also drops the zero-width steps of a gable.
                    Vector3 e = new Vector3(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0), Mathf.Abs(z1 - z0));
                    if (e.x < 0.005f || e.y < 0.005f || e.z < 0.005f) return;
                    p.Rotated(P((x0 + x1) / 2, (y0 + y1) / 2, (z0 + z1) / 2), e, R, s, solid, cap);
                }
                /// <summary>
                /// Pane lies in the local plane z and SidePane in the plane x; back flips the
                /// normal to the negative axis. Both pass false as Quad's last argument.
                /// </summary>
                public void Pane(Piece p, float x0, float y0, float x1, float y1, float z, Surface s, bool back = false) { p.Quad(P(x0, y0, z), P(x1, y0, z), P(x1, y1, z), P(x0, y1, z), D(0, 0, back ? -1 : 1), s, false); }
                public void SidePane(Piece p, float z0, float y0, float z1, float y1, float x, Surface s, bool back = false) { p.Quad(P(x, y0, z0), P(x, y0, z1), P(x, y1, z1), P(x, y1, z0), D(back ? -1 : 1, 0, 0), s, false); }
            }

            /// <summary>
            /// The roof of building B at height Y, with Inner as a Rect and two rectangle lists,
            /// Used and Tall, that start empty.
            /// </summary>
            private sealed class RoofArea
            {
                public Building B;
                public float Y;
                public Rect Inner;
                public readonly List<Rect> Used = new List<Rect>(), Tall = new List<Rect>();
            }

            /// <summary>
            /// A quay column: an Ok flag with an x position, a Lo..Hi range and Back and Shown
            /// values.
            /// </summary>
            private struct QuayCol { public bool Ok; public float X, Lo, Hi, Back, Shown; }
        }
    }
}
