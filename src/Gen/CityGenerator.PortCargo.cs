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
        /// A quay crane: a plinth and mast at the foot, a cab and step on a slewing ring, and a luffed lattice boom
        /// with a hook hanging from its tip on a cable.
        /// </summary>
        private void PortCrane(PortPlan plan, Rng rng)
        {
            Rect dock = plan.Dock;
            for (var attempt = 0; attempt < 20; attempt++)
            {
                QuayRun run = plan.Runs[rng.Range(0, plan.Runs.Count)];
                if (run.Length < 7f) continue;
                var s = rng.Range(3f, run.Length - 3f);
                if (!QuayRun.Open(run.Taken, s - 2.9f, s + 2.9f)) continue;
                Vector2 foot = run.At(s, -2.6f);
                // Not right beside the dock.
                if (Mathf.Abs(foot.x - dock.center.x) < 12f) continue;
                Vector2[] shadow = run.Quad(s - 2.8f, s + 2.8f, -5.4f, 3f - 2.8f);          // the foot, drawn landward, for the view check
                if (!InFront(shadow, run.ShownZ, HouseT)) continue;
                var el = rng.Range(55f, 70f);                                      // boom luff: how steeply it reaches
                var jib = rng.Range(10f, 13f);                                     // boom length
                // Slewed away from the dock.
                var slew = run.Yaw + Mathf.Sign(foot.x - dock.center.x) * rng.Range(15f, 50f);
                var baseY = plan.Top + run.Lift;                                    // the deck the foot stands on
                float reach = 1f + jib * Mathf.Cos(el * Mathf.Deg2Rad);            // the boom's beam from the slewing ring, luffed
                Vector2 tip = foot + Heading(slew) * reach;                        // where the boom's tip lies over the ground
                if (tip.y < ShoreZ(tip.x) + 1) continue;                          // keep the tip over land
                var boomY = baseY + 5.75f + 1 + jib * Mathf.Sin(el * Mathf.Deg2Rad); // height of the boom's tip, with a margin
                var b = new[]
                {
                    new Vector2(Mathf.Min(foot.x - 2.8f, tip.x - Sink), Mathf.Min((foot.y - 2.8f), tip.y - Sink)), new Vector2(Mathf.Max(foot.x + 2.8f, tip.x + Sink), Mathf.Min((foot.y - 2.8f), tip.y - Sink)), new Vector2(Mathf.Max(foot.x + 2.8f, tip.x + Sink), Mathf.Max((foot.y + 2.8f), tip.y + Sink)), new Vector2(Mathf.Min(foot.x - 2.8f, tip.x - Sink), Mathf.Max((foot.y + 2.8f), tip.y + Sink))
                };                          // the box around the foot and the tip
                if (!Fits(plan, b, boomY + HouseT, plan.WaterLimit, 2f)) continue;
                Take(plan, b, boomY + HouseT, "crane", null, onQuay: true);
                run.Taken.Add(new Vector2(s - 2.9f, s + 2.9f));                    // claim the foot's stretch of the run
                plan.Parts.Add(p => HarbourCrane(p, plan, new Vector3(foot.x, baseY, foot.y), slew, el, jib, rng));
                return;
            }
        }

        private void HarbourCrane(Piece p, PortPlan plan, Vector3 foot, float slew, float el, float jib, Rng rng)
        {
            p.Tint = Rust;
            // Plinth on the deck.
            p.Prism(foot, 1.05f, 0.5f, 8, Surface.Concrete);
            // Mast and slewing ring.
            p.Prism(foot + Vector3.up * 0.5f, 0.55f, 5f, 8, Surface.Metal);
            p.Prism(foot + Vector3.up * 5.5f, 0.85f, 0.25f, 10, Surface.Metal);
            var f = new Geo.Frame(foot + Vector3.up * 5.75f, Quaternion.Euler(0, slew, 0));
            // The cab, with its step.
            f.Box(p, -1f, 0f, -1.5f, 1f, 2.2f, 1.1f, Surface.SignYellow);
            f.Box(p, -0.95f, 0.25f, -2.6f, 0.95f, 1.5f, -1.5f, Surface.Concrete);
            f.Pane(p, -0.8f, 1f, 0.8f, 1.95f, 1.13f, Surface.Window);
            // The boom: two members hinged at the slewing ring, a third from the sheave, and a cross-bracing web tying
            // them so it reads as a lattice rather than a pair of poles.
            float phi = el * Mathf.Deg2Rad;
            var up = f.D(0, Mathf.Sin(phi), Mathf.Cos(phi));
            var seaward = f.D(0, Mathf.Cos(phi), -Mathf.Sin(phi));
            Vector3 heel = f.P(-0.45f, 1, 1), toe = f.P(0.45f, 1, 1);
            Vector3 sheave = f.P(0, 1, 1) + seaward * 0.75f, tip = f.P(0, 1, 1) + up * jib;
            p.Tube(heel, tip, 0.12f, 6, Surface.Metal);
            p.Tube(toe, tip, 0.12f, 6, Surface.Metal);
            p.Tube(sheave, tip + seaward * 0.1f, 0.09f, 6, Surface.Metal, false);
            var bays = Mathf.RoundToInt(jib / 1.3f);                               // bays of about 1.3 m along the boom
            for (var i = 0; i < bays; i++)
            {
                var u0 = i / (float)bays;
                var u1 = (i + 1f) / bays;
                Vector3 vert = Vector3.Lerp(sheave, tip, (u0 + u1) * 0.5f);
                p.Tube(Vector3.Lerp(heel, tip, u0), vert, 0.04f, 4, Surface.Metal, false);
                p.Tube(Vector3.Lerp(toe, tip, u0), vert, 0.04f, 4, Surface.Metal, false);
                p.Tube(Vector3.Lerp(heel, tip, u1), vert, 0.04f, 4, Surface.Metal, false);
                p.Tube(Vector3.Lerp(toe, tip, u1), vert, 0.04f, 4, Surface.Metal, false);
            }

            // The hook hangs 5 to 9 m below the tip, but never lower than 2.5 m over the quay.
            var top = new Vector3(tip.x + rng.Range(-0.3f, 0.3f), Mathf.Max(plan.Top + 2.5f, tip.y - rng.Range(5f, 9f)), tip.z + rng.Range(-0.3f, 0.3f));
            p.Tube(tip, top, 0.03f, 4, Surface.Steel, false); // cable
            p.MinMax(top + new Vector3(-0.22f, -0.55f, -0.14f), top + new Vector3(0.22f, 0, 0.14f), Surface.Steel, false, true); // the block
            p.Tube(top + Vector3.down * 0.55f, top + new Vector3(0.12f, -0.95f, 0), 0.05f, 4, Surface.Steel, false); // a hook

            p.Tint = Piece.White;
        }

        /// <summary>A shipping container: a painted box with ridged long sides and bars on one end.</summary>
        private static void QuayContainer(Piece p, Vector3 bottom, float yaw, Surface paint)
        {
            var f = new Geo.Frame(bottom, Yaw(yaw));
            p.Tint = Rust;
            f.Box(p, -4.35f, 0, -1.75f, 4.35f, 3.8f, 1.75f, paint);
            for (var x = -4.35f + 0.4f; x < 4.15f; x += 0.8f)                    // ridges standing proud of both long sides
                foreach (var side in new[] { -1f, 1 })
                    f.Box(p, x - 0.12f, 0.12f, side * 3.5f * 0.5f, x + 0.12f, 3.68f, side * 1.81f, paint, false);
            foreach (var x in new[] { -0.9f, -0.35f, 0.35f, 0.9f })              // bars on one end
                f.Box(p, 4.35f, 0.2f, x - 0.04f, 4.42f, HouseH, x + 0.04f, Surface.Steel, false);
            p.Tint = Piece.White;
        }

        /// <summary>A small stack of wooden crates, each turned a little and banded with slats.</summary>
        private static void CrateStack(Piece p, Vector3 at, float yaw, float size, int n, Rng rng)
        {
            var f = new Geo.Frame(at, Yaw(yaw));
            var h2 = size * rng.Range(0.85f, 1f);                                            // the first crate
            var h3 = size * rng.Range(0.75f, 0.9f);                                          // the second crate
            for (var i = 0; i < n; i++)
            {
                var h = i == 0 ? h2 : i == 1 ? h3 : size * 0.8f;
                var o = i == 0 ? f.P(-size * 0.55f, 0, 0) : i == 1 ? f.P(size * 0.6f, 0, rng.Range(-0.15f, 0.15f)) : f.P(h2 >= h3 ? -size * 0.4f : size * 0.45f, Mathf.Max(h2, h3), 0);
                var b2 = (byte)rng.Range(170, 240);
                p.Tint = new Color32(b2, (byte)(b2 - 10), (byte)(b2 - 30), 255);
                var r = f.R * Quaternion.Euler(0, rng.Range(-12f, 12f), 0);             // each turned a few degrees off the stack
                p.Rotated(o + Vector3.up * h * 0.5f, Vector3.one * h, r, Surface.Wood);
                var g = new Geo.Frame(o, r);
                var half = h * 0.5f;
                foreach (var x in new[] { 0.12f * h, 0.5f * h, 0.88f * h })
                {
                    g.Box(p, -half - 0.025f, x - 0.05f, -half - 0.025f, half + 0.025f, x + 0.05f, -half, Surface.Wood, false);
                    g.Box(p, -half - 0.025f, x - 0.05f, half, half + 0.025f, x + 0.05f, half + 0.025f, Surface.Wood, false);
                }
            }

            p.Tint = Piece.White;
        }

        /// <summary>Two to four painted drums in rows of two, the last sometimes lying on its side.</summary>
        private static void Drums(Piece p, Geo.Frame f, Rng rng)
        {
            var n = rng.Range(2, 5);
            p.Tint = Rust;
            for (var i = 0; i < n; i++)
            {
                var col = rng.Pick(Surface.SignRed, Surface.SignBlue, Surface.Steel, Surface.SignYellow);
                var at = f.P(-0.4f + i % 2 * 0.8f + rng.Range(-0.08f, 0.08f), 0, i / 2 * 0.8f - 0.4f);
                if (i == n - 1 && n > 2 && rng.Chance(0.5f)) { var a = f.D(0.55f, 0, 0.2f); p.Tube(at + Vector3.up * 0.36f - a, at + Vector3.up * 0.36f + a, 0.36f, 10, col); continue; } // lying on its side
                p.Prism(at, 0.36f, 1.05f, 10, col);
                p.Prism(at + Vector3.up * 0.35f, 0.375f, 0.05f, 10, Surface.Metal, false, false); // the rim's proud of the wall by a lip's width
                p.Prism(at + Vector3.up * 0.7f, 0.375f, 0.05f, 10, Surface.Metal, false, false);
            }

            p.Tint = Piece.White;
        }

        /// <summary>A heap of fishing net with floats, over one solid footprint.</summary>
        private static void NetHeap(Piece p, Vector3 at, Rng rng, float scale = 1f)
        {
            for (var i = 0; i < 5; i++) // enough laps to read as a pile, not one lifted sheet
            {
                var o = at + new Vector3(rng.Range(-0.6f, 0.6f), 0.18f, rng.Range(-0.5f, 0.5f)) * scale;
                p.Rotated(o, new Vector3(rng.Range(0.8f, 1.3f), rng.Range(0.25f, 0.4f), rng.Range(0.6f, 1.1f)) * scale, Quaternion.Euler(rng.Range(-10f, 10f), rng.Range(0, 180f), rng.Range(-10f, 10f)), Surface.Grime, false);
                p.Prism(o + Vector3.up * 0.15f * scale, 0.11f, 0.15f, 6, rng.Chance(0.5f) ? Surface.SignRed : Surface.SignYellow, false); // a float
            }
            p.MinMax(at + new Vector3(-0.8f, 0f, -0.6f) * scale, at + new Vector3(0.8f, 0.35f, 0.6f) * scale, Surface.Grime, true, false); // one solid, undrawn footprint
        }

        /// <summary>A coil of rope on the deck.</summary>
        private static void RopeCoil(Piece p, Vector3 at)
        {
            p.Prism(at, 0.38f, 0.14f, 12, Surface.Wood);
            p.Prism(at + Vector3.up * 0.14f, HouseT, 0.06f, 12, Surface.Wood, false);
            p.Prism(at + Vector3.up * 0.15f, 0.13f, 0.06f, 8, Surface.Grime, false); // the coil
        }

        /// <summary>Adds the harbour overview, and a view along the first jetty if there is one.</summary>
        private void PortViews(PortPlan plan)
        {
            List<Vector2> centres = plan.Solids.Where(s => s.What != "bollard" && s.What != "lamp post").Select(s => s.Area.center).ToList();
            if (centres.Count == 0) return;
            var focus = new Vector2(centres.Average(v => v.x), centres.Average(v => v.y));
            if (!float.IsNaN(plan.House.x)) focus = Vector2.Lerp(focus, new Vector2(plan.House.x, plan.House.z), 0.5f);
            var look = new Vector3(focus.x, plan.DeckY + QuayBand, focus.y);
            Vector3 back = new Vector3(0.35f, 0.55f, 1f).normalized;
            plan.Views.Insert(0, ("harbour", look + back * Mathf.Max(10f, FreeAhead(look + back, back, 30f)), look));

            Deck jetty = plan.Decks.FirstOrDefault(d => d.Kind == DeckKind.Jetty);
            if (jetty != null)
            {
                Vector2 mid = jetty.At(jetty.Length * 0.5f, 0f);
                var at = new Vector3(mid.x, jetty.Y, mid.y);
                Vector3 away = (new Vector3(jetty.Side.x, 0f, jetty.Side.y) + new Vector3(jetty.Dir.x, 0f, jetty.Dir.y) * HouseT + Vector3.up * 0.45f).normalized;
                plan.Views.Insert(1, ("harbour_jetty", at + away * Mathf.Max(7f, FreeAhead(at + away, away, 14f)), at));
            }
        }
    }
}
