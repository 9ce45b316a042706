/*
 * Prefix on Lantern.UpdateFuel that tops up the fuel of dev lanterns before each update, only on
 * the instance holding network authority.
 */
using HarmonyLib;
using Peak.Network;
using UnityEngine;

namespace LostCity.Dev;

/// <summary>
/// lantern that never runs out (<see cref="Plugin.InfiniteLantern"/>; our spawn only). A lit one is kept
/// just above its starting fuel; an unlit one below it is set back to startingFuel, in its item data
/// too, with its use percentage at full.
/// </summary>
[HarmonyPatch(typeof(Lantern), nameof(Lantern.UpdateFuel))]
static class InfiniteLanternPatch
{
    static void Prefix(Lantern __instance)
    {
        if (!Plugin.InfiniteLantern.Value || !PlayTools.IsDevLantern(__instance.item)
            || !NetworkingUtilities.HasAuthority(__instance))
        {
            return;   // only the authority writes the fuel
        }
        if (__instance.lit)
        {
            // Reset every update to startingFuel plus this frame's deltaTime, so a lit dev lantern
            // keeps this level for as long as the update runs.
            __instance.fuel = __instance.startingFuel + Time.deltaTime;
            return;
        }
        if (__instance.fuel < __instance.startingFuel)
        {
            // An unlit lantern is only refilled once it has fallen below startingFuel.
            __instance.fuel = __instance.startingFuel;
            // The item data entry is created with SetupDefaultFuel when missing and set to the
            // same fuel, so the stored value matches the component.
            __instance.GetData<FloatItemData>(DataEntryKey.Fuel, __instance.SetupDefaultFuel).Value = __instance.fuel;
            // 1f sets the remaining-use display to full.
            __instance.item.SetUseRemainingPercentage(1f);
        }
    }
}
