/*
 * Jobs of the city's world played from the start: niche floors that hold a scout, rope bridges that
 * snap under one scout too many, vending machines, the suitcases on the loot spots and the
 * fireplaces. Each loads the plug-in through Play.Start, walks to the shore campfire (which wakes
 * the city's segment) and then to the thing, looks at it and holds interact as a player would.
 */
using System.Linq;
using ExitGames.Client.Photon;
using LostCity.Game;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LostCity.Tests;

public class CityJobsTests
{
    /// <summary>
    /// Read anew on each use, so after Play.Start and Play.Load it gives the city of the current
    /// island load rather than one held from an earlier test.
    /// </summary>
    private static CityState City => CityRuntime.Current;

    /// <summary>
    /// The settings text goes straight to Play.Start, and the tests pass INI sections such as
    /// [Vending]. The start point is in the city's local frame and is raised 1.5 m before
    /// Frame.ToWorld turns it into a world position. The assert after 30 frames fails early when
    /// the city root did not come awake, so later asserts are not misread.
    /// </summary>
    private static void ToCity(string settings = null)
    {
        Play.Start(settings);
        Play.Load("Level_17");
        Play.Warp(City.Frame.ToWorld(City.Layout.StartPoint + Vector3.up * 1.5f));
        Play.Frames(30);
        Assert.True(City.Root.activeInHierarchy);
    }

    // Stands in front of the thing (along its forward) and looks at the point; true when that is
    // what the scout now has in sight.
    private static bool Face(Component thing, Vector3 at, float away = 1.6f)
    {
        // Standing 0.3 m up and 1.6 m out along the thing's forward, 20 frames let the scout
        // settle. Two more frames after lookValues is set let Interaction pick its best target.
        // Callers use it inside First(...), so each candidate is tried in turn until one comes
        // into sight, and First throws when none does.
        var t = thing.transform;
        Play.Warp(t.position + t.forward * away + Vector3.up * 0.3f);
        Play.Frames(20);
        Play.Scout.data.lookValues = HelperFunctions.DirectionToLook(at - Play.Scout.Head);
        Play.Frames(2);
        return ReferenceEquals(Interaction.instance.bestInteractable, thing);
    }

    private static void HoldInteract(float seconds)
    {
        // After release the button stays up for one frame, so back-to-back calls such as the
        // vending loop are not read as one long hold.
        CharacterInput.HoldInteract = true;
        Play.Seconds(seconds);
        CharacterInput.HoldInteract = false;
        Play.Frames(1);
    }

    [Fact]
    public void NicheFloorsHoldAScout()
    {
        ToCity();
        // Probes are (name, position) pairs in the city's local frame, and only those whose name
        // starts with "niche" are tested here.
        var niches = City.Layout.Probes.Where(p => p.name.StartsWith("niche")).ToList();
        Assert.NotEmpty(niches);
        foreach (var (name, at) in niches)
        {
            var spot = City.Frame.ToWorld(at);
            // The scout is dropped from 1 m above the floor and must stand on it after 1 s: with a
            // floor at y = 10, the check allows y from 9.8 to 10.2.
            Play.Warp(spot + Vector3.up);
            Play.Seconds(1f);
            Assert.True(Play.Scout.data.isGrounded, name);
            Assert.InRange(Play.Scout.transform.position.y, spot.y - 0.2f, spot.y + 0.2f);
        }
    }

    [Fact]
    public void RopeBridgeSnapsWhenASecondScoutSteppedOnIt()
    {
        ToCity();
        // The true argument includes inactive children, and the first bridge that holds one scout
        // is taken.
        var wear = City.Root.GetComponentsInChildren<BridgeWear>(true).First(w => w.Capacity == 1);
        var span = wear.GetComponent<DeferredVine>();
        var vine = wear.GetComponent<JungleVine>();
        // Deck point: the midpoint of the span, lowered by 4% of its length. A 20 m span gives a
        // point 0.8 m below the middle.
        var deck = (span.From + span.To) * 0.5f + Vector3.down * Vector3.Distance(span.From, span.To) * 0.04f;
        Play.Warp(deck + Vector3.up * 1.6f);
        Play.Seconds(1f);
        Assert.True(Play.Scout.data.isGrounded);
        Assert.DoesNotContain("snaps", Play.Log);

        // The second scout's step is raised as the remote player's event, carrying this run's id
        // from the room properties, the bridge index and that player's actor number, and it is
        // cached for the room.
        var other = PhotonNetwork.AddRemotePlayer("Second scout");
        var run = (string)PhotonNetwork.CurrentRoom.CustomProperties[BridgeWear.RunKey];
        PhotonNetwork.RaiseEventFrom(other, BridgeWear.EventCode, new object[] { run, wear.Index, other.ActorNumber },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others, CachingOption = EventCaching.AddToRoomCacheGlobal });
        Play.Seconds(2.5f);
        // With two scouts on a bridge that holds one, the log must report the snap, the vine's
        // colliders must be gone and the local scout must have fallen more than 1 m below the
        // deck.
        Assert.Contains($"Rope bridge {wear.Index} snaps (2 scouts, holds 1).", Play.Log);
        Assert.True(vine.colliderRoot == null);
        Assert.True(Play.Scout.Center.y < deck.y - 1f);
    }

    [Fact]
    public void RopeBridgeOutOfTheRoomWhileItShakesSnapsWhenBack()
    {
        ToCity();
        var wear = City.Root.GetComponentsInChildren<BridgeWear>(true).First(w => w.Capacity == 1);
        var vine = wear.GetComponent<JungleVine>();
        // Two touches by actors 1 and 2 overload the bridge without any network event. After 0.5 s
        // of shaking it is switched off for 2 s, and it must still snap once it is active again.
        BridgeWear.DevTouch(wear.Index, 1);
        BridgeWear.DevTouch(wear.Index, 2);
        Play.Seconds(0.5f);
        wear.gameObject.SetActive(false);
        Play.Seconds(2f);
        wear.gameObject.SetActive(true);
        Play.Seconds(2f);
        Assert.True(vine.colliderRoot == null);
    }

    [Fact]
    public void VendingMachineDropsMilkUntilEmpty()
    {
        // Two uses, milk as the only item and no legendary roll, so each drop is predictable.
        ToCity("[Vending]\nUses = 2\nItems = Fortnite Milk\nLegendaryChance = 0\n");
        var machine = City.Root.GetComponentsInChildren<VendingMachine>().First(m => Face(m, m.Center()));
        // Three holds against two uses: the third finds the machine empty, so Dispensed must stay
        // at 2.
        for (int i = 0; i < 3; i++) HoldInteract(VendingMachine.HoldSeconds + 0.1f);

        Assert.Contains($"Vending: machine {machine.Index} dropped a 'LostCityFortniteMilk' (1 left).", Play.Log);
        Assert.Contains($"Vending: machine {machine.Index} dropped a 'LostCityFortniteMilk' (0 left).", Play.Log);
        Assert.Equal(2, Vending.Dispensed.Count);
        Assert.True(machine.Empty);
        Assert.False(machine.IsInteractible(Play.Scout));
    }

    [Fact]
    public void NoVendingMachinesAtChanceZero()
    {
        // No ToCity here: the layout and components are checked right after the load, and the true
        // flag also counts inactive machines.
        Play.Start("[Vending]\nChance = 0\n");
        Play.Load("Level_17");
        Assert.Empty(City.Layout.Vending);
        Assert.Empty(City.Root.GetComponentsInChildren<VendingMachine>(true));
    }

    [Fact]
    public void CitySuitcaseStandsOnALootSpotAndOpensIntoItems()
    {
        ToCity();
        var cases = City.Root.transform.Find("Loot").GetComponentsInChildren<Luggage>();
        Assert.NotEmpty(cases);
        foreach (var luggage in cases)
        {
            // City.ToLocal brings the suitcase back into the layout's frame. Only x and z are
            // compared, and a squared distance under 0.01 means within 0.1 m of a decor entry
            // marked Loot.
            var at = City.ToLocal(luggage.transform.position);
            Assert.Contains(City.Layout.Decor, d => d.Loot && new Vector2(d.Position.x - at.x, d.Position.z - at.z).sqrMagnitude < 0.01f);
            // The ray starts 0.5 m above the case and runs 0.7 m down, so ground must lie within
            // 0.2 m under it. Triggers are ignored, and so are hits on the suitcase's own
            // colliders.
            Assert.Contains(Physics.RaycastAll(luggage.transform.position + Vector3.up * 0.5f, Vector3.down, 0.7f,
                LayerMask.GetMask("Map", "Terrain", "Default"), QueryTriggerInteraction.Ignore),
                hit => !hit.collider.transform.IsChildOf(luggage.transform));
        }
        var suitcase = cases.First(l => Face(l, l.Center()));
        // Items are counted before opening, so the open must add at least one.
        int before = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Length;
        HoldInteract(suitcase.openTime + 0.1f);
        Assert.True(suitcase.IsOpen);
        Assert.True(Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Length > before);
    }

    [Fact]
    public void FireplaceWakesNearWarmsAndCooks()
    {
        ToCity();
        // Food is put in hand now so the same fire can cook it later in the test.
        Play.Scout.refs.items.SpawnItemInHand("Airplane Food");
        var food = Play.Scout.data.currentItem;
        var fires = City.Root.GetComponentsInChildren<FireplaceFire>();
        // Right after arriving, every fireplace must still be unlit.
        Play.Seconds(0.5f);
        Assert.All(fires, f => Assert.False(f.Flames.activeSelf));
        // Standing in front of one fire must light it within 0.6 s.
        var fire = fires.First(f => Face(f, f.Center()));
        Play.Seconds(0.6f);
        Assert.True(fire.Flames.activeSelf);
        var afflictions = Play.Scout.refs.afflictions;
        // Cold 0.5 must drop within 2 s near the lit fire. The static Warmed counter must be above
        // zero, and the light's intensity must have changed since it was read.
        afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.5f);
        float flicker = fire.Light.intensity;
        Play.Seconds(2f);
        Assert.True(afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold) < 0.5f);
        Assert.True(FireplaceFire.Warmed > 0f);
        Assert.NotEqual(flicker, fire.Light.intensity);

        // Holding interact for CookTime plus 0.2 s cooks the held food exactly once.
        HoldInteract(fire.CookTime + 0.2f);
        Assert.Equal(1, food.GetData<IntItemData>(DataEntryKey.CookedAmount).Value);

        // Moving 80 m above the fire must put its flames out within 1 s.
        Play.Warp(fire.transform.position + Vector3.up * 80f);
        Play.Seconds(1f);
        Assert.False(fire.Flames.activeSelf);
    }
}
