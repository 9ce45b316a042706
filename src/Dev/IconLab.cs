/*
 * Renders a fixed set of camera framings of the current city, plus some of its layout's standing
 * views, so an icon can be picked from real frames. Run is a coroutine that stops with a note when
 * there is no current city. Otherwise it sets the time of day, waits one frame and builds a level
 * axis from the layout's start point to its end point in world space. It yields a frame after each
 * framing and sends a final note through the callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LostCity.Game;

namespace LostCity.Dev
{
    /// <summary>
    /// Icon candidate set: the same scene in several framings, a square 1024px shot and a wide
    /// shot each, so the icon can be picked from the actual frames.
    /// </summary>
    public static class IconLab
    {
        /// <summary>
        /// Must be driven as a coroutine. The note callback receives exactly one message: the
        /// missing-city one or the done one.
        /// </summary>
        public static IEnumerator Run(Action<string> note)
        {
            CityState state = CityRuntime.Current;
            if (state == null)
            {
                note("icon lab: no city");
                yield break;
            }
            if (DayNightManager.instance != null)
            {
                // Sets a single time of day before any shot, so every framing is lit the same way.
                // This step is skipped when no DayNightManager instance exists.
                DayNightManager.instance.timeOfDay = 13f;
            }

            yield return null;
            Vector3 shoreSide = state.Frame.ToWorld(state.Layout.StartPoint);
            Vector3 oceanSide = state.Frame.ToWorld(state.Layout.EndPoint);
            Vector3 along = (oceanSide - shoreSide);
            // Zeroing y before normalizing keeps along and side horizontal. If start and end
            // share x and z, the vector normalizes to zero and the framings collapse onto their
            // base points.
            along.y = 0f;
            along.Normalize();
            // Cross(up, along) points to the right of along, so side_left uses -side.
            Vector3 side = Vector3.Cross(Vector3.up, along);
            Vector3 midWater = (shoreSide + oceanSide) * 0.5f;

            // The water level is a layout-local height, so it goes through the frame like the
            // points and only the world y is kept.
            float seaLevel = state.Frame.ToWorld(new Vector3(0f, state.Layout.Water.Level, 0f)).y;
            Vector3 waterPoint = new Vector3(midWater.x, seaLevel, midWater.z);
            // Each tuple is label, eye and target in world space. For water_low the eye's y is
            // shore.y + 0.2*(ocean.y - shore.y) + seaLevel - shore.y + 4, which equals seaLevel +
            // 4 only when start and end share a height.
            var framings = new List<(string, Vector3, Vector3)>
            {
                ("shore_up", shoreSide + Vector3.up * 2f - along * 6f, Vector3.Lerp(shoreSide, oceanSide, 0.45f) + Vector3.up * 40f),
                ("shore_high", shoreSide + Vector3.up * 25f - along * 30f, Vector3.Lerp(shoreSide, oceanSide, 0.5f)),
                ("water_low", Vector3.Lerp(shoreSide, oceanSide, 0.2f) + Vector3.up * (seaLevel - shoreSide.y + 4f), Vector3.Lerp(shoreSide, oceanSide, 0.6f) + Vector3.up * 80f),
                ("water_mid", waterPoint + Vector3.up * 6f - along * 40f + side * 15f, waterPoint + Vector3.up * 70f + along * 40f),
                ("side_left", midWater - side * 140f + Vector3.up * 10f, midWater + Vector3.up * 30f),
                ("side_right", midWater + side * 140f + Vector3.up * 10f, midWater + Vector3.up * 30f),
                ("above_front", shoreSide + Vector3.up * 90f - along * 20f, midWater),
                ("between", Vector3.Lerp(shoreSide, oceanSide, 0.35f) + Vector3.up * 50f + side * 20f, Vector3.Lerp(shoreSide, oceanSide, 0.7f) + Vector3.up * 70f),
            };
            foreach (var (label, eye, target) in framings)
            {
                // Every framing gets a square 1024x1024 shot prefixed icon_ and a 1920x1080 shot
                // prefixed wide_, then one frame passes before the next pair.
                DevTools.Shot("icon_" + label, eye, target, 1024, 1024);
                DevTools.Shot("wide_" + label, eye, target, 1920, 1080);
                yield return null;
            }

            // The standing camera views too, rendered as pictures rather than coordinates.
            foreach (var (name, eye, target) in state.Layout.Views)
            {
                // Only views whose names match these prefixes or exact names are shot. Their eye
                // and target are layout-local, hence the ToWorld calls.
                if (name.StartsWith("landmark", StringComparison.Ordinal) || name.StartsWith("garden", StringComparison.Ordinal)
                    || name == "statue" || name.StartsWith("water", StringComparison.Ordinal) || name == "crane"
                    || name == "harbour" || name == "giant_ivy")
                {
                    DevTools.Shot("wide_view_" + name, state.Frame.ToWorld(eye), state.Frame.ToWorld(target), 1920, 1080);
                    yield return null;
                }
            }

            note("icon lab: done");
        }
    }
}
