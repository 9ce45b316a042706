/*
 * The developer jobs played from the start: dev mode only with the dev file, the hotkeys, the dumps
 * and survey on island load, AutoPlay's kit that never runs out, and AutoTest from the title screen
 * (the full road into the city, and a lab that writes its notes and quits).
 */
using System;
using System.IO;
using System.Linq;
using LostCity.Dev;
using LostCity.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Zorro.Core;

namespace LostCity.Tests;

public class DevTests
{
    /// <summary>
    /// The dev file sits under the test folder at BepInEx/config, named after Plugin.Id with
    /// ".Dev.cfg".
    /// </summary>
    private static string DevFile => Path.Combine(Play.Folder, "BepInEx", "config", Plugin.Id + ".Dev.cfg");

    /// <summary>
    /// Dumps, shots, surveys and reports are written under BepInEx/LostCity in the test folder.
    /// </summary>
    private static string Out(string name) => Path.Combine(Play.Folder, "BepInEx", "LostCity", name);

    /// <summary>
    /// One frame after the press lets the plug-in's update see the key.
    /// </summary>
    private static void Press(Key key, params Key[] modifiers)
    {
        Engine.Press(key, modifiers);
        Play.Frames(1);
    }

    /// <summary>
    /// Name of the item in hand, or null with an empty hand.
    /// </summary>
    private static string Held => Play.Scout.data.currentItem?.name;

    // Runs frames until done holds, at most the given simulated seconds.
    private static void Until(Func<bool> done, float seconds)
    {
        // Each round runs 30 frames, so 30 seconds allow 60 rounds, that is 1800 frames. A quit
        // request also ends the loop, and the final assert then fails unless done already holds.
        for (int i = 0; i < seconds * 2 && !done() && !Engine.QuitRequested; i++)
        {
            Play.Frames(30);
        }
        Assert.True(done());
    }

    [Fact]
    public void DevModeNeedsTheDevFile()
    {
        // With no dev file no dev or play tools exist, and none is written.
        Play.Start();
        Play.Load("Airport");
        Assert.Null(UnityEngine.Object.FindFirstObjectByType<DevTools>());
        Assert.Null(UnityEngine.Object.FindFirstObjectByType<PlayTools>());
        Assert.False(File.Exists(DevFile));
        Assert.DoesNotContain("developer config found", Play.Log);

        // Given a dev argument, the file exists and DevTools is made. The config must then carry
        // its keys, AutoTestLab among them.
        Play.Start(dev: "");
        Assert.NotNull(UnityEngine.Object.FindFirstObjectByType<DevTools>());
        Assert.Contains("(developer config found)", Play.Log);
        Assert.Contains("AutoTestLab = ", File.ReadAllText(DevFile));
    }

    [Fact]
    public void IslandLoadWritesDumpAndSurvey()
    {
        // An island load with these flags writes a dump, a materials list and a survey of the
        // Jungle slot, as text and PNG.
        Play.Start(dev: "[Dev]\nWriteDump = true\nSurvey = true\n");
        Play.Load("Level_17");
        Assert.Contains("== City", File.ReadAllText(Out("dump_Level_17_load.txt")));
        Assert.Contains("LostCity_Brick", File.ReadAllText(Out("materials_Level_17.txt")));
        var survey = File.ReadAllLines(Out(Path.Combine("survey", "Level_17_slot.txt")));
        Assert.StartsWith("survey of 'Jungle' in Level_17", survey[0]);
        Assert.True(survey.Length > 10);
        Assert.True(File.Exists(Out(Path.Combine("survey", "Level_17_slot.png"))));
    }

    [Fact]
    public void HotkeysDoWhatTheirTextSays()
    {
        Play.Start(dev: "[Dev]\nHotkeys = true\n");
        Play.Load("Level_17");
        var c = Play.Scout;
        // F5 alone and with Shift or Ctrl each put a different item in hand.
        Press(Key.F5);
        Assert.Equal("ChainShooter", Held);
        Press(Key.F5, Key.LeftShift);
        Assert.Equal("LostCityZipline", Held);
        Press(Key.F5, Key.LeftCtrl);
        Assert.Equal(FortniteMilk.ItemName, Held);
        // Hand and slots are emptied so that what F2 to F4 give is seen alone.
        c.refs.items.EquipSlot(Optionable<byte>.None);
        foreach (var slot in c.player.itemSlots) slot.EmptyOut();

        Press(Key.F2);
        Press(Key.F3);
        Press(Key.F4);
        // After F2, F3 and F4 the first two slots hold a lantern and a granola bar, the third
        // stays empty, and a jetpack is on the back.
        Assert.Equal(new[] { "Lantern", "Granola Bar", null }, c.player.itemSlots.Select(s => s.prefab?.name));
        Assert.Equal("Jetpack", c.player.backpackSlot.prefab.name);

        // F8 moves play to the Tropics segment. F7 then sets the scout down, grounded, within 4 m
        // of the city's end fire.
        Press(Key.F8);
        Play.Frames(30);
        Assert.Equal(Segment.Tropics, MapHandler.CurrentSegmentNumber);
        Press(Key.F7);
        Play.Frames(60);
        Assert.True(c.data.isGrounded);
        Assert.True(Vector3.Distance(c.transform.position, CityRuntime.Current.EndFire.transform.position) < 4f);

        Press(Key.F1);
        Assert.Contains("Missiles: alert 1:", Play.Log);

        // Shift+F10 takes one above-city shot and leaves injury at 0.5, while plain F10 clears it
        // to zero.
        c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.5f);
        Press(Key.F10, Key.LeftShift);
        Assert.Equal(0.5f, c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3);
        Assert.Single(Directory.GetFiles(Out("shots"), "user_*_city_above.png"));
        Press(Key.F10);
        Assert.Equal(0f, c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury));

        // F9 writes one dump for Level_17. F11 writes a note with city-local data and exactly one
        // PNG whose name is "user_" plus six characters.
        Press(Key.F9);
        Assert.Contains("Local character", File.ReadAllText(Directory.GetFiles(Out(""), "dump_Level_17_f9_*.txt").Single()));
        Press(Key.F11);
        Assert.Contains("city-local", File.ReadAllText(Directory.GetFiles(Out("shots"), "user_*.txt").Single()));
        Assert.Single(Directory.GetFiles(Out("shots"), "user_??????.png"));
    }

    [Fact]
    public void AutoPlayKitNeverRunsOut()
    {
        Play.Start(dev: "[Dev]\nAutoPlay = true\nInfiniteChainLauncher = true\nInfiniteJetpack = true\n"
            + "InfiniteLantern = true\nInfiniteFood = true\n");
        Play.Load("Title");
        // AutoPlay starts from the title and must reach its play mode within 30 s.
        Until(() => Play.Log.Contains("[AutoTest] play mode:"), 30f);
        Assert.Contains("[AutoTest] loading Level_17 at ascent 8", Play.Log);
        var c = Play.Scout;
        Assert.Equal("ChainShooter", Held);
        Assert.Equal(new[] { "Lantern", "Granola Bar", "ChainShooter" }, c.player.itemSlots.Select(s => s.prefab?.name));

        // Five shots at the ground ahead from a launcher of three uses.
        c.data.lookValues = HelperFunctions.DirectionToLook(c.transform.position + c.data.lookDirection_Flat * 3f - c.Head);
        // Vines are counted first, since each shot adds one.
        int vines = UnityEngine.Object.FindObjectsOfType<JungleVine>().Length;
        for (int i = 0; i < 5; i++)
        {
            CharacterInput.HoldPrimary = true;
            Play.Seconds(0.6f);
            CharacterInput.HoldPrimary = false;
            Play.Frames(2);
        }
        // Five new vines show that all five shots fired, and the launcher must carry no uses entry
        // at all.
        Assert.Equal(vines + 5, UnityEngine.Object.FindObjectsOfType<JungleVine>().Length);
        Assert.False(c.data.currentItem.data.TryGetDataEntry(DataEntryKey.ItemUses, out OptionableIntItemData _));

        // The jetpack's tank is topped up again though Hotkeys is off.
        c.player.backpackSlot.data.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData fuel);
        // Fuel cut to 20 must be back at 100 one frame later.
        fuel.Value = 20f;
        Play.Frames(1);
        Assert.Equal(100f, fuel.Value);

        // The lantern burns lit without losing fuel, and the food is eaten twice.
        Press(Key.Digit1);
        // A one-frame secondary press lights the lantern, and after 3 s it must still be lit with
        // no fuel lost.
        CharacterInput.HoldSecondary = true;
        Play.Frames(1);
        CharacterInput.HoldSecondary = false;
        var lantern = c.data.currentItem.GetComponent<Lantern>();
        Play.Seconds(3f);
        Assert.True(lantern.lit);
        Assert.True(lantern.fuel >= lantern.startingFuel);
        Press(Key.Digit2);
        // Hunger 0.5 and two eats: it must fall below 0.35, and the granola bar must still be in
        // hand.
        c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.5f);
        for (int i = 0; i < 2; i++)
        {
            CharacterInput.HoldPrimary = true;
            Play.Seconds(0.6f);
            CharacterInput.HoldPrimary = false;
            Play.Frames(2);
        }
        Assert.Equal("Granola Bar", Held);
        Assert.True(c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger) < 0.35f);
    }

    [Fact]
    public void AutoTestDrivesFromTheTitleIntoTheCity()
    {
        // Route probes are off, so the drive goes straight from the title to the city.
        Play.Start(dev: "[Dev]\nAutoTest = true\nAutoTestRouteProbes = false\n");
        Play.Load("Title");
        Until(() => Play.Log.Contains("[AutoTest] city root active: True"), 30f);
        Assert.Contains("[AutoTest] solo clicked", Play.Log);
        Assert.Contains("[AutoTest] loading Level_17", Play.Log);
        foreach (var file in new[] { "dump_Level_17_shore.txt", "dump_Level_17_slot2.txt", "propsheet.txt",
            "shots/auto_city_above.png", "shots/shore_player.png", "shots/slot2_player.png" })
        {
            Assert.True(File.Exists(Out(file)), file);
        }
        // The counts file must report 67 vending machines built.
        Assert.Contains("built.vending 67", File.ReadAllText(Out("counts.txt")));
    }

    [Fact]
    public void AutoTestLabWritesItsNotesAndQuits()
    {
        // The sounds lab lists clips, saves WAV files named "ours_*" and quits, with no failure in
        // the log.
        Play.Start(dev: "[Dev]\nAutoTest = true\nAutoTestLab = sounds\n");
        Play.Load("Title");
        Until(() => Engine.QuitRequested, 30f);
        Assert.Matches(@"sound lab: \d+ clips listed \(sounds.txt\), \d+ WAV files in sounds/", File.ReadAllText(Out("autotest.txt")));
        Assert.NotEmpty(Directory.GetFiles(Out("sounds"), "ours_*.wav"));
        Assert.DoesNotContain("FAILED", Play.Log);
    }

    [Fact]
    public void AutoTestThatTimesOutWritesItsReportAndQuits()
    {
        // Started on Airport instead of the title, the run must fail at its main-menu step within
        // 130 s, write that to autotest.txt and quit.
        Play.Start(dev: "[Dev]\nAutoTest = true\n");
        Play.Load("Airport");
        Until(() => Engine.QuitRequested, 130f);
        Assert.Contains("FAILED: main menu", File.ReadAllText(Out("autotest.txt")));
    }
}
