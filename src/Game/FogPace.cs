/*
 * Keeps the fog handler's speed at its own starting speed times the FogSpeed setting. When no
 * handler is cached it searches at most once a second, captures the speed of each newly found
 * handler as the base, then writes base × max(0, setting) only when the current speed differs.
 */
using UnityEngine;

namespace LostCity.Game
{
    /// The fog's speed, scaled by the FogSpeed setting. The game's own speed is read once per
    /// OrbFogHandler and the scaled value written back whenever it differs.
    public sealed class FogPace : MonoBehaviour
    {
        private OrbFogHandler _handler;
        private float _baseSpeed;     // the game's own, before the scale
        private float _nextLook;
        private void Update()
        {
            var h = _handler;
            if (h == null)
            {
                if (Time.unscaledTime < _nextLook) return;     // FindAnyObjectByType is not free; a second is enough
                _nextLook = Time.unscaledTime + 1f;
                h = Object.FindAnyObjectByType<OrbFogHandler>();
                if (h == null) return;
            }
            if (h != _handler) { _handler = h; _baseSpeed = h.speed; Plugin.Log.LogInfo($"Fog: the game's speed {_baseSpeed:F2} u/s, now x{Plugin.FogSpeed.Value:F2}."); }
            // Example: a base of 2 with a setting of 1.5 gives 3; a negative setting clamps to 0
            // and halts the fog.
            var want = _baseSpeed * Mathf.Max(0f, Plugin.FogSpeed.Value);
            if (!Mathf.Approximately(h.speed, want)) h.speed = want;
        }
    }
}
