/*
 * Builds the city's water under a new "Flood" object set under the given root and returns that
 * object. The surface quad and the later DrownWater values use the root's local space. The
 * WaterZone bounds are turned into world space. Its box reaches from one metre below the bed up to
 * the water level. A drowning hazard is added only when one is passed in.
 */
using LostCity.Core;
using LostCity.Gen;
using UnityEngine;
using UnityEngine.Rendering;

namespace LostCity.Game
{
    // The city's one body of water, built at runtime with no imported assets: a flat surface plane, a
    // WaterZone covering it from below the bed up to the surface, and optionally a DrownWater hazard.
    public static class WaterBuilder
    {
        public static GameObject Create(Transform root, WaterSpec spec, MaterialLibrary materials, int layer,
            WaterHazard hazard = null)
        {
            // The holder is parented with its local pose kept, so its frame matches the root's and
            // every child below it works in city coordinates.
            var holder = new GameObject("Flood");
            holder.transform.SetParent(root, false);

            // ---- Surface ---------------------------------------------------------------------
            var b = new MeshBuilder { UvScale = 0.05f };
            float y = spec.Level;
            // The spec's 2D Min and Max hold x and z, so '.y' here is the world z axis. The four
            // corners go round the rectangle in order: min-min, max-min, max-max, min-max.
            Vector3 a = new Vector3(spec.Min.x, y, spec.Min.y);
            Vector3 c = new Vector3(spec.Max.x, y, spec.Min.y);
            Vector3 d = new Vector3(spec.Max.x, y, spec.Max.y);
            Vector3 e = new Vector3(spec.Min.x, y, spec.Max.y);
            b.Quad(0, a, c, d, e);

            var surface = new GameObject("Surface");
            // The "Water" layer is used if the project defines it, and layer 0 otherwise.
            surface.layer = LayerMask.NameToLayer("Water") >= 0 ? LayerMask.NameToLayer("Water") : 0;
            surface.transform.SetParent(holder.transform, false);
            surface.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("LostCity_Flood", 1);
            var sr = surface.AddComponent<MeshRenderer>();
            sr.sharedMaterial = materials.Water;
            sr.shadowCastingMode = ShadowCastingMode.Off;

            // ---- Water zone ------------------------------------------------------------------
            // The zone's bounds are in world space, so the corners are taken in the city's own space and
            // then converted.
            Matrix4x4 toWorld = root.localToWorldMatrix;
            // The box starts with no size at one bottom corner. The loop then takes in all eight
            // corners of the slab, so under a rotated or scaled root it becomes the axis-aligned
            // box around the moved slab.
            var bounds = new Bounds(toWorld.MultiplyPoint3x4(new Vector3(spec.Min.x, spec.BedY - 1f, spec.Min.y)), Vector3.zero);
            foreach (float fx in new[] { spec.Min.x, spec.Max.x })
                foreach (float fz in new[] { spec.Min.y, spec.Max.y })
                {
                    bounds.Encapsulate(toWorld.MultiplyPoint3x4(new Vector3(fx, spec.BedY - 1f, fz)));
                    bounds.Encapsulate(toWorld.MultiplyPoint3x4(new Vector3(fx, y, fz)));
                }

            var zoneObj = new GameObject("WaterZone");
            zoneObj.transform.SetParent(holder.transform, false);
            zoneObj.transform.position = bounds.center;
            var zone = zoneObj.AddComponent<WaterZone>();
            zone.zoneBounds = bounds;
            zone.movementModifierDeep = 0.45f;
            zone.movementModifierShallow = 0.8f;
            zone.jumpMultiplier = 0.7f;
            zone.disableSprintJump = true;

            // ---- Drowning --------------------------------------------------------------------
            if (hazard != null)
            {
                // The hazard's Min and Max set where drowning applies, and they need not match the
                // surface rectangle. Its Level is the spec's level in root space.
                var drown = holder.AddComponent<DrownWater>();
                drown.Root = root;
                drown.Level = spec.Level;
                drown.Min = hazard.Min;
                drown.Max = hazard.Max;
            }

            return holder;
        }
    }
}
