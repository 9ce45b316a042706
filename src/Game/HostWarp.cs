/*
 * Sends one WarpPlayerRPC to all clients per living registered scout, and returns how many were
 * warped. Targets are spread along the layout's x axis 1.2 m apart, centred on the start point and
 * 1.5 m up, then converted to world space through the city frame.
 */
using System.Linq;
using LostCity.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LostCity.Game;

// Host only: F6 warps every living player to the city's start point, side by side.
public sealed class HostWarp : MonoBehaviour
{
    private void Update()
    {
        // The host warp key must be enabled in the settings.
        if (!Plugin.HostWarpKey.Value) return;
        var keyboard = Keyboard.current;
        if (keyboard == null || !keyboard.f6Key.wasPressedThisFrame) return;
        if (!PhotonNetwork.IsMasterClient) return;
        WarpEveryone();
    }

    public static int WarpEveryone()
    {
        var state = CityRuntime.Current;
        if (state == null || state.Root == null)
        {
            Plugin.Log.LogInfo("F6: no Lost City on this island, nobody warped.");
            return 0;
        }
        var players = Character.AllCharacters
            .Where(c => c != null && c.photonView != null && !c.isBot && c.IsRegisteredToPlayer && c.data != null && !c.data.dead)
            .OrderBy(c => c.photonView.OwnerActorNr)
            .ToList();
        for (int i = 0; i < players.Count; i++)
        {
            // For three scouts the offsets are −1.2, 0 and 1.2 m.
            var spot = state.Layout.StartPoint + Vector3.right * ((i - (players.Count - 1) * 0.5f) * 1.2f) + Vector3.up * 1.5f;
            players[i].photonView.RPC("WarpPlayerRPC", RpcTarget.All, state.Frame.ToWorld(spot), false);
        }
        Plugin.Log.LogInfo($"F6: {players.Count} scout(s) warped to the Shore campfire.");
        return players.Count;
    }
}
