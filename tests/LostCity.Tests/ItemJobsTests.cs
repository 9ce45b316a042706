/*
 * The two items a scout finds in the city's suitcases, each from the start: the zipline shooter fires
 * downhill cables and rides one to its end, and the Fortnite milk builds a floor and a ramp off a roof.
 */
using System;
using System.Linq;
using LostCity.Game;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace LostCity.Tests;

/// <summary>
/// These tests play from the start through Play. Each opens a suitcase in the woken city, picks up
/// the item, and drives it only through held buttons and look angles, as a player would.
/// </summary>
public class ItemJobsTests
{
    [Fact]
    public void ZiplineFromASuitcaseShootsThreeCablesAndRidesOne()
    {
        // The zipline gets a chest chance of 1 and the milk 0, so the item id PickUp looks for is
        // the one found in the suitcase.
        Play.Start("[Zipline]\nChestChance = 1\n[FortniteMilk]\nChestChance = 0\n");
        Play.Load("Level_17");
        // The game's item database must hand back the mod's own prefab under the zipline id, so
        // the item is registered where the game looks items up.
        Assert.Same(Zipline.ItemPrefab, SingletonAsset<ItemDatabase>.Instance.itemLookup[Zipline.ItemId]);
        OpenSuitcase();
        var gun = PickUp(Zipline.ItemId);
        var shooter = gun.GetComponent<ZiplineShooter>();

        // This is the fuel bar of the first item slot on the HUD. It is read before any shot so
        // that each shot's drop can be checked.
        var fuel = GUIManager.instance.items[0].fuelBarFill;
        Aim(shooter);
        // Holding 0.05 s past the use time completes exactly one use. Seconds rounds up to whole
        // 60 Hz frames, so the 0.05 s adds 3 frames.
        Hold(b => CharacterInput.HoldPrimary = b, gun.usingTimePrimary + 0.05f);
        Assert.Equal(2, shooter.UsesLeft());
        // After one of three uses the bar reads 2/3 to three decimals, so the bar is the share of
        // uses left.
        Assert.Equal(2f / 3f, fuel.fillAmount, 3);
        Aim(shooter);
        Hold(b => CharacterInput.HoldPrimary = b, gun.usingTimePrimary + 0.05f);
        Aim(shooter);
        Hold(b => CharacterInput.HoldPrimary = b, gun.usingTimePrimary + 0.05f);
        Play.Frames(2);
        // Two frames after the third shot the scout's hand is empty: the spent shooter is no
        // longer held.
        Assert.Null(Play.Scout.data.currentItem);
        var ropes = UnityEngine.Object.FindObjectsByType<ZiplineRope>(FindObjectsSortMode.None);
        Assert.Equal(3, ropes.Length);
        var rope = ropes[0];
        // Each of the three shots leaves a rope. The one checked must be finished and must fall
        // from its start to its end.
        Assert.True(rope.Built && rope.Downhill > 0f);

        // The look point is 3% of the way from the rope's start, so the best interactable is the
        // rope near its near end, and its prompt reads "ride".
        Look(rope.From + (rope.To - rope.From) * 0.03f);
        Assert.Equal("ride", Interaction.instance.bestInteractable.GetInteractionText());
        // Stamina is read before the ride and compared after it, so the ride must cost no stamina.
        float stamina = Play.Scout.data.currentStamina;
        Hold(b => CharacterInput.HoldInteract = b, 0.05f);
        // A ride uses the game's vine-climbing state. vinePercent reaching 1 marks the far end.
        Assert.True(Play.Scout.data.isVineClimbing);
        // This polls in half-second steps for at most 20 steps (10 s) until the ride reports it
        // has arrived.
        for (int s = 0; s < 20 && !ZiplineRide.DevEnd.StartsWith("arrived"); s++) Play.Seconds(0.5f);
        Assert.StartsWith("arrived", ZiplineRide.DevEnd);
        Assert.Equal(1f, Play.Scout.data.vinePercent);
        Assert.Equal(stamina, Play.Scout.data.currentStamina);
    }

    [Fact]
    public void FortniteMilkFromASuitcaseBuildsAFloorOffARoofAndARampOnIt()
    {
        // The chances are swapped, so the suitcase yields the milk.
        Play.Start("[Zipline]\nChestChance = 0\n[FortniteMilk]\nChestChance = 1\n");
        Play.Load("Level_17");
        Assert.Same(FortniteMilk.ItemPrefab, SingletonAsset<ItemDatabase>.Instance.itemLookup[FortniteMilk.ItemId]);
        OpenSuitcase();
        var milk = PickUp(FortniteMilk.ItemId);
        var builder = milk.GetComponent<FortniteBuilder>();
        // The milk starts with 5 uses and in floor mode.
        Assert.Equal(5, builder.UsesLeft());
        Assert.Equal("build floor", GUIManager.instance.mainPrompt);

        // Out to where the roof ends, along the city's grid: there a floor reaches over the drop.
        Vector3 way = RoofEdge(out Vector3 edge);
        Play.Warp(edge + Vector3.up * 0.05f);
        Play.Frames(3);
        // A piece placed one metre up and one step back from the scout's feet would overlap the
        // scout, and Clear gives that reason.
        Assert.False(FortniteMilk.Clear(Play.Scout.transform.position + Vector3.up - way, way, 0f, out string why));
        Assert.Equal("a scout is in the way", why);

        LookAlong(-way, -10f);
        // Looking back over the roof at −10° finds a spot but refuses it. Primary use is then
        // blocked, and holding it builds nothing.
        Assert.True(builder.Last.Found && !builder.Last.Ok, builder.Last.Why);
        Assert.False(milk.CanUsePrimary());
        Hold(b => CharacterInput.HoldPrimary = b, milk.usingTimePrimary + 0.05f);
        Assert.Empty(BuildPiece.Live);

        LookAlong(way, -12f);
        Assert.True(builder.Last.Ok, builder.Last.Why);
        var ghost = GameObject.Find("LostCity_BuildGhost");
        Assert.True(ghost.activeSelf);
        // Looking out over the drop at −12° is accepted. The placement ghost stands at the origin
        // of the aim that will be built.
        Assert.Equal(builder.Last.Origin, ghost.transform.position);
        Hold(b => CharacterInput.HoldPrimary = b, milk.usingTimePrimary + 0.05f);
        var floor = Assert.Single(BuildPiece.Live);
        Assert.Equal(0f, floor.Rise);
        Assert.NotNull(floor.GetComponent<PhotonView>());
        // The floor is flat (Rise 0) and has a PhotonView, so it is networked. Its collider
        // measures 6 × 0.3 × 6 m.
        Assert.Equal(new Vector3(6f, 0.3f, 6f), floor.GetComponentInChildren<BoxCollider>().size);
        Assert.Equal(4, builder.UsesLeft());
        // 4 of 5 uses are left, so the bar reads 0.8.
        Assert.Equal(0.8f, GUIManager.instance.items[0].fuelBarFill.fillAmount, 3);

        // A tap of secondary switches the mode to ramp. The second live piece then carries the
        // milk's Rise.
        Hold(b => CharacterInput.HoldSecondary = b, 0.05f);
        Assert.Equal("build ramp", GUIManager.instance.mainPrompt);
        LookAlong(way, -8f);
        Assert.True(builder.Last.Ok, builder.Last.Why);
        Hold(b => CharacterInput.HoldPrimary = b, milk.usingTimePrimary + 0.05f);
        Assert.Equal(2, BuildPiece.Live.Count);
        Assert.Equal(FortniteMilk.Rise, BuildPiece.Live[1].Rise);
        Assert.Equal(3, builder.UsesLeft());

        // On the shore's flat ground a floor goes down at the feet.
        var fire = MapHandler.Instance.segments[0].segmentCampfire.GetComponentInChildren<Campfire>(true).transform.position;
        // The scout stands 6 m behind the shore campfire and waits 30 frames to settle. A further
        // secondary tap changes the mode again, and −10° over flat ground is accepted.
        Play.Warp(fire + Vector3.back * 6f);
        Play.Frames(30);
        Hold(b => CharacterInput.HoldSecondary = b, 0.05f);
        LookAlong(Vector3.forward, -10f);
        Assert.True(builder.Last.Ok, builder.Last.Why);

        OpenSuitcase(legendary: true);
        var loot = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Where(i => i.itemState == ItemState.Ground).ToList();
        Assert.NotEmpty(loot);
        // After a legendary suitcase opens, there is loot on the ground, but none of it is the
        // milk.
        Assert.DoesNotContain(loot, i => i.itemID == FortniteMilk.ItemId);
    }

    // Turns from where the scout looks until the shooter's aim says yes; its own cables block the posts
    // already set.
    private static void Aim(ZiplineShooter shooter)
    {
        // The search keeps the scout's starting yaw and turns from it. There are 24 headings 15°
        // apart and 9 pitches from −5° to −45°, so at most 216 aims, each given two frames to
        // update LastWhy.
        float from = Play.Scout.data.lookValues.x;
        for (int yaw = 0; yaw < 360; yaw += 15)
        {
            for (int pitch = -5; pitch >= -45; pitch -= 5)
            {
                Play.Scout.data.lookValues = new Vector2(from + yaw, pitch);
                Play.Frames(2);
                if (shooter.LastWhy == "ok") return;
            }
        }
        Assert.Fail("no downhill aim: " + shooter.LastWhy);
    }

    // Walks to the shore campfire so the city wakes, then opens the highest suitcase of the city, legendary
    // or not, that has floor beside it, standing there.
    private static void OpenSuitcase(bool legendary = false)
    {
        var fire = MapHandler.Instance.segments[0].segmentCampfire.GetComponentInChildren<Campfire>(true).transform.position;
        // Standing 4 m behind the shore campfire wakes the city, so its suitcases exist to search.
        Play.Warp(fire + Vector3.back * 4f);
        Play.Frames(3);
        int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        // Suitcases are tried highest first. Those whose legendary flag differs from the one asked
        // for are skipped.
        foreach (var suitcase in CityRuntime.Current.Root.GetComponentsInChildren<Luggage>().OrderByDescending(l => l.transform.position.y))
        {
            if (Loot.IsLegendary(suitcase) != legendary) continue;
            var at = suitcase.transform.position;
            for (int k = 0; k < 8; k++)
            {
                // Eight points 1.6 m out are tried, one every 45° around the suitcase.
                var beside = at + Quaternion.Euler(0f, k * 45f, 0f) * Vector3.forward * 1.6f;
                // A point is kept only if a ray from 1.5 m up hits floor within 3 m that lies
                // within 0.6 m of the suitcase's height. The line from head height (1.6 m above
                // that floor) to the suitcase's centre must also be clear.
                if (!Physics.Raycast(beside + Vector3.up * 1.5f, Vector3.down, out var floor, 3f, mask) || Mathf.Abs(floor.point.y - at.y) > 0.6f
                    || Physics.Linecast(floor.point + Vector3.up * 1.6f, suitcase.Center(), mask))
                    continue;
                Play.Warp(floor.point + Vector3.up * 0.05f);
                Play.Frames(3);
                Look(suitcase.Center());
                // Interact is held 0.1 s past the suitcase's open time so the open completes.
                Hold(b => CharacterInput.HoldInteract = b, suitcase.openTime + 0.1f);
                Assert.True(suitcase.IsOpen);
                return;
            }
        }
        throw new InvalidOperationException("no suitcase to open");
    }

    private static Item PickUp(ushort id)
    {
        // This takes the first item on the ground with the id. First throws if there is none.
        var item = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).First(i => i.itemState == ItemState.Ground && i.itemID == id);
        Look(item.Center());
        Hold(b => CharacterInput.HoldInteract = b, 0.05f);
        var held = Play.Scout.data.currentItem;
        Assert.Equal(id, held.itemID);
        return held;
    }

    // A place on a roof beside a suitcase of the city, 0.5 m short of where the roof ends along one of the
    // city's grid directions with open air beyond; returns that direction.
    private static Vector3 RoofEdge(out Vector3 edge)
    {
        int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        // The city's forward is flattened onto the ground, so the four axes below follow the
        // city's grid.
        var frame = Quaternion.LookRotation(Vector3.ProjectOnPlane(CityRuntime.Current.Frame.Forward, Vector3.up), Vector3.up);
        foreach (var suitcase in CityRuntime.Current.Root.GetComponentsInChildren<Luggage>())
        {
            var stand = suitcase.transform.position;
            foreach (var axis in new[] { Vector3.forward, Vector3.right, Vector3.back, Vector3.left })
            {
                var dir = frame * axis;
                float d = 1f;
                // The scan walks out in 0.25 m steps from 1 m, while ground lies under the point
                // within 0.6 m below and 0.3 m of the suitcase's height. For example, if the roof
                // ends 4.1 m out, the sample at 4.25 finds no ground, so d stops at 4.25.
                while (d < 12f && Physics.Raycast(stand + dir * d + Vector3.up * 0.8f, Vector3.down, out var g, 1.4f, mask) && Mathf.Abs(g.point.y - stand.y) < 0.3f)
                    d += 0.25f;
                // The run must be 1.5 to 12 m long. There must be no ground within 3 m below a
                // point 2 m past the end, and nothing in the way for 12 m ahead at 1 m height.
                if (d >= 1.5f && d < 12f && !Physics.Raycast(stand + dir * (d + 2f) + Vector3.up * 0.3f, Vector3.down, 3f, mask)
                    && !Physics.Raycast(stand + dir * (d - 0.5f) + Vector3.up * 1f, dir, 12f, mask))
                {
                    // With d at 4.25 the edge is 3.75 m out, half a metre short of the first point
                    // without roof.
                    edge = stand + dir * (d - 0.5f);
                    return dir;
                }
            }
        }
        throw new InvalidOperationException("no roof edge");
    }

    private static void Look(Vector3 at)
    {
        // This turns the whole look toward the point from the head, not from the feet, so the
        // interaction ray aims where the check expects.
        Play.Scout.data.lookValues = HelperFunctions.DirectionToLook(at - Play.Scout.Head);
        Play.Frames(1);
    }

    private static void LookAlong(Vector3 way, float pitch)
    {
        // The yaw is taken from way and the pitch is set outright.
        Play.Scout.data.lookValues = new Vector2(HelperFunctions.DirectionToLook(way).x, pitch);
        Play.Frames(2);
    }

    private static void Hold(Action<bool> button, float seconds)
    {
        button(true);
        Play.Seconds(seconds);
        button(false);
        // One frame after the release, so the let-go is seen before the next step.
        Play.Frames(1);
    }
}
