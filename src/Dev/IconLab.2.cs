using System;
using System.Collections;
using System.Collections.Generic;
using LostCity.Game;
using UnityEngine;

namespace LostCity.Dev
{
    /// Self-taken screenshot spread for the Thunderstore icon and README banner, in BOTH
    /// window layouts: icon_<tag> (1024², square crop) and wide_<tag> (1920×1080). Called by the
    /// debug harness right after loading a map.
    public static class IconLab
    {
        public static IEnumerator Run(Action<string> note)
        {
            CityState s = CityRuntime.Current;
            if (s == null) { note("icon lab: no city"); yield break; }
            if (DayNightManager.instance != null) DayNightManager.instance.timeOfDay = 13f;
            yield return null;

            Vector3 sp = s.Frame.ToWorld(s.Layout.StartPoint);
            Vector3 ep = s.Frame.ToWorld(s.Layout.EndPoint);
            Vector3 along = (ep - sp); along.y = 0f; along.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, along);
            Vector3 mid = (sp + ep) * 0.5f;
            float lake = s.Frame.ToWorld(new Vector3(0, s.Layout.Water.Level, 0)).y;
            Vector3 lakeMid = new Vector3(mid.x, lake, mid.z);

            // (tag, beach standpoint, aimpoint) — all computed here because ToWorld lives here.
            var shots = new List<(string tag, Vector3 pos, Vector3 at)>
            {
                ("shore_up",   sp + Vector3.up * 2f - along * 6f,                       Vector3.Lerp(sp, ep, 0.45f) + Vector3.up * 40f),
                ("shore_high", sp + Vector3.up * 25f - along * 30f,                     Vector3.Lerp(sp, ep, 0.5f)),
                ("water_low",  Vector3.Lerp(sp, ep, 0.2f) + Vector3.up * (lake - sp.y + 4f), Vector3.Lerp(sp, ep, 0.6f) + Vector3.up * 80f),
                ("water_mid",  lakeMid + Vector3.up * 6f - along * 40f + side * 15f,         lakeMid + Vector3.up * 70f + along * 40f),
                ("side_left",  mid - side * 140f + Vector3.up * 10f,                        mid + Vector3.up * 30f),
                ("side_right", mid + side * 140f + Vector3.up * 10f,                        mid + Vector3.up * 30f),
                ("above_front",sp + Vector3.up * 90f - along * 20f,                         mid),
                ("between",    Vector3.Lerp(sp, ep, 0.35f) + Vector3.up * 50f + side * 20f, Vector3.Lerp(sp, ep, 0.7f) + Vector3.up * 70f),
            };
            foreach (var sh in shots)
            {
                DevTools.Shot("icon_" + sh.tag, sh.pos, sh.at, 1024, 1024);
                DevTools.Shot("wide_" + sh.tag, sh.pos, sh.at, 1920, 1080);
                yield return null;
            }
            // Every named map view gets a wide shot from the same standpoint, so README/nexus
            // banners can be composed from verified frames.
            foreach (var v in s.Layout.Views)
            {
                if (!(v.name.StartsWith("landmark", StringComparison.Ordinal) || v.name.StartsWith("garden", StringComparison.Ordinal) || v.name == "statue"
                      || v.name.StartsWith("water", StringComparison.Ordinal) || v.name == "crane" || v.name == "harbour" || v.name == "giant_ivy"))
                    continue;
                DevTools.Shot("wide_view_" + v.name, s.Frame.ToWorld(v.pos), s.Frame.ToWorld(v.at), 1920, 1080);
                yield return null;
            }

            note("icon lab: done");
        }
    }
}
