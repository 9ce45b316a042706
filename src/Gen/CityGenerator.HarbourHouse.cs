/*
 * Builds the harbourmaster's house and places the props of a port's quay and decks. HarbourHouse
 * draws the whole house in one frame whose origin sits at the middle of the water wall's outer
 * face, with x across the front, y up and z running back to the street at -depth; HouseWall and
 * HouseWindow cut and fill its openings. QuaySpot picks and claims free footprints on the quay
 * runs. QuayProps and DeckProps use it, or Fits and Take directly, to reserve space at once and
 * queue drawing lambdas on plan.Parts, so all claims are made before any of that geometry exists.
 * Several lambdas draw from rng when they run, so their random results depend on when Parts
 * execute.
 */
#nullable disable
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
        // ==================== Harbour: the harbourmaster's house and the props of quay and decks ====================

        private void HarbourHouse(Piece p, Frame f, bool doorLeft, Rng rng)
        {
            // hw is the half width, so the house spans x from -3.3 to 3.3; the floor box below
            // runs under y 0, leaving its top as the floor.
            float hw = 3.3f;
            float depth = HouseD;
            float height = HouseH;
            float T = HouseT;
            // doorSign is +1 when the door is at the -x end and -1 otherwise; the shelf, cabinet,
            // flag pole, wall panes, wheel and ivy are mirrored with it.
            float doorSign = doorLeft ? 1f : -1f;
            // Plaster appears twice among the four entries.
            Surface paint = rng.Pick(Surface.Plaster, Surface.Plaster, Surface.Brick, Surface.Stone);

            // Sun-washed render, the one warm colour in a cool port.
            p.Tint = new Color32(0xEC, 0xE4, 0xD6, 0xFF);
            f.Box(p, -hw, -0.6f, -depth, hw, 0f, 0f, Surface.Carpet, solid: true, cap: true);
            // With doorLeft, doorX is -2.4 and winX is 0.8; otherwise doorX is 0.9 and winX is
            // -2.3, so the door and the window bay swap ends of the water wall. Both openings are
            // QuayBand wide from these x values.
            float doorX = doorLeft ? -hw + 0.9f : hw - 2.4f;
            float winX = doorLeft ? hw - 2.5f : -hw + 1f;

            // The water-facing wall: the door opening and one window bay.
            List<Vector4> wQ =
            [
                new Vector4(doorX, doorX + QuayBand, 0f, 3f),
                new Vector4(winX, winX + QuayBand, 1.25f, 2.45f),
            ];
            // Each hole is (along start, along end, bottom, top). The door runs from the floor up
            // to 3; the window bay and the street window run from 1.25 to 2.45, the same heights
            // HouseWindow glazes.
            List<Vector4> wN = [new Vector4(-0.75f, 0.75f, 1.25f, 2.45f)];
            // Despite its name, wDoor is a window, Sink either side of the side wall's middle at
            // -depth/2. It is cut only into the side wall at the door's end.
            List<Vector4> wDoor = [new Vector4(-depth * 0.5f - Sink, -depth * 0.5f + Sink, 1.25f, 2.45f)];
            // The water and street walls span the full width, -hw..hw, at z -T..0 and
            // -depth..-depth+T. The side walls take z from -depth+T to -T, so they fit between
            // those two walls without overlapping them at the corners.
            HouseWall(
                p,
                f,
                true,
                -T,
                0f,
                -hw,
                hw,
                height,
                wQ,
                paint
            ); // water: door + window bay
            HouseWall(p, f, true, -depth, -depth + T, -hw, hw, height, wN, paint); // street
            HouseWall(
                p,
                f,
                false,
                -hw,
                -hw + T,
                -depth + T,
                -T,
                height,
                doorLeft ? wDoor : [],
                paint
            ); // sides
            HouseWall(
                p,
                f,
                false,
                hw - T,
                hw,
                -depth + T,
                -T,
                height,
                doorLeft ? [] : wDoor,
                paint
            );

            // Mullioned windows that glow from inside.
            p.Tint = Piece.White;
            // Each window gets its outer face first, so its frame and sill land outside the house:
            // 0 for the water wall, -depth for the street wall and ±hw for the side walls.
            HouseWindow(p, f, true, 0f, -T, winX, winX + QuayBand); // water bay
            HouseWindow(p, f, true, -depth + T, -depth, -0.75f, 0.75f); // street window
            if (doorLeft)
            {
                HouseWindow(p, f, false, -hw, -hw + T, -depth * 0.5f - Sink, -depth * 0.5f + Sink);
            }
            else
            {
                HouseWindow(p, f, false, hw, hw - T, -depth * 0.5f - Sink, -depth * 0.5f + Sink);
            }

            // Door frame, outside and inside.
            foreach (float sy in new[] { 0.04f, -T - 0.04f })
            {
                f.Box(
                    p,
                    doorX - 0.1f,
                    0f,
                    sy - 0.04f,
                    doorX,
                    3.1f,
                    sy + 0.04f,
                    Surface.Wood
                );
                f.Box(
                    p,
                    doorX + QuayBand,
                    0f,
                    sy - 0.04f,
                    doorX + PortStoneClearance,
                    3.1f,
                    sy + 0.04f,
                    Surface.Wood
                );
                f.Box(
                    p,
                    doorX - 0.1f,
                    3f,
                    sy - 0.04f,
                    doorX + PortStoneClearance,
                    3.1f,
                    sy + 0.04f,
                    Surface.Wood
                );
            }

            // The open door leaf and its steel handle.
            float hatch = doorLeft ? doorX + 0.05f : doorX + 1.45f;
            float hatchFace = doorLeft ? hatch + 0.02f : hatch - 0.09f;
            f.Box(
                p,
                hatchFace,
                0.02f,
                -T - 1.45f,
                hatchFace + 0.07f,
                2.95f,
                -T - 0.02f,
                Surface.Wood,
                solid: true,
                cap: true
            );
            // The handle sits on the leaf's +x face when the door is at the left and on its -x
            // face otherwise, at a height of 1.3 to 1.38.
            f.Box(
                p,
                hatchFace + (doorLeft ? 0.07f : -0.05f),
                1.3f,
                -T - 1.3f,
                hatchFace + (doorLeft ? 0.12f : 0f),
                1.38f,
                -T - VendLowBoost,
                Surface.Steel
            );

            // Gable ends on both side walls, filled in steps.
            float dy = (HouseRise / (depth * 0.5f)); // rise per z, so the roof meets the gable line
            float corner = 0.23f;
            // seaside is -1 and then +1, one pass for each side wall; x0 is that wall's outer face
            // and x1 its inner face.
            foreach (float seaside in new[] { -1f, 1f })
            {
                float x0 = seaside * hw;
                float x1 = seaside * (hw - T);
                p.Tint = new Color32(0xEC, 0xE4, 0xD6, 0xFF);
                // Two triangles close each gable from the wall top at both ends of the depth up to
                // the apex at -depth/2. The outer one faces away from the house and the inner one
                // faces into it.
                p.Tri(
                    f.P(x0, height, 0f),
                    f.P(x0, height, -depth),
                    f.P(x0, height + HouseRise, -depth * 0.5f),
                    f.D(seaside, 0f, 0f),
                    paint
                );
                p.Tri(
                    f.P(x1, height, 0f),
                    f.P(x1, height, -depth),
                    f.P(x1, height + HouseRise, -depth * 0.5f),
                    f.D(-seaside, 0f, 0f),
                    paint
                );
                p.Tint = Piece.White;
                // The steps fill the gable's thickness under the triangles. Step k spans heights
                // height+HouseRise·k/3 to height+HouseRise·(k+1)/3, with a z half-width of
                // (depth/2)(1-(k+1)/3): two thirds of the half depth for k 0, one third for k 1
                // and zero for k 2. Frame.Box skips that last one as too thin, so only two steps
                // appear.
                const int K = 3;
                for (int k = 0; k < K; k++)
                {
                    float https = height + (HouseRise * k) / K;
                    float https2 = height + (HouseRise * (k + 1)) / K;
                    float inset = ((depth * 0.5f) * (1f - ((k + 1f) / K)));
                    f.Box(
                        p,
                        Mathf.Min(x0, x1),
                        https,
                        -depth * 0.5f - inset,
                        Mathf.Max(x0, x1),
                        https2,
                        -depth * 0.5f + inset,
                        paint,
                        solid: true,
                        cap: false
                    );
                }
            }
            // The two roof slopes meeting at the ridge.
            Vector3 ridge = f.P(0f, height + corner + HouseRise, -depth * 0.5f);
            // Each sheet starts 0.45 beyond its wall and 0.45·dy lower, carrying the slope out
            // into an overhang. It ends 0.02 short of the ridge on its own side, so the two
            // sheets' ends do not coincide. The width of hw·2+0.7 matches the eaves boards' 0.35
            // overhang at each end.
            p.Beam(
                f.P(0f, height + corner - 0.45f * dy, 0.45f),
                ridge + f.D(0f, 0f, 0.02f),
                hw * 2f + 0.7f,
                0.2f,
                Surface.Roof
            );
            p.Beam(
                f.P(0f, height + corner - 0.45f * dy, -depth - 0.45f),
                ridge - f.D(0f, 0f, 0.02f),
                hw * 2f + 0.7f,
                0.2f,
                Surface.Roof
            );
            f.Box(
                p,
                -hw - 0.4f,
                height + corner + HouseRise - 0.08f,
                -depth * 0.5f - 0.22f,
                hw + 0.4f,
                height + corner + HouseRise + 0.12f,
                -depth * 0.5f + 0.22f,
                Surface.Steel,
                solid: true,
                cap: true
            ); // edging along the ridge

            // Eaves boards.
            f.Box(p, -hw - 0.35f, height - 0.1f, T, hw + 0.35f, height + 0.05f, 0.36f, Surface.Wood);
            // The rear board mirrors the front one across the house, running from -depth-0.36 to
            // -depth-T.
            f.Box(
                p,
                -hw - 0.35f,
                height - 0.1f,
                -depth - 0.36f,
                hw + 0.35f,
                height + 0.05f,
                -depth - T,
                Surface.Wood
            );

            // The office inside.
            float face = -hw + T;
            // Together with face, these are the room's inner faces: back and face for the right
            // and left walls, sideZ for the street wall and winZ for the water wall. The furniture
            // is laid out against them.
            float back = hw - T;
            float sideZ = -depth + T;
            float winZ = -T;

            // The desk under the window bay.
            float benchX = winX + 0.75f;
            // benchX centres the desk 0.75 into the window bay. The slab top sits at 1 to 1.08 and
            // reaches from 0.95 to 0.08 off the water wall's inner face, with a pedestal under its
            // +x end.
            f.Box(p, benchX - 0.95f, 1f, winZ - 0.95f, benchX + 0.95f, 1.08f, winZ - 0.08f, Surface.Wood, solid: true, cap: true);
            f.Box(p, benchX + 0.35f, 0f, winZ - 0.9f, benchX + 0.9f, 1f, winZ - 0.12f, Surface.Wood, solid: true, cap: true);
            // The single-value outer loop sets two legs under the desk's -x end, one near the wall
            // and one at the front.
            foreach (float bx in new[] { benchX - 0.88f })
            {
                foreach (float bz in new[] { winZ - 0.88f, winZ - 0.15f })
                {
                    f.Box(p, bx - 0.04f, 0f, bz - 0.04f, bx + 0.04f, 1f, bz + 0.04f, Surface.Wood, false, true);
                }
            }
            // A painted sheet and a small steel item lie on the desktop at its 1.08 surface.
            f.Box(
                p,
                benchX - Sink,
                1.08f,
                winZ - 0.7f,
                benchX - 0.1f,
                1.1f,
                winZ - 0.35f,
                Surface.Paint
            );
            f.Box(
                p,
                benchX + 0.2f,
                1.08f,
                winZ - 0.55f,
                benchX + 0.35f,
                1.3f,
                winZ - 0.4f,
                Surface.Steel
            );
            // The chair stands in front of the desk: a seat box up to 0.65 high and a thin back
            // rising to HouseRise at the seat's edge farthest from the wall.
            f.Box(p, benchX - T, 0f, winZ - 1.75f, benchX + 0.25f, 0.65f, winZ - VendLowBoost, Surface.Wood, solid: true, cap: true);
            f.Box(p, benchX - T, 0.65f, winZ - 1.75f, benchX + 0.25f, HouseRise, winZ - 1.67f, Surface.Wood, solid: true, cap: true);

            // The shelf unit against the street wall, filled with binders.
            float cardX = doorSign > 0f ? face + 0.05f : back - 2.05f;
            // The shelf unit is 2 wide and 0.55 deep from the street wall. cardX puts it 0.05 off
            // the left wall's inner face when doorSign is positive; otherwise cardR lands 0.05 off
            // the right wall's inner face.
            float cardR = cardX + 2f;
            f.Box(p, cardX, 0f, sideZ, cardX + 0.08f, 2.7f, sideZ + 0.55f, Surface.Wood, solid: true, cap: true);
            f.Box(p, cardR - 0.08f, 0f, sideZ, cardR, 2.7f, sideZ + 0.55f, Surface.Wood, solid: true, cap: true);
            // The boards' tops are at 0.15, 0.9, 1.65 and 2.4, 0.75 apart. Binders of at most 0.6
            // therefore stay clear of the next board's underside, 0.7 above.
            for (int s = 0; s < 4; s++)
            {
                float ba = 0.15f + s * 0.75f;
                f.Box(
                    p,
                    cardX + 0.08f,
                    ba - 0.05f,
                    sideZ,
                    cardR - 0.08f,
                    ba,
                    sideZ + 0.55f,
                    Surface.Wood,
                    solid: true,
                    cap: true
                );
                if (s == 3)
                {
                    continue; // the top board stays empty
                }
                // x advances by a random gap of 0.12 to T plus each binder's width, so binders
                // never overlap. The loop stops once x reaches cardR-0.25, and since a binder is
                // at most 0.14 wide it ends before cardR-0.11, short of the side board's inner
                // face at cardR-0.08.
                for (float x = cardX + 0.12f; x < cardR - 0.25f; x += rng.Range(0.12f, T))
                {
                    float wbd = rng.Range(0.07f, 0.14f);
                    float height2 = rng.Range(0.35f, 0.6f);
                    // A skipped slot still uses up the width and height draws, and it adds 0.2 on
                    // top of the loop's own step.
                    if (rng.Chance(0.2f))
                    {
                        x += 0.2f;
                        continue;
                    } // a blank between binders
                    f.Box(
                        p,
                        x,
                        ba,
                        sideZ + 0.08f,
                        x + wbd,
                        ba + height2,
                        sideZ + rng.Range(0.38f, 0.48f),
                        rng.Pick(Surface.SignRed, Surface.SignBlue, Surface.Paint, Surface.SignYellow, Surface.Wood)
                    );
                    x += wbd; // side by side, not overlapping
                }
            }

            // A steel cabinet beside the shelves, with three drawer handles.
            float backZ = doorSign > 0f ? cardR + 0.15f : cardX - 0.85f;
            // backZ is an x position. The 0.7-wide cabinet starts 0.15 past the shelf's right end
            // when doorSign is positive and ends 0.15 before its left end otherwise, so the gap is
            // the same on either side. Its front face is at sideZ+0.8.
            f.Box(
                p,
                backZ,
                0f,
                sideZ + 0.02f,
                backZ + 0.7f,
                VendLowBoost,
                sideZ + 0.8f,
                Surface.Steel,
                solid: true,
                cap: true
            );
            // The handles sit on that front face, starting at heights 0.25, 0.67 and 1.09.
            for (int i = 0; i < 3; i++)
            {
                f.Box(
                    p,
                    backZ + 0.1f,
                    0.25f + i * 0.42f,
                    sideZ + 0.8f,
                    backZ + 0.6f,
                    0.29f + i * 0.42f,
                    sideZ + 0.82f,
                    Surface.Metal
                );
            }
            // The flag pole standing in the room, up through the roof.
            Vector3 flagDir = f.P(doorSign * (back - 0.55f), 0f, -2.75f);
            // The pole stands 0.55 in from the inner face of the wall opposite the shelf, at z
            // -2.75. From its 1.05-high base it rises to 0.9 above height+HouseRise, above the top
            // of the ridge edging.
            p.Tint = Rust;
            p.Prism(flagDir, 0.36f, 1.05f, 10, Surface.Metal); // the mounting base
            p.Tube(flagDir + Vector3.up * 1.05f, f.P(doorSign * (back - 0.55f), height + HouseRise + 0.9f, -2.75f), 0.09f, 6, Surface.Metal);
            p.Tint = Piece.White;
            // Both panes hang on the inner face of the pole-side wall, 0.015 and 0.03 out from it,
            // with the smaller blue one in front. back flips their normal into the room when that
            // wall is at +x.
            f.SidePane(p, -2.1f, 1.4f, -0.6f, 2.5f, doorSign * (hw - T - 0.015f), Surface.Paint, doorSign > 0f);
            f.SidePane(p, -1.8f, PortStoneClearance, -1f, 2.2f, doorSign * (hw - T - 0.03f), Surface.SignBlue, doorSign > 0f);

            // Ship's wheel on the wall.
            Ring(
                p,
                f.P(doorSign * (back - VendLowBoost), 2.3f, sideZ + 0.06f),
                f.D(0f, 0f, 1f),
                0.42f,
                0.04f,
                Surface.Wood
            );
            // Eight spokes at 45° steps run from the centre to 0.55, past the 0.42 rim, so their
            // ends stick out beyond it.
            for (int k = 0; k < 8; k++)
            {
                float a = k * Mathf.PI / 4f;
                Vector3 ringC = f.P(doorSign * (back - VendLowBoost), 2.3f, sideZ + 0.06f);
                p.Tube(
                    ringC,
                    ringC
                    + f.D(Mathf.Cos(a), Mathf.Sin(a), 0f) * 0.55f,
                    0.03f,
                    4,
                    Surface.Wood
                );
            }
            // A rug on the floor.
            p.Quad(
                f.P(-doorSign * 0.2f - 1f, 0.013f, -1.6f),
                f.P(-doorSign * 0.2f + 1f, 0.013f, -1.6f),
                f.P(-doorSign * 0.2f + 1f, 0.013f, -3.4f),
                f.P(-doorSign * 0.2f - 1f, 0.013f, -3.4f),
                Vector3.up,
                Surface.SignRed
            );

            // A small pole with a cone hanging from the ridge.
            Vector3 pole = f.P(0f, height + HouseRise + 0.1f, -depth * 0.5f);
            // The rod hangs PortStoneClearance down from 0.1 above the ridge line at mid-depth,
            // and the cone sits 1.9 below that starting point.
            p.Tube(pole, pole + Vector3.down * PortStoneClearance, 0.02f, 4, Surface.Steel);
            p.Cone(pole + Vector3.down * 1.9f, T, T, 8, Surface.Steel);

            // The name plate over the door.
            float plateW = Letters.Width("HARBOUR MASTER", 0.05f);
            // plateW is the text's width at letter size 0.05. The plate adds 0.2 on each side, is
            // centred on x 0 and stands 0.05 proud of the water wall.
            f.Box(
                p,
                -plateW * 0.5f - 0.2f,
                3.12f,
                0f,
                plateW * 0.5f + 0.2f,
                3.55f,
                0.05f,
                Surface.SignBlue
            );
            // The text starts at the plate's +x end and runs toward -x, with y as up and +z as
            // facing, on the plate's front at z 0.05.
            Letters.Draw(
                p,
                f.P(plateW * 0.5f, 3.19f, 0.05f),
                f.D(-1f, 0f, 0f),
                Vector3.up,
                f.D(0f, 0f, 1f),
                "HARBOUR MASTER",
                0.05f,
                0.025f,
                Surface.Paint,
                rng,
                0.08f
            );
            // A wall lamp beside the door and a life ring between door and window.
            float reed = doorLeft ? doorX + 1.85f : doorX - 0.35f;
            // The lamp sits 1.85 past doorX when the door is at the left and 0.35 before it
            // otherwise, clear of the opening. A bracket reaches from the wall out to T, and the
            // glass box hangs 0.22 to 0.46 in front.
            f.Box(p, reed - 0.03f, 2.55f, 0f, reed + 0.03f, 2.6f, T, Surface.Metal);
            f.Box(p, reed - 0.12f, 2.2f, 0.22f, reed + 0.12f, 2.55f, 0.46f, Surface.Glass);
            // With the door at the left, the ring centres between the door's right edge and the
            // window's left edge; otherwise it centres between the window's right edge and the
            // door's left edge.
            float hcx = doorLeft ? (doorX + QuayBand + winX) * 0.5f : (winX + QuayBand + doorX) * 0.5f;
            Ring(p, f.P(hcx, 1.75f, 0.09f), f.D(0f, 0f, 1f), 0.36f, 0.08f, Surface.Paint, Surface.SignRed);

            // Grime streaks on the water wall, clear of the door and the window bay.
            for (int k = 0; k < 6; k++)
            {
                // There are six tries. A streak overlapping the door zone, doorX-0.15..doorX+1.65,
                // or the window zone, winX-0.1..winX+1.6, is dropped rather than retried, so fewer
                // than six may appear.
                float ds = rng.Range(-hw + 0.2f, hw - Sink);
                float dw = rng.Range(0.2f, 0.6f);
                if (ds + dw > doorX - 0.15f && ds < doorX + 1.65f) // the door stays clean
                {
                    continue;
                }
                if (ds + dw > winX - 0.1f && ds < winX + 1.6f) // the window bay stays clean
                {
                    continue;
                }
                f.Pane(p, ds, rng.Range(T, QuayBand), ds + dw, height - 0.05f, 0.015f, Surface.Grime);
            }
            // Grime along the base of every wall, broken by the door:
            f.Pane(p, -hw, 0f, doorX - 0.12f, 0.45f, 0.03f, Surface.Grime);
            // The water wall's strip is split on either side of the door zone. The street and side
            // strips face outward, with back flipping the normals of the street strip and the -x
            // strip.
            f.Pane(p, doorX + 1.62f, 0f, hw, 0.45f, 0.03f, Surface.Grime);
            f.Pane(p, -hw, 0f, hw, 0.45f, -depth - 0.03f, Surface.Grime, true);
            f.SidePane(p, -depth, 0f, 0f, 0.45f, hw + 0.03f, Surface.Grime, false);
            f.SidePane(p, -depth, 0f, 0f, 0.45f, -hw - 0.03f, Surface.Grime, true);
            // Ivy climbing one side wall at a seeded offset.
            float bayZ = rng.Range(-depth + 0.4f, -2.2f);
            // The ivy hangs 0.05 outside the outer face of the pole-side wall, with its normal
            // pointing away from the house. Its z start falls between -depth+0.4 and -2.2.
            f.SidePane(
                p,
                bayZ,
                rng.Range(0f, 0.8f),
                bayZ + rng.Range(VendLowBoost, VendFront),
                height + T,
                doorSign * (hw + 0.05f),
                Surface.Ivy,
                doorSign < 0f
            );
        }

        /// <summary>
        /// alongX says whether the wall runs along the frame's x, with its thickness c0..c1 in z,
        /// or along z, with its thickness in x. a0..a1 is its length and h its height.
        /// </summary>
        private static void HouseWall(
            Piece p,
            Frame f,
            bool alongX,
            float c0,
            float c1,
            float a0,
            float a1,
            float h,
            List<Vector4> holes,
            Surface s
        )
        {
            // Segment the wall along its length into solid bands and openings, solid again above each
            // opening. holes: x,y = along-axis span, z,w = height span.
            List<float> breaks = [a0, a1, .. holes.SelectMany(ho => new[] { ho.x, ho.y })];
            // Break points outside a0..a1 are dropped and duplicates are merged, so a hole
            // reaching past an end cuts only inside the wall.
            breaks = breaks.Where(c => c >= a0 && c <= a1).Distinct().OrderBy(c => c).ToList();
            // For the street wall, -3.3..3.3 with one hole at -0.75..0.75, the intervals are
            // [-3.3,-0.75], [-0.75,0.75] and [0.75,3.3]. Only the middle one lies inside the hole,
            // so it is built below 1.25 and above 2.45, while the other two are full height.
            for (int i = 0; i + 1 < breaks.Count; i++)
            {
                float A = breaks[i];
                float B = breaks[i + 1];
                if (B - A < 0.01f)
                {
                    continue;
                }
                List<Vector2> spans = [new(0, h)];
                foreach (Vector4 ho in holes)
                {
                    // A hole applies only when it covers the whole interval, within 1e-4. Since
                    // every hole edge inside the wall is a break point, each interval lies wholly
                    // inside or wholly outside each hole.
                    if (ho.x > A + 1e-4f || ho.y < B - 1e-4f)
                    {
                        continue;
                    }
                    Subtract(spans, ho.z, ho.w);
                }
                foreach (Vector2 sp in spans)
                {
                    if (sp.y - sp.x < 0.01f)
                    {
                        continue;
                    }

                    // alongX puts the interval on x and the thickness on z; otherwise the two axes
                    // swap.
                    if (alongX)
                    {
                        f.Box(p, A, sp.x, c0, B, sp.y, c1, s, solid: true, cap: true);
                    }
                    else
                    {
                        f.Box(p, c0, sp.x, A, c1, sp.y, B, s, solid: true, cap: true);
                    }
                }
            }
        }

        /// <summary>
        /// alongX works as in HouseWall. outer and inner are the wall's two faces, outer first, and
        /// a0..a1 is the window's span along the wall; the glass always spans heights 1.25 to 2.45.
        /// </summary>
        private static void HouseWindow(
            Piece p,
            Frame f,
            bool alongX,
            float outer,
            float inner,
            float a0,
            float a1
        )
        {
            // Mullioned glow-window: glass panes divided by a mullion and a transom, with a wooden frame
            // and a stone sill.
            float mid = (outer + inner) * 0.5f;
            // surd is the outer face pushed 0.03 outward, whichever way the wall faces. With outer
            // 0 and inner -T it is 0.03; with outer -depth and inner -depth+T it is -depth-0.03.
            float surd = outer + (Mathf.Sign(outer - inner) * 0.03f);
            float am = (a0 + a1) * 0.5f;
            const float b0 = 1.25f;
            const float b1 = 2.45f;
            // An uncapped glass box fills the opening through the whole wall thickness, and a thin
            // slab at mid-wall adds the panes.
            Rect(
                a0,
                b0,
                Mathf.Min(outer, inner),
                a1,
                b1,
                Mathf.Max(outer, inner),
                Surface.Glass,
                solid: true,
                cap: false
            ); // both sides
            Rect(a0, b0, mid - 0.01f, a1, b1, mid + 0.01f, Surface.Glass);
            // panes
            Rect(am - 0.035f, b0, mid - 0.04f, am + 0.035f, b1, mid + 0.04f, Surface.Wood); // vertical mullion
            Rect(a0, 1.85f - 0.035f, mid - 0.04f, a1, 1.85f + 0.035f, mid + 0.04f, Surface.Wood); // transom
            Rect(a0 - 0.08f, b0 - 0.08f, surd - 0.03f, a0, b1 + 0.08f, surd + 0.03f, Surface.Wood);
            // outer frame
            Rect(a1, b0 - 0.08f, surd - 0.03f, a1 + 0.08f, b1 + 0.08f, surd + 0.03f, Surface.Wood);
            Rect(a0, b1, surd - 0.03f, a1, b1 + 0.08f, surd + 0.03f, Surface.Wood); // header
            // The sill reaches 0.12 outward from the outer face and 0.12 past each end, just below
            // b0.
            float wsu = outer + (Mathf.Sign(outer - inner) * 0.12f);
            Rect(a0 - 0.12f, b0 - 0.1f, Mathf.Min(outer, wsu), a1 + 0.12f, b0, Mathf.Max(outer, wsu), Surface.Stone, solid: true, cap: true); // sill

            return;

            // Takes along-wall, height and through-wall ranges and maps them onto frame axes the
            // same way HouseWall does.
            void Rect(
                float ra,
                float rb,
                float r0,
                float ra1,
                float rb1,
                float r1,
                Surface rs,
                bool solid = false,
                bool cap = true
            )
            {
                if (alongX)
                {
                    f.Box(p, ra, rb, r0, ra1, rb1, r1, rs, solid, cap);
                }
                else
                {
                    f.Box(p, r0, rb, ra, r1, rb1, ra1, rs, solid, cap);
                }
            }
        }

        // Find a free spot on a quay run, away from the dock, and claim it; false when none was found.
        private bool QuaySpot(
            PortPlan plan,
            Rng rng,
            float width,
            float depth,
            float minDock,
            float top,
            string what,
            out QuayRun run,
            out float s
        )
        {
            Rect dock = plan.Dock;
            // Up to 24 random tries, each drawing a run and a position afresh; with no runs the
            // loop does nothing.
            for (int i = 0; i < 24 && plan.Runs.Count > 0; i++)
            {
                run = plan.Runs[rng.Range(0, plan.Runs.Count)];
                if (run.Length < width + Sink)
                {
                    continue;
                }

                // s is the piece's centre along the run, kept width/2+HouseT from both ends.
                s = rng.Range(width * 0.5f + HouseT, run.Length - (width * 0.5f) - HouseT);
                // The test pads the span by 0.5 on each side, but the recorded span is unpadded,
                // so neighbouring claims keep at least 0.5 between them.
                if (!QuayRun.Open(run.Taken, s - (width * 0.5f) - 0.5f, s + (width * 0.5f) + 0.5f))
                {
                    continue;
                }

                // The footprint lies on the negative N side of the run line, from QuayBand to
                // QuayBand+depth off it.
                Vector2[] c = run.Quad(
                    s - (width * 0.5f),
                    s + (width * 0.5f),
                    -QuayBand - depth,
                    -QuayBand
                );
                Rect b = Bounds(c);
                // Only the x distance to the dock centre counts: zero when the bounds straddle
                // dock.center.x, otherwise the gap to the nearer edge. For example, bounds
                // spanning x 10..18 with the centre at 30 give 12, which passes only if minDock is
                // at most 12.
                if (Mathf.Max(0f, Mathf.Max(b.xMin - dock.center.x, dock.center.x - b.xMax)) < minDock)
                {
                    continue;
                }

                // Fits gets top as the height the piece needs, the port's ZLimit, and run.ShownZ
                // for the visibility test.
                if (!Fits(plan, c, top, plan.ZLimit, 1f, run.ShownZ, 0.3f))
                {
                    continue;
                }

                // Take claims the footprint in the plan and the span is recorded on the run, so
                // later calls see it in both places.
                Take(plan, c, top, what);
                run.Taken.Add(new Vector2(s - (width * 0.5f), s + (width * 0.5f)));
                return true;
            }

            // On failure both outs are reset, so callers get null and 0.
            run = null;
            s = 0f;
            return false;
        }

        // The quay: a crane, stacked containers, an upturned boat, crate stacks, drums, nets and potted
        // plants on free spots along the quay runs, and a probe spot on the longest run.
        private void QuayProps(PortPlan plan, Rng rng)
        {
            // This also guards the longest-run lookup at the end, which needs at least one run.
            if (plan.Runs.Count == 0)
            {
                return;
            }

            // top is the quay surface. Each QuaySpot height adds the prop's own height, while the
            // lambdas read plan.Top again when they run.
            float top = plan.Top;

            // 1. Tower crane.
            if (rng.Chance(0.85f))
            {
                PortCrane(plan, rng);
            }

            // 2. Containers, sometimes stacked two high.
            for (int i = rng.Range(0, 3); i > 0; i--)
            {
                // A stacked pair claims 7.8 of height instead of 3.9. The colours and yaw jitter
                // are drawn here, outside the lambda, so they are fixed when the claim is made.
                bool stacked = rng.Chance(0.3f);
                if (
                    !QuaySpot(
                        plan,
                        rng,
                        8.9f,
                        3.6f,
                        10f,
                        top + (stacked ? 7.8f : 3.9f),
                        "container",
                        out QuayRun rn,
                        out float rs
                    )
                )
                {
                    continue;
                }

                Surface paint = rng.Pick(
                    Surface.SignRed,
                    Surface.SignBlue,
                    Surface.Metal,
                    Surface.Steel,
                    Surface.SignYellow
                );
                Surface paint2 = rng.Pick(
                    Surface.SignRed,
                    Surface.SignBlue,
                    Surface.Metal,
                    Surface.Steel
                );
                float jit = rng.Range(-1.5f, 1.5f);
                float jit2 = rng.Range(-3f, 3f);
                plan.Parts.Add(p =>
                {
                    Vector2 c = rn.At(rs, -3.3f);
                    // Lift raises the props on odd-indexed runs by 0.025, matching that run's
                    // surface.
                    Vector3 at = new(c.x, plan.Top + rn.Lift, c.y);
                    QuayContainer(p, at, rn.Yaw + jit, paint);
                    if (stacked)
                    {
                        QuayContainer(p, at + Vector3.up * 3.8f, rn.Yaw + jit2, paint2);
                    }
                });
            }

            // 3. An upturned rowboat on the quay, keel up.
            if (rng.Chance(0.6f) && QuaySpot(plan, rng, 5.4f, 2.1f, 6f, top + 0.9f, "upturned boat", out QuayRun hr, out float hs))
            {
                // Length is capped at 5 to fit the 5.4-long spot. A roll near 180 turns the keel
                // up, and the yaw follows the run, flipped end for end half the time.
                Hull hl = Rowboat(rng);
                hl.Length = Mathf.Min(hl.Length, 5f);
                hl.Pitch = 0f;
                hl.Roll = 180f + rng.Range(-4f, 4f);
                hl.Yaw = YawOf(hr.U) + (rng.Chance(0.5f) ? 0f : 180f) + rng.Range(-6f, 6f);
                Vector2 c = hr.At(hs, -2.55f);
                hl.At = new Vector3(c.x, plan.Top + hr.Lift + 0.2f, c.y);
                plan.Parts.Add(p => BoatHull(p, hl));
            }

            // 4. Crate stacks along the quay face.
            for (int i = rng.Range(2, 5); i > 0; i--)
            {
                // A stack of three claims two crate heights and smaller stacks claim one, plus 0.2
                // in each case: size 1.2 with n 3 gives top+2.6.
                float size = rng.Range(1f, 1.35f);
                int n = rng.Range(1, 4);
                if (
                    !QuaySpot(
                        plan,
                        rng,
                        size * 2.4f,
                        size * 1.6f,
                        7f,
                        top + size * (n > 2 ? 2f : 1f) + 0.2f,
                        "crate stack",
                        out QuayRun cr,
                        out float cs
                    )
                )
                {
                    continue;
                }

                // The yaw is fixed now, but CrateStack receives rng and draws from it only when
                // the part runs.
                float yaw = cr.Yaw + rng.Range(-15f, 15f);
                plan.Parts.Add(p =>
                {
                    Vector2 c = cr.At(cs, -1.5f - size * 0.8f);
                    CrateStack(p, new Vector3(c.x, plan.Top + cr.Lift, c.y), yaw, size, n, rng);
                });
            }

            // 5. Drums.
            for (int i = rng.Range(1, 3); i > 0; i--)
            {
                if (
                    !QuaySpot(plan, rng, 2.4f, 1.9f, 7f, top + 1.2f, "drums", out QuayRun dr, out float ds)
                )
                {
                    continue;
                }

                plan.Parts.Add(p =>
                {
                    // The drums are centred 2.45 off the run line, on the same side as the claimed
                    // footprint.
                    Vector2 c = dr.At(ds, -1.5f - 0.95f);
                    Drums(p, new Frame(new Vector3(c.x, plan.Top + dr.Lift, c.y), Yaw(dr.Yaw)), rng);
                });
            }

            // 6. A heap of nets with a rope coil beside it.
            if (QuaySpot(plan, rng, 2.6f, 2.2f, 5f, top + 0.6f, "nets", out QuayRun nr, out float ns))
            {
                plan.Parts.Add(p =>
                {
                    // The rope coil lies 0.9 further along the run and 0.8 further out than the
                    // net heap.
                    Vector2 c = nr.At(ns, -2.6f);
                    NetHeap(p, new Vector3(c.x, plan.Top + nr.Lift, c.y), rng, 1f);
                    Vector2 d = nr.At(ns + 0.9f, -3.4f);
                    RopeCoil(p, new Vector3(d.x, plan.Top + nr.Lift, d.y));
                });
            }

            // 7. Potted plants, placed as decor spots.
            for (int i = rng.Range(2, 6); i > 0; i--)
            {
                // Plants are not drawn here but become decor spots; a big one's radius of 1.1 is
                // half its claimed 2.2 width.
                bool big = rng.Chance(0.3f);
                if (
                    !QuaySpot(
                        plan,
                        rng,
                        big ? 2.2f : 1.4f,
                        big ? 2.2f : 1.4f,
                        4f,
                        top + (big ? 3.5f : 1.5f),
                        "plant",
                        out QuayRun pr,
                        out float ps
                    )
                )
                {
                    continue;
                }

                Vector2 c = pr.At(ps, -1.5f - (big ? 1.1f : 0.7f));
                plan.Decor.Add(
                    new DecorSpot
                    {
                        Position = new Vector3(c.x, plan.Top + pr.Lift, c.y),
                        Kind = DecorKind.Island,
                        Want = big ? DecorSize.Small : DecorSize.Tiny,
                        Clearance = big ? 3.5f : 1.5f,
                        Radius = big ? 1.1f : 0.7f,
                    }
                );
            }

            // 8. A probe spot on a free, visible stretch of the longest run.
            QuayRun best = plan.Runs.OrderByDescending(r => r.Length).First();
            // Scans the longest run every 0.5 from 1 to 1 short of its end. A spot needs 1.2 of
            // untaken run, and its small footprint must pass InFront against ShownZ. The first
            // spot found becomes the only probe, and no probe is added if the scan finds none.
            for (float u = 1f; u < best.Length - 1f; u += 0.5f)
            {
                if (!QuayRun.Open(best.Taken, u - 0.6f, u + 0.6f))
                {
                    continue;
                }

                Vector2[] rq = best.Quad(u - 0.4f, u + 0.4f, -2.3f, -1.5f);
                if (!InFront(rq, best.ShownZ, 0.4f))
                {
                    continue;
                }
                Vector2 foot = best.At(u, -1.9f);
                plan.Probes.Add(
                    (
                        "port quay",
                        new Vector3(foot.x, plan.Top + best.Lift, foot.y)
                    )
                );
                break;
            }
        }

        // DECK PROPS — lamp posts and rope coils along the quay decks; crates or drums at the tip of
        // gangways and jetties, and a rope coil or net heap along them.
        private void DeckProps(PortPlan plan, Rng rng)
        {
            // Iterates a copy of plan.Decks, so the loop is unaffected if the list changes while
            // it runs. Platforms get no props.
            foreach (Deck d in plan.Decks.ToList())
            {
                if (d.Kind == DeckKind.Platform)
                {
                    continue;
                }

                // run is SagAt when that is positive and the full length otherwise; the tip props
                // are placed 1.4 before it.
                float run = d.SagAt > 0f ? d.SagAt : d.Length;
                Frame pf = new(d.Root, YawOf(d.Dir));
                float hw = d.Width * 0.5f;
                if (d.Kind == DeckKind.Walk)
                {
                    // Lamp posts along the landward side.
                    for (float ws = rng.Range(3f, 6f); ws < d.Length - 1f; ws += rng.Range(10f, 14f))
                    {
                        // Posts start 3 to 6 along the deck and step 10 to 14 apart, stopping 1
                        // short of the end. Each 0.6-square footprint sits 0.25 in from the -Out
                        // edge, and a post failing Fits is skipped, not moved.
                        Vector2[] c = Corners(d.Root, d.Dir, -d.Out * (hw - 0.25f) - 0.3f, -d.Out * (hw - 0.25f) + 0.3f, ws - 0.3f, ws + 0.3f);
                        if (!Fits(plan, c, d.Y + 4.8f, plan.WaterLimit, 1f, DeckZ, 0.3f, d))
                        {
                            continue;
                        }

                        Take(plan, c, d.Y + 4.8f, "lamp post", d, false);
                        Vector2 foot = d.At(ws, -d.Out * (hw - 0.25f));
                        // The lean is drawn now; the post's frame turns with the deck's Normal.
                        float lean = rng.Range(-4f, 4f);
                        plan.Parts.Add(p =>
                            LampPost(
                                p,
                                new Frame(foot, YawOf(d.Normal)),
                                0f,
                                0f,
                                d.Y,
                                lean,
                                1f
                            )
                        );
                    }
                    // A coil of spare mooring rope.
                    if (rng.Chance(0.6f))
                    {
                        // The position is drawn now; the coil lies 0.5 in from the -Out edge.
                        float s = rng.Range(2f, d.Length - 2f);
                        plan.Parts.Add(p =>
                            RopeCoil(
                                p,
                                new Frame(d.Root, YawOf(d.Dir)).P(-d.Out * (hw - 0.5f), d.Y, s)
                            )
                        );
                    }
                }
                else // gangway or jetty: crates or drums at the tip, a rope coil or net heap along it.
                {
                    // Tip props are skipped on decks with a gap (GapAt of 0 or more) and on runs
                    // of 5 or less. Their 1.4-by-1.6 footprint sits 0.65 in from the -Out edge and
                    // 1.4 before run.
                    if (d.GapAt < 0f && run > 5f && rng.Chance(0.7f))
                    {
                        float X = -d.Out * (hw - 0.65f);
                        float Z = run - 1.4f;
                        Vector2[] c = Corners(
                            d.Root,
                            d.Dir,
                            X - 0.7f,
                            X + 0.7f,
                            Z - 0.8f,
                            Z + 0.8f
                        );
                        if (Fits(plan, c, d.Y + 2.4f, plan.WaterLimit, 1f, DeckZ, 0.3f, d))
                        {
                            Take(plan, c, d.Y + 2.4f, "crates", d, false);
                            // The choice between drums and crates is made now, but the crate count
                            // and yaw come from rng when the part runs.
                            bool drums = rng.Chance(0.4f);
                            plan.Parts.Add(p =>
                            {
                                if (drums)
                                {
                                    Drums(p, new Frame(pf.P(X, d.Y, Z), pf.R), rng);
                                }
                                else
                                {
                                    CrateStack(
                                        p,
                                        pf.P(X, d.Y, Z),
                                        YawOf(d.Dir) + rng.Range(-20f, 20f),
                                        0.95f,
                                        rng.Range(1, 3),
                                        rng
                                    );
                                }
                            });
                        }
                    }
                    if (rng.Chance(0.7f))
                    {
                        // z runs from 1.5 up to 0.8 before the gap or the run's end, on the +Out
                        // side opposite the tip props. The Max with 1.6 keeps the range from
                        // inverting on short decks: GapAt 2 gives 1.5..1.6.
                        float z = rng.Range(
                            1.5f,
                            Mathf.Max(1.6f, (d.GapAt > 0f ? d.GapAt : run) - 0.8f)
                        );
                        float x = d.Out * (hw - 0.5f);
                        bool net = rng.Chance(0.4f);
                        plan.Parts.Add(p =>
                        {
                            if (net)
                            {
                                NetHeap(p, pf.P(x, d.Y, z), rng, 0.6f);
                            }
                            else
                            {
                                RopeCoil(p, pf.P(x, d.Y, z));
                            }
                        });
                    }
                }
            }
        }
    }
}
