/*
 * Hotkey dev tools for the local scout, polled every frame in Update while the DevHotkeys setting
 * is on, each key calling one static give, heal or report method; the InfiniteJetpack refill runs
 * every frame whatever DevHotkeys says. Item prefabs are found by scanning Resources "0_Items"
 * once and caching the hit in a static field. The jetpack, lantern and food go in through
 * player.AddItem with a fresh ItemInstanceData registered first. The chain launcher, zipline gun
 * and Fortnite milk are spawned in hand by name instead. Lantern and food guids are recorded in
 * hash sets that the Harmony patches check through IsDevLantern and IsDevFood, so only these
 * spawns get endless fuel or uses.
 */
using HarmonyLib;
using LostCity.Game;
using Photon.Pun;
using Peak.Network;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LostCity.Dev;

/// <summary>
/// Dev hotkeys for testing: F5 chain launcher, Shift+F5 the zipline shooter, Ctrl+F5 the Fortnite milk, F4 the jetpack (100 fuel),
/// F2 the lantern, F3 the configured food, F10 full health, F11 a report shot.
/// </summary>
public sealed class PlayTools : MonoBehaviour
{
    /// <summary>
    /// Filled by the first scan that finds something; a failed scan leaves them null, so the next
    /// key press scans again.
    /// </summary>
    static Item _jetpack; static string _launcher;
    static float? _decaySpeed;
    void Update()
    {
        // Runs every frame regardless of hotkeys, so any jetpack worn on the back is refilled, not
        // only one given by F4.
        if (Plugin.InfiniteJetpack.Value)
        {
            KeepJetpackFull();
        }
        else
        {
            RestoreDecaySpeed();
        }
        // The setting is read every frame, so switching it off stops all hotkeys at once.
        if (!Plugin.DevHotkeys.Value)
        {
            return;
        }
        Keyboard k = Keyboard.current;
        // Keyboard.current is null when no keyboard device is present.
        if (k == null)
        {
            return;
        }
        // The F5 checks read the same frame's shift and ctrl state, so one press gives exactly
        // one of launcher, zipline or milk.
        if (k.f5Key.wasPressedThisFrame && !k.shiftKey.isPressed && !k.ctrlKey.isPressed)
        {
            GiveChainLauncher();
        }
        if (k.f5Key.wasPressedThisFrame && k.shiftKey.isPressed)
        {
            GiveZipline();
        }
        if (k.f5Key.wasPressedThisFrame && k.ctrlKey.isPressed && !k.shiftKey.isPressed)
        {
            GiveMilk();
        }
        if (k.f4Key.wasPressedThisFrame)
        {
            GiveJetpack();
        }
        if (k.f2Key.wasPressedThisFrame)
        {
            GiveLantern();
        }
        if (k.f3Key.wasPressedThisFrame)
        {
            GiveFood();
        }
        // Only unshifted F10 heals; Shift+F10 does nothing here.
        if (k.f10Key.wasPressedThisFrame && !k.shiftKey.isPressed)
        {
            Heal();
        }
        if (k.f11Key.wasPressedThisFrame)
        {
            ReportShot();   // a shot of the world, what lies under the crosshair noted
        }
    }

    /// <summary>
    /// F10: full health. Clears all afflictions and refills the stamina.
    /// </summary>
    public static void Heal()
    {
        Character local = Character.localCharacter;
        // No local scout, or a dead one, gets no healing.
        if (local == null || local.data.dead)
        {
            return;
        }
        local.refs.afflictions.ClearAllStatus(false, false);
        local.AddStamina(1f);
        Plugin.Log.LogInfo("Healed fully (F10).");
    }

    /// <summary>The vanilla jetpack item: the prefab in Resources/0_Items carrying a JetpackItem.</summary>
    static Item JetpackPrefab()
    {
        if (_jetpack != null)
        {
            return _jetpack;
        }
        foreach (Item it in Resources.LoadAll<Item>("0_Items"))
        {
            // The first item in LoadAll order with a JetpackItem anywhere below it, inactive
            // children included, is cached and returned.
            if (it.GetComponentInChildren<JetpackItem>(true) != null) { return _jetpack = it; }
        }
        return null;
    }

    /// <summary>
    /// F4: the local scout gets a jetpack with a full tank (fuel 100, 100%), worn on the back.
    /// </summary>
    public static void GiveJetpack()
    {
        Character local = Character.localCharacter;
        Item prefab = JetpackPrefab();
        if (local == null || local.player == null || prefab == null)
        {
            Plugin.Log.LogWarning("No jetpack item found in Resources/0_Items.");
            return;
        }
        // A new guid gives this jetpack its own data, registered with ItemInstanceDataHandler
        // before AddItem receives it.
        ItemInstanceData data = new ItemInstanceData(Guid.NewGuid());
        ItemInstanceDataHandler.AddInstanceData(data);
        // FloatItemData entries (keys 10 fuel, 11 amountOfFuelUsed)
        data.RegisterEntry<FloatItemData>(DataEntryKey.Fuel, new FloatItemData { Value = 100f });
        data.RegisterEntry<FloatItemData>(DataEntryKey.amountOfFuelUsed, new FloatItemData { Value = 1f });
        // AddItem reports false when the item can't be placed; the slot it lands in is discarded.
        bool ok = local.player.AddItem(prefab.itemID, data, out _);
        Plugin.Log.LogInfo("Gave the local scout a '" + prefab.name + "' (" + (ok ? "on the back" : "FAILED: is the backpack slot taken?")
            + (Plugin.InfiniteJetpack.Value ? ", fuel never runs out" : "") + ").");
    }

    /// <summary>
    /// Infinite jetpack: the fuel decay speed is held at 0 and the tank on the back is kept full
    /// (fuel 100, amountOfFuelUsed 1).
    /// </summary>
    static void KeepJetpackFull()
    {
        Character local = Character.localCharacter;
        if (local == null || local.refs.movement == null)
        {
            return;
        }
        // The decay speed is reset every frame, even when nothing is on the back.
        if (_decaySpeed == null) { _decaySpeed = local.refs.movement.jetpackFuelDecaySpeed; }
        local.refs.movement.jetpackFuelDecaySpeed = 0f;
        ItemSlot slot = null;
        if (local.player != null)
        {
            slot = local.player.backpackSlot;
        }
        // An empty backpack slot, or one without data, leaves only the decay speed held at 0.
        if (slot == null || slot.IsEmpty() || slot.data == null)
        {
            return;
        }
        FloatItemData fuel = null, used = null;
        // Values are only raised, never lowered, and a missing entry is left missing; fuel at 37.5
        // becomes 100, fuel already at 100 is untouched.
        if (slot.data.TryGetDataEntry<FloatItemData>(DataEntryKey.Fuel, out fuel) && fuel.Value < 100f)
        {
            fuel.Value = 100f;
        }
        if (slot.data.TryGetDataEntry<FloatItemData>(DataEntryKey.amountOfFuelUsed, out used) && used.Value < 1f)
        {
            used.Value = 1f;
        }
    }

    /// <summary>Puts back the fuel decay speed saved before the infinite jetpack held it at 0.</summary>
    static void RestoreDecaySpeed()
    {
        Character local = Character.localCharacter;
        if (_decaySpeed == null || local == null || local.refs.movement == null)
        {
            return;
        }
        local.refs.movement.jetpackFuelDecaySpeed = _decaySpeed.Value;
        _decaySpeed = null;
    }

    /// <summary>The vanilla chain launcher: the item whose VineShooter fires a vine prefab named with "Chain".</summary>
    static string LauncherName()
    {
        if (_launcher != null)
        {
            return _launcher;
        }
        foreach (Item it in Resources.LoadAll<Item>("0_Items"))
        {
            VineShooter shooter = it.GetComponentInChildren<VineShooter>(true);
            if (shooter != null && shooter.vinePrefab != null
                && shooter.vinePrefab.name.IndexOf("Chain", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The item's name is cached, not the Item, because SpawnItemInHand takes a name.
                return _launcher = it.name;
            }
        }
        return null;
    }

    /// <summary>
    /// F5 spawns the chain launcher in the hand. No guid is recorded, because the uses patch
    /// recognises any VineShooter item, so every launcher benefits while InfiniteChainLauncher is
    /// on.
    /// </summary>
    public static void GiveChainLauncher()
    {
        Character local = Character.localCharacter;
        string name = LauncherName();
        if (local == null || name == null)
        {
            Plugin.Log.LogWarning("No chain launcher item found in Resources/0_Items.");
            return;
        }
        local.refs.items.SpawnItemInHand(name);
        Plugin.Log.LogInfo("Gave the local scout a '" + name + "'"
            + (Plugin.InfiniteChainLauncher.Value ? " (uses never run out)" : "") + ".");
    }

    /// <summary>Shift+F5: the gun that fires our zipline.</summary>
    public static void GiveZipline()
    {
        Character local = Character.localCharacter;
        // Registration is attempted before checking Ready, so the very first Shift+F5 can register
        // the zipline and give it.
        Zipline.EnsureRegistered();
        if (local == null || !Zipline.Ready)
        {
            Plugin.Log.LogWarning("No zipline shooter (not registered).");
            return;
        }
        local.refs.items.SpawnItemInHand("LostCityZipline");
        Plugin.Log.LogInfo("Gave the local scout a zipline shooter.");
    }

    /// <summary>Ctrl+F5: the Fortnite milk.</summary>
    public static void GiveMilk()
    {
        Character local = Character.localCharacter;
        FortniteMilk.EnsureRegistered();
        if (local == null || !FortniteMilk.Ready)
        {
            Plugin.Log.LogWarning("No Fortnite milk (not registered).");
            return;
        }
        local.refs.items.SpawnItemInHand(FortniteMilk.ItemName);
        Plugin.Log.LogInfo("Gave the local scout a Fortnite milk.");
    }

    // our test gear: items spawned through this class carry a remembered instance guid
    static readonly HashSet<Guid> DevLanterns = new HashSet<Guid>();
    /// <summary>
    /// Entries are only ever added, never removed, so a marked item stays marked.
    /// </summary>
    static readonly HashSet<Guid> DevFood = new HashSet<Guid>();

    /// <summary>our spawn of a lantern.</summary>
    internal static bool IsDevLantern(Item it)
    {
        // A null item or item without data counts as not ours.
        return it != null && it.data != null && DevLanterns.Contains(it.data.guid);
    }

    /// <summary>our spawn of the food.</summary>
    internal static bool IsDevFood(Item it)
    {
        return it != null && it.data != null && DevFood.Contains(it.data.guid);
    }

    /// <summary>The vanilla lantern item: a prefab carrying Lantern, preferably not the faerie one.</summary>
    static Item LanternPrefab()
    {
        if (_lantern != null)
        {
            return _lantern;
        }
        Item fallback = null;
        foreach (Item it in Resources.LoadAll<Item>("0_Items"))
        {
            if (it.GetComponentInChildren<Lantern>(true) == null)
            {
                continue;
            }
            // The first lantern without "Faerie" in its name wins at once; Faerie lanterns are
            // kept only as a fallback when no other lantern exists.
            if (it.name.IndexOf("Faerie", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return _lantern = it;
            }
            fallback = fallback ?? it;
        }
        // A null fallback is cached as null, so a failed search repeats on the next call.
        return _lantern = fallback;
    }

    static Item _lantern, _food;
    static string _foodFor;

    /// <summary>The configured food, matched ignoring spaces ("Texas Toast" finds "Texas_Toast").</summary>
    static Item FoodPrefab()
    {
        // The config is read on every call; only spaces are stripped, so "Big Loaf" becomes
        // "BigLoaf".
        string want = Plugin.PlayFood.Value.Replace(" ", "");
        if (_food != null && _foodFor == want)
        {
            // A null result is never cached this way, so a search that found nothing runs again
            // next time.
            return _food;            // the config is unchanged: no new search
        }
        _food = null;
        _foodFor = want;
        foreach (Item it in Resources.LoadAll<Item>("0_Items"))
        {
            string key = it.name.Replace(" ", "");
            if (string.Equals(key, want, StringComparison.OrdinalIgnoreCase))
            {
                // An exact match, ignoring case and spaces, returns at once and overrides any
                // earlier partial match.
                return _food = it;
            }
            // Otherwise the first name containing the wanted text is held as a fallback; with
            // "Loaf", "Big Loaf" is kept unless a later item is named exactly "Loaf".
            if (_food == null && key.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _food = it;
            }
        }
        return _food;
    }

    /// <summary>Adds a new instance of the prefab to a free slot of the local scout, its guid noted in marks.</summary>
    static bool GiveToSlot(Item prefab, HashSet<Guid> marks, string what, string infinite)
    {
        Character local = Character.localCharacter;
        if (local == null || local.player == null || prefab == null)
        {
            Plugin.Log.LogWarning("No " + what + " item found in Resources/0_Items.");
            return false;
        }
        ItemInstanceData data = new ItemInstanceData(Guid.NewGuid());
        ItemInstanceDataHandler.AddInstanceData(data);
        // The guid is recorded before AddItem, so it stays in the set even when the add fails.
        marks.Add(data.guid);
        // The out slot is only read when ok is true.
        bool ok = local.player.AddItem(prefab.itemID, data, out ItemSlot slot);
        Plugin.Log.LogInfo("Gave the local scout a '" + prefab.name + "' (" + (ok ? "slot " + slot.itemSlotID : "FAILED: are all slots full?") + infinite + ").");
        return ok;
    }

    /// <summary>F2: the vanilla lantern.</summary>
    public static bool GiveLantern()
    {
        return GiveToSlot(LanternPrefab(), DevLanterns, "lantern",
            Plugin.InfiniteLantern.Value ? ", fuel never runs out" : "");
    }

    /// <summary>F3: the configured food.</summary>
    public static bool GiveFood()
    {
        return GiveToSlot(FoodPrefab(), DevFood, "'" + Plugin.PlayFood.Value + "' food",
            Plugin.InfiniteFood.Value ? ", never used up" : "");
    }

    /// <summary>
    /// F11: what is on screen: a screenshot plus a note of the local scout, where the camera looks,
    /// and the names of what the view line passes through out to 200 m along the middle of the screen.
    /// </summary>
    public static void ReportShot()
    {
        string dir = Path.Combine(DevDump.Folder, "shots");
        Directory.CreateDirectory(dir);
        // Stamps have one-second resolution, so two shots within the same second share file names.
        string stamp = DateTime.Now.ToString("HHmmss");
        // Unity writes the screenshot at the end of the frame; the text file below is written
        // straight away.
        ScreenCapture.CaptureScreenshot(Path.Combine(dir, "user_" + stamp + ".png"));

        StringBuilder txt = new StringBuilder();
        Camera cam = Camera.main;
        Character local = Character.localCharacter;
        if (local != null)
        {
            txt.AppendLine($"scout centre {local.Center}");
            SlotFrame f = CityRuntime.Current?.Frame;
            if (f != null)
            {
                // Inverse rotation of the offset from the frame start gives the position in the
                // frame's own axes; with a frame turned 90° about Y, a scout 10 m along world X
                // from Start reads as (0, 0, 10).
                txt.AppendLine($"city-local {Quaternion.Inverse(f.Rotation) * (local.Center - f.Start)}");
            }
        }
        if (cam != null)
        {
            txt.AppendLine($"camera {cam.transform.position} looking {cam.transform.forward}");
            // All layers (~0) and trigger colliders are hit; RaycastAll returns hits in no set
            // order, hence the sort by distance.
            RaycastHit[] hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 200f,
                ~0, QueryTriggerInteraction.Collide);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                // The scout's own colliders are skipped so the report starts with the world.
                if (local != null && h.collider.transform.IsChildOf(local.transform))
                {
                    continue;
                }
                // The renderer is sought in the collider's parents first, then its children.
                Renderer rend = h.collider.GetComponentInParent<Renderer>() ?? h.collider.GetComponentInChildren<Renderer>();
                string mat = rend != null
                    ? string.Join(", ", Array.ConvertAll(rend.sharedMaterials, m => m != null ? m.name + " (" + m.shader.name + ")" : "null"))
                    : "no renderer";
                txt.AppendLine($"hit {h.distance:F1}: {NamePath(h.collider.transform)} layer {LayerMask.LayerToName(h.collider.gameObject.layer)}{(h.collider.isTrigger ? " trigger" : "")}, materials {mat}");
                // Writing stops once the text passes 3000 characters; the line that crossed the
                // limit is kept.
                if (txt.Length > 3000)
                {
                    break;
                }
            }
        }
        File.WriteAllText(Path.Combine(dir, "user_" + stamp + ".txt"), txt.ToString());
        Plugin.Log.LogInfo("Report shot user_" + stamp + " saved.");
    }

    /// <summary>The hierarchy-path style name of a transform chain up to the root.</summary>
    static string NamePath(Transform t)
    {
        string name = t.name;
        Transform p = t.parent;
        // Parents stop being prepended once the path reaches 200 characters, so very deep chains
        // lose their top.
        while (p != null && name.Length < 200)
        {
            name = p.name + "/" + name;
            p = p.parent;
        }
        return name;
    }
}
