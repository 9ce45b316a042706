using UnityEngine;

namespace LostCity.Game;

/// <summary>
/// The fog's pace, read off the game's own fog and scaled by the configured multiplier.
/// </summary>
public sealed class FogPace : MonoBehaviour
{
    OrbFogHandler _handler;
    float _baseSpeed;
    float _nextLook;

    void Update()
    {
        var handler = _handler;
        if (handler == null)
        {
            if (Time.unscaledTime < _nextLook)
            {
                return;
            }
            _nextLook = Time.unscaledTime + 1f;
            handler = FindAnyObjectByType<OrbFogHandler>();
            if (handler == null)
            {
                return;
            }
        }
        if (handler != _handler)
        {
            _handler = handler;
            _baseSpeed = handler.speed;
            Plugin.Log.LogInfo($"Fog: the game's speed {_baseSpeed:F2} u/s, now x{Plugin.FogSpeed.Value:F2}.");
        }
        // Checked every frame (it's one property read), so the speed is re-applied whenever it differs.
        float want = _baseSpeed * Mathf.Max(0f, Plugin.FogSpeed.Value);
        if (!Mathf.Approximately(handler.speed, want))
        {
            handler.speed = want;
        }
    }
}
