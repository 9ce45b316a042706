// Stand-in for the game's run and map: MapHandler and its segments, biomes, progress points, fog, day and night, ascents, menus and loading.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

public enum Segment
{
    Beach,
    Tropics,
    Alpine,
    Caldera,
    TheKiln,
    Peak
}

public class Biome : MonoBehaviour
{
    public enum BiomeType
    {
        Shore,
        Tropics,
        Alpine,
        Volcano,
        Peak,
        Mesa,
        Roots
    }

    public BiomeType biomeType;
}

public class DayNightProfile : ScriptableObject
{
}

/// <summary>The island's segments, one after the other: a segment wakes when the scout nears the campfire before it.</summary>
public class MapHandler : Singleton<MapHandler>
{
    [Serializable]
    public class MapSegment
    {
        public Biome.BiomeType _biome;
        public GameObject _segmentParent;
        public GameObject _segmentCampfire;
        public DayNightProfile _dayNightProfile;
        public bool hasVariant;
        public bool isVariant;
        public int variantBiomeIndex;
        public GameObject wallNext;
        public GameObject wallPrevious;

        public Biome.BiomeType biome => _biome;
        public GameObject segmentParent => _segmentParent;
        public GameObject segmentCampfire => _segmentCampfire;
        public DayNightProfile dayNightProfile => _dayNightProfile;
    }

    /// <summary>How near the campfire a scout must be for the next segment to wake.</summary>
    public const float WakeDistance = 25f;

    public Biome.BiomeType[] biomes = new Biome.BiomeType[0];
    public MapSegment[] segments = new MapSegment[0];
    public MapSegment[] variantSegments = new MapSegment[0];
    public Segment currentSegment;
    private bool _initialized;

    public static bool ExistsAndInitialized => Instance != null && Instance._initialized;
    public static Segment CurrentSegmentNumber => Instance != null ? Instance.currentSegment : Segment.Beach;

    private void Start()
    {
        InitializeMap();
    }

    /// <summary>The first segment and its campfire are awake; the rest sleep until reached.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void InitializeMap()
    {
        currentSegment = Segment.Beach;
        for (var i = 0; i < segments.Length; i++)
        {
            SetSegmentActive(i, i == 0);
        }
        _initialized = true;
    }

    private void SetSegmentActive(int index, bool active)
    {
        var seg = segments[index];
        if (seg.segmentParent != null)
        {
            seg.segmentParent.SetActive(active);
        }
        if (seg.segmentCampfire != null)
        {
            seg.segmentCampfire.SetActive(active);
        }
    }

    private void Update()
    {
        var c = Character.localCharacter;
        var next = (int)currentSegment + 1;
        if (!_initialized || c == null || next >= segments.Length)
        {
            return;
        }
        var root = segments[next - 1].segmentCampfire;
        var fire = root != null ? root.GetComponentInChildren<Campfire>(true) : null;
        if (fire != null && Vector3.Distance(c.Center, fire.transform.position) < WakeDistance)
        {
            GoTo((Segment)next);
        }
    }

    /// <summary>Wakes the segment and the ones before it; the ones after it sleep.</summary>
    private void GoTo(Segment segment)
    {
        var index = (int)segment;
        for (var i = 0; i < segments.Length; i++)
        {
            SetSegmentActive(i, i <= index);
        }
        currentSegment = segment;
    }

    /// <summary>Takes every scout to the campfire before the segment and wakes the segment.</summary>
    public static void JumpToSegment(Segment segment)
    {
        var mh = Instance;
        var index = (int)segment;
        if (mh == null || index >= mh.segments.Length)
        {
            return;
        }
        mh.GoTo(segment);
        if (index == 0)
        {
            return;
        }
        var fire = mh.segments[index - 1].segmentCampfire.GetComponentInChildren<Campfire>(true);
        var spot = fire.transform.position + fire.transform.forward * 3f + Vector3.up * 1.5f;
        foreach (var c in Character.AllCharacters)
        {
            c.photonView.RPC("WarpPlayerRPC", RpcTarget.All, spot, true);
        }
    }
}

/// <summary>The progress points along the island: passing one shows its title.</summary>
public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    [Serializable]
    public class ProgressPoint
    {
        public Transform transform;
        public Biome.BiomeType biome;
        public string title;

        public string localizedTitle
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => LocalizedText.GetText(title, true);
        }
    }

    public List<ProgressPoint> progressPoints = new List<ProgressPoint>();
    public int reached = -1;
    public string shownTitle;

    private void Update()
    {
        var c = Character.localCharacter;
        var next = reached + 1;
        if (c == null || next >= progressPoints.Count || progressPoints[next].transform == null)
        {
            return;
        }
        if (c.Center.z >= progressPoints[next].transform.position.z)
        {
            reached = next;
            shownTitle = progressPoints[next].localizedTitle;
            Debug.Log("Progress: " + shownTitle);
        }
    }
}

public class FogSphereOrigin : MonoBehaviour
{
    public float size = 600f;
    public float moveOnHeight;
    public float moveOnForward;
    public bool disableFog;
}

/// <summary>The rising fog: its sphere moves from one origin to the next at speed.</summary>
public class OrbFogHandler : Singleton<OrbFogHandler>
{
    public FogSphereOrigin[] origins = new FogSphereOrigin[0];
    public float speed = 0.3f;
    public int currentID;
    public float currentSize;
    public bool isMoving = true;
    public bool hasArrived;
    public Vector3 currentCenter;

    private void Start()
    {
        if (origins.Length > 0)
        {
            currentCenter = origins[0].transform.position;
            currentSize = origins[0].size;
        }
    }

    private void Update()
    {
        var next = currentID + 1;
        if (!isMoving || next >= origins.Length)
        {
            return;
        }
        var target = origins[next].transform.position;
        var step = speed * Time.deltaTime;
        var left = target - currentCenter;
        currentCenter = left.magnitude <= step ? target : currentCenter + left.normalized * step;
        currentSize = Mathf.MoveTowards(currentSize, origins[next].size, step);
        hasArrived = currentCenter == target;
        if (hasArrived)
        {
            currentID = next;
        }
    }
}

/// <summary>The time of day, in hours, running on.</summary>
public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;

    public float timeOfDay = 9f;

    /// <summary>Real seconds for one full day.</summary>
    public float dayLengthSeconds = 1200f;

    public bool isNight => timeOfDay < 6f || timeOfDay >= 20f;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        timeOfDay = (timeOfDay + 24f * Time.deltaTime / dayLengthSeconds) % 24f;
    }
}

/// <summary>The difficulty of the run, by ascent.</summary>
public static class Ascents
{
    public static int currentAscent;

    public static float nightColdRate => currentAscent >= 5 ? 0.008f : 0.004f;
    public static bool isNightCold => currentAscent >= 2;
    public static float hungerRateMultiplier => currentAscent >= 1 ? 1.5f : 1f;
    public static float climbStaminaMultiplier => currentAscent >= 6 ? 1.2f : 1f;
    public static float fallDamageMultiplier => currentAscent >= 3 ? 1.5f : 1f;
    public static float itemWeightModifier => currentAscent >= 4 ? 1f : 0f;
    public static bool shouldSpawnFlare => currentAscent < 7;
    public static bool startingCurse => currentAscent >= 8;
    public static bool revivalCurse => currentAscent >= 8;
    public static bool shouldRequireNadir => currentAscent >= 8;
}

public class AscentData : SingletonAsset<AscentData>
{
    [Serializable]
    public class AscentInstanceData
    {
        public string title;
        public string localizedTitle => LocalizedText.GetText(title, true);
    }

    public List<AscentInstanceData> ascents = new List<AscentInstanceData>();
}

public static class RunSettings
{
    public static bool IsCustomRun;

    public static string GetSerializedRunSettings() => IsCustomRun ? "custom" : "";
}

public class GameHandler : MonoBehaviour
{
    public static bool IsInGameplayScene => SceneManager.GetActiveScene().name.StartsWith("Level_", StringComparison.Ordinal);
}

public class GameUtils : MonoBehaviour
{
    public static GameUtils instance;

    public int permanentItemsPlaced;

    private void Awake()
    {
        instance = this;
    }

    public void IncrementPermanentItemsPlaced()
    {
        permanentItemsPlaced++;
    }
}

/// <summary>Loads a scene behind the loading screen.</summary>
public class LoadingScreenHandler : MonoBehaviour
{
    public static bool loading;

    public static void Load(string sceneName)
    {
        loading = true;
        SceneManager.sceneLoaded += Loaded;
        SceneManager.LoadScene(sceneName);
    }

    private static void Loaded(Scene scene, LoadSceneMode mode)
    {
        SceneManager.sceneLoaded -= Loaded;
        loading = false;
    }
}

public class MainMenu : MonoBehaviour
{
    /// <summary>A solo run: an offline room, then the airport.</summary>
    public void PlaySoloClicked()
    {
        PhotonNetwork.OfflineMode = true;
        PhotonNetwork.CreateRoom("solo");
        LoadingScreenHandler.Load("Airport");
    }
}

/// <summary>The airport's check-in: boarding loads the island at the chosen ascent.</summary>
public class AirportCheckInKiosk : MonoBehaviour
{
    public PhotonView photonView => GetComponent<PhotonView>();

    [PunRPC]
    public void BeginIslandLoadRPC(string sceneName, int ascent, string runSettings)
    {
        Ascents.currentAscent = ascent;
        RunSettings.IsCustomRun = runSettings == "custom";
        LoadingScreenHandler.Load(sceneName);
    }
}
