/*
 * Checks the plug-in's start. The config file must hold exactly the settings the plug-in binds.
 * Title and airport must get no city. Level_17 must get the city in slot 2, with the vanilla
 * jungle and its weather hidden. The city must wake near the shore and show its title further in,
 * with its statue, its end descent, its filled parts and its report lines, and no error. A second
 * test shows settings read on load: the city off keeps the island vanilla.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using LostCity.Game;
using UnityEngine;

namespace LostCity.Tests;

public class StartTests
{
    static string Cfg => File.ReadAllText(Path.Combine(Play.Folder, "BepInEx", "config", Plugin.Id + ".cfg"));

    [Fact]
    public void IslandGetsTheCity()
    {
        Play.Start();
        Assert.Contains("Plugin LostCity 0.7.0 loaded.", Play.Log);
        // These are the bound settings, found by reflection over the plug-in's private static
        // fields and kept to those of its own config file.
        var bound = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>()
            .Where(e => e.ConfigFile == Plugin.Instance.Config).Select(e => e.Definition.ToString());
        var written = new List<string>();
        string section = null;
        // Each key line outside a comment becomes section.key under the last section header, so
        // the two sorted lists must match entry for entry.
        foreach (var line in Cfg.Split('\n').Select(l => l.Trim()))
        {
            if (line.StartsWith('[')) section = line.Trim('[', ']');
            else if (line.Contains(" = ") && !line.StartsWith('#')) written.Add(section + "." + line.Split(" = ")[0]);
        }
        Assert.Equal(bound.OrderBy(d => d), written.OrderBy(d => d));

        Play.Load("Title");
        Play.Load("Airport");
        Assert.Null(CityRuntime.Current);
        Assert.DoesNotContain("Lost City built", Play.Log);

        Play.Load("Level_17");
        var city = CityRuntime.Current;
        Assert.Equal("LostCity", city.Root.name);
        Assert.Matches(@"Lost City built for Level_17 \(.*\n(.*\n)*.*Vanilla slot 2 content 'Jungle' hidden\.", Play.Log);
        Assert.False(MapHandler.Instance.transform.Find("Tropics_Weather").gameObject.activeSelf);

        // At z = 12 the city wakes and the slot's vanilla parent is off. Further in, at z = 41,
        // the progress title reads LOST CITY.
        Play.Warp(new Vector3(0f, 0f, 12f));
        Play.Frames(2);
        Assert.True(city.Root.activeInHierarchy);
        Assert.False(city.VanillaParent.activeInHierarchy);
        Play.Warp(new Vector3(0f, 0f, 41f));
        Play.Frames(2);
        Assert.Equal("LOST CITY", Object.FindFirstObjectByType<MountainProgressHandler>().shownTitle);

        Assert.Same(city.Root.transform, city.Statue.Statue.parent);
        Assert.True(city.EndLift > 0f);
        Assert.NotNull(city.CampRoot.transform.Find("LostCity_EndDescent"));
        foreach (var part in new[] { "Boulders", "Overgrowth", "GiantIvy", "Beehives", "Beacons", "Birds" })
        {
            Assert.True(city.Root.transform.Find(part).childCount > 0, part);
        }
        foreach (var line in new[] { "amulet statue: 'AncientStatue'", "end lifted by", "end descent boulders:", "overgrowth:",
            "giant ivy:", "beehives:", "landmark beacons:", "birds:", "slot weather off: Tropics_Weather" })
        {
            Assert.Contains(city.Materials.Report, l => l.StartsWith(line));
        }
        Assert.DoesNotContain("Error", Play.Log);
        Assert.DoesNotContain("Exception", Play.Log);
    }

    [Fact]
    public void SettingsChangeTheNextRun()
    {
        Play.Start("[General]\nEnabled = false\n\n[Water]\nBreathSeconds = 10\n");
        // The file written with BreathSeconds = 10 reads 12.5 after loading, and Enabled = false
        // is kept.
        Assert.Contains("BreathSeconds = 12.5", Cfg);
        Assert.Contains("Enabled = false", Cfg);

        Play.Load("Level_17");
        Assert.Null(CityRuntime.Current);
        Assert.Contains("island stays vanilla", Play.Log);
        Assert.Equal("Jungle", MapHandler.Instance.segments[CityRuntime.SlotIndex].segmentParent.name);
    }
}
