/*
 * Jobs played from the start: night cold inside, missile alerts, the city's ambience, the host's F6
 * warp, and the session rules with the version handshake. Each loads the plug-in through
 * Play.Start, walks in as a player would (the shore campfire wakes the city's segment) and reads
 * what the player would see or hear.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using LostCity.Game;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;

namespace LostCity.Tests;

public class PlayJobsTests
{
    /// <summary>
    /// Layout points are city-local, and World maps them through the city's frame into scene
    /// coordinates.
    /// </summary>
    private static CityState City => CityRuntime.Current;

    private static Vector3 World(Vector3 local) => City.Frame.ToWorld(local);

    // On the island: the shore campfire wakes the city's segment.
    private static void ToCity()
    {
        // 1.5 m above the start point and 30 frames in, the shore campfire's segment must have
        // woken the city's root.
        Play.Warp(World(City.Layout.StartPoint + Vector3.up * 1.5f));
        Play.Frames(30);
        Assert.True(City.Root.activeInHierarchy);
    }

    private static void Key(Key key)
    {
        // The key is pressed and given one frame to be read.
        Engine.Press(key);
        Play.Frames(1);
    }

    private static float Status(CharacterAfflictions.STATUSTYPE type) => Play.Scout.refs.afflictions.GetCurrentStatus(type);

    // A bridge's middle in the open, past the missiles' start and below their stop height.
    private static Vector3 OpenSpot()
    {
        // This takes the first bridge whose midpoint is more than 0.3 into the missiles' range,
        // below 0.5 of their height, and under no shelter. It returns local coordinates 1.2 m
        // above the deck, and callers pass it through World.
        foreach (var b in City.Layout.Bridges)
        {
            var mid = (b.From + b.To) * 0.5f;
            if (MissileStrikes.Progress(City, mid) > 0.3f && MissileStrikes.Height(City, mid) < 0.5f
                && MissileStrikes.ShelterIndex(City, mid) < 0)
            {
                return mid + Vector3.up * 1.2f;
            }
        }
        throw new InvalidOperationException("no bridge in the open");
    }

    private static Vector3 ShelterSpot() =>
        City.Layout.ShelterSpots.First(p => MissileStrikes.Progress(City, p) > 0.3f) + Vector3.up * 1.2f;

    [Fact]
    public void NightColdIsLowerInsideABuilding()
    {
        Play.Start("[Night]\nColdInside = 0.25\n");
        Assert.Contains("NightCold: night cold inside the city's buildings scaled (1 call).", Play.Log);
        Play.Load("Airport");
        var kiosk = UnityEngine.Object.FindFirstObjectByType<AirportCheckInKiosk>();
        // The island loads the way the airport kiosk sends it, by its RPC, rather than by a direct
        // scene load.
        kiosk.photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, "Level_17", 2, "");
        Play.Frames(2);
        ToCity();
        // The clock is set to 21, evening, so the night cold runs.
        DayNightManager.instance.timeOfDay = 21f;

        // This warps, settles for 30 frames, then returns the cold gained over 2 s.
        float Cold(Vector3 local)
        {
            Play.Warp(World(local));
            Play.Frames(30);
            float before = Status(CharacterAfflictions.STATUSTYPE.Cold);
            Play.Seconds(2f);
            return Status(CharacterAfflictions.STATUSTYPE.Cold) - before;
        }

        float outside = Cold(OpenSpot());
        float inside = Cold(ShelterSpot());
        // Outside, the gain is the game's night cold rate times the 2 s. Inside, it is a quarter
        // of that, to two decimals.
        Assert.Equal(Ascents.nightColdRate * 2f, outside, 3);
        Assert.Equal(0.25f, inside / outside, 2);
    }

    [Fact]
    public void MissilesAlertAndStrikeScoutsInTheOpen()
    {
        Play.Start("[Missiles]\nFirstAlertSeconds = 5\nFirstWarningSeconds = 4\nWarningSeconds = 4\n"
            + "IntervalMinSeconds = 20\nIntervalMaxSeconds = 22\n");
        Play.Load("Level_17");
        ToCity();

        // Up on the plateau, above the stop height: no alert is armed.
        Play.Warp(World(City.Layout.EndPoint + Vector3.up * 1.5f));
        Play.Seconds(1f);
        Assert.Equal(-1f, MissileStrikes.NextAlertIn);

        Play.Warp(World(OpenSpot()));
        Play.Frames(1);
        Assert.Contains("Missiles: a scout is 20% into the city: the first alert in 5 s", Play.Log);
        float injury = Status(CharacterAfflictions.STATUSTYPE.Injury);
        // 5.2 s passes the first alert at 5 s. The scout then has a phone named after them and an
        // alert tone playing.
        Play.Seconds(5.2f);
        var phone = AlertPhone.For(Play.Scout);
        Assert.Equal("LostCity_AlertPhone_" + Play.Scout.name, phone.name);
        Assert.NotNull(GameObject.Find("LostCity_AlertTone"));
        var screen = (Texture2D)phone.transform.Find("Screen").GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
        var shown = screen.GetPixels(0, 0, screen.width, screen.height);
        Play.Seconds(1f);
        // A second later the phone's screen pixels differ, so the screen changes while the alert
        // is shown.
        Assert.NotEqual(shown, screen.GetPixels(0, 0, screen.width, screen.height));
        float next = MissileStrikes.NextAlertIn;
        // The next alert is drawn from 20 to 22 s. About 1.2 s have passed since the alert (5.2 +
        // 1 − 5), so the low bound allows 1.5 s off 20.
        Assert.InRange(next, 20f - 1.5f, 22f);
        Play.Seconds(4f);
        // 4 s after the alert, the strike has landed and added 0.3 injury.
        Assert.Equal(injury + 0.3f, Status(CharacterAfflictions.STATUSTYPE.Injury), 2);

        // Inside a building the second alert comes, but the strike does no harm.
        Play.Warp(World(ShelterSpot()));
        injury = Status(CharacterAfflictions.STATUSTYPE.Injury);
        // Waiting the time read above brings the second alert. Five more seconds cover its strike,
        // which leaves injury unchanged in the shelter.
        Play.Seconds(next);
        Assert.Contains("Missiles: alert 2: 1 scout(s) under threat", Play.Log);
        Play.Seconds(5f);
        Assert.Equal(injury, Status(CharacterAfflictions.STATUSTYPE.Injury), 3);
    }

    [Fact]
    public void TheHostOfALobbyGetsEachAlertOnce()
    {
        Play.Start("[Missiles]\nFirstAlertSeconds = 5\nFirstWarningSeconds = 4\n");
        Lobby();
        // The guest's handshake matches, so the guest is a modded peer. Still, only one "alert 1"
        // line may appear.
        PhotonNetwork.AddRemotePlayer("Guest", new Hashtable { [Handshake.Key] = Handshake.LocalHash() });
        Play.Load("Level_17");
        ToCity();
        Play.Warp(World(OpenSpot()));
        Play.Seconds(6f);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(Play.Log, "Missiles: alert 1:"));
    }

    [Fact]
    public void MissilesOffMeansNoAlert()
    {
        Play.Start("[Missiles]\nEnabled = false\nFirstAlertSeconds = 5\n");
        Play.Load("Level_17");
        ToCity();
        Play.Warp(World(OpenSpot()));
        Play.Seconds(1f);
        // With missiles off no alert is armed and no phone is made, even with a first alert set at
        // 5 s.
        Assert.Equal(-1f, MissileStrikes.NextAlertIn);
        Assert.Null(AlertPhone.For(Play.Scout));
    }

    [Fact]
    public void CityAmbienceTurnsTheJungleDownInside()
    {
        Play.Start("[Sound]\nJungleBedVolume = 0.44\n");
        Play.Load("Level_17");
        var beds = Play.Scout.GetComponentInChildren<AmbienceAudio>(true).GetComponentsInChildren<AudioSource>(true)
            .Where(s => s.name.StartsWith("Day") || s.name.StartsWith("Night")).ToArray();
        float full = beds[0].volume;
        ToCity();
        Play.Warp(World(OpenSpot()));
        Play.Seconds(3f);
        var water = GameObject.Find("CityAmbience_Water").GetComponent<AudioSource>();
        Assert.True(water.isPlaying);
        // In the city the beds drop to 0.44 of full and the water loop plays. Then up to 30 s are
        // allowed for a one-shot to appear.
        Assert.All(beds, s => Assert.Equal(full * 0.44f, s.volume, 3));
        for (int i = 0; i < 30 && GameObject.Find("CityAmbience_OneShot") == null; i++) Play.Seconds(1f);
        Assert.True(GameObject.Find("CityAmbience_OneShot").GetComponent<AudioSource>().isPlaying);

        // Back on the beach the game's beds come back and the water stops.
        Play.Warp(new Vector3(0f, 1.5f, -60f));
        Play.Seconds(3f);
        Assert.False(water.isPlaying);
        // Back at the beach the water loop stops and the beds return to full.
        Assert.All(beds, s => Assert.Equal(full, s.volume, 3));
    }

    [Fact]
    public void CityAmbienceOffIsSilent()
    {
        Play.Start("[Sound]\nAmbience = false\n");
        Play.Load("Level_17");
        var beds = Play.Scout.GetComponentInChildren<AmbienceAudio>(true).GetComponentsInChildren<AudioSource>(true)
            .Where(s => s.name.StartsWith("Day") || s.name.StartsWith("Night")).ToArray();
        float full = beds[0].volume;
        ToCity();
        Play.Warp(World(OpenSpot()));
        Play.Seconds(3f);
        // With ambience off no water source is made and the beds stay at full.
        Assert.Null(GameObject.Find("CityAmbience_Water"));
        Assert.All(beds, s => Assert.Equal(full, s.volume, 3));
    }

    [Fact]
    public void F6BringsTheScoutToTheCityStart()
    {
        Play.Start();
        Play.Load("Level_17");
        ToCity();
        Play.Warp(World(City.Layout.EndPoint + Vector3.up * 1.5f));
        Play.Seconds(1f);
        Key(UnityEngine.InputSystem.Key.F6);
        Play.Seconds(3f);
        Assert.Contains("F6: 1 scout(s) warped to the Shore campfire.", Play.Log);
        // F6 is pressed from the plateau. Within 3 s the scout must be within 3 m of the start and
        // on the ground.
        Assert.InRange(Vector3.Distance(Play.Scout.Center, World(City.Layout.StartPoint)), 0f, 3f);
        Assert.True(Play.Scout.data.isGrounded);
    }

    [Fact]
    public void F6OffWarpsNobody()
    {
        // No city either: with F6 on the host would hear "F6: no Lost City on this island".
        Play.Start("[General]\nEnabled = false\n[Host]\nF6WarpToShoreCampfire = false\n");
        Play.Load("Level_17");
        var at = Play.Scout.transform.position;
        Key(UnityEngine.InputSystem.Key.F6);
        Play.Frames(30);
        Assert.DoesNotContain("F6:", Play.Log);
        Assert.Equal(at, Play.Scout.transform.position);
    }

    // An online room: made as a solo room is, then taken online, as a hosted lobby.
    private static Room Lobby()
    {
        PhotonNetwork.OfflineMode = true;
        PhotonNetwork.CreateRoom("lobby");
        // The room is made offline as a solo room is, then OfflineMode is turned off, so it counts
        // as an online room made by the local player.
        PhotonNetwork.OfflineMode = false;
        return PhotonNetwork.CurrentRoom;
    }

    [Fact]
    public void HostPublishesRulesAndWarnsOfAnotherVersion()
    {
        Play.Start("[General]\nFixedSeed = 4242\n");
        Lobby();
        // The guest's handshake value differs from the local hash, so it is reported as another
        // version.
        PhotonNetwork.AddRemotePlayer("Guest", new Hashtable { [Handshake.Key] = "0000000000000000" });
        Play.Load("Airport");
        Play.Frames(10);
        string rules = PhotonNetwork.CurrentRoom.CustomProperties[SessionRules.Key] as string;
        Assert.Contains("seed=4242", rules);
        Assert.Contains("Lobby rules published: " + rules, Play.Log);
        // The local player publishes its own hash under the handshake key, and the rules carry the
        // fixed seed.
        Assert.Equal(Handshake.LocalHash(), PhotonNetwork.LocalPlayer.CustomProperties[Handshake.Key]);
        Assert.Contains("Lost City: these players will see a different map: Guest (another version)", Play.Log);
    }

    [Fact]
    public void GuestBuildsWithTheHostsRules()
    {
        Play.Start("[General]\nFixedSeed = 1\n[Missiles]\nEnabled = true\n");
        var room = Lobby();
        var host = PhotonNetwork.AddRemotePlayer("Host", new Hashtable { [Handshake.Key] = Handshake.LocalHash() });
        // The remote host has a matching hash and is made master. Its rules differ from the local
        // ones (seed 1, missiles on), and the city must use the host's.
        PhotonNetwork.SetMasterClient(host);
        var theirs = SessionRules.Local();
        theirs.Seed = 4242;
        theirs.Missiles = false;
        room.SetCustomProperties(new Hashtable { [SessionRules.Key] = theirs.ToString() });
        Play.Load("Level_17");
        Assert.Contains("Using the host's rules for this city: " + theirs, Play.Log);
        Assert.Equal(4242, City.Rules.Seed);
        Assert.False(City.Rules.Missiles);
    }

    [Fact]
    public void GuestOfAHostWithoutTheModKeepsTheIslandVanilla()
    {
        Play.Start();
        Lobby();
        // The host has no handshake property, so the guest is warned at the airport and the island
        // gets no city.
        PhotonNetwork.SetMasterClient(PhotonNetwork.AddRemotePlayer("Host"));
        Play.Load("Airport");
        Assert.Contains("Lost City: the host doesn't have this mod", string.Join("\n", Engine.OnScreen));
        Play.Load("Level_17");
        Assert.Contains("The host doesn't have Lost City, so this island stays vanilla for you too", Play.Log);
        Assert.Null(CityRuntime.Current);
    }
}
