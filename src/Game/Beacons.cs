/*
 * Lights the lamps on the rooftop landmark signs: a red point light at every beacon point of the
 * layout, so the landmarks can be found in the dark and in fog.
 */
using UnityEngine;

namespace LostCity.Game
{
    public static class Beacons
    {
        public static int Build(Gen.CityLayout layout, Transform root)
        {
            if (layout.Beacons.Count == 0) return 0;
            var holder = new GameObject("Beacons");
            holder.transform.SetParent(root, false);
            for (int i = 0; i < layout.Beacons.Count; i++)
            {
                var lamp = new GameObject($"Beacon_{i:00}");
                lamp.transform.SetParent(holder.transform, false);
                lamp.transform.localPosition = layout.Beacons[i];
                var light = lamp.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.22f, 0.15f);
                light.range = 14f;
                light.intensity = 2.5f;
                light.shadows = LightShadows.None;
            }
            return layout.Beacons.Count;
        }
    }
}
