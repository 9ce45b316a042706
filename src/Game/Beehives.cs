/*
 * Hangs a copy of the game's beehive at every hive point of the layout (under the rooftop
 * pergolas). The template is the first beehive in the scene, active or not, outside the city. The
 * copies keep their behaviours but get no network identity of their own, like the other copied
 * props.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LostCity.Game
{
    public static class Beehives
    {
        public static int Build(Gen.CityLayout layout, Transform root, List<string> report)
        {
            if (layout.Hives.Count == 0) return 0;
            Beehive template = null;
            foreach (Beehive hive in Object.FindObjectsByType<Beehive>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (hive != null && !hive.transform.IsChildOf(root))
                {
                    template = hive;
                    break;
                }
            }
            if (template == null)
            {
                report.Add($"beehives: no beehive in the scene to copy ({layout.Hives.Count} planned)");
                return 0;
            }

            var holder = new GameObject("Beehives");
            holder.transform.SetParent(root, false);
            for (int i = 0; i < layout.Hives.Count; i++)
            {
                GameObject hive = Object.Instantiate(template.gameObject, holder.transform, false);
                hive.name = $"Beehive_{i:00}";
                hive.transform.localPosition = layout.Hives[i];
                hive.transform.localRotation = Quaternion.identity;
                hive.transform.localScale = template.transform.lossyScale;
                foreach (PhotonView view in hive.GetComponentsInChildren<PhotonView>(true)) view.sceneViewId = 0;
                hive.SetActive(true);
            }
            report.Add($"beehives: {layout.Hives.Count} copies of '{template.name}'");
            return layout.Hives.Count;
        }
    }
}
