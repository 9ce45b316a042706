using UnityEngine;

namespace LostCity.Game
{
    // Water breaks a long fall: while the local character is inside a flood, every ragdoll body's downward
    // speed is capped. The cap starts at the speed the character entered the water with, falls off
    // exponentially with depth, and never goes below SoftSpeed.
    //
    // The cap is applied to every body part, so the limb velocities the game reads stay consistent.
    public sealed class WaterFalls : MonoBehaviour
    {
        // Lowest value the downward speed cap can take.
        public const float SoftSpeed = 8f;

        // Read for debug output.
        public static float EntrySpeed;
        public static float LandSpeed;
        public static float LandDepth;

        private bool _wasUnder;
        private float _entry;
        private float _depth;
        private Character _hooked;

        private void FixedUpdate()
        {
            var c = Character.localCharacter;
            if (c == null || !Plugin.WaterBreaksFalls.Value || c.refs.ragdoll == null) return;

            // Follow the current local character's landings.
            if (c != _hooked)
            {
                if (_hooked != null) _hooked.landAction -= OnLand;
                c.landAction += OnLand;
                _hooked = c;
            }

            var p = c.Center;
            DrownWater flood = null;
            foreach (var d in DrownWater.Active)
                if (d != null && d.Covers(p)) { flood = d; break; }
            if (flood == null)
            {
                _wasUnder = false;
                return;
            }

            _depth = flood.Level - flood.Root.InverseTransformPoint(p).y;
            if (!_wasUnder)
            {
                // Captured while still falling: the fall is the body's own vertical motion.
                _entry = Mathf.Max(0f, -c.data.avarageVelocity.y);
                EntrySpeed = _entry;
                _wasUnder = true;
            }

            float cap = Mathf.Max(_entry * Mathf.Exp(-Plugin.WaterFallDrag.Value * Mathf.Max(0f, _depth)), SoftSpeed);
            foreach (var part in c.refs.ragdoll.partList)
            {
                if (part == null) continue;
                var rb = part.rig != null ? part.rig : part.GetComponent<Rigidbody>();
                if (rb == null || rb.isKinematic) continue;
                var v = rb.linearVelocity;
                if (v.y < -cap) { v.y = -cap; rb.linearVelocity = v; }
            }
        }

        private void OnLand(float sinceGrounded)
        {
            // Records the landing speed and depth of a fall into water.
            if (!_wasUnder || _hooked == null) return;
            LandSpeed = Mathf.Max(0f, -_hooked.data.avarageLastFrameVelocity.y);
            LandDepth = _depth;
        }

        private void OnDestroy()
        {
            if (_hooked != null) _hooked.landAction -= OnLand;
        }
    }
}
