// Stand-in for the game's scout: Character with its data, input, refs, afflictions, items, movement and body parts.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.InputSystem;
using Peak;
using Zorro.Core;

/// <summary>
/// Only four parts exist in this stub; the game's ragdoll has more.
/// </summary>
public enum BodypartType
{
    Hip,
    Head,
    Hand_L,
    Hand_R
}

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Rigidbody rig;
}

public class CharacterData
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool fullyConscious = true;
    public bool isGrounded;
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool isCarried;
    public bool isReaching;
    public float fallSeconds;
    public float currentStamina = 1f;
    public float vinePercent;
    public JungleVine heldVine;
    public Item currentItem;
    public Vector2 lookValues;
    public Vector3 lookDirection = Vector3.forward;
    public Vector3 lookDirection_Flat = Vector3.forward;
    public Vector3 lookDirection_Right = Vector3.right;
    public Vector3 lookDirection_Up = Vector3.up;
    public Vector3 avarageVelocity;
    public Vector3 avarageLastFrameVelocity;
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterItems items;
    public CharacterMovement movement;
    public CharacterRagdoll ragdoll;
    public CharacterAnimations animations;
    public CharacterVineClimbing vineClimbing;
    public Transform IKHandTargetLeft;
    public Rig ikRig;
    public TwoBoneIKConstraint ikLeft;
    public TwoBoneIKConstraint ikRight;
}

/// <summary>The buttons the scout's player holds, sampled once a frame.</summary>
public class CharacterInput : MonoBehaviour
{
    public bool interactWasPressed;
    public bool interactIsPressed;
    public bool interactWasReleased;
    public bool usePrimaryWasPressed;
    public bool usePrimaryIsPressed;
    public bool usePrimaryWasReleased;
    public bool useSecondaryWasPressed;
    public bool useSecondaryIsPressed;
    public bool useSecondaryWasReleased;
    public Vector2 movementInput;

    /// <summary>The mouse buttons and the forward stick the player holds (the host holds them); E and W on the keyboard count too.</summary>
    public static bool HoldInteract, HoldPrimary, HoldSecondary, HoldForward;

    /// <summary>Reads the player's buttons into this frame's flags.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Sample(bool playerMovementActive)
    {
        var keys = Keyboard.current;
        Edge(HoldInteract || keys[Key.E].isPressed, ref interactIsPressed, out interactWasPressed, out interactWasReleased);
        Edge(HoldPrimary, ref usePrimaryIsPressed, out usePrimaryWasPressed, out usePrimaryWasReleased);
        Edge(HoldSecondary, ref useSecondaryIsPressed, out useSecondaryWasPressed, out useSecondaryWasReleased);
        // Only W or HoldForward moves the scout here, and only straight ahead, so movementInput.x
        // always stays zero; the game reads a full two-axis move.
        movementInput = playerMovementActive && (HoldForward || keys[Key.W].isPressed) ? new Vector2(0f, 1f) : Vector2.zero;
    }

    private static void Edge(bool held, ref bool isPressed, out bool wasPressed, out bool wasReleased)
    {
        wasPressed = held && !isPressed;
        wasReleased = !held && isPressed;
        isPressed = held;
    }
}

public class Character : MonoBehaviour
{
    public const float Gravity = 20f;
    public const float WalkSpeed = 2.5f;
    public const float StaminaRegen = 0.2f;

    public static Character localCharacter;
    public static Character observedCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public string characterName = "Scout";
    public bool isBot;
    public Player player;
    public CharacterData data = new CharacterData();
    public CharacterInput input;
    public CharacterRefs refs = new CharacterRefs();
    public Action<float> landAction;

    private Vector3 _lastPosition;
    private float _sinceGrounded;
    private Vector3 _groundNormal = Vector3.up;

    public PhotonView photonView => GetComponent<PhotonView>();
    public bool IsLocal => photonView == null || photonView.IsMine;
    public bool IsRegisteredToPlayer => player != null;
    public Vector3 Center => transform.position + Vector3.up;
    public Vector3 Head => GetBodypart(BodypartType.Head).transform.position;

    private void Awake()
    {
        input = GetComponent<CharacterInput>();
        refs.afflictions = GetComponent<CharacterAfflictions>();
        refs.items = GetComponent<CharacterItems>();
        refs.movement = GetComponent<CharacterMovement>();
        refs.ragdoll = GetComponent<CharacterRagdoll>();
        refs.animations = GetComponent<CharacterAnimations>();
        refs.vineClimbing = GetComponent<CharacterVineClimbing>();
        refs.ikRig = GetComponentInChildren<Rig>(true);
        foreach (var ik in GetComponentsInChildren<TwoBoneIKConstraint>(true))
        {
            if (ik.name.EndsWith("Left", StringComparison.Ordinal))
            {
                refs.ikLeft = ik;
            }
            else
            {
                refs.ikRight = ik;
            }
        }
        var target = transform.Find("IKHandTargetLeft");
        refs.IKHandTargetLeft = target;
        _lastPosition = transform.position;
    }

    private void OnEnable()
    {
        AllCharacters.Add(this);
        if (IsLocal && !isBot)
        {
            localCharacter = this;
        }
    }

    private void OnDisable()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this)
        {
            localCharacter = null;
        }
    }

    public Bodypart GetBodypart(BodypartType type)
    {
        foreach (var part in refs.ragdoll.partList)
        {
            if (part.partType == type)
            {
                return part;
            }
        }
        return null;
    }

    public void AddStamina(float amount)
    {
        data.currentStamina = Mathf.Clamp01(data.currentStamina + amount);
    }

    private void Update()
    {
        var yaw = data.lookValues.x * Mathf.Deg2Rad;
        var pitch = data.lookValues.y * Mathf.Deg2Rad;
        data.lookDirection = new Vector3(Mathf.Sin(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), Mathf.Cos(yaw) * Mathf.Cos(pitch)).normalized;
        data.lookDirection_Flat = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
        data.lookDirection_Right = Vector3.Cross(Vector3.up, data.lookDirection_Flat).normalized;
        data.lookDirection_Up = Vector3.Cross(data.lookDirection, data.lookDirection_Right).normalized;
        var body = Quaternion.LookRotation(data.lookDirection_Flat, Vector3.up);
        if (transform.rotation != body)
        {
            transform.rotation = body;
        }
        var head = GetBodypart(BodypartType.Head).transform;
        var look = Quaternion.LookRotation(data.lookDirection, data.lookDirection_Up);
        if (head.rotation != look)
        {
            head.rotation = look;
        }

        if (IsLocal && input != null)
        {
            // Interaction reads the flags as they stand since the last sample (scripts may have set
            // them in between); the held item reads this frame's sample.
            if (Interaction.instance != null)
            {
                Interaction.instance.UpdateInteraction(this);
            }
            input.Sample(!data.dead && !data.passedOut);
            refs.items.UpdateHeldItem();
        }
    }

    /// <summary>Walks along the ground's slope, falls under gravity and lands on the colliders below; the hip's body carries the velocity.</summary>
    private void FixedUpdate()
    {
        // Here the transform is moved along a downward raycast, and the hip body only holds the
        // velocity; in the game the scout is a physics ragdoll whose rigidbodies carry it.
        var dt = Time.fixedDeltaTime;
        var hip = GetBodypart(BodypartType.Hip).rig;
        var v = hip.linearVelocity;
        var position = transform.position;
        if (data.isVineClimbing)
        {
            v = Vector3.zero;
        }
        else
        {
            if (data.isGrounded)
            {
                var walk = input != null ? input.movementInput : Vector2.zero;
                var flat = data.lookDirection_Flat * walk.y + data.lookDirection_Right * walk.x;
                var along = Vector3.ProjectOnPlane(flat, _groundNormal).normalized * flat.magnitude;
                v = new Vector3(along.x * WalkSpeed, Mathf.Min(v.y, 0f), along.z * WalkSpeed);
            }
            v.y -= Gravity * dt;
            var step = v * dt;
            var wasGrounded = data.isGrounded;
            data.isGrounded = false;
            var mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            if (Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down, out var hit, 0.5f - Mathf.Min(step.y, 0f) + 0.05f, mask, QueryTriggerInteraction.Ignore)
                && step.y <= 0f)
            {
                position = new Vector3(position.x + step.x, hit.point.y, position.z + step.z);
                if (!wasGrounded)
                {
                    Land(-v.y);
                }
                v.y = 0f;
                data.isGrounded = true;
                _groundNormal = hit.normal;
                _sinceGrounded = 0f;
                data.currentStamina = Mathf.Min(1f, data.currentStamina + StaminaRegen * dt);
                var modifier = hit.collider.GetComponent<CollisionModifier>();
                if (modifier != null)
                {
                    modifier.Collide(this, null, GetBodypart(BodypartType.Hip));
                }
            }
            else
            {
                position += step;
                _sinceGrounded += dt;
            }
        }

        data.fallSeconds = data.isGrounded || data.isVineClimbing ? 0f : _sinceGrounded;
        data.avarageLastFrameVelocity = data.avarageVelocity;
        data.avarageVelocity = (position - _lastPosition) / dt;
        _lastPosition = position;
        if (transform.position != position)
        {
            transform.position = position;
        }
        if (hip.transform.localPosition != Vector3.up)
        {
            hip.transform.localPosition = Vector3.up;
        }
        hip.linearVelocity = v;
    }

    /// <summary>A hard landing hurts: above 14 m/s each m/s more gives 0.1 injury.</summary>
    private void Land(float speed)
    {
        landAction?.Invoke(_sinceGrounded);
        var harm = (speed - 14f) * 0.1f;
        if (harm > 0f)
        {
            refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, harm);
        }
    }

    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        if (data.isVineClimbing)
        {
            refs.vineClimbing.Stop();
        }
        transform.position = position;
        _lastPosition = position;
        GetBodypart(BodypartType.Hip).rig.linearVelocity = Vector3.zero;
        data.avarageVelocity = Vector3.zero;
        data.isGrounded = false;
        _sinceGrounded = 0f;
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE
    {
        Injury,
        Hunger,
        Cold,
        Poison,
        Crab,
        Curse,
        Drowsy,
        Weight,
        Hot,
        Thorns
    }

    public Character character;
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    /// <summary>Hunger per second, as in a day's climb.</summary>
    public float hungerPerSecond = 0.0005f;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    private void Update()
    {
        UpdateNormalStatuses();
    }

    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];

    public float statusSum
    {
        get
        {
            var sum = 0f;
            foreach (var s in currentStatuses)
            {
                sum += s;
            }
            return sum;
        }
    }

    public void SetStatus(STATUSTYPE type, float amount, bool pushStatus = true)
    {
        currentStatuses[(int)type] = Mathf.Clamp01(amount);
        character.data.passedOut = statusSum >= 1f;
        character.data.fullyConscious = !character.data.passedOut;
    }

    public void AddStatus(STATUSTYPE type, float amount)
    {
        AddStatus(type, amount, false, true, true, false, false);
    }

    public void AddStatus(STATUSTYPE type, float amount, bool fromRPC, bool playEffects, bool notify, bool isCurse, bool fromBot)
    {
        if (character.data.dead || amount <= 0f)
        {
            return;
        }
        SetStatus(type, GetCurrentStatus(type) + amount);
    }

    public void SubtractStatus(STATUSTYPE type, float amount, bool fromRPC = false, bool decreasedNaturally = false)
    {
        SetStatus(type, GetCurrentStatus(type) - amount);
    }

    public void ClearAllStatus(bool excludeCurse = true, bool pushStatus = true)
    {
        for (var i = 0; i < currentStatuses.Length; i++)
        {
            if (excludeCurse && i == (int)STATUSTYPE.Curse)
            {
                continue;
            }
            currentStatuses[i] = 0f;
        }
        SetStatus(STATUSTYPE.Injury, 0f);
    }

    /// <summary>Hunger grows all the time; at night the cold grows at the ascent's night rate.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateNormalStatuses()
    {
        if (!character.IsLocal || character.data.dead)
        {
            return;
        }
        AddStatus(STATUSTYPE.Hunger, hungerPerSecond * Time.deltaTime);
        if (Ascents.isNightCold && DayNightManager.instance != null && DayNightManager.instance.isNight)
        {
            AddStatus(STATUSTYPE.Cold, Ascents.nightColdRate * Time.deltaTime);
        }
    }
}

public class CharacterMovement : MonoBehaviour
{
    public bool hasJetpack;
    public float jetpackFuelDecaySpeed = 1f;
}

public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new List<Bodypart>();

    private void Awake()
    {
        partList.AddRange(GetComponentsInChildren<Bodypart>(true));
    }
}

public class CharacterAnimations : MonoBehaviour
{
    public Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    private void LateUpdate()
    {
        ConfigureIK();
        HandleIK();
    }

    /// <summary>Puts the left hand's target in front of the chest.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ConfigureIK()
    {
        if (character.refs.IKHandTargetLeft != null)
        {
            character.refs.IKHandTargetLeft.position = character.Center + character.data.lookDirection_Flat * 0.4f + Vector3.up * 0.2f;
        }
    }

    /// <summary>Arms reach for the held item and rest otherwise.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void HandleIK()
    {
        var holding = character.data.currentItem != null ? 1f : 0f;
        if (character.refs.ikRig != null)
        {
            character.refs.ikRig.weight = 1f;
        }
        if (character.refs.ikLeft != null)
        {
            character.refs.ikLeft.weight = holding;
        }
        if (character.refs.ikRight != null)
        {
            character.refs.ikRight.weight = holding;
        }
    }
}

/// <summary>Holding on to a vine or chain costs stamina; the scout climbs along it and lets go when spent (or on interact, see Interaction).</summary>
public class CharacterVineClimbing : MonoBehaviour
{
    public float climbSpeed = 2f;
    public float staminaPerSecond = 0.02f;
    private Character _character;

    private void Awake()
    {
        _character = GetComponent<Character>();
    }

    public void Grab(JungleVine vine, float percent)
    {
        _character.data.heldVine = vine;
        _character.data.vinePercent = Mathf.Clamp01(percent);
        _character.data.isVineClimbing = true;
    }

    public void Stop()
    {
        _character.data.isVineClimbing = false;
        _character.data.heldVine = null;
    }

    private void Update()
    {
        var vine = _character.data.heldVine;
        if (!_character.data.isVineClimbing || vine == null)
        {
            return;
        }
        _character.data.currentStamina = Mathf.Max(0f, _character.data.currentStamina - staminaPerSecond * Time.deltaTime);
        if (_character.data.currentStamina <= 0f)
        {
            Stop();
            return;
        }
        var along = _character.input != null ? _character.input.movementInput.y : 0f;
        _character.data.vinePercent = Mathf.Clamp01(_character.data.vinePercent + along * climbSpeed * vine.LengthFactor() * Time.deltaTime);
        _character.transform.position = vine.GetPosition(_character.data.vinePercent, 0, 0) + Vector3.down * 1.6f;
    }
}

/// <summary>The scout's items: the three hand slots and the backpack slot, and the one in hand.</summary>
public class CharacterItems : MonoBehaviour
{
    public Optionable<byte> currentSelectedSlot;
    private Character _character;

    private void Awake()
    {
        _character = GetComponent<Character>();
    }

    public void EquipSlot(Optionable<byte> slot)
    {
        Unequip();
        currentSelectedSlot = slot;
        if (!slot.IsSome)
        {
            return;
        }
        var s = _character.player.GetItemSlot(slot.Value);
        if (s == null || s.IsEmpty())
        {
            currentSelectedSlot = Optionable<byte>.None;
            return;
        }
        Hold(s.prefab, s.data);
    }

    /// <summary>Puts a new item of that name from Resources/0_Items into the scout's hand.</summary>
    public void SpawnItemInHand(string itemName)
    {
        Item prefab = null;
        foreach (var item in Resources.LoadAll<Item>("0_Items"))
        {
            if (item.name == itemName)
            {
                prefab = item;
                break;
            }
        }
        if (prefab == null && ItemDatabase.Instance != null)
        {
            foreach (var item in ItemDatabase.Instance.itemLookup.Values)
            {
                if (item != null && item.name == itemName)
                {
                    prefab = item;
                    break;
                }
            }
        }
        if (prefab == null)
        {
            Debug.LogError("SpawnItemInHand: no item '" + itemName + "'");
            return;
        }
        var data = new ItemInstanceData(Guid.NewGuid());
        ItemInstanceDataHandler.AddInstanceData(data);
        if (_character.player.AddItem(prefab.itemID, data, out var slot))
        {
            EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
        }
    }

    private void Hold(Item prefab, ItemInstanceData data)
    {
        var go = Instantiate(prefab.gameObject, _character.GetBodypart(BodypartType.Hand_R).transform, false);
        go.name = prefab.name;
        var item = go.GetComponent<Item>();
        item.data = data;
        item.holderCharacter = _character;
        item.itemState = ItemState.Held;
        if (item.rig != null)
        {
            item.rig.isKinematic = true;
        }
        foreach (var col in go.GetComponentsInChildren<Collider>(true))
        {
            col.enabled = false;
        }
        _character.data.currentItem = item;
        item.OnHeld();
    }

    private void Unequip()
    {
        var held = _character.data.currentItem;
        if (held != null)
        {
            Destroy(held.gameObject);
        }
        _character.data.currentItem = null;
    }

    /// <summary>The held item is used from the scout's input, sampled this frame.</summary>
    internal void UpdateHeldItem()
    {
        var keys = Keyboard.current;
        for (byte i = 0; i < 3; i++)
        {
            if (keys[Key.Digit1 + i].wasPressedThisFrame)
            {
                EquipSlot(currentSelectedSlot.IsSome && currentSelectedSlot.Value == i ? Optionable<byte>.None : Optionable<byte>.Some(i));
            }
        }
        var item = _character.data.currentItem;
        if (item == null)
        {
            return;
        }
        if (item.data != null && item.data.spent)
        {
            var slot = currentSelectedSlot;
            Unequip();
            if (slot.IsSome)
            {
                _character.player.EmptySlot(slot, true);
            }
            currentSelectedSlot = Optionable<byte>.None;
            return;
        }
        item.UseFromInput(_character.input);
    }
}
