/*
 * The vanilla slot's amulet statue: the object that carries the game's amulet pickup. Find locates
 * it under the slot's parent before the city is planned and measures it along the slot frame's
 * axes, so the generator can keep a roof free for it. Place runs once the map is initialised, just
 * before the vanilla parent is hidden: it sets the statue down on the planned roof (the bottom of
 * its bounds on the planned point) and moves it under the city so that it stays active.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LostCity.Game
{
    public static class AmuletStatue
    {
        public sealed class Found
        {
            public Transform Statue;
            /// <summary>Size of the statue's bounds along the slot frame's axes.</summary>
            public Vector3 Size;
            public FakeItem Amulet;
        }

        /// <summary>
        /// The first amulet pickup under the parent, and the statue it sits on: its nearest parent
        /// named like a statue, else the parent's child that holds it. Null when there is none.
        /// </summary>
        public static Found Find(GameObject vanillaParent, SlotFrame frame)
        {
            if (vanillaParent == null) return null;
            foreach (FakeItem fake in vanillaParent.GetComponentsInChildren<FakeItem>(true))
            {
                if (fake.name.IndexOf("Amulet", StringComparison.OrdinalIgnoreCase) < 0) continue;
                Transform statue = fake.transform;
                while (statue.parent != null && statue.parent != vanillaParent.transform
                    && statue.name.IndexOf("Statue", StringComparison.OrdinalIgnoreCase) < 0)
                    statue = statue.parent;
                return new Found { Statue = statue, Size = BoundsOf(statue, frame.ToLocalPoint).size, Amulet = fake };
            }
            return null;
        }

        public static void Place(CityState state, List<string> report)
        {
            Found found = state.Statue;
            Gen.StatuePlan plan = state.Layout.Statue;
            if (found == null || found.Statue == null)
            {
                report?.Add("amulet statue: none found in the vanilla slot");
                return;
            }
            if (plan == null)
            {
                report?.Add($"amulet statue: no roof planned; '{found.Statue.name}' stays in the vanilla slot");
                return;
            }

            Transform statue = found.Statue;
            Bounds b = BoundsOf(statue, p => p);
            Vector3 target = state.Frame.ToWorld(plan.Position);
            statue.position += target - new Vector3(b.center.x, b.min.y, b.center.z);
            statue.SetParent(state.Root.transform, true);
            string line = $"amulet statue: '{statue.name}' ({found.Size.x:F1} x {found.Size.y:F1} x {found.Size.z:F1}) set on building {plan.Building} at {plan.Position}";
            report?.Add(line);
            Plugin.Log.LogInfo(line + ".");
        }

        /// <summary>
        /// The bounds of the statue's renderers, or of its colliders when it has none, in the space
        /// that into takes world points to: the corners of each one's world bounds taken there.
        /// </summary>
        static Bounds BoundsOf(Transform statue, Func<Vector3, Vector3> into)
        {
            var b = new Bounds(into(statue.position), Vector3.zero);
            bool any = false;
            void Add(Bounds w)
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = into(new Vector3((i & 1) == 0 ? w.min.x : w.max.x, (i & 2) == 0 ? w.min.y : w.max.y, (i & 4) == 0 ? w.min.z : w.max.z));
                    if (!any) b = new Bounds(p, Vector3.zero);
                    b.Encapsulate(p);
                    any = true;
                }
            }
            foreach (Renderer r in statue.GetComponentsInChildren<Renderer>())
            {
                if (!(r is ParticleSystemRenderer)) Add(r.bounds);
            }
            if (any) return b;
            foreach (Collider c in statue.GetComponentsInChildren<Collider>())
            {
                Add(c.bounds);
            }
            return b;
        }
    }
}
