/*
 * Loads the plug-in through Play and checks the built city: it must be the segment's root, have
 * counted renderers and colliders, have all 29 surface materials and copied water, and give the
 * same content hash for the same fixed seed on Level_17 and Level_2. A second test loads a plug-in
 * named Terrain Shuffle beside it and expects the island to stay as the game made it. A third
 * measures a cube statue in a slot frame turned to +X.
 */
using System;
using System.Linq;
using BepInEx;
using LostCity.Game;
using LostCity.Gen;
using UnityEngine;
using UnityEngine.StandIn;

namespace LostCity.Tests;

public class CityTests
{
    [Fact]
    public void FixedSeedBuildsTheSameCityOnTwoIslands()
    {
        Play.Start("[General]\nFixedSeed = 12345\n\n[Weather]\nSlotStorms = true\n");
        Play.Load("Level_17");
        var city = CityRuntime.Current;
        var root = city.Root.transform;
        Assert.Equal("LostCity", root.name);
        // The city's root must be the one set as the slot's segment parent on the map.
        Assert.Same(root.gameObject, MapHandler.Instance.segments[CityRuntime.SlotIndex].segmentParent);
        Assert.Contains(root.Cast<Transform>(), t => t.name == "B00");
        // Builder counts must be at least 1 and at most the components really under the root,
        // inactive ones included.
        Assert.InRange(city.Builder.Renderers, 1, root.GetComponentsInChildren<MeshRenderer>(true).Length);
        Assert.InRange(city.Builder.Colliders, 1, root.GetComponentsInChildren<Collider>(true).Length);
        Assert.True(city.Water.transform.IsChildOf(root));
        var surfaces = Enum.GetValues<Surface>();
        Assert.Equal(29, surfaces.Length);
        Assert.All(surfaces, s => Assert.Equal("LostCity_" + s, city.Materials.For(s).name));
        Assert.DoesNotContain(city.Materials.Report, l => l.Contains("(fallback)"));
        // The city water must take its primary colour from the loaded M_Water_forest material.
        var weedy = Resources.FindObjectsOfTypeAll<Material>().First(m => m.name == "M_Water_forest");
        Assert.Equal(weedy.GetColor("_WaterColorPrimary"), city.Materials.Water.GetColor("_WaterColorPrimary"));
        Assert.True(MapHandler.Instance.transform.Find("Tropics_Weather").gameObject.activeSelf);
        ulong hash = city.Builder.ContentHash;

        // Level_2 is a Roots island, yet with the same fixed seed the builder must give the same
        // content hash as on Level_17.
        Play.Load("Level_2");
        Assert.Equal(Biome.BiomeType.Roots, CityRuntime.Current.Biome);
        Assert.Equal(12345UL, CityRuntime.Current.Seed);
        Assert.Equal(hash, CityRuntime.Current.Builder.ContentHash);
    }

    [Fact]
    public void AnotherMapModKeepsTheIslandVanilla()
    {
        // The extra assembly holds OtherMapMod, whose BepInPlugin name is Terrain Shuffle.
        Play.Start(others: typeof(OtherMapMod).Assembly);
        Assert.Contains("Lost City stays off: Terrain Shuffle also changes the map.", Play.Log);
        Assert.Contains("Plugin LostCity 0.7.0 loaded (inactive: Terrain Shuffle present).", Play.Log);

        Play.Load("Level_17");
        Assert.Null(CityRuntime.Current);
        Assert.Contains("Not taking over slot 2 because Terrain Shuffle is loaded.", Play.Log);
        // The slot keeps the game's own "Jungle" parent.
        Assert.Equal("Jungle", MapHandler.Instance.segments[CityRuntime.SlotIndex].segmentParent.name);
        Assert.Contains("Lost City is off: Terrain Shuffle also changes the map.", Engine.OnScreen);
    }

    [Fact]
    public void StatueIsMeasuredAlongATurnedSlotFrame()
    {
        Play.Start();
        var parent = new GameObject("Jungle");
        var statue = GameObject.CreatePrimitive(PrimitiveType.Cube);
        statue.name = "AncientStatue";
        statue.transform.SetParent(parent.transform, false);
        statue.transform.localScale = new Vector3(12f, 10f, 6f);
        new GameObject("Amulet").AddComponent<FakeItem>().transform.SetParent(statue.transform, false);
        // The frame's forward is +X, so the statue's 12 m world X is its depth (z) along the
        // frame, and its 6 m world Z becomes its width (x).
        var frame = new SlotFrame { Start = new Vector3(5f, 0f, 5f), Forward = Vector3.right };
        var size = AmuletStatue.Find(parent, frame).Size;
        Assert.Equal(6f, size.x, 3);
        Assert.Equal(12f, size.z, 3);
    }
}

/// <summary>
/// Only the attribute matters: its name, Terrain Shuffle, is what the plug-in sees as another map
/// mod.
/// </summary>
[BepInPlugin("someone.terrainrandomiser", "Terrain Shuffle", "1.0.0")]
public class OtherMapMod : BaseUnityPlugin
{
}
