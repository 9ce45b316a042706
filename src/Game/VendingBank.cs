using UnityEngine;

namespace LostCity.Game
{
    // Sets every vending machine of the bank onto the floor under it once the scene is up.
    //
    // Each machine is probed straight down at its middle and at its four feet. A machine with nothing under
    // one of those points, or whose points disagree by more than 0.30 m, is removed. A machine standing more
    // than 0.10 m above the floor is lowered onto it.
    public sealed class VendingBank : MonoBehaviour
    {
        private void Start()
        {
            Ground();
            Vending.Sync(true);
        }

        private void Update() => Vending.Sync(false);

        private void Ground()
        {
            Physics.SyncTransforms();
            int mask = LayerMask.GetMask("Map", "Terrain", "Default");
            Vector3 up = transform.up;
            var hits = new RaycastHit[16];

            // The body's four feet plus its middle.
            float fx = 0.58f, fz = 0.43f;
            Vector3[] probes = { Vector3.zero, new Vector3(-fx, 0f, -fz), new Vector3(fx, 0f, -fz), new Vector3(-fx, 0f, fz), new Vector3(fx, 0f, fz) };

            int lowered = 0, removed = 0, grounded = 0;
            foreach (var m in GetComponentsInChildren<VendingMachine>(true))
            {
                var t = m.transform;
                float floor = float.MaxValue, ceiling = 0f;
                foreach (Vector3 p in probes)
                {
                    float h = Below(t.TransformPoint(p) + up * 1f, -up, t, hits, mask);
                    floor = Mathf.Min(floor, h);
                    ceiling = Mathf.Max(ceiling, h);
                }

                if (ceiling == float.MaxValue || ceiling - floor > 0.30f)
                {
                    Destroy(m.gameObject);
                    removed++;
                    continue;
                }
                grounded++;

                // Each probe starts 1 m above its foot, so anything beyond that is the gap under the feet.
                float drop = floor - 1.00f;
                if (drop > 0.10f)
                {
                    t.position -= up * (drop - 0.02f);
                    lowered++;
                }
            }
            Vending.Lowered = lowered;
            Vending.Removed = removed;
            Plugin.Log.LogInfo("Vending machines grounded: " + grounded + " standing (" + lowered
                + " set down onto the floor), " + removed + " removed (nothing under them).");
        }

        // Distance to the nearest surface below 'from' that is not part of this machine and not a character.
        private static float Below(Vector3 from, Vector3 down, Transform self, RaycastHit[] hits, int mask)
        {
            int n = Physics.RaycastNonAlloc(from, down, hits, 9f, mask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var c = hits[i].collider;
                if (c.transform.IsChildOf(self)) continue;                 // its own case or other feet
                if (c.GetComponentInParent<Character>() != null) continue; // a person walking past
                if (hits[i].distance < 0.85f) continue;                    // anything higher than 0.15 m above the foot
                nearest = Mathf.Min(nearest, hits[i].distance);
            }
            return nearest;
        }
    }
}
