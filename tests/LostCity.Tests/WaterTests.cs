/*
 * The flood's jobs played from the start: drowning, water breaking a fall, the underwater haze, the
 * rescue of a scout who fell out of the city, and the fog's pace. Each loads the plug-in through
 * Play.Start, wakes the city's segment at the shore campfire as a player would, and reads what the
 * player would see.
 */
using System.Text.RegularExpressions;
using LostCity.Game;
using UnityEngine;

namespace LostCity.Tests;

/// <summary>
/// Each test builds its own run from the settings text it passes, so no test depends on another's
/// state.
/// </summary>
public class WaterTests
{
    /// <summary>
    /// Read again on every use, so the tests keep seeing the city even after Play.Load replaces the
    /// scene.
    /// </summary>
    private static CityState City => CityRuntime.Current;

    private static Vector3 World(Vector3 local) => City.Frame.ToWorld(local);

    // Standing on the flood's bed in open water off the dock: the head is under.
    private static Vector3 OnTheBed => World(new Vector3(10f, City.Layout.Water.BedY + 0.5f, 60f));

    private static float Injury => Play.Scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);

    /// <summary>
    /// The steps run in order: start with the given settings, load the level, stand 1.5 units above
    /// the start point, then wait 30 frames so the segment can wake before the check on its root.
    /// </summary>
    private static void ToCity(string settings = null)
    {
        Play.Start(settings);
        Play.Load("Level_17");
        Play.Warp(World(City.Layout.StartPoint + Vector3.up * 1.5f));
        Play.Frames(30);
        Assert.True(City.Root.activeInHierarchy);
    }

    [Fact]
    public void UnderTheFloodTheDrownBarFillsThenHurts()
    {
        // Breath of 2 seconds means 1 second under fills the bar to about 0.5. At 2.5 seconds the
        // bar is full and has been for 0.5 seconds, and 0.5 of injury per second makes about 0.25
        // of injury.
        ToCity("[Water]\nBreathSeconds = 2\nRecoverSeconds = 1\nDrownStatusPerSecond = 0.5\n");
        // The fill is the part of the drown bar that is shown only while the bar has something in
        // it.
        var fill = GameObject.Find("LostCity_DrownBar").transform.Find("FullBar/Stamina").gameObject;

        Play.Warp(OnTheBed);
        Play.Seconds(1f);
        Assert.True(Drowning.Under);
        Assert.InRange(Drowning.Level, 0.4f, 0.6f);
        Assert.True(fill.activeSelf);
        Assert.Equal(0f, Injury);

        Play.Seconds(1.5f);
        Assert.Equal(1f, Drowning.Level);
        Assert.InRange(Injury, 0.15f, 0.35f);

        // Recovering from full over 1 second gives about 0.5 after 0.5 seconds and 0 after 1.1
        // seconds. Taking the injury value at the surface shows that recovering heals nothing.
        Play.Warp(World(City.Layout.DockPoint + Vector3.up * 1.5f));
        float hurt = Injury;
        Play.Seconds(0.5f);
        Assert.InRange(Drowning.Level, 0.4f, 0.6f);
        Play.Seconds(0.6f);
        Assert.Equal(0f, Drowning.Level);
        Assert.False(fill.activeSelf);
        Assert.Equal(hurt, Injury);
    }

    [Fact]
    public void DrowningAndHazeOffLeaveTheScoutAlone()
    {
        // With both switches off, the drown bar stays empty and the haze objects are never made.
        ToCity("[Water]\nDrowning = false\nUnderwaterHaze = false\n");
        Play.Warp(OnTheBed);
        Play.Seconds(1f);
        Assert.Equal(0f, Drowning.Level);
        Assert.Null(GameObject.Find("LostCity_UnderwaterHaze"));
        Assert.Null(GameObject.Find("LostCity_UnderwaterVignette"));
    }

    [Fact]
    public void WaterBreaksAFallButNotFromFarAbove()
    {
        ToCity();
        float bed = OnTheBed.y;
        // A drop of 30 units hits the water faster than 25 and is slowed to under half that speed.
        // It lands at least 3 units deep, but no deeper than the water between the bed and the
        // surface, and causes no injury.
        Play.Warp(OnTheBed + Vector3.up * 30f);
        Play.Seconds(3f);
        Assert.True(Play.Scout.data.isGrounded);
        Assert.True(WaterFalls.EntrySpeed > 25f);
        Assert.True(WaterFalls.LandSpeed < WaterFalls.EntrySpeed * 0.5f);
        Assert.InRange(WaterFalls.LandDepth, 3f, City.Layout.Water.Level - bed);
        Assert.Equal(0f, Injury);

        // From 100 units up, the water still lets the scout land faster than 14, so the landing
        // hurts.
        Play.Warp(OnTheBed + Vector3.up * 100f);
        Play.Seconds(5f);
        Assert.True(Play.Scout.data.isGrounded);
        Assert.True(WaterFalls.LandSpeed > 14f);
        Assert.True(Injury > 0f);
    }

    [Fact]
    public void TheCameraUnderTheFloodSeesTheHaze()
    {
        ToCity();
        Play.Warp(OnTheBed);
        Play.Frames(2);
        var haze = GameObject.Find("LostCity_UnderwaterHaze");
        var vignette = GameObject.Find("LostCity_UnderwaterVignette");
        // The haze follows the main camera because it is its child.
        Assert.Same(Camera.main.transform, haze.transform.parent);
        Assert.True(vignette.activeSelf);

        Play.Warp(World(City.Layout.DockPoint + Vector3.up * 1.5f));
        Play.Frames(2);
        Assert.False(haze.activeSelf);
        Assert.False(vignette.activeSelf);
    }

    [Fact]
    public void ASceneChangeUnderTheFloodTakesTheHazeAway()
    {
        ToCity();
        Play.Warp(OnTheBed);
        Play.Frames(2);
        var vignette = GameObject.Find("LostCity_UnderwaterVignette");
        // No frames pass after the load, so the vignette must already be turned off during the
        // scene change.
        Play.Load("Airport");
        Assert.False(vignette.activeSelf);
    }

    [Fact]
    public void AScoutFallenOutOfTheCityIsTakenBackToTheDockOncePerCooldown()
    {
        ToCity();
        // This point is 35 units under the flood's bed, which is out of the city.
        Vector3 below = World(new Vector3(0f, City.Layout.Water.BedY - 35f, 100f));
        Vector3 dock = World(City.Layout.DockPoint);
        Play.Warp(below);
        Play.Seconds(1.5f);
        Assert.True(Vector3.Distance(dock, Play.Scout.transform.position) < 2f);

        // This second fall comes within the cooldown, so after 1 second the scout is still
        // falling. The warp back comes only later, which makes two warps logged in all.
        Play.Warp(below + Vector3.down * 10f);
        Play.Seconds(1f);
        Assert.True(Play.Scout.transform.position.y < below.y - 10f);
        Play.Seconds(2.5f);
        Assert.True(Vector3.Distance(dock, Play.Scout.transform.position) < 2f);
        Assert.Equal(2, Regex.Matches(Play.Log, "Fell out of the city at .*; warping back to the dock").Count);
    }

    [Fact]
    public void TheFogMovesAtItsOwnSpeedTimesTheSetting()
    {
        // Only the fog is checked, so the scout is never moved. The game's speed of 0.30 times 2
        // gives 0.6, compared to 4 decimal places.
        Play.Start("[Fog]\nSpeedMultiplier = 2\n");
        Play.Load("Level_17");
        Play.Frames(2);
        Assert.Contains("Fog: the game's speed 0.30 u/s, now x2.00.", Play.Log);
        Assert.Equal(0.6f, Object.FindAnyObjectByType<OrbFogHandler>().speed, 4);
    }
}
