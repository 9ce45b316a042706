/*
 * Sets up the mod at load time. It binds the player settings and a separate developer settings
 * file, and rewrites a few stored values that exactly match specific numbers. It then scans the
 * loaded plugins for map-changing mods, applies every Harmony patch in the assembly, and attaches
 * the gameplay components to the plugin's own object. Every scene load goes through OnSceneLoaded,
 * which registers the custom items and hands the scene to CityRuntime. Two postfixes pass control
 * to CityRuntime after the map initializes and rename the replaced biome's progress title. The
 * static config entries are shared state, bound in Awake before anything that might read them is
 * attached.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using LostCity.Dev;
using LostCity.Game;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LostCity;

/// <summary>
/// The attribute needs constants, so the version string is written again in Version below, and the
/// two must be kept equal by hand.
/// </summary>
[BepInPlugin(Id, "LostCity", "0.7.0")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// One identifier serves as the BepInEx GUID, the Harmony instance id and the self-exclusion in
    /// the conflict scan; the dev file name repeats it as a literal.
    /// </summary>
    public const string Id = "Syrara.LostCity";
    /// <summary>
    /// Assigned in Awake; null until this plugin object has woken.
    /// </summary>
    internal static Plugin Instance { get; private set; }

    /// <summary>
    /// The weights are relative, and this list adds up to 100 (4+43+26+9+15+1+2), so each reads as
    /// a percent, e.g. Sports Drink drops 43 times in 100. It is also the value the exact-string
    /// check in Awake writes back.
    /// </summary>
    private const string VendingDefault =
        "Airplane Food:4, Sports Drink:43, Granola Bar:26, Bandages:9, Scout Cookies:15, Lantern:1, Fortnite Milk:2";

    // config
    internal static ConfigEntry<bool> Enabled, Drowning, WaterBreaksFalls, UnderwaterHaze, Storms, Ambience,
        HostWarpKey, Missiles, SurveyIsland, WriteDump;
    internal static ConfigEntry<int> FixedSeed;
    internal static ConfigEntry<float> FloodBelowStart, WaterDepth, BreathSeconds, RecoverSeconds, DrownDamage,
        WaterFallDrag, FogSpeed, AmbienceVolume, JungleBedVolume, MissileFirstAlert, MissileIntervalMin, MissileIntervalMax,
        MissileWarning, MissileFirstWarning, MissileDamage, MissileStartProgress, MissileStopHeight,
        MaxClimb, ShortcutClimb, WallStamina, FacadeStamina, VendingChance, VendingLegendary;
    internal static ConfigEntry<CharacterAfflictions.STATUSTYPE> WaterStatus, MissileStatus;
    internal static ConfigEntry<int> VendingUses;
    internal static ConfigEntry<string> VendingItems;
    internal static ConfigEntry<float> ZiplineChestChance, MilkChestChance, NightColdInside;
    /// <summary>
    /// True only when the developer config file already existed at startup; it gates the dev
    /// components added at the end of Awake.
    /// </summary>
    internal static bool DevMode;
    internal static ConfigEntry<bool> DevHotkeys, AutoTest, InfiniteChainLauncher, InfiniteJetpack, InfiniteLantern,
        InfiniteFood, AutoPlay;
    internal static ConfigEntry<string> PlayFood;
    internal static ConfigEntry<int> PlayAscent, AutoTestLevel;
    internal static ConfigEntry<bool> AutoTestQuit, AutoTestRouteProbes, AutoTestPerf;
    internal static ConfigEntry<string> AutoTestLab;
    /// <summary>
    /// Stays null when no clash is found; otherwise it holds the clashing plugins' display names
    /// joined with ", ".
    /// </summary>
    internal static string ConflictingPlugin;

    /// <summary>
    /// Each fragment is looked for as a case-insensitive substring of a plugin's GUID plus name, so
    /// a plugin that contains one anywhere counts as clashing.
    /// </summary>
    private static readonly string[] Conflicts = { "PLL", "AllBiomes", "TrueFinalAscent", "TerrainRandomiser",
        "TerrainCustomiser", "PeakWorkshop" };
    public static string Name => "LostCity";
    public static string Version => "0.7.0";
    /// <summary>
    /// Exposes the plugin's BepInEx logger to static code; it is null until Awake assigns it.
    /// </summary>
    internal new static BepInEx.Logging.ManualLogSource Log { get; private set; } = null;

    /// <summary>
    /// All binding happens before patching and component creation, so every static entry is
    /// non-null by the time patched methods or components can run.
    /// </summary>
    private void Awake()
    {
        Log = this.Logger;
        Instance = this;
        Enabled = Config.Bind("General", "Enabled", true,
            "Replace the second biome with the Lost City. In multiplayer the host decides: if the host has it on, " +
            "everyone with the mod gets the city.");
        FixedSeed = Config.Bind("General", "FixedSeed", 0,
            "0 = a city per island (a new city with every daily map, the same for everyone on it). Any other value " +
            "always builds that one city. In multiplayer the host's value counts.");
        FloodBelowStart = Config.Bind("Generation", "FloodBelowStart", 51f,
            "Water level below the Shore campfire (the drop-down into the city). In multiplayer the host's value counts.");
        WaterDepth = Config.Bind("Generation", "FloodDepth", 5.5f,
            "Depth of the flood over the streets (over a scout's head). There is no swimming in PEAK: you walk on " +
            "the bottom. In multiplayer the host's value counts.");
        // Only this exact pair is rewritten: stored values of 50 and 6.5 become 51 and 5.5, while
        // 50 with any other depth stays as set. Assigning Value on an entry of the main config
        // saves the file, so a rewritten pair is not matched again on the next launch.
        if (Mathf.Approximately(FloodBelowStart.Value, 50f) && Mathf.Approximately(WaterDepth.Value, 6.5f))
        {
            FloodBelowStart.Value = 51f; WaterDepth.Value = 5.5f;
        }
        Drowning = Config.Bind("Water", "Drowning", true,
            "Scouts hold their breath under the flood: a drown bar fills, and once it is full the water hurts. Out of the " +
            "water it drains again.");
        BreathSeconds = Config.Bind("Water", "BreathSeconds", 12.5f,
            "Seconds with the head under water until the drown bar is full.");
        RecoverSeconds = Config.Bind("Water", "RecoverSeconds", 4f,
            "Seconds out of the water for a full drown bar to drain again.");
        DrownDamage = Config.Bind("Water", "DrownStatusPerSecond", 0.04f,
            "How fast the status builds up while the drown bar is full and the head is under water " +
            "(1 = a full bar).");
        // Each single-value check like this one replaces just one exact stored number with the
        // current default. Approximately tolerates float noise from parsing, so a stored 10 still
        // matches while 10.5 is kept.
        if (Mathf.Approximately(BreathSeconds.Value, 10f))
        {
            BreathSeconds.Value = 12.5f;
        }
        if (Mathf.Approximately(DrownDamage.Value, 0.05f))
        {
            DrownDamage.Value = 0.04f;
        }
        WaterStatus = Config.Bind("Water", "Status", CharacterAfflictions.STATUSTYPE.Injury,
            "Which status drowning gives.");
        UnderwaterHaze = Config.Bind("Water", "UnderwaterHaze", true,
            "Murky haze while the camera is under the flood (bad visibility).");
        WaterBreaksFalls = Config.Bind("Water", "BreaksFalls", true,
            "The flood breaks falls: under water a falling scout slows down, so a jump from the harbour or a few " +
            "floors does no harm. From great heights the fall still kills.");
        WaterFallDrag = Config.Bind("Water", "FallDrag", 0.22f,
            "How much of a fall's speed the water takes per unit of depth (under the surface a scout falls no " +
            "faster than the speed at the surface times e^(-FallDrag x depth)). Higher: safe from greater heights.");
        // Only an exact 2.6 is replaced. With 0.22, the bound given in the description at 5 units
        // under the surface is e^(-1.1), about a third of the speed at the surface.
        if (Mathf.Approximately(WaterFallDrag.Value, 2.6f))
        {
            WaterFallDrag.Value = 0.22f;
        }
        FogSpeed = Config.Bind("Fog", "SpeedMultiplier", 0.5f,
            "How fast the rising fog closes in, times the game's own speed " +
            "(1 = vanilla, 0.5 = half as fast). The host's fog is what everyone sees, so all players should use the same value.");
        HostWarpKey = Config.Bind("Host", "F6WarpToShoreCampfire", true,
            "F6, host only: bring every scout to the Shore campfire, the last one before the Lost City " +
            "(to skip the beach, or gather everyone).");
        Ambience = Config.Bind("Sound", "Ambience", true,
            "The city's own sounds: water lapping below you, creaking steel, falling debris, now and then a " +
            "distant collapse.");
        AmbienceVolume = Config.Bind("Sound", "AmbienceVolume", 1f,
            "Volume of the city's own sounds (also follows the game's sound-effect volume).");
        JungleBedVolume = Config.Bind("Sound", "JungleBedVolume", 0.44f,
            "The game's jungle day and night background in the city, relative to its normal volume (1 = unchanged).");
        // A stored 0.55 becomes 0.44; any other volume the user chose is kept.
        if (Mathf.Approximately(JungleBedVolume.Value, 0.55f))
        {
            JungleBedVolume.Value = 0.44f;
        }
        Storms = Config.Bind("Weather", "SlotStorms", false,
            "Keep the slot's own weather in the city: the rain of Tropics days or the wind of Roots days (off: the " +
            "city has missile alerts instead). In multiplayer the host's value counts.");
        Missiles = Config.Bind("Missiles", "Enabled", true,
            "Missile alerts in the city: the phone warns, ten seconds later a missile strikes every scout who is not " +
            "inside a building. In multiplayer the host's value counts.");
        MissileFirstAlert = Config.Bind("Missiles", "FirstAlertSeconds", 45f,
            "Seconds from the moment the first scout is StartProgress into the city until the first alert. The host's " +
            "value counts.");
        MissileIntervalMin = Config.Bind("Missiles", "IntervalMinSeconds", 240f,
            "Shortest time from one alert to the next. The host's value counts.");
        MissileIntervalMax = Config.Bind("Missiles", "IntervalMaxSeconds", 480f,
            "Longest time from one alert to the next. The host's value counts.");
        // Both ends must match before either is changed, so a user who edited just one of the two
        // keeps their own pair.
        if (Mathf.Approximately(MissileIntervalMin.Value, 180f) && Mathf.Approximately(MissileIntervalMax.Value, 300f))
        {
            MissileIntervalMin.Value = 240f; MissileIntervalMax.Value = 480f;
        }
        MissileWarning = Config.Bind("Missiles", "WarningSeconds", 10f,
            "Seconds from the alert to the impact (the phone is up all that time). The host's value counts.");
        MissileFirstWarning = Config.Bind("Missiles", "FirstWarningSeconds", 20f,
            "The same for the very first alert in a city, so new players have more time to find cover. The host's " +
            "value counts.");
        // A stored 15 for the first warning becomes 20; later alerts still use WarningSeconds.
        if (Mathf.Approximately(MissileFirstWarning.Value, 15f))
        {
            MissileFirstWarning.Value = 20f;
        }
        MissileDamage = Config.Bind("Missiles", "Damage", 0.3f,
            "Status a missile gives a scout out in the open (1 = a full bar). The host's value counts.");
        MissileStatus = Config.Bind("Missiles", "Status", CharacterAfflictions.STATUSTYPE.Injury,
            "Which status a missile gives. The host's value counts.");
        MissileStartProgress = Config.Bind("Missiles", "StartProgress", 0.2f,
            "How far into the city (along the slot, Shore front 0 .. end wall 1) a scout must be before the alerts " +
            "begin for them (the first alert follows FirstAlertSeconds later). In multiplayer the host's value counts.");
        // A stored 0.1 is raised to 0.2; other progress values are left alone.
        if (Mathf.Approximately(MissileStartProgress.Value, 0.1f))
        {
            MissileStartProgress.Value = 0.2f;
        }
        MissileStopHeight = Config.Bind("Missiles", "StopHeight", 0.8f,
            "Above this share of the city's height (flood 0 .. end campfire 1) a scout gets no more alerts. " +
            "In multiplayer the host's value counts.");
        MaxClimb = Config.Bind("Generation", "MaxClimb", 26f,
            "Longest climb (up plus sideways) between rest spots on the guaranteed route; a full stamina bar climbs " +
            "about 40 units. In multiplayer the host's value counts.");
        ShortcutClimb = Config.Bind("Generation", "ShortcutClimb", 34f,
            "Climb a strong player can do; extra features that would let such a player skip most of the route are left out. " +
            "In multiplayer the host's value counts.");
        WallStamina = Config.Bind("Generation", "WallStaminaMultiplier", 1.8f,
            "Climbing stamina cost on the city's own dam (only built if the island's end wall is missing). " +
            "In multiplayer the host's value counts.");
        FacadeStamina = Config.Bind("Generation", "FacadeStaminaMultiplier", 1.25f,
            "Climbing stamina cost on plain building facades. In multiplayer the host's value counts.");
        VendingChance = Config.Bind("Vending", "Chance", 0.33f,
            "Chance that an open floor has a vending machine (0 = none). In multiplayer the host's value counts.");
        VendingUses = Config.Bind("Vending", "Uses", 2,
            "Snacks a vending machine gives (1..9); then it is empty. The host's value counts.");
        VendingItems = Config.Bind("Vending", "Items", VendingDefault,
            "What a vending machine drops: item:weight pairs, the names of items in Resources/0_Items, the weights relative " +
            "(here percent). The host's list counts.");
        // These are exact string comparisons, spacing included, so a list that differs by one
        // space or one weight is left as the user wrote it. Each of the three listed strings is
        // replaced by VendingDefault.
        if (VendingItems.Value == "Airplane Food:5, Sports Drink:60, Granola Bar:35" ||
            VendingItems.Value == "Airplane Food:5, Sports Drink:54, Granola Bar:31, Bandages:10" ||
            VendingItems.Value == "Airplane Food:4, Sports Drink:45, Granola Bar:26, Bandages:9, Scout Cookies:15, Lantern:1")
        {
            VendingItems.Value = VendingDefault;
        }
        VendingLegendary = Config.Bind("Vending", "LegendaryChance", 0.005f,
            "Chance that a vending machine drops a legendary item (any of the game's legendary items) instead of " +
            "a snack from the list (0.005 = 0.5%). The host's value counts.");
        ZiplineChestChance = Config.Bind("Zipline", "ChestChance", 0.18f,
            "Chance that a suitcase in the Lost City holds a zipline shooter (3 shots; a cable downhill that you ride " +
            "without stamina). 0 = never. The host fills the suitcases, so the host's value counts.");
        // A stored 0.15 becomes 0.18; any other chance, including 0, is kept.
        if (Mathf.Approximately(ZiplineChestChance.Value, 0.15f))
        {
            ZiplineChestChance.Value = 0.18f;
        }
        MilkChestChance = Config.Bind("FortniteMilk", "ChestChance", 0.05f,
            "Chance that a suitcase in the Lost City (not a legendary one) holds a Fortnite milk (5 wooden floors and " +
            "ramps to build, like in Fortnite). 0 = never. The host fills the suitcases, so the host's value counts. " +
            "Vending machines drop it too: 'Fortnite Milk' in [Vending] Items.");
        NightColdInside = Config.Bind("Night", "ColdInside", 0.25f,
            "How fast the night's cold builds up while you are inside a building of the city, times the game's own " +
            "rate (0.25 = 75% slower, 1 = vanilla).");
        // dev settings live in their own file; dev mode is on only where that file exists
        string devPath = Path.Combine(Paths.ConfigPath, Id + ".Dev.cfg");
        // With saveOnInit false and SaveOnConfigSet tied to the file's presence, binding the dev
        // entries never writes the file when it is absent. Dev mode therefore cannot switch itself
        // on, and all dev entries keep their defaults.
        ConfigFile dev = new(devPath, false, Info.Metadata) { SaveOnConfigSet = File.Exists(devPath) };
        // This is checked again here rather than reused from the initializer. Both calls look at
        // the same path, so they agree unless the file appears or vanishes in between.
        DevMode = File.Exists(devPath);
        DevHotkeys = dev.Bind("Dev", "Hotkeys", false,
            "F7: warp to the end campfire, F8: warp to Lost City slot (host), F9: write dump, F10: heal fully, " +
            "Shift+F10: overview shots, F11: screenshot + note of what is under the crosshair, " +
            "F5: chain launcher in hand, Shift+F5: zipline shooter in hand, Ctrl+F5: Fortnite milk in hand, " +
            "F4: jetpack, F2: lantern, F3: food (Dev.PlayFood), F1: missile alert now (host).");
        AutoPlay = dev.Bind("Dev", "AutoPlay", false,
            "Drive the game from the main menu into a solo run on Level_<AutoTestLevel> at ascent Dev.PlayAscent " +
            "and leave you on the Shore with a jetpack, a chain launcher, a lantern and food.");
        PlayAscent = dev.Bind("Dev", "PlayAscent", -1,
            "Ascent (difficulty) of the AutoPlay run: 0..8 as on the kiosk's boarding pass, -1 = the highest (8), whatever is unlocked.");
        InfiniteChainLauncher = dev.Bind("Dev", "InfiniteChainLauncher", false,
            "The chain launcher's uses never run out (for testing).");
        InfiniteJetpack = dev.Bind("Dev", "InfiniteJetpack", false,
            "The jetpack's fuel never runs out (for testing).");
        InfiniteLantern = dev.Bind("Dev", "InfiniteLantern", false,
            "The dev lantern (F2 / AutoPlay) never runs out of fuel (for testing).");
        InfiniteFood = dev.Bind("Dev", "InfiniteFood", false,
            "The dev food (F3 / AutoPlay) can be eaten (hunger goes down as usual) but is never used up (for testing).");
        PlayFood = dev.Bind("Dev", "PlayFood", "Granola",
            "Dev food item: name (or part of it) of an item in Resources/0_Items, e.g. Granola (the cereal bar; PEAK has " +
            "no cornflakes), TrailMix, Airplane Food, ScoutCookies.");
        AutoTest = dev.Bind("Dev", "AutoTest", false,
            "Drive the game from the main menu into the Lost City solo, take screenshots, write a dump.");
        AutoTestLevel = dev.Bind("Dev", "AutoTestLevel", 17,
            "Island used by AutoTest (Level_N). Tropics: 0,3,4,7,8,10,11,14,15,17,19. Roots: the others up to 20.");
        AutoTestQuit = dev.Bind("Dev", "AutoTestQuit", true, "Quit the game when AutoTest is done.");
        AutoTestPerf = dev.Bind("Dev", "AutoTestPerf", false,
            "During AutoTest, only measure frame cost: the same camera stations in every segment (Shore, slot 2, " +
            "Alpine/Mesa, segment 4), written to BepInEx/LostCity/perf.txt. Works with the city off too " +
            "(vanilla comparison).");
        AutoTestLab = dev.Bind("Dev", "AutoTestLab", "",
            "During AutoTest, only run one experiment in the city and quit: 'bridges' = rope bridges of several " +
            "lengths shot with different deck scales and sag values; also 'icon', 'zipline', 'sounds', 'end', " +
            "'falls' (drops into the flood), 'ropes' (the crane ropes), 'milk' (the Fortnite milk), 'milkuv' (its " +
            "carton in a test pattern), 'milkdump' (what the fortified milk is made of).");
        AutoTestRouteProbes = dev.Bind("Dev", "AutoTestRouteProbes", true,
            "During AutoTest, warp onto every route node and check that it is standable (takes a few minutes).");
        SurveyIsland = dev.Bind("Dev", "Survey", false,
            "On island load, write a height map of the vanilla slot to BepInEx/LostCity/survey (before the city " +
            "replaces it).");
        WriteDump = dev.Bind("Dev", "WriteDump", false,
            "Write a diagnostic dump of the slot frame and scene to BepInEx/LostCity/ on every island load.");

        // Every loaded plugin is checked against every fragment. The result is only recorded and
        // logged here; patches and components below are still set up either way.
        foreach (var p in Chainloader.PluginInfos.Values)
        {
            string meta = p.Metadata.GUID + " " + p.Metadata.Name;
            foreach (string c in Conflicts)
            {
                // The GUID comparison stops this plugin from flagging itself. Example: a plugin
                // whose GUID is "someone.terrainrandomiser" matches "TerrainRandomiser" because
                // case is ignored.
                if (meta.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0 && p.Metadata.GUID != Id)
                {
                    // The first hit sets the name; later hits append ", " plus the name, giving
                    // e.g. "A, B" for two clashing plugins.
                    ConflictingPlugin = ConflictingPlugin == null ? p.Metadata.Name : ConflictingPlugin + ", " + p.Metadata.Name;
                    // Leaving the inner loop after the first match lists a plugin once, even when
                    // its GUID and name contain several fragments.
                    break;
                }
            }
        }
        if (ConflictingPlugin != null)
        {
            Log.LogWarning("Lost City stays off: " + ConflictingPlugin +
                " also changes the map. Players see a notice on screen at every island load.");
        }

        // This applies every class in this assembly that carries Harmony attributes, including
        // Patches below, under this plugin's id.
        new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
        // The handler is static and subscribed once here, so it runs for every scene the game
        // loads for the rest of the session.
        SceneManager.sceneLoaded += OnSceneLoaded;
        // The components live on the plugin's own object and share its lifetime; they are added in
        // every run, dev mode or not.
        gameObject.AddComponent<FallRescue>();
        gameObject.AddComponent<Handshake>();
        gameObject.AddComponent<LostCity.Game.Drowning>();
        gameObject.AddComponent<WaterFalls>();
        gameObject.AddComponent<FogPace>();
        gameObject.AddComponent<UnderwaterView>();
        gameObject.AddComponent<MissileStrikes>();
        gameObject.AddComponent<CityAmbience>();
        gameObject.AddComponent<HostWarp>();
        // These Register calls run once at startup, while the item registrations for Zipline and
        // FortniteMilk run from OnSceneLoaded on every scene load.
        BridgeWear.Register();
        Vending.Register();
        MissileStrikes.Register();
        // Dev components are attached only when the dev file existed; without it the hotkey and
        // test entries are never acted on by this method.
        if (DevMode)
        {
            gameObject.AddComponent<DevTools>();
            gameObject.AddComponent<PlayTools>();
            // The driver is attached for either AutoTest or AutoPlay, and both settings can only
            // be true when the dev file supplies them.
            if (AutoTest.Value || AutoPlay.Value)
            {
                gameObject.AddComponent<AutoTestDriver>();
            }
        }
        // The line notes both the conflict and dev mode, so a single log entry shows whether the
        // city is inactive and whether dev tools are loaded.
        Log.LogInfo("Plugin " + Name + " " + Version + " loaded" + (ConflictingPlugin != null ? " (inactive: " + ConflictingPlugin + " present)" : "") + (DevMode ? " (developer config found)" : "") + ".");
    }

    /// <summary>
    /// Runs for every scene, menus included. The order matters: item registration comes first, then
    /// CityRuntime gets the scene, and only after that is the optional dump written.
    /// </summary>
    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // These calls come before CityRuntime.OnSceneLoaded, so the custom items are registered
        // before the city code handles the new scene.
        Zipline.EnsureRegistered();
        FortniteMilk.EnsureRegistered();
        CityRuntime.OnSceneLoaded(scene);
        // WriteDump is bound in the dev file, so without that file it stays false and no dump is
        // written. Non-island scenes never dump.
        if (CityRuntime.IsIsland(scene.name) && WriteDump.Value)
        {
            DevDump.Write("load");
        }
    }
}

/// <summary>
/// Harmony finds this class through the PatchAll call in Awake; each method is a postfix that runs
/// after the game's own code.
/// </summary>
[HarmonyPatch]
internal static class Patches
{
    /// <summary>
    /// Runs after the game's InitializeMap has returned, so CityRuntime works on a map the game has
    /// already set up.
    /// </summary>
    [HarmonyPatch(typeof(MapHandler), "InitializeMap"), HarmonyPostfix]
    private static void AfterInitializeMap() => CityRuntime.AfterInitializeMap();

    /// <summary>
    /// A postfix on the property getter sees the game's title in __result and may replace it, and
    /// it runs on every read of the title.
    /// </summary>
    [HarmonyPatch(typeof(MountainProgressHandler.ProgressPoint), "localizedTitle", MethodType.Getter), HarmonyPostfix]
    private static void Title(MountainProgressHandler.ProgressPoint __instance, ref string __result)
    {
        // A title is replaced only while the city is active and only for the progress point whose
        // biome equals the current city's biome; every other title keeps the game's own text.
        if (CityRuntime.Active && __instance.biome == CityRuntime.Current.Biome)
        {
            __result = "LOST CITY";
        }
    }
}
