/*
 * The host's part: what BepInEx and the game's loop do around the plug-in. It installs the game
 * stand-in's scenes and assets, lets the stand-in chainloader start every [BepInPlugin] class of the
 * DLLs in BepInEx/plugins and then of the LostCity assembly, then runs commands (the arguments, or
 * standard input, one a line): load a scene, run frames, press a key, move and turn the scout, hold its
 * buttons, let other players join or host the lobby, print its state and the screen's text, find objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace Host;

public static class Program
{
    private const float FrameSeconds = 1f / 60f;

    public static int Main(string[] args)
    {
        GameWorld.Install();
        foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
        {
            Chainloader.Load(Assembly.LoadFrom(dll));
        }
        Chainloader.Load(Assembly.Load("LostCity"));
        IEnumerable<string> commands = args.Length > 0 ? args : Lines();
        foreach (var line in commands)
        {
            var command = line.Trim();
            if (command.Length == 0 || command.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }
            Console.WriteLine("> " + command);
            try
            {
                if (!Run(command) || Engine.QuitRequested)
                {
                    break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
            }
        }
        return 0;
    }

    private static IEnumerable<string> Lines()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            yield return line;
        }
    }

    private static bool Run(string command)
    {
        var parts = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var rest = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts[0].ToLowerInvariant())
        {
            case "load":
                Load(rest);
                break;
            case "frames":
                Frames(int.Parse(rest, CultureInfo.InvariantCulture));
                break;
            case "key":
                Press(rest);
                break;
            case "warp":
                Scout().photonView.RPC("WarpPlayerRPC", RpcTarget.All, Point(rest), false);
                Frames(1);
                break;
            case "look":
                var scout = Scout();
                scout.data.lookValues = HelperFunctions.DirectionToLook(Point(rest) - scout.Head);
                Frames(1);
                break;
            case "use":
                Hold(() => CharacterInput.HoldPrimary = true, () => CharacterInput.HoldPrimary = false, Seconds(rest));
                break;
            case "use2":
                Hold(() => CharacterInput.HoldSecondary = true, () => CharacterInput.HoldSecondary = false, Seconds(rest));
                break;
            case "interact":
                Console.WriteLine("looking at: " + (Interaction.instance?.bestInteractable is IInteractible i ? i.GetName() : "nothing"));
                Hold(() => CharacterInput.HoldInteract = true, () => CharacterInput.HoldInteract = false, Seconds(rest));
                break;
            case "join":
                Lobby();
                PhotonNetwork.AddRemotePlayer(Nick(rest), Properties(rest));
                Frames(1);
                break;
            case "host":
                Lobby();
                var host = PhotonNetwork.PlayerListOthers.FirstOrDefault(p => p.NickName == Nick(rest)) ?? PhotonNetwork.AddRemotePlayer(Nick(rest));
                PhotonNetwork.SetMasterClient(host);
                PhotonNetwork.CurrentRoom.SetCustomProperties(Properties(rest));
                Frames(1);
                break;
            case "status":
                Status();
                break;
            case "find":
                Find(rest);
                break;
            case "quit":
                return false;
            default:
                Console.WriteLine("unknown command: " + parts[0]);
                break;
        }
        return true;
    }

    /// <summary>
    /// Title loads as it is; the airport through the menu's solo button and an island through the
    /// kiosk when they are there. Otherwise the scene loads in a solo room, as the game's solo start makes one.
    /// </summary>
    private static void Load(string scene)
    {
        var menu = UnityEngine.Object.FindFirstObjectByType<MainMenu>();
        var kiosk = UnityEngine.Object.FindFirstObjectByType<AirportCheckInKiosk>();
        if (scene == "Airport" && menu != null)
        {
            menu.PlaySoloClicked();
        }
        else if (scene.StartsWith("Level_", StringComparison.Ordinal) && kiosk != null)
        {
            kiosk.photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, scene, 0, RunSettings.GetSerializedRunSettings());
        }
        else
        {
            if (scene != "Title" && !PhotonNetwork.InRoom)
            {
                PhotonNetwork.OfflineMode = true;
                PhotonNetwork.CreateRoom("solo");
            }
            SceneManager.LoadScene(scene);
        }
        Frames(2);
        Console.WriteLine("scene " + SceneManager.GetActiveScene().name);
    }

    /// <summary>The local scout's room taken online as a lobby; made first, as a solo room is, when there is none.</summary>
    private static void Lobby()
    {
        if (!PhotonNetwork.InRoom)
        {
            PhotonNetwork.OfflineMode = true;
            PhotonNetwork.CreateRoom("lobby");
        }
        PhotonNetwork.OfflineMode = false;
    }

    private static void Frames(int n)
    {
        for (var i = 0; i < n && !Engine.QuitRequested; i++)
        {
            Engine.Step(FrameSeconds);
        }
    }

    /// <summary>A one-frame press, with Shift, Ctrl or Alt held for that frame when written before it ("Shift+F5"); a digit is the number key.</summary>
    private static void Press(string spec)
    {
        var names = spec.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var modifiers = names.Take(names.Length - 1).Select(m => m.ToLowerInvariant() switch
        {
            "shift" => Key.LeftShift,
            "ctrl" => Key.LeftCtrl,
            "alt" => Key.LeftAlt,
            _ => Enum.Parse<Key>(m, true)
        }).ToArray();
        var key = names[^1].Length == 1 && char.IsDigit(names[^1][0]) ? "Digit" + names[^1] : names[^1];
        Engine.Press(Enum.Parse<Key>(key, true), modifiers);
        Frames(1);
    }

    private static void Hold(Action press, Action release, float seconds)
    {
        press();
        Frames(Math.Max(1, (int)Math.Ceiling(seconds / FrameSeconds)));
        release();
        Frames(1);
    }

    private static void Status()
    {
        var c = Scout();
        var a = c.refs.afflictions;
        var statuses = Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)).Cast<CharacterAfflictions.STATUSTYPE>()
            .Where(s => a.GetCurrentStatus(s) > 0f)
            .Select(s => s + " " + a.GetCurrentStatus(s).ToString("F3", CultureInfo.InvariantCulture));
        var slots = c.player.itemSlots.Select(s => s.IsEmpty() ? "-" : s.prefab.name);
        Console.WriteLine($"scene {SceneManager.GetActiveScene().name}, time {Time.time:F2} s");
        Console.WriteLine($"scout at {V(c.transform.position)}, looking {V(c.data.lookDirection)}, grounded {c.data.isGrounded}, "
            + $"climbing a vine {c.data.isVineClimbing}, stamina {c.data.currentStamina:F2}, dead {c.data.dead}");
        Console.WriteLine("statuses: " + (statuses.Any() ? string.Join(", ", statuses) : "none"));
        Console.WriteLine("held: " + (c.data.currentItem != null ? c.data.currentItem.name + Data(c.data.currentItem, c.data.currentItem.data) : "nothing") + "; slots: " + string.Join(", ", slots)
            + "; back: " + (c.player.backpackSlot.IsEmpty() ? "-" : c.player.backpackSlot.prefab.name + Data(c.player.backpackSlot.prefab, c.player.backpackSlot.data)));
        if (MapHandler.Instance != null)
        {
            Console.WriteLine("segment " + MapHandler.CurrentSegmentNumber);
        }
        if (Engine.OnScreen.Count > 0)
        {
            Console.WriteLine("on screen: " + string.Join("\n", Engine.OnScreen));
        }
    }

    /// <summary>An item's data as the HUD reads it: uses left (all of them until one is taken), fuel, times cooked.</summary>
    private static string Data(Item item, ItemInstanceData data)
    {
        var entries = (data?.data ?? new Dictionary<DataEntryKey, DataEntryValue>()).Where(e => e.Key != DataEntryKey.ItemUses).Select(e => e.Key + " " + e.Value switch
        {
            FloatItemData f => f.Value.ToString("F2", CultureInfo.InvariantCulture),
            IntItemData i => i.Value.ToString(CultureInfo.InvariantCulture),
            _ => e.Value.ToString()
        });
        var uses = data != null && data.TryGetDataEntry(DataEntryKey.ItemUses, out OptionableIntItemData u) && u.HasData ? u.Value : item.totalUses;
        if (uses >= 0)
        {
            entries = entries.Prepend("ItemUses " + uses);
        }
        return entries.Any() ? " (" + string.Join(", ", entries) + ")" : "";
    }

    private static void Find(string text)
    {
        var found = Resources.FindObjectsOfTypeAll<Transform>()
            .Where(t => t.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(t => Path(t), StringComparer.Ordinal)
            .ToList();
        foreach (var t in found.Take(200))
        {
            Console.WriteLine($"{Path(t)} at {V(t.position)} {(t.gameObject.activeInHierarchy ? "active" : "inactive")}");
        }
        Console.WriteLine(found.Count + " found" + (found.Count > 200 ? " (first 200 shown)" : ""));
    }

    private static Character Scout() => Character.localCharacter ?? throw new InvalidOperationException("no local scout in this scene");

    private static string Nick(string text) => text.Split(' ', 2)[0];

    /// <summary>The KEY=VALUE pairs after the player's name.</summary>
    private static Hashtable Properties(string text)
    {
        var properties = new Hashtable();
        foreach (var pair in text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(p => p.Split('=', 2)))
        {
            properties[pair[0]] = pair.Length > 1 ? pair[1] : "";
        }
        return properties;
    }

    private static float Seconds(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static Vector3 Point(string text)
    {
        var xyz = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(xyz[0], xyz[1], xyz[2]);
    }

    private static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", v.x, v.y, v.z);

    private static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;
}
