// Stand-in for the game's world pieces: vines and rope bridges, luggage and spawners, campfires, status zones, hives, sounds.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    void HoverEnter();
    void HoverExit();
    Vector3 Center();
    Transform GetTransform();
    string GetInteractionText();
    string GetName();
}

public interface IInteractibleConstant : IInteractible
{
    bool IsConstantlyInteractable(Character interactor);
    float GetInteractTime(Character interactor);
    void Interact_CastFinished(Character interactor);
    void CancelCast(Character interactor);
    void ReleaseInteract(Character interactor);
    bool holdOnFinish { get; }
}

/// <summary>A vine, chain or rope bridge hung between two points; its colliders follow the sagging span.</summary>
public class JungleVine : MonoBehaviour, IInteractible
{
    public enum ColliderType
    {
        Capsule,
        Box
    }

    public const int Segments = 12;

    public ColliderType colliderType;
    public string displayName = "VINE";
    public float meshLength = 10f;
    public Vector2 boxShape = new Vector2(1.5f, 0.2f);
    public float radius = 0.15f;
    public Transform colliderRoot;
    public Transform startPoint;
    public Transform endcap;
    public Vector3 from;
    public Vector3 to;
    public Vector3 mid;
    public float hang;
    public bool built;

    public PhotonView photonView => GetComponent<PhotonView>();

    /// <summary>A point along the span, 0 at the start and 1 at the end.</summary>
    public Vector3 GetPosition(float percent, int a = 0, int b = 0)
    {
        var t = Mathf.Clamp01(percent);
        var u = 1f - t;
        return u * u * from + 2f * u * t * mid + t * t * to;
    }

    /// <summary>The share of the span one metre is.</summary>
    public float LengthFactor() => 1f / Mathf.Max(1f, Vector3.Distance(from, to));

    /// <summary>Whether a span from one point to another with that hang is free of terrain; mid is where it sags.</summary>
    public static bool CheckVinePath(Vector3 from, Vector3 to, float hang, ref Vector3 mid, float margin)
    {
        mid = (from + to) * 0.5f + Vector3.up * hang;
        var mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        var last = from;
        for (var i = 1; i <= Segments; i++)
        {
            var t = (float)i / Segments;
            var u = 1f - t;
            var p = u * u * from + 2f * u * t * mid + t * t * to;
            var a = i == 1 ? Vector3.Lerp(last, p, 0.1f) : last;
            var b = i == Segments ? Vector3.Lerp(last, p, 0.9f) : p;
            if (Physics.Linecast(a, b, out _, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            last = p;
        }
        return true;
    }

    [PunRPC]
    public void ForceBuildVine_RPC(Vector3 from, Vector3 to, float hang, Vector3 mid)
    {
        ForceBuildVine(from, to, hang, mid);
    }

    /// <summary>Hangs the vine from one point to the other and lays its colliders along the span.</summary>
    public void ForceBuildVine(Vector3 from, Vector3 to, float hang, Vector3 mid)
    {
        this.from = from;
        this.to = to;
        this.hang = hang;
        this.mid = mid;
        transform.position = from;
        if (colliderRoot == null)
        {
            colliderRoot = new GameObject("Colliders").transform;
            colliderRoot.SetParent(transform, false);
        }
        for (var i = colliderRoot.childCount - 1; i >= 0; i--)
        {
            DestroyImmediate(colliderRoot.GetChild(i).gameObject);
        }
        var last = from;
        for (var i = 1; i <= Segments; i++)
        {
            var p = GetPosition((float)i / Segments);
            var piece = new GameObject("Collider_" + i) { layer = gameObject.layer };
            piece.transform.SetParent(colliderRoot, false);
            piece.transform.position = (last + p) * 0.5f;
            var along = p - last;
            piece.transform.rotation = Quaternion.LookRotation(along.sqrMagnitude > 1e-6f ? along : Vector3.forward, Vector3.up);
            if (colliderType == ColliderType.Box)
            {
                var box = piece.AddComponent<BoxCollider>();
                box.size = new Vector3(boxShape.x, boxShape.y, along.magnitude);
            }
            else
            {
                var capsule = piece.AddComponent<CapsuleCollider>();
                capsule.direction = 2;
                capsule.radius = radius;
                capsule.height = along.magnitude + radius * 2f;
            }
            last = p;
        }
        if (startPoint != null)
        {
            startPoint.position = from;
        }
        if (endcap != null)
        {
            endcap.position = to;
        }
        built = true;
    }

    /// <summary>The rope's renderer is stretched over the whole span.</summary>
    public void SetRendererBounds()
    {
        var rope = transform.Find("Rope");
        if (rope == null)
        {
            return;
        }
        var along = to - from;
        rope.position = (from + to) * 0.5f;
        rope.rotation = Quaternion.LookRotation(along.sqrMagnitude > 1e-6f ? along : Vector3.forward, Vector3.up);
        rope.localScale = new Vector3(radius * 2f, radius * 2f + Mathf.Abs(hang), along.magnitude);
    }

    /// <summary>A hanging vine or chain can be grabbed, unless the scout already holds one.</summary>
    public bool IsInteractible(Character interactor) => built && colliderType == ColliderType.Capsule && !interactor.data.isVineClimbing;

    /// <summary>Grabs the vine at the point nearest the scout's hands.</summary>
    public void Interact(Character interactor)
    {
        if (!IsInteractible(interactor))
        {
            return;
        }
        var best = 0f;
        var bestDistance = float.MaxValue;
        for (var i = 0; i <= 20; i++)
        {
            var d = Vector3.Distance(GetPosition(i / 20f), interactor.Head);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = i / 20f;
            }
        }
        interactor.refs.vineClimbing.Grab(this, best);
    }

    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => GetPosition(0.5f);
    public Transform GetTransform() => transform;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetInteractionText() => LocalizedText.GetText("GRAB", true);

    public string GetName() => LocalizedText.GetText(displayName, true);
}

/// <summary>A rope bridge that snaps: its creak, break sounds and particles.</summary>
public class BreakableBridge : MonoBehaviour
{
    public AudioSource source;
    public SFX_Instance[] breakSfx;
    public ParticleSystem breakParticles;
}

/// <summary>Reports and applies what happens when a scout touches its collider.</summary>
public class CollisionModifier : MonoBehaviour
{
    public bool applyEffects = true;
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Injury;
    public float damage;
    public float cooldown = 1f;
    public float knockback;
    public bool standable = true;
    public Action<Character, CollisionModifier, Collision, Bodypart> onCollide;

    private float _next;

    public void Collide(Character character, Collision collision, Bodypart part)
    {
        onCollide?.Invoke(character, this, collision, part);
        if (!applyEffects || damage <= 0f || Time.time < _next)
        {
            return;
        }
        _next = Time.time + cooldown;
        character.refs.afflictions.AddStatus(statusType, damage);
    }
}

public class ClimbModifierSurface : MonoBehaviour
{
    public float staminaUsageMultiplier = 1f;
    public float speedMultiplier = 1f;
    public float slipModifier;
}

/// <summary>Changes a status of the local scout within a radius, fading out over outerFade.</summary>
public class StatusEmitter : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float amount;
    public float radius = 3f;
    public float outerFade = 1f;

    private void Update()
    {
        var c = Character.localCharacter;
        if (c == null || c.data.dead)
        {
            return;
        }
        var d = Vector3.Distance(c.Center, transform.position);
        if (d > radius + outerFade)
        {
            return;
        }
        var share = d <= radius ? 1f : 1f - (d - radius) / Mathf.Max(0.01f, outerFade);
        var change = amount * share * Time.deltaTime;
        if (change < 0f)
        {
            c.refs.afflictions.SubtractStatus(statusType, -change);
        }
        else
        {
            c.refs.afflictions.AddStatus(statusType, change);
        }
    }
}

/// <summary>Adds a status while the local scout is inside its collider's bounds.</summary>
public class StatusField : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Cold;
    public float statusAmountPerSecond = 0.02f;

    protected void Update()
    {
        var c = Character.localCharacter;
        var col = GetComponent<Collider>();
        if (c != null && col != null && col.bounds.Contains(c.Center))
        {
            c.refs.afflictions.AddStatus(statusType, statusAmountPerSecond * Time.deltaTime);
        }
    }
}

/// <summary>A cold wind over its collider's bounds.</summary>
public class WindChillZone : StatusField
{
}

public class StormVisual : MonoBehaviour
{
}

public class KillPlane : MonoBehaviour
{
}

/// <summary>Water the scouts wade in: slower in deep water, weaker jumps.</summary>
public class WaterZone : MonoBehaviour
{
    public Bounds zoneBounds;
    public float movementModifierDeep = 0.5f;
    public float movementModifierShallow = 0.8f;
    public float jumpMultiplier = 0.5f;
    public bool disableSprintJump = true;
}

public class Campfire : MonoBehaviour
{
    public Segment advanceToSegment;
    public float cookTime = 5f;
    public ParticleSystem fireParticles;
    public AudioSource loop;
}

/// <summary>Spawns items at its spawn spots.</summary>
public class Spawner : MonoBehaviour
{
    public int spawnCount = 3;
    public Rarity maxRarity = Rarity.Epic;
    public List<Transform> spawnSpots = new List<Transform>();

    /// <summary>What it spawns; when empty, any item of Resources/0_Items up to maxRarity.</summary>
    public List<Item> possibleItems = new List<Item>();

    /// <summary>The item prefabs to spawn, drawn at random.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public List<GameObject> GetObjectsToSpawn()
    {
        var pool = new List<Item>(possibleItems);
        if (pool.Count == 0)
        {
            foreach (var item in Resources.LoadAll<Item>("0_Items"))
            {
                var loot = item.GetComponent<LootData>();
                if (loot != null && loot.Rarity <= maxRarity && loot.spawnLocations != 0)
                {
                    pool.Add(item);
                }
            }
        }
        var result = new List<GameObject>();
        for (var i = 0; i < spawnCount && pool.Count > 0; i++)
        {
            result.Add(pool[UnityEngine.Random.Range(0, pool.Count)].gameObject);
        }
        return result;
    }

    /// <summary>Spawns the items, one at each spawn spot (or above the spawner).</summary>
    public List<Item> SpawnItems()
    {
        var spawned = new List<Item>();
        var objects = GetObjectsToSpawn();
        for (var i = 0; i < objects.Count; i++)
        {
            var at = spawnSpots.Count > 0 ? spawnSpots[i % spawnSpots.Count] : transform;
            var go = PhotonNetwork.Instantiate("0_Items/" + objects[i].name, at.position + Vector3.up * (0.3f + 0.2f * i), at.rotation);
            var item = go != null ? go.GetComponent<Item>() : null;
            if (item != null)
            {
                item.itemState = ItemState.Ground;
                spawned.Add(item);
            }
        }
        return spawned;
    }
}

/// <summary>A suitcase: held open, it spawns its items.</summary>
public class Luggage : Spawner, IInteractibleConstant
{
    public float openTime = 1f;
    public bool IsOpen { get; private set; }

    public void Interact_CastFinished(Character interactor)
    {
        if (IsOpen)
        {
            return;
        }
        IsOpen = true;
        SpawnItems();
    }

    public bool IsInteractible(Character interactor) => !IsOpen;
    public bool IsConstantlyInteractable(Character interactor) => !IsOpen;
    public float GetInteractTime(Character interactor) => openTime;
    public void Interact(Character interactor) { }
    public void CancelCast(Character interactor) { }
    public void ReleaseInteract(Character interactor) { }
    public bool holdOnFinish => false;
    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => transform.position + Vector3.up * 0.4f;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => LocalizedText.GetText("OPEN", true);
    public string GetName() => LocalizedText.GetText("SUITCASE", true);
}

/// <summary>A bush that grows its berries when it first wakes; they hang where they grow until picked.</summary>
public class BerryBush : Spawner
{
    private void Start()
    {
        if (PhotonNetwork.IsMasterClient)
        {
            foreach (var berry in SpawnItems())
            {
                berry.rig.isKinematic = true;
            }
        }
    }
}

/// <summary>A hive hanging from a branch; its swarm guards it.</summary>
public class Beehive : MonoBehaviour
{
    public BeeSwarm swarm;
}

/// <summary>Stings the local scout (poison) while it is close.</summary>
public class BeeSwarm : MonoBehaviour
{
    public float radius = 3f;
    public float poisonPerSecond = 0.02f;

    private void Update()
    {
        var c = Character.localCharacter;
        if (c != null && Vector3.Distance(c.Center, transform.position) < radius)
        {
            c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, poisonPerSecond * Time.deltaTime);
        }
    }
}

/// <summary>The ambience on the scout: the stinger, the main music and the day and night beds, each bed playing in its time of day.</summary>
public class AmbienceAudio : MonoBehaviour
{
    public AudioSource stingerSource;
    public AudioSource mainMusic;

    private void Update()
    {
        var night = DayNightManager.instance != null && DayNightManager.instance.isNight;
        foreach (var source in GetComponentsInChildren<AudioSource>())
        {
            var bed = source.name.StartsWith("Night", StringComparison.Ordinal) ? night
                : source.name.StartsWith("Day", StringComparison.Ordinal) ? !night : source.isPlaying;
            if (bed && !source.isPlaying)
            {
                source.Play();
            }
            else if (!bed && source.isPlaying)
            {
                source.Stop();
            }
        }
    }
}

/// <summary>A sound effect: one of its clips, played at a point.</summary>
public class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips = new AudioClip[0];
    public float volume = 1f;

    public AudioSource Play(Vector3 position)
    {
        if (clips.Length == 0 || SFX_Player.instance == null)
        {
            return null;
        }
        return SFX_Player.instance.PlayAt(clips[UnityEngine.Random.Range(0, clips.Length)], position, volume);
    }
}

public class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;
    public UnityEngine.Audio.AudioMixerGroup defaultMixerGroup;

    private void Awake()
    {
        instance = this;
    }

    public AudioSource PlayAt(AudioClip clip, Vector3 position, float volume)
    {
        var go = new GameObject("SFX " + clip.name);
        go.transform.position = position;
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = volume;
        source.outputAudioMixerGroup = defaultMixerGroup;
        source.Play();
        Destroy(go, clip.length + 0.1f);
        return source;
    }
}
