/*
 * Sets up the Lost City mod when BepInEx loads it. Awake binds every setting from the plugin's
 * config file and, separately, from an optional developer config file. It scans the other loaded
 * plugins for conflicts, applies all Harmony patches in the assembly, attaches the gameplay
 * components to the plugin's own object, registers helper systems and subscribes to scene loads.
 * The static config fields stay null until Awake runs, so the components and patches read them
 * only after that. Two patches hook the game itself: one runs city setup after the vanilla map is
 * built, the other renames the city's progress point.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using LostCity.Dev;
using LostCity.Game;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace LostCity
{
    /// <summary>
    /// The attribute takes its GUID from Id, but its version is a separate literal from the Version
    /// property, so changing one leaves the other as it was.
    /// </summary>
    [BepInPlugin(Id, "LostCity", "0.6.1")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as the BepInEx GUID, the Harmony instance id, and the key that keeps this plugin
        /// out of its own conflict scan.
        /// </summary>
        public const string Id = "Syrara.LostCity";
        public static string Name => "LostCity";
        public static string Version => "0.6.1";
        /// <summary>
        /// Set at the start of Awake; code that logs before then would find null.
        /// </summary>
        internal static ManualLogSource Log { get; private set; } = null!;

        internal static Plugin Instance { get; private set; } = null!;

        /// <summary>
        /// Each entry is matched as a case-insensitive substring of a loaded plugin's GUID and name
        /// joined together, not as an exact id.
        /// </summary>
        private static readonly string[] Conflicts = { "PLL", "AllBiomes", "TrueFinalAscent", "TerrainRandomiser", "TerrainCustomiser", "PeakWorkshop" };

        /// <summary>
        /// These entries are assigned only in Awake; the null! initializer only silences nullable
        /// warnings, so any read before Awake gets null.
        /// </summary>
        internal static ConfigEntry<bool> Enabled = null!;
        internal static ConfigEntry<int> FixedSeed = null!;
        internal static ConfigEntry<float> FloodBelowStart = null!;
        internal static ConfigEntry<float> WaterDepth = null!;
        internal static ConfigEntry<bool> Drowning = null!;
        internal static ConfigEntry<float> BreathSeconds = null!;
        internal static ConfigEntry<float> RecoverSeconds = null!;
        internal static ConfigEntry<float> DrownDamage = null!;
        internal static ConfigEntry<CharacterAfflictions.STATUSTYPE> WaterStatus = null!;
        internal static ConfigEntry<float> MaxClimb = null!;
        internal static ConfigEntry<float> ShortcutClimb = null!;
        internal static ConfigEntry<float> WallStamina = null!;
        internal static ConfigEntry<float> FacadeStamina = null!;
        /// <summary>
        /// True only when the developer config file already existed at load; it is never changed
        /// afterwards.
        /// </summary>
        internal static bool DevMode;
        internal static ConfigEntry<bool> DevHotkeys = null!;
        internal static ConfigEntry<bool> AutoTest = null!;
        internal static ConfigEntry<bool> AutoPlay = null!;
        internal static ConfigEntry<bool> InfiniteChainLauncher = null!;
        internal static ConfigEntry<bool> InfiniteJetpack = null!;
        internal static ConfigEntry<bool> InfiniteLantern = null!;
        internal static ConfigEntry<bool> InfiniteFood = null!;
        internal static ConfigEntry<string> PlayFood = null!;
        internal static ConfigEntry<int> PlayAscent = null!;
        internal static ConfigEntry<bool> UnderwaterHaze = null!;
        internal static ConfigEntry<bool> WaterBreaksFalls = null!;
        internal static ConfigEntry<float> WaterFallDrag = null!;
        internal static ConfigEntry<float> FogSpeed = null!;
        internal static ConfigEntry<bool> Storms = null!;
        internal static ConfigEntry<bool> Ambience = null!;
        internal static ConfigEntry<bool> HostWarpKey = null!;
        internal static ConfigEntry<float> AmbienceVolume = null!;
        internal static ConfigEntry<float> JungleBedVolume = null!;
        internal static ConfigEntry<bool> Missiles = null!;
        internal static ConfigEntry<float> MissileFirstAlert = null!;
        internal static ConfigEntry<float> MissileIntervalMin = null!;
        internal static ConfigEntry<float> MissileIntervalMax = null!;
        internal static ConfigEntry<float> MissileWarning = null!;
        internal static ConfigEntry<float> MissileFirstWarning = null!;
        internal static ConfigEntry<float> MissileDamage = null!;
        internal static ConfigEntry<CharacterAfflictions.STATUSTYPE> MissileStatus = null!;
        internal static ConfigEntry<float> MissileStartProgress = null!;
        internal static ConfigEntry<float> MissileStopHeight = null!;
        internal static ConfigEntry<float> VendingChance = null!;
        internal static ConfigEntry<int> VendingUses = null!;
        internal static ConfigEntry<string> VendingItems = null!;
        internal static ConfigEntry<float> VendingLegendary = null!;
        internal static ConfigEntry<float> ZiplineChestChance = null!;
        internal static ConfigEntry<float> NightColdInside = null!;
        internal static ConfigEntry<int> AutoTestLevel = null!;
        internal static ConfigEntry<bool> AutoTestQuit = null!;
        internal static ConfigEntry<bool> AutoTestRouteProbes = null!;
        internal static ConfigEntry<bool> AutoTestPerf = null!;
        internal static ConfigEntry<string> AutoTestLab = null!;
        internal static ConfigEntry<bool> WriteDump = null!;
        internal static ConfigEntry<bool> SurveyIsland = null!;

        /// <summary>
        /// Holds the display name of the last loaded plugin that matched Conflicts, or null when
        /// none did; the load message reports the city as inactive when it is set.
        /// </summary>
        internal static string? ConflictingPlugin;

        private void Awake()
        {
            // Logger and Instance are set first, so anything created later in Awake can already
            // use them.
            Log = base.Logger;
            Instance = this;

            // Bind reads the stored value from the plugin's config file, or adds the entry with
            // this default and description when it is missing.
            Enabled = Config.Bind("General", "Enabled", true, "Replace the second biome with the Lost City. In multiplayer the host decides: if the host has it on, everyone with the mod gets the city.");
            FixedSeed = Config.Bind("General", "FixedSeed", 0, "0 = a city per island (a new city with every daily map, the same for everyone on it). Any other value always builds that one city. In multiplayer the host's value counts.");
            FloodBelowStart = Config.Bind("Generation", "FloodBelowStart", 51f,
                "Water level below the Shore campfire (the drop-down into the city). In multiplayer the host's value counts.");
            WaterDepth = Config.Bind("Generation", "FloodDepth", 5.5f,
                "Depth of the flood over the streets (over a scout's head). There is no swimming in PEAK: you walk on the bottom. In multiplayer the host's value counts.");
            // Only the exact stored pair 50 and 6.5 is rewritten to the current defaults 51 and
            // 5.5; a flood start of 50 with any other depth stays as the user set it.
            // Mathf.Approximately allows for float rounding in the saved text.
            if (Mathf.Approximately(FloodBelowStart.Value, 50f) && Mathf.Approximately(WaterDepth.Value, 6.5f))
            {
                FloodBelowStart.Value = 51f;
                WaterDepth.Value = 5.5f;
            }
            Drowning = Config.Bind("Water", "Drowning", true, "Scouts hold their breath under the flood: a drown bar fills, and once it is full the water hurts. Out of the water it drains again.");
            BreathSeconds = Config.Bind("Water", "BreathSeconds", 10f, "Seconds with the head under water until the drown bar is full.");
            RecoverSeconds = Config.Bind("Water", "RecoverSeconds", 4f, "Seconds out of the water for a full drown bar to drain again.");
            // The key in the file is DrownStatusPerSecond, not the field name. At 0.05 the status
            // takes 1 / 0.05 = 20 seconds of full drown bar under water to reach a full bar.
            DrownDamage = Config.Bind("Water", "DrownStatusPerSecond", 0.05f, "How fast the status builds up while the drown bar is full and the head is under water (1 = a full bar).");
            WaterStatus = Config.Bind("Water", "Status", CharacterAfflictions.STATUSTYPE.Injury, "Which status drowning gives.");
            UnderwaterHaze = Config.Bind("Water", "UnderwaterHaze", true, "Murky haze while the camera is under the flood (bad visibility).");
            WaterBreaksFalls = Config.Bind("Water", "BreaksFalls", true, "The flood breaks falls: under water a falling scout slows down, so a jump from the harbour or a few floors does no harm. From great heights the fall still kills.");
            // Worked example from the description: at the default 0.22 and the full 5.5 depth, the
            // speed limit is the surface speed times e^(-1.21), about 0.30 of it.
            WaterFallDrag = Config.Bind("Water", "FallDrag", 0.22f, "How much of a fall's speed the water takes per unit of depth (under the surface a scout falls no faster than the speed at the surface times e^(-FallDrag x depth)). Higher: safe from greater heights.");
            // A stored value of exactly 2.6 is replaced by the current default 0.22; any other
            // value is kept.
            if (Mathf.Approximately(WaterFallDrag.Value, 2.6f)) WaterFallDrag.Value = 0.22f;
            // Only the host's fog is seen by everyone, so a client's own value here does not
            // change what the group sees.
            FogSpeed = Config.Bind("Fog", "SpeedMultiplier", 0.5f,
                "How fast the rising fog closes in, times the game's own speed (1 = vanilla, 0.5 = half as fast). The host's fog is what everyone sees, so all players should use the same value.");
            HostWarpKey = Config.Bind("Host", "F6WarpToShoreCampfire", true,
                "F6, host only: bring every scout to the Shore campfire, the last one before the Lost City (to skip the beach, or gather everyone).");
            Ambience = Config.Bind("Sound", "Ambience", true,
                "The city's own sounds: water lapping below you, creaking steel, falling debris, now and then a distant collapse.");
            AmbienceVolume = Config.Bind("Sound", "AmbienceVolume", 1f, "Volume of the city's own sounds (also follows the game's sound-effect volume).");
            JungleBedVolume = Config.Bind("Sound", "JungleBedVolume", 0.44f, "The game's jungle day and night background in the city, relative to its normal volume (1 = unchanged).");
            // Same single-value rewrite: a stored 0.55 becomes 0.44.
            if (Mathf.Approximately(JungleBedVolume.Value, 0.55f)) JungleBedVolume.Value = 0.44f;
            Storms = Config.Bind("Weather", "SlotStorms", false,
                "Keep the slot's own weather in the city: the rain of Tropics days or the wind of Roots days (off: the city has missile alerts instead). In multiplayer the host's value counts.");
            Missiles = Config.Bind("Missiles", "Enabled", true,
                "Missile alerts in the city: the phone warns, ten seconds later a missile strikes every scout who is not inside a building. In multiplayer the host's value counts.");
            MissileFirstAlert = Config.Bind("Missiles", "FirstAlertSeconds", 45f,
                "Seconds from the moment the first scout is StartProgress into the city until the first alert. The host's value counts.");
            MissileIntervalMin = Config.Bind("Missiles", "IntervalMinSeconds", 240f,
                "Shortest time from one alert to the next. The host's value counts.");
            MissileIntervalMax = Config.Bind("Missiles", "IntervalMaxSeconds", 480f,
                "Longest time from one alert to the next. The host's value counts.");
            // Both bounds are rewritten together, and only when they hold exactly 180 and 300, so
            // a user who changed just one of them keeps both values.
            if (Mathf.Approximately(MissileIntervalMin.Value, 180f) && Mathf.Approximately(MissileIntervalMax.Value, 300f))
            {
                MissileIntervalMin.Value = 240f;
                MissileIntervalMax.Value = 480f;
            }
            MissileWarning = Config.Bind("Missiles", "WarningSeconds", 10f,
                "Seconds from the alert to the impact (the phone is up all that time). The host's value counts.");
            MissileFirstWarning = Config.Bind("Missiles", "FirstWarningSeconds", 20f,
                "The same for the very first alert in a city, so new players have more time to find cover. The host's value counts.");
            // A stored first warning of 15 seconds becomes 20.
            if (Mathf.Approximately(MissileFirstWarning.Value, 15f)) MissileFirstWarning.Value = 20f;
            MissileDamage = Config.Bind("Missiles", "Damage", 0.3f, "Status a missile gives a scout out in the open (1 = a full bar). The host's value counts.");
            MissileStatus = Config.Bind("Missiles", "Status", CharacterAfflictions.STATUSTYPE.Injury, "Which status a missile gives. The host's value counts.");
            // Progress runs along the slot from the Shore front at 0 to the end wall at 1, so the
            // default 0.1 means a tenth of the way in.
            MissileStartProgress = Config.Bind("Missiles", "StartProgress", 0.1f,
                "How far into the city (along the slot, Shore front 0 .. end wall 1) a scout must be before the alerts begin for them. In multiplayer the host's value counts.");
            MissileStopHeight = Config.Bind("Missiles", "StopHeight", 0.8f,
                "Above this share of the city's height (flood 0 .. end campfire 1) a scout gets no more alerts. In multiplayer the host's value counts.");
            // Measured as up plus sideways. With the default 26 against a full bar of about 40, a
            // route leg leaves about 14 units of stamina in reserve.
            MaxClimb = Config.Bind("Generation", "MaxClimb", 26f,
                "Longest climb (up plus sideways) between rest spots on the guaranteed route; a full stamina bar climbs about 40 units. In multiplayer the host's value counts.");
            // Features a player able to climb this far could use to skip most of the route are
            // left out of the city.
            ShortcutClimb = Config.Bind("Generation", "ShortcutClimb", 34f,
                "Climb a strong player can do; extra features that would let such a player skip most of the route are left out. In multiplayer the host's value counts.");
            WallStamina = Config.Bind("Generation", "WallStaminaMultiplier", 1.8f,
                "Climbing stamina cost on the city's own dam (only built if the island's end wall is missing). In multiplayer the host's value counts.");
            FacadeStamina = Config.Bind("Generation", "FacadeStaminaMultiplier", 1.25f,
                "Climbing stamina cost on plain building facades. In multiplayer the host's value counts.");
            VendingChance = Config.Bind("Vending", "Chance", 0.33f, "Chance that an open floor has a vending machine (0 = none). In multiplayer the host's value counts.");
            // The description allows 1..9, but Bind here sets no range, so other values are not
            // rejected at this point.
            VendingUses = Config.Bind("Vending", "Uses", 2, "Snacks a vending machine gives (1..9); then it is empty. The host's value counts.");
            // The weights in the default list add up to 100, which is why the description calls
            // them percent.
            VendingItems = Config.Bind("Vending", "Items", "Airplane Food:5, Sports Drink:54, Granola Bar:31, Bandages:10",
                "What a vending machine drops: item:weight pairs, the names of items in Resources/0_Items, the weights relative (here percent). The host's list counts.");
            // Uses an exact string comparison, so the stored list is replaced only when it matches
            // character for character, spaces included.
            if (VendingItems.Value == "Airplane Food:5, Sports Drink:60, Granola Bar:35") VendingItems.Value = "Airplane Food:5, Sports Drink:54, Granola Bar:31, Bandages:10";
            VendingLegendary = Config.Bind("Vending", "LegendaryChance", 0.005f,
                "Chance that a vending machine drops a legendary item (any of the game's legendary items) instead of a snack from the list (0.005 = 0.5%). The host's value counts.");
            ZiplineChestChance = Config.Bind("Zipline", "ChestChance", 0.18f,
                "Chance that a suitcase in the Lost City holds a zipline shooter (3 shots; a cable downhill that you ride without stamina). 0 = never. The host fills the suitcases, so the host's value counts.");
            // A stored 0.15 becomes the current 0.18.
            if (Mathf.Approximately(ZiplineChestChance.Value, 0.15f)) ZiplineChestChance.Value = 0.18f;
            // Scales the game's own cold rate; 0.25 gives a quarter of the vanilla rate while
            // inside a city building.
            NightColdInside = Config.Bind("Night", "ColdInside", 0.25f,
                "How fast the night's cold builds up while you are inside a building of the city, times the game's own rate (0.25 = 75% slower, 1 = vanilla).");

            // The developer settings live in their own file next to the main config.
            string devPath = Path.Combine(Paths.ConfigPath, "Syrara.LostCity.Dev.cfg");
            // With saveOnInit false and SaveOnConfigSet false when the file is absent, binding the
            // dev entries never writes the file. DevMode therefore stays off on later starts
            // unless someone creates the file by hand. Once the file exists, each bind or change
            // is saved to it.
            ConfigFile dev = new ConfigFile(devPath, saveOnInit: false, Info.Metadata) { SaveOnConfigSet = File.Exists(devPath) };
            // The same existence check as SaveOnConfigSet, made before any dev entry is bound.
            DevMode = File.Exists(devPath);
            // The dev entries are bound even without the file, so they hold their defaults rather
            // than null and can be read safely in any mode.
            DevHotkeys = dev.Bind("Dev", "Hotkeys", false,
                "F7: warp to the end campfire, F8: warp to Lost City slot (host), F9: write dump, F10: heal fully, Shift+F10: overview shots, F11: screenshot + note of what is under the crosshair, F5: chain launcher in hand, Shift+F5: zipline shooter in hand, F4: jetpack, F2: lantern, F3: food (Dev.PlayFood), F1: missile alert now (host).");
            AutoPlay = dev.Bind("Dev", "AutoPlay", false, "Drive the game from the main menu into a solo run on Level_<AutoTestLevel> at ascent Dev.PlayAscent and leave you on the Shore with a jetpack, a chain launcher, a lantern and food.");
            // -1 stands for the highest ascent, 8, that is unlocked; 0..8 match the kiosk's
            // boarding pass.
            PlayAscent = dev.Bind("Dev", "PlayAscent", -1, "Ascent (difficulty) of the AutoPlay run: 0..8 as on the kiosk's boarding pass, -1 = the highest (8), whatever is unlocked.");
            InfiniteChainLauncher = dev.Bind("Dev", "InfiniteChainLauncher", false, "The chain launcher's uses never run out (for testing).");
            InfiniteJetpack = dev.Bind("Dev", "InfiniteJetpack", false, "The jetpack's fuel never runs out (for testing).");
            InfiniteLantern = dev.Bind("Dev", "InfiniteLantern", false, "The dev lantern (F2 / AutoPlay) never runs out of fuel (for testing).");
            InfiniteFood = dev.Bind("Dev", "InfiniteFood", false, "The dev food (F3 / AutoPlay) can be eaten (hunger goes down as usual) but is never used up (for testing).");
            PlayFood = dev.Bind("Dev", "PlayFood", "Granola", "Dev food item: name (or part of it) of an item in Resources/0_Items, e.g. Granola (the cereal bar; PEAK has no cornflakes), TrailMix, Airplane Food, ScoutCookies.");
            AutoTest = dev.Bind("Dev", "AutoTest", false, "Drive the game from the main menu into the Lost City solo, take screenshots, write a dump.");
            // The island number forms the scene name Level_N that AutoTest and AutoPlay load.
            AutoTestLevel = dev.Bind("Dev", "AutoTestLevel", 17, "Island used by AutoTest (Level_N). Tropics: 0,3,4,7,8,10,11,14,15,17,19. Roots: the others up to 20.");
            AutoTestQuit = dev.Bind("Dev", "AutoTestQuit", true, "Quit the game when AutoTest is done.");
            AutoTestPerf = dev.Bind("Dev", "AutoTestPerf", false, "During AutoTest, only measure frame cost: the same camera stations in every segment (Shore, slot 2, Alpine/Mesa, segment 4), written to BepInEx/LostCity/perf.txt. Works with the city off too (vanilla comparison).");
            AutoTestLab = dev.Bind("Dev", "AutoTestLab", "", "During AutoTest, only run one experiment in the city and quit: 'bridges' = rope bridges of several lengths shot with different deck scales and sag values; also 'icon', 'zipline', 'sounds', 'end', 'falls' (drops into the flood).");
            AutoTestRouteProbes = dev.Bind("Dev", "AutoTestRouteProbes", true, "During AutoTest, warp onto every route node and check that it is standable (takes a few minutes).");
            SurveyIsland = dev.Bind("Dev", "Survey", false, "On island load, write a height map of the vanilla slot to BepInEx/LostCity/survey (before the city replaces it).");
            WriteDump = dev.Bind("Dev", "WriteDump", false, "Write a diagnostic dump of the slot frame and scene to BepInEx/LostCity/ on every island load.");

            // Every loaded plugin is checked against every conflict name. When several match,
            // later matches overwrite earlier ones, so only the last name is kept.
            foreach (var plugin in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                // GUID and name are joined with a space, so a conflict name found in either part
                // counts as a match.
                string who = plugin.Metadata.GUID + " " + plugin.Metadata.Name;
                foreach (string c in Conflicts)
                    if (who.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0 && plugin.Metadata.GUID != Id)
                        ConflictingPlugin = plugin.Metadata.Name;
            }

            // PatchAll applies every [HarmonyPatch] class in this assembly, including Patches
            // below, under this plugin's id.
            new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
            // The handler is static, so it needs no instance and runs for every scene load, not
            // only islands.
            SceneManager.sceneLoaded += OnSceneLoaded;
            // The components share the plugin's game object and so live as long as the plugin
            // does, across scene changes.
            gameObject.AddComponent<FallRescue>();
            gameObject.AddComponent<Handshake>();
            gameObject.AddComponent<LostCity.Game.Drowning>();
            gameObject.AddComponent<WaterFalls>();
            gameObject.AddComponent<FogPace>();
            gameObject.AddComponent<UnderwaterView>();
            gameObject.AddComponent<MissileStrikes>();
            gameObject.AddComponent<CityAmbience>();
            gameObject.AddComponent<HostWarp>();
            // These static registrations run once, after the components are attached.
            BridgeWear.Register();
            Vending.Register();
            MissileStrikes.Register();
            // Developer tools are added only when the dev file exists. The test driver also needs
            // AutoTest or AutoPlay switched on, and either one alone is enough.
            if (DevMode)
            {
                gameObject.AddComponent<DevTools>();
                gameObject.AddComponent<PlayTools>();
                if (AutoTest.Value || AutoPlay.Value)
                    gameObject.AddComponent<AutoTestDriver>();
            }

            // Example of a full message: "Plugin LostCity 0.6.1 loaded (inactive: X present)
            // (developer config found)."
            Log.LogInfo($"Plugin {Name} {Version} loaded" + (ConflictingPlugin != null ? " (inactive: " + ConflictingPlugin + " present)" : "") + (DevMode ? " (developer config found)" : "") + ".");
        }

        /// <summary>
        /// Zipline registration runs before CityRuntime sees the scene. The dump runs after it and
        /// only for island scenes, so it captures the scene after the runtime has handled it.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Zipline.EnsureRegistered();
            CityRuntime.OnSceneLoaded(scene);
            if (CityRuntime.IsIsland(scene.name))
            {
                // WriteDump is a dev entry; without the dev file it keeps its default of false, so
                // no dump is written.
                if (WriteDump.Value) DevDump.Write("load");
            }
        }
    }

    /// <summary>
    /// Picked up by the PatchAll call in Awake, which finds both methods through their attributes.
    /// </summary>
    [HarmonyPatch]
    internal static class Patches
    {
        // After the vanilla map handler built the slot.
        [HarmonyPatch(typeof(MapHandler), "InitializeMap"), HarmonyPostfix]
        private static void AfterInitializeMap() => CityRuntime.AfterInitializeMap();

        /// <summary>
        /// Postfix on the getter of localizedTitle: it runs after the game has computed the title
        /// and replaces the returned string.
        /// </summary>
        [HarmonyPatch(typeof(MountainProgressHandler.ProgressPoint), nameof(MountainProgressHandler.ProgressPoint.localizedTitle), MethodType.Getter), HarmonyPostfix]
        private static void Title(MountainProgressHandler.ProgressPoint __instance, ref string __result)
        {
            // The && short-circuits, so Current is dereferenced only while Active is true. Titles
            // of every other biome, and all titles while no city is active, are left unchanged.
            if (CityRuntime.Active && __instance.biome == CityRuntime.Current!.Biome) __result = "LOST CITY";
        }
    }
}
