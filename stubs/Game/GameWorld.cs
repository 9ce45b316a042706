// Stand-in for the game's scenes and Resources: Title, Airport and the Level_N islands, made in code from blank boxes
// named as the game names them, and the items, sounds and materials the game ships.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;

/// <summary>
/// The stand-in's own entry: Install registers the scenes and the Resources with the Unity stand-in.
/// World layout of an island (z along the climb): the shore's top at y 0 ends at z 20 and steps down
/// to a basin at y -62; slot 2 runs to the end wall at z 270..300, whose top (y 80) carries the
/// second campfire; then the third slot and the caldera.
/// </summary>
public static class GameWorld
{
    public const string Title = "Title";
    public const string Airport = "Airport";
    public const int Levels = 21;

    private static readonly int[] TropicsLevels = { 0, 3, 4, 7, 8, 10, 11, 14, 15, 17, 19 };

    private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

    public static void Install()
    {
        Fresh();
        Layers();
        Inputs();
        Assets();
        Engine.RegisterScene(Title, _ => BuildTitle());
        Engine.RegisterScene(Airport, _ => BuildAirport());
        for (var n = 0; n < Levels; n++)
        {
            var level = n;
            Engine.RegisterScene("Level_" + n, _ => BuildLevel(level));
        }
    }

    // ---- scenes ------------------------------------------------------------------------------

    private static void BuildTitle()
    {
        new GameObject("MainMenu").AddComponent<MainMenu>();
        new GameObject("LoadingScreenHandler").AddComponent<LoadingScreenHandler>();
        Camera(new Vector3(0f, 2f, -5f));
    }

    private static void BuildAirport()
    {
        Block("Floor", null, new Vector3(0f, -1f, 0f), new Vector3(80f, 2f, 80f), "Terrain");
        var kiosk = Block("AirportCheckInKiosk", null, new Vector3(0f, 1f, 6f), new Vector3(2f, 2f, 1f), "Default");
        kiosk.AddComponent<PhotonView>().sceneViewId = 2;
        kiosk.AddComponent<AirportCheckInKiosk>();
        Common(new Vector3(0f, 0f, 0f));
    }

    private static void BuildLevel(int n)
    {
        var tropics = Array.IndexOf(TropicsLevels, n) >= 0;
        var second = tropics ? Biome.BiomeType.Tropics : Biome.BiomeType.Roots;
        var third = n % 2 == 0 ? Biome.BiomeType.Alpine : Biome.BiomeType.Mesa;
        var map = new GameObject("Map");
        var mh = map.AddComponent<MapHandler>();
        mh.biomes = new[] { Biome.BiomeType.Shore, second, third, Biome.BiomeType.Volcano };

        var shore = Shore(map.transform);
        var slot2 = SlotTwo(map.transform, second);
        var slot3 = Slot(map.transform, third.ToString(), new Vector3(0f, 80f, 300f), new Vector3(0f, 160f, 650f));
        var caldera = Slot(map.transform, "Caldera", new Vector3(0f, 160f, 650f), new Vector3(0f, 240f, 900f));
        mh.segments = new[] { shore, slot2, slot3, caldera };
        mh.segments[2]._biome = third;
        mh.segments[3]._biome = Biome.BiomeType.Volcano;
        for (var i = 0; i < mh.segments.Length; i++)
        {
            mh.segments[i]._dayNightProfile = ScriptableObject.CreateInstance<DayNightProfile>();
            // Each campfire advances to the next segment, clamped at 3. The shore fire (i 0) leads
            // to segment 1, the caldera fire (i 3) gives Math.Min(4, 3) = 3, and so it names its
            // own segment.
            mh.segments[i]._segmentCampfire.GetComponentInChildren<Campfire>(true).advanceToSegment = (Segment)Math.Min(i + 1, 3);
        }

        var weather = new GameObject(second + "_Weather");
        weather.transform.SetParent(map.transform, false);
        var wind = Block("WindZone", weather.transform, new Vector3(0f, 20f, 160f), new Vector3(280f, 160f, 200f), "Default");
        wind.GetComponent<Collider>().isTrigger = true;
        wind.AddComponent<WindChillZone>();
        new GameObject("Rain").AddComponent<StormVisual>().transform.SetParent(weather.transform, false);

        var misc = new GameObject("Misc");
        Block("EdgeWall_Left", misc.transform, new Vector3(-150f, 100f, 400f), new Vector3(4f, 500f, 1200f), "InvisWall");
        Block("EdgeWall_Right", misc.transform, new Vector3(150f, 100f, 400f), new Vector3(4f, 500f, 1200f), "InvisWall");
        Block("KillPlane", misc.transform, new Vector3(0f, -200f, 400f), new Vector3(400f, 2f, 1200f), "Default").AddComponent<KillPlane>();

        var fog = new GameObject("FogHandler");
        var handler = fog.AddComponent<OrbFogHandler>();
        var origins = new List<FogSphereOrigin>();
        foreach (var seg in mh.segments)
        {
            var o = new GameObject("FogOrigin").AddComponent<FogSphereOrigin>();
            o.transform.SetParent(fog.transform, false);
            // Each fog origin sits 200 units behind its segment's campfire on z. The shore fire at
            // z 10 gives an origin at z -190, and the slot-2 fire at z 300 gives one at z 100.
            o.transform.position = seg._segmentCampfire.GetComponentInChildren<Campfire>(true).transform.position + Vector3.back * 200f;
            origins.Add(o);
        }
        handler.origins = origins.ToArray();

        var progress = new GameObject("MountainProgressHandler").AddComponent<MountainProgressHandler>();
        var titles = new[] { "SHORE", second.ToString().ToUpperInvariant(), third.ToString().ToUpperInvariant(), "CALDERA" };
        var starts = new[] { -40f, 40f, 300f, 650f };
        for (var i = 0; i < titles.Length; i++)
        {
            var point = new GameObject("ProgressPoint_" + titles[i]).transform;
            point.SetParent(progress.transform, false);
            point.position = new Vector3(0f, 0f, starts[i]);
            progress.progressPoints.Add(new MountainProgressHandler.ProgressPoint { transform = point, biome = mh.biomes[i], title = titles[i] });
        }

        new GameObject("DayNightManager").AddComponent<DayNightManager>();
        var statue = new GameObject("AncientStatue");
        statue.transform.SetParent(slot2.segmentParent.transform, false);
        statue.transform.position = new Vector3(30f, -62f, 150f);
        Block("Statue_Body", statue.transform, new Vector3(30f, -56.7f, 150f), new Vector3(12.6f, 10.6f, 11.7f), "Map");
        var amulet = Block("Amulet", statue.transform, new Vector3(30f, -60.5f, 143.9f), new Vector3(0.4f, 0.4f, 0.1f), "Default");
        amulet.AddComponent<FakeItem>().index = ItemIds.Amulet;
        Common(new Vector3(0f, 0f, -60f));
    }

    /// <summary>The shore: its ground, the steps down to the basin, the first campfire, a rope bridge and berry bushes.</summary>
    private static MapHandler.MapSegment Shore(Transform map)
    {
        var parent = new GameObject("Beach");
        parent.transform.SetParent(map, false);
        Block("Beach_Ground", parent.transform, new Vector3(0f, -5f, -60f), new Vector3(300f, 10f, 160f), "Terrain");
        for (var i = 0; i < 10; i++)
        {
            var top = -6f * (i + 1);
            Block("Beach_Step_" + i, parent.transform, new Vector3(0f, top - 3f, 22f + 4f * i), new Vector3(300f, 6f, 4f), "Terrain");
        }
        var rock = Block("RockFinal", parent.transform, new Vector3(-40f, 1f, -30f), new Vector3(6f, 2f, 5f), "Terrain");
        // The box collider is swapped for a MeshCollider on the cube mesh, so RockFinal collides
        // through a mesh collider like a real rock would, while its shape stays a cube.
        UnityEngine.Object.DestroyImmediate(rock.GetComponent<Collider>());
        rock.AddComponent<MeshCollider>().sharedMesh = rock.GetComponent<MeshFilter>().sharedMesh;
        Bridge(parent.transform, new Vector3(40f, 0f, -80f), new Vector3(40f, 0f, -60f));
        Bush("berrybush Beach", parent.transform, new Vector3(-20f, 0f, -50f));
        var camp = Camp("Campfire_Beach", map, new Vector3(0f, 0f, 10f), null);
        return new MapHandler.MapSegment { _biome = Biome.BiomeType.Shore, _segmentParent = parent, _segmentCampfire = camp };
    }

    /// <summary>Slot 2: the basin, the end wall, its plants, thorns and ivy, luggage, a beehive and a climbing vine.</summary>
    private static MapHandler.MapSegment SlotTwo(Transform map, Biome.BiomeType biome)
    {
        var parent = new GameObject(biome == Biome.BiomeType.Tropics ? "Jungle" : "Roots");
        parent.transform.SetParent(map, false);
        var t = parent.transform;
        Block("Basin", t, new Vector3(0f, -65f, 165f), new Vector3(300f, 6f, 230f), "Terrain");
        Block("Wall", t, new Vector3(0f, 5f, 285f), new Vector3(300f, 150f, 30f), "Terrain");
        var plants = new[]
        {
            ("Jungle_Willow_Small", 4f, 8f), ("Jungle_Willow_Medium", 5f, 10f), ("Jungle_PalmTree_Thin", 3f, 12f), ("Jungle_PalmTree_Crook", 3f, 10f),
            ("Jungle_PalmTree_Thick", 4f, 12f), ("Jungle_Monstera", 2f, 1.5f), ("Jungle_SharpPlant", 2f, 1.5f), ("Jungle_MiniBanana", 1.2f, 1.2f),
            ("Jungle_Aleo", 1f, 1f), ("Fern", 1.5f, 1f), ("Fern Old", 2.5f, 1.5f), ("Hanging Moss", 2f, 6f), ("moss patch", 1.5f, 0.3f),
            ("Redwood", 6f, 40f), ("Jungle_Willow_Tall", 5f, 20f)
        };
        for (var i = 0; i < plants.Length; i++)
        {
            var (name, width, height) = plants[i];
            // Each plant is a box of (width, height, width) standing on the basin floor at y -62,
            // set 16 apart along x from -120. The Redwood (i 13, height 40) lands at x 88 with its
            // centre at y -42.
            Block(name, t, new Vector3(-120f + 16f * i, -62f + height * 0.5f, 100f), new Vector3(width, height, width), "Map");
        }
        Bush("berrybush Variant", t, new Vector3(-60f, -62f, 120f));
        Block("Jungle_Thorns", t, new Vector3(60f, -60f, 120f), new Vector3(3f, 4f, 12f), "Map").AddComponent<CollisionModifier>().damage = 0.05f;
        Block("Jungle_GiantIvy", t, new Vector3(80f, -55f, 120f), new Vector3(3f, 14f, 3f), "Map").AddComponent<ClimbModifierSurface>();
        Luggage("LuggageSmall", t, new Vector3(-30f, -62f, 140f), Rarity.Common);
        Luggage("LuggageBig", t, new Vector3(-20f, -62f, 140f), Rarity.Uncommon);
        Luggage("LuggageEpic", t, new Vector3(-10f, -62f, 140f), Rarity.Epic);
        Luggage("LuggageAncient", t, new Vector3(0f, -62f, 140f), Rarity.Legendary);
        var hive = Block("Beehive", t, new Vector3(100f, -50f, 160f), new Vector3(1f, 1.4f, 1f), "Default").AddComponent<Beehive>();
        hive.swarm = new GameObject("BeeSwarm").AddComponent<BeeSwarm>();
        hive.swarm.transform.SetParent(hive.transform, false);
        var vine = Vine("Vine", t, JungleVine.ColliderType.Capsule);
        vine.ForceBuildVine(new Vector3(-100f, -40f, 200f), new Vector3(-100f, -62f, 205f), -1f, new Vector3(-100f, -52f, 202f));
        var camp = Camp("Campfire_" + biome, map, new Vector3(0f, 80f, 300f), new Vector3(300f, 6f, 130f));
        return new MapHandler.MapSegment { _biome = biome, _segmentParent = parent, _segmentCampfire = camp };
    }

    private static MapHandler.MapSegment Slot(Transform map, string name, Vector3 from, Vector3 campAt)
    {
        var parent = new GameObject(name);
        parent.transform.SetParent(map, false);
        var middle = (from + campAt) * 0.5f;
        Block(name + "_Slope", parent.transform, new Vector3(0f, middle.y - 3f, middle.z), new Vector3(300f, 6f, campAt.z - from.z), "Terrain");
        var camp = Camp("Campfire_" + name, map, campAt, new Vector3(300f, 6f, 80f));
        return new MapHandler.MapSegment { _segmentParent = parent, _segmentCampfire = camp };
    }

    /// <summary>A campfire root: the fire with its flames, crackle and warmth, over its own ground when given.</summary>
    private static GameObject Camp(string name, Transform map, Vector3 at, Vector3? ground)
    {
        var root = new GameObject(name);
        root.transform.SetParent(map, false);
        if (ground.HasValue)
        {
            // The ground box is shifted so it extends from 20 units behind the fire forward. A
            // depth of 130 puts its centre at z + 45, so it spans z - 20 to z + 110 at 3 below the
            // fire.
            Block(name + "_Ground", root.transform, at + new Vector3(0f, -3f, ground.Value.z * 0.5f - 20f), ground.Value, "Terrain");
        }
        var fire = Block("Campfire", root.transform, at + Vector3.up * 0.3f, new Vector3(1.2f, 0.6f, 1.2f), "Default");
        var campfire = fire.AddComponent<Campfire>();
        var flames = new GameObject("Fire");
        flames.transform.SetParent(fire.transform, false);
        campfire.fireParticles = flames.AddComponent<ParticleSystem>();
        campfire.loop = fire.AddComponent<AudioSource>();
        campfire.loop.clip = Clip("Au_Campfire_Loop");
        campfire.loop.loop = true;
        var warmth = new GameObject("Warmth").AddComponent<StatusEmitter>();
        warmth.transform.SetParent(fire.transform, false);
        warmth.statusType = CharacterAfflictions.STATUSTYPE.Cold;
        warmth.amount = -0.05f;
        warmth.radius = 3f;
        warmth.outerFade = 2f;
        return root;
    }

    private static void Bridge(Transform parent, Vector3 from, Vector3 to)
    {
        var vine = Vine("HangBridge", parent, JungleVine.ColliderType.Box);
        var mesh = new GameObject("Mesh");
        mesh.transform.SetParent(vine.transform, false);
        for (var i = 0; i < 4; i++)
        {
            var plank = GameObject.CreatePrimitive(PrimitiveType.Cube);
            plank.name = "Plank";
            UnityEngine.Object.DestroyImmediate(plank.GetComponent<Collider>());
            plank.transform.SetParent(mesh.transform, false);
            plank.transform.localPosition = new Vector3(0f, 0f, 2.5f * i);
            plank.transform.localScale = new Vector3(1.6f, 0.1f, 0.4f);
            plank.GetComponent<MeshRenderer>().sharedMaterial = Material("M_RopeBridgeWood");
        }
        var breakable = vine.gameObject.AddComponent<BreakableBridge>();
        breakable.source = vine.gameObject.AddComponent<AudioSource>();
        breakable.breakSfx = new[] { Sfx("Au_Bridge_Break") };
        breakable.breakParticles = new GameObject("BreakParticles").AddComponent<ParticleSystem>();
        breakable.breakParticles.transform.SetParent(vine.transform, false);
        vine.ForceBuildVine(from, to, -1f, (from + to) * 0.5f + Vector3.down);
    }

    /// <summary>A vine under parent, or the resource of that name when parent is null.</summary>
    private static JungleVine Vine(string name, Transform parent, JungleVine.ColliderType type)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("Map") };
        if (parent != null)
        {
            go.transform.SetParent(parent, false);
        }
        else
        {
            Engine.RegisterResource(name, go);
        }
        go.AddComponent<PhotonView>();
        var vine = go.AddComponent<JungleVine>();
        vine.colliderType = type;
        var rope = GameObject.CreatePrimitive(PrimitiveType.Cube);
        rope.name = "Rope";
        UnityEngine.Object.DestroyImmediate(rope.GetComponent<Collider>());
        rope.transform.SetParent(go.transform, false);
        rope.GetComponent<MeshRenderer>().sharedMaterial = Material("M_RopeSpike");
        vine.startPoint = new GameObject("StartPoint").transform;
        vine.startPoint.SetParent(go.transform, false);
        vine.endcap = new GameObject("Endcap").transform;
        vine.endcap.SetParent(go.transform, false);
        return vine;
    }

    private static void Bush(string name, Transform parent, Vector3 foot)
    {
        var bush = Block(name, parent, foot + Vector3.up, new Vector3(2.5f, 2f, 2.5f), "Map");
        var spawner = bush.AddComponent<BerryBush>();
        spawner.spawnCount = 2;
        spawner.possibleItems.Add(Resources.Load<GameObject>("0_Items/Clusterberry").GetComponent<Item>());
        var spot = new GameObject("Spawn Spot").transform;
        spot.SetParent(bush.transform, false);
        spot.localPosition = Vector3.up * 0.8f;
        spawner.spawnSpots.Add(spot);
    }

    private static void Luggage(string name, Transform parent, Vector3 foot, Rarity rarity)
    {
        var go = Block(name, parent, foot + Vector3.up * 0.4f, new Vector3(1.2f, 0.8f, 0.8f), "Default");
        go.AddComponent<PhotonView>();
        var luggage = go.AddComponent<Luggage>();
        luggage.maxRarity = rarity;
        // Common luggage spawns one item and every other rarity spawns two.
        luggage.spawnCount = rarity == Rarity.Common ? 1 : 2;
    }

    /// <summary>What every played scene has: the scout, the camera, the HUD and the game's services.</summary>
    private static void Common(Vector3 spawn)
    {
        new GameObject("GameUtils").AddComponent<GameUtils>();
        new GameObject("GamefeelHandler").AddComponent<GamefeelHandler>();
        new GameObject("SFX_Player").AddComponent<SFX_Player>();
        new GameObject("ItemInstanceDataHandler").AddComponent<ItemInstanceDataHandler>();
        Hud();
        Scout(spawn);
        var cam = Camera(spawn + Vector3.up * 1.6f);
        cam.AddComponent<MainCamera>();
        cam.AddComponent<Interaction>();
    }

    private static GameObject Camera(Vector3 at)
    {
        var cam = new GameObject("MainCamera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        cam.AddComponent<AudioListener>();
        cam.transform.position = at;
        return cam;
    }

    /// <summary>The local scout: body parts, IK, inventory, input and the ambience it carries.</summary>
    private static void Scout(Vector3 at)
    {
        var go = new GameObject("Character [Scout]") { layer = LayerMask.NameToLayer("Character") };
        // The scout stays inactive while its parts and components are added, so their Awake calls
        // wait until SetActive(true) at the end, when the whole hierarchy is in place.
        go.SetActive(false);
        go.transform.position = at;
        var view = go.AddComponent<PhotonView>();
        // The scout and the airport kiosk use fixed scene view IDs 1 and 2. The scout is owned by
        // the local player, so only a local character exists in these scenes.
        view.sceneViewId = 1;
        view.OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
        foreach (var (type, height) in new[] { (BodypartType.Hip, 1f), (BodypartType.Head, 1.6f), (BodypartType.Hand_L, 1.2f), (BodypartType.Hand_R, 1.2f) })
        {
            var part = new GameObject(type.ToString()) { layer = go.layer };
            part.transform.SetParent(go.transform, false);
            part.transform.localPosition = new Vector3(type == BodypartType.Hand_L ? -0.3f : type == BodypartType.Hand_R ? 0.3f : 0f, height, 0f);
            var bodypart = part.AddComponent<Bodypart>();
            bodypart.partType = type;
            bodypart.rig = part.AddComponent<Rigidbody>();
            // Only the hip body is simulated and carries the capsule collider. The head and hands
            // are kinematic and gravity is off for all four parts, unlike a full ragdoll.
            bodypart.rig.isKinematic = type != BodypartType.Hip;
            bodypart.rig.useGravity = false;
            if (type == BodypartType.Hip)
            {
                var body = part.AddComponent<CapsuleCollider>();
                body.center = new Vector3(0f, -0.1f, 0f);
                body.radius = 0.3f;
                body.height = 1.8f;
            }
        }
        var rig = new GameObject("Rig");
        rig.transform.SetParent(go.transform, false);
        rig.AddComponent<Rig>();
        foreach (var side in new[] { "Left", "Right" })
        {
            var ik = new GameObject("IK_" + side);
            ik.transform.SetParent(rig.transform, false);
            ik.AddComponent<TwoBoneIKConstraint>();
        }
        new GameObject("IKHandTargetLeft").transform.SetParent(go.transform, false);
        var ambience = new GameObject("AmbienceAudio");
        ambience.transform.SetParent(go.transform, false);
        var audio = ambience.AddComponent<AmbienceAudio>();
        audio.stingerSource = Source(ambience.transform, "Stinger", null);
        audio.mainMusic = Source(ambience.transform, "MainMusic", null);
        Source(ambience.transform, "Day Jungle", Clip("Au_Ambience_Jungle_Day"));
        Source(ambience.transform, "Night Jungle", Clip("Au_Ambience_Jungle_Night"));
        go.AddComponent<CharacterInput>();
        go.AddComponent<CharacterAfflictions>();
        go.AddComponent<CharacterItems>();
        go.AddComponent<CharacterMovement>();
        go.AddComponent<CharacterRagdoll>();
        go.AddComponent<CharacterAnimations>();
        go.AddComponent<CharacterVineClimbing>();
        var character = go.AddComponent<Character>();
        character.player = go.AddComponent<Peak.Player>();
        go.SetActive(true);
    }

    private static AudioSource Source(Transform parent, string name, AudioClip clip)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        return source;
    }

    /// <summary>The HUD: the stamina bar with its parts and affliction segments, and three hotbar slots with fuel bars.</summary>
    private static void Hud()
    {
        var canvas = new GameObject("GAME", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        var gui = canvas.AddComponent<GUIManager>();
        var group = Ui("BarGroup", canvas.transform);
        var bar = Ui("Bar", group.transform).AddComponent<StaminaBar>();
        bar.fullBar = Ui("FullBar", bar.transform).GetComponent<RectTransform>();
        bar.staminaBar = Ui("Stamina", bar.fullBar).GetComponent<RectTransform>();
        bar.staminaBar.gameObject.AddComponent<Image>();
        bar.extraBar = Ui("ExtraBar", bar.fullBar).GetComponent<RectTransform>();
        bar.staminaGlow = Ui("StaminaGlow", bar.transform).GetComponent<RectTransform>();
        bar.extraStaminaGlow = Ui("ExtraStaminaGlow", bar.transform).GetComponent<RectTransform>();
        bar.rainbowStamina = Ui("RainbowStamina", bar.fullBar).GetComponent<RectTransform>();
        bar.moraleBoostText = Ui("MoraleBoostText", bar.transform).GetComponent<RectTransform>();
        bar.staminaBarOutlineOverflowBar = Ui("OutlineOverflowBar", bar.transform).GetComponent<RectTransform>();
        bar.maxStaminaBar = Ui("MaxStaminaBar", bar.transform).GetComponent<RectTransform>();
        foreach (CharacterAfflictions.STATUSTYPE type in Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
        {
            Ui("Affliction_" + type, bar.fullBar).AddComponent<BarAffliction>().afflictionType = type;
        }
        gui.bar = bar;
        var hotbar = Ui("Hotbar", canvas.transform);
        gui.items = new InventoryItemUI[3];
        for (var i = 0; i < 3; i++)
        {
            var slot = Ui("Slot_" + i, hotbar.transform).AddComponent<InventoryItemUI>();
            slot.fuelBar = Ui("FuelBar", slot.transform);
            slot.fuelBarFill = Ui("Fill", slot.fuelBar.transform).AddComponent<Image>();
            slot.fuelBar.SetActive(false);
            gui.items[i] = slot;
        }
    }

    private static GameObject Ui(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>A blank box with a collider, named as the game names the object.</summary>
    private static GameObject Block(string name, Transform parent, Vector3 center, Vector3 size, string layer)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        // NameToLayer gives -1 for a name that Layers has not set, and Math.Max turns that into
        // layer 0 (Default). Every layer name used in this file is one of the nine that Layers
        // registers.
        go.layer = Math.Max(0, LayerMask.NameToLayer(layer));
        if (parent != null)
        {
            go.transform.SetParent(parent, false);
        }
        go.transform.position = center;
        go.transform.localScale = size;
        // Boxes on the Terrain layer are drawn with M_Rock and all other boxes with M_BlueRock,
        // instead of the game's own meshes and materials.
        go.GetComponent<MeshRenderer>().sharedMaterial = Material(layer == "Terrain" ? "M_Rock" : "M_BlueRock");
        return go;
    }

    // ---- Resources ---------------------------------------------------------------------------

    private static void Layers()
    {
        var names = new[] { "Default", "TransparentFX", "Ignore Raycast", "Character", "Water", "UI", "Terrain", "Map", "InvisWall" };
        for (var i = 0; i < names.Length; i++)
        {
            Engine.SetLayer(i, names[i]);
        }
    }

    /// <summary>A fresh start of the game: nothing kept from a run before an engine reset.</summary>
    private static void Fresh()
    {
        // Static state is cleared first so that an engine reset followed by Install starts empty.
        // _cube is dropped here because the mesh it held belonged to the previous engine run.
        Materials.Clear();
        _cube = null;
        Character.AllCharacters.Clear();
        CharacterInput.HoldInteract = CharacterInput.HoldPrimary = CharacterInput.HoldSecondary = CharacterInput.HoldForward = false;
        LoadingScreenHandler.loading = false;
        LocalizedText.mainTable = null;
        Ascents.currentAscent = 0;
        RunSettings.IsCustomRun = false;
    }

    /// <summary>The game's input actions: the buttons CharacterInput samples.</summary>
    private static void Inputs()
    {
        var map = new InputActionMap("Player");
        map.AddAction("Interact", "<Keyboard>/e");
        map.AddAction("UsePrimary", "<Mouse>/leftButton");
        map.AddAction("UseSecondary", "<Mouse>/rightButton");
        map.AddAction("MoveForward", "<Keyboard>/w");
        var actions = ScriptableObject.CreateInstance<InputActionAsset>();
        actions.AddActionMap(map);
        InputSystem.actions = actions;
    }

    /// <summary>The game's shipped assets: item prefabs in 0_Items, the chain, the item database, sounds, materials and texts.</summary>
    private static void Assets()
    {
        Shaders();
        foreach (var name in new[]
        {
            "M_BlueRock", "M_Grave Stone", "M_temple_stone_Dagger", "M_Rock", "M_RealSaltRock", "M_temple_stone_Citadel", "M_Rock_peak",
            "M_Forest_rock", "M_RopeBridgeWood", "M_PeakBridge", "M_Wood 1", "M_Deadwood", "M_Metal", "M_Mining_Equipment", "M_MetalSpin",
            "M_SwampRock_Swampy", "M_Rock_staticTopColour", "M_Stones", "M_Petrified_Stone", "M_SaltRock", "M_Petrified_StoneBricks",
            "M_Balloon_Red", "M_Apple", "M_Balloon_Blue", "M_BananaBlue", "M_Balloon_Yellow", "M_Banana", "M_Foliage hanging moss",
            "M_Foliage Generic", "M_FoliagePack TreeLeaves", "M_jungle_leaves", "M_Water_forest", "M_RopeSpike", "M_RopeHarpoonChain",
            "M_HarpoonBody", "M_Gun", "M_Milk", "ItemPreviewValid", "ItemPreviewInvalid"
        })
        {
            Material(name);
        }
        var chain = Vine("ChainShootable", null, JungleVine.ColliderType.Capsule);
        chain.displayName = "CHAIN";
        var anchor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        anchor.name = "Chain Anchor";
        UnityEngine.Object.DestroyImmediate(anchor.GetComponent<Collider>());
        anchor.transform.SetParent(chain.transform, false);
        anchor.GetComponent<MeshRenderer>().sharedMaterial = Material("M_RopeHarpoonChain");

        var db = ScriptableObject.CreateInstance<ItemDatabase>();
        db.name = "ItemDatabase";
        Engine.RegisterResource("ItemDatabase", db);
        var ascents = ScriptableObject.CreateInstance<AscentData>();
        ascents.name = "AscentData";
        foreach (var title in new[] { "TENDERFOOT", "PEAK", "ASCENT 1", "ASCENT 2", "ASCENT 3", "ASCENT 4", "ASCENT 5", "ASCENT 6", "ASCENT 7", "ASCENT 8" })
        {
            ascents.ascents.Add(new AscentData.AscentInstanceData { title = title });
        }
        Engine.RegisterResource("AscentData", ascents);

        Food(db, ItemIds.AirplaneFood, "Airplane Food", Rarity.Common);
        Food(db, ItemIds.SportsDrink, "Sports Drink", Rarity.Common);
        Food(db, ItemIds.GranolaBar, "Granola Bar", Rarity.Common);
        Food(db, ItemIds.ScoutCookies, "Scout Cookies", Rarity.Uncommon);
        Food(db, ItemIds.Clusterberry, "Clusterberry", Rarity.Common).GetComponent<LootData>().spawnLocations = 0;
        var milk = Food(db, ItemIds.FortifiedMilk, "FortifiedMilk", Rarity.Uncommon);
        milk.gameObject.AddComponent<ItemUseFeedback>();
        milk.GetComponent<MeshRenderer>().sharedMaterial = Material("M_Milk");
        var bandages = Item(db, ItemIds.Bandages, "Bandages", Rarity.Common);
        bandages.gameObject.AddComponent<Action_ModifyStatus>().runOnCastFinished = true;
        bandages.gameObject.AddComponent<Action_Consume>().runOnCastFinished = true;

        var lantern = Item(db, ItemIds.Lantern, "Lantern", Rarity.Uncommon);
        lantern.gameObject.AddComponent<Lantern>();
        var jetpack = Item(db, ItemIds.Jetpack, "Jetpack", Rarity.Epic);
        jetpack.gameObject.AddComponent<JetpackItem>();
        var dynamite = Item(db, ItemIds.Dynamite, "Dynamite", Rarity.Rare);
        var explosion = Engine.NewPrefab("Explosion");
        explosion.AddComponent<ParticleSystem>();
        explosion.AddComponent<AudioSource>().clip = Clip("Au_Explosion");
        dynamite.gameObject.AddComponent<Dynamite>().explosionPrefab = explosion;

        var launcher = Item(db, ItemIds.ChainLauncher, "ChainShooter", Rarity.Rare);
        launcher.totalUses = 3;
        launcher.GetComponent<MeshRenderer>().sharedMaterials = new[] { Material("M_HarpoonBody"), Material("M_Gun") };
        var loaded = GameObject.CreatePrimitive(PrimitiveType.Cube);
        loaded.name = "Loaded";
        UnityEngine.Object.DestroyImmediate(loaded.GetComponent<Collider>());
        loaded.transform.SetParent(launcher.transform, false);
        loaded.GetComponent<MeshRenderer>().sharedMaterial = Material("M_RopeHarpoonChain");
        var shooter = launcher.gameObject.AddComponent<VineShooter>();
        shooter.vinePrefab = chain.gameObject;
        shooter.disableOnFire = loaded;
        launcher.gameObject.AddComponent<Action_ReduceUses>().runOnCastFinished = true;

        var spike = Item(db, ItemIds.ClimbingSpike, "ClimbingSpike", Rarity.Uncommon);
        var preview = Engine.NewPrefab("ClimbingSpike_Preview");
        preview.AddComponent<MeshFilter>().sharedMesh = Cube();
        preview.AddComponent<MeshRenderer>().sharedMaterials = new[] { Material("ItemPreviewValid"), Material("ItemPreviewInvalid") };
        spike.gameObject.AddComponent<Constructable>().previewPrefab = preview;

        Item(db, ItemIds.CursedSkull, "Cursed Skull", Rarity.Legendary);
        Item(db, ItemIds.PandorasBox, "Pandoras Lunchbox", Rarity.Legendary);
        Item(db, ItemIds.Amulet, "Ancient Amulet", Rarity.Legendary).GetComponent<LootData>().spawnLocations = 0;

        Clip("Au_Ambience_Beach", 120);
        foreach (var name in new[] { "Au_plankLand", "Au_Crate_Impact", "Au_Step_NewWood" })
        {
            Sfx(name);
        }
        // The localization table holds only these five keys, each with five tab-separated columns.
        Engine.RegisterResource("Localization/MainTable", new TextAsset(
            "COOK\tcook\tcuire\tcuocere\tkochen\n" +
            "GRAB\tgrab\tattraper\tafferrare\tgreifen\n" +
            "OPEN\topen\touvrir\taprire\töffnen\n" +
            "SUITCASE\tsuitcase\tvalise\tvaligia\tKoffer\n" +
            "USE\tuse\tutiliser\tusare\tbenutzen\n"));
    }

    private static Item Food(ItemDatabase db, ushort id, string name, Rarity rarity)
    {
        var item = Item(db, id, name, rarity);
        item.itemTags = global::Item.ItemTags.Food | global::Item.ItemTags.Consumable;
        item.gameObject.AddComponent<ItemCooking>();
        item.gameObject.AddComponent<Action_Consume>().runOnCastFinished = true;
        return item;
    }

    /// <summary>An item prefab in Resources/0_Items, listed in the item database.</summary>
    private static Item Item(ItemDatabase db, ushort id, string name, Rarity rarity)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        Engine.RegisterResource("0_Items/" + name, go);
        go.transform.localScale = Vector3.one * 0.3f;
        go.AddComponent<Rigidbody>();
        go.AddComponent<PhotonView>();
        var item = go.AddComponent<Item>();
        item.itemID = id;
        item.UIData.itemName = name.ToUpperInvariant();
        // The icon is a blank 64×64 texture named after the item, standing in for the game's item
        // artwork.
        item.UIData.icon = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name + "_Icon" };
        item.rig = go.GetComponent<Rigidbody>();
        go.AddComponent<LootData>().Rarity = rarity;
        db.Objects.Add(item);
        db.itemLookup[id] = item;
        return item;
    }

    /// <summary>The game's shaders and the properties its materials carry.</summary>
    private static void Shaders()
    {
        var surface = new List<(string, ShaderPropertyType)>
        {
            ("_BaseColor", ShaderPropertyType.Color), ("_BaseTexture", ShaderPropertyType.Texture), ("_Color1", ShaderPropertyType.Color),
            ("_Color2", ShaderPropertyType.Color), ("_Color21", ShaderPropertyType.Color), ("_Color3", ShaderPropertyType.Color),
            ("_HueStr1", ShaderPropertyType.Float), ("_HueStr2", ShaderPropertyType.Float), ("_BaseSmooth", ShaderPropertyType.Range),
            ("_BaseMetallic", ShaderPropertyType.Range), ("_Tint", ShaderPropertyType.Color), ("_Top", ShaderPropertyType.Texture),
            ("_TopColorAmount", ShaderPropertyType.Float), ("_TopColorTexInfuence", ShaderPropertyType.Float), ("_TopHueStr", ShaderPropertyType.Float),
            ("_Crud", ShaderPropertyType.Float), ("_CrudColor", ShaderPropertyType.Color), ("_UseRadialMask", ShaderPropertyType.Float),
            ("_VertexOffset", ShaderPropertyType.Float), ("_VertexOffsetMaskAmount", ShaderPropertyType.Float),
            ("_VertexWindAmount", ShaderPropertyType.Float), ("_UVWindAmount", ShaderPropertyType.Float)
        };
        // The shaders exist here only as a name, a render queue and a property list, with no
        // rendering code behind them. W/Peak_Standard gets the rock list plus five more
        // properties, because AddRange runs on the same list after the rock shader has taken its
        // copy through ToArray.
        new Shader("W/Peak_Rock", 2000, surface.ToArray());
        surface.AddRange(new[]
        {
            ("_JitterAmount", ShaderPropertyType.Float), ("_AlphaClip", ShaderPropertyType.Float), ("_BreakAmount", ShaderPropertyType.Float),
            ("_LengthScale", ShaderPropertyType.Float), ("_Interactable", ShaderPropertyType.Float)
        });
        new Shader("W/Peak_Standard", 2000, surface.ToArray());
        new Shader("W/Peak_Water", 3000, ("_WaterColorPrimary", ShaderPropertyType.Color), ("_WaterColorSecodary", ShaderPropertyType.Color),
            ("_WaterColorShallow", ShaderPropertyType.Color), ("_WaterTint", ShaderPropertyType.Color));
    }

    private static Mesh _cube;

    /// <summary>The engine's cube mesh.</summary>
    private static Mesh Cube()
    {
        if (_cube == null)
        {
            var probe = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _cube = probe.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(probe);
        }
        return _cube;
    }

    private static Material Material(string name)
    {
        // Materials are cached by name, so each name yields one shared instance, and Fresh clears
        // the cache on a reset.
        if (!Materials.TryGetValue(name, out var m))
        {
            var shader = name.StartsWith("M_Water", StringComparison.Ordinal) ? "W/Peak_Water"
                : name.StartsWith("M_Rock", StringComparison.Ordinal) ? "W/Peak_Rock" : "W/Peak_Standard";
            // Every material is built the same way and differs only by shader and name, unlike the
            // game's textured materials. It is mid-grey with Unity's white texture as
            // _BaseTexture, and its shader is chosen by name prefix. For example, "M_Water_forest"
            // gets W/Peak_Water and "M_Rock_peak" gets W/Peak_Rock, while "M_RealSaltRock" falls
            // to W/Peak_Standard because it does not start with "M_Rock".
            m = new Material(Shader.Find(shader)) { name = name };
            m.SetColor("_BaseColor", new Color(0.5f, 0.5f, 0.5f));
            m.SetTexture("_BaseTexture", Texture2D.whiteTexture);
            Materials[name] = m;
        }
        return m;
    }

    /// <summary>A sound: soft noise, two seconds unless said, the same every run.</summary>
    private static AudioClip Clip(string name, int seconds = 2)
    {
        // Stands in for the recorded sound the game ships under this name by generating mono noise
        // at 22050 Hz. Each sample is a random walk whose steps lie within ±0.025 and whose value
        // is clamped to ±0.3, so the default two seconds gives 44100 samples and the beach
        // ambience gives 120 × 22050.
        const int rate = 22050;
        var data = new float[rate * seconds];
        // The seed comes from the clip's name, so the same name gives the same noise sequence
        // wherever its hash is the same.
        var random = new System.Random(name.GetHashCode() & 0xffff);
        var last = 0f;
        for (var i = 0; i < data.Length; i++)
        {
            last = Mathf.Clamp(last + ((float)random.NextDouble() - 0.5f) * 0.05f, -0.3f, 0.3f);
            data[i] = last;
        }
        var clip = AudioClip.Create(name, data.Length, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static SFX_Instance Sfx(string name)
    {
        var sfx = ScriptableObject.CreateInstance<SFX_Instance>();
        sfx.name = "SFX " + name;
        sfx.clips = new[] { Clip(name + "_01") };
        return sfx;
    }
}

/// <summary>The item IDs of the stand-in's item database.</summary>
public static class ItemIds
{
    public const ushort AirplaneFood = 1;
    public const ushort SportsDrink = 2;
    public const ushort GranolaBar = 3;
    public const ushort Bandages = 4;
    public const ushort ScoutCookies = 5;
    public const ushort Lantern = 6;
    public const ushort FortifiedMilk = 7;
    public const ushort ChainLauncher = 8;
    public const ushort Jetpack = 9;
    public const ushort Dynamite = 10;
    public const ushort Clusterberry = 11;
    public const ushort CursedSkull = 12;
    public const ushort PandorasBox = 13;
    public const ushort Amulet = 14;
    public const ushort ClimbingSpike = 15;
}
