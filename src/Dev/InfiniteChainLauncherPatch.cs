/*
 * Returning false from this prefix skips the vanilla RunAction, so no use is taken. The dev food
 * check comes first and applies even when InfiniteChainLauncher is off; a null item always runs
 * the original.
 */
using HarmonyLib;

namespace LostCity.Dev;

/// <summary>
/// chain launcher with no uses (<see cref="Plugin.InfiniteChainLauncher"/>): Action_ReduceUses is skipped
/// for an item carrying a VineShooter, so its uses never go down. Our spawned food skips it too while
/// <see cref="Plugin.InfiniteFood"/> is on.
/// </summary>
[HarmonyPatch(typeof(Action_ReduceUses), nameof(Action_ReduceUses.RunAction))]
static class InfiniteChainLauncherPatch
{
    static bool Prefix(Action_ReduceUses __instance)
    {
        if (__instance.item == null)
        {
            return true;
        }
        // our spawned food is never used up
        if (Plugin.InfiniteFood.Value && PlayTools.IsDevFood(__instance.item))
        {
            return false;
        }
        if (!Plugin.InfiniteChainLauncher.Value)
        {
            return true;
        }
        // True, so the original runs, for any item without a VineShooter.
        return __instance.item.GetComponentInChildren<VineShooter>(true) == null;
    }
}
