/*
 * Replaces the ConsumeDelayed coroutine for dev food: returning false skips the original and hands
 * back an enumerator that ends at once, so the consume finishes immediately without removing the
 * item.
 */
using System.Collections;
using HarmonyLib;

namespace LostCity.Dev;

/// <summary>
/// food that is never eaten up (<see cref="Plugin.InfiniteFood"/>; our spawn only): the consume still
/// raises OnConsumed, but the item itself stays.
/// </summary>
[HarmonyPatch(typeof(Item), "ConsumeDelayed")]
static class InfiniteFoodPatch
{
    static bool Prefix(Item __instance, bool ignoreActions, ref IEnumerator __result)
    {
        if (!Plugin.InfiniteFood.Value || !PlayTools.IsDevFood(__instance))
        {
            return true;
        }
        if (!ignoreActions)
        {
            // With ignoreActions set, not even OnConsumed is raised.
            __instance.OnConsumed?.Invoke();
        }
        __result = Empty();
        return false;
    }

    static IEnumerator Empty()
    {
        yield break;
    }
}
