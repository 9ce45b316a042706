using Photon.Pun;
using UnityEngine;
using ECharacter = global::Character;

namespace LostCity.Game
{
    /// <summary>
    /// A player who has fallen well below the city's water bed, near the build, is warped back onto the
    /// dock. The warp is sent to everyone.
    /// </summary>
    public sealed class FallRescue : MonoBehaviour
    {
        const float BelowFlood = 40f;   // under the water bed by this much: irrecoverable

        float _cooldownUntil;

        void Update()
        {
            var city = CityRuntime.Current;
            if (city == null || city.Root == null || !city.Root.activeInHierarchy) return;
            if (Time.time < _cooldownUntil) return;

            Character local = Character.localCharacter;
            if (local == null || local.data == null || local.data.dead) return;

            Vector3 l = Quaternion.Inverse(city.Frame.Rotation) * (local.Center - city.Frame.Start);
            if (l.y > city.Layout.Water.BedY - BelowFlood) return;                 // not deep enough yet
            if (l.x < city.Layout.XMin - 80f || l.x > city.Layout.XMax + 80f) return;   // laterally near the build
            if (l.z < 0f || l.z > city.Frame.Length + BelowFlood) return;          // along it

            Vector3 home = city.Frame.ToWorld(city.Layout.DockPoint + Vector3.up * 1.5f);
            Plugin.Log.LogInfo($"Fell out of the city at {local.Center}; warping back to the dock.");
            local.photonView.RPC("WarpPlayerRPC", RpcTarget.All, home, true);
            _cooldownUntil = Time.time + 3f;
        }
    }
}
