// Stand-in for the game's items: Item with its casts and instance data, item components and actions, slots, database and loot data.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum DataEntryKey
{
    ItemUses,
    Uses,
    Fuel,
    amountOfFuelUsed,
    CookedAmount,
    UseRemainingPercentage
}

public abstract class DataEntryValue
{
}

public class FloatItemData : DataEntryValue
{
    public float Value;
}

public class IntItemData : DataEntryValue
{
    public int Value;
}

public class OptionableIntItemData : DataEntryValue
{
    public bool HasData;
    public int Value;
}

public class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    /// <summary>Set once the item is used up; its slot empties.</summary>
    public bool spent;

    public ItemInstanceData(Guid guid)
    {
        this.guid = guid;
    }

    public void RegisterEntry<T>(DataEntryKey key, T value) where T : DataEntryValue
    {
        data[key] = value;
    }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        if (data.TryGetValue(key, out var found) && found is T typed)
        {
            value = typed;
            return true;
        }
        value = null;
        return false;
    }

    public T GetData<T>(DataEntryKey key, Func<T> createDefault) where T : DataEntryValue
    {
        if (!TryGetDataEntry(key, out T value))
        {
            value = createDefault();
            data[key] = value;
        }
        return value;
    }
}

public class ItemInstanceDataHandler : MonoBehaviour
{
    private static readonly Dictionary<Guid, ItemInstanceData> All = new Dictionary<Guid, ItemInstanceData>();

    public static void AddInstanceData(ItemInstanceData data)
    {
        All[data.guid] = data;
    }
}

[Serializable]
public class ItemUIData
{
    public string itemName;
    public Texture icon;
    public bool hasAltIcon;
    public bool hasColorBlindIcon;
    public string mainInteractPrompt = "USE";
    public string secondaryInteractPrompt;
    public bool hasSecondInteract;
    public bool hideSecondInteract;
    public bool hideFuel;
}

public enum ItemState
{
    Ground,
    Held,
    InBackpack
}

public enum Rarity
{
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary,
    Mythic
}

public class Item : MonoBehaviour, IInteractible
{
    [Flags]
    public enum ItemTags
    {
        None = 0,
        Food = 1,
        Consumable = 2,
        Tool = 4
    }

    public static readonly int PROPERTY_INTERACTABLE = Shader.PropertyToID("_Interactable");

    public ushort itemID;
    public int totalUses = -1;
    public float usingTimePrimary = 0.5f;
    public bool showUseProgress = true;
    public bool canUseOnFriend;
    public bool mustUseOnFriend;
    public ItemTags itemTags;
    public ItemUIData UIData = new ItemUIData();
    public ItemInstanceData data;
    public Character holderCharacter;
    public Rigidbody rig;
    public ItemCooking cooking;
    public ItemState itemState;
    public Optionable<bool> overrideUsability;
    public Action OnConsumed;
    public Action OnPrimaryStarted;
    public Action OnPrimaryFinishedCast;
    public Action OnSecondaryStarted;

    private float _castStart = -1f;
    private bool _castDone;
    private int _syncFrames;
    private bool _resting;

    private void Awake()
    {
        rig = GetComponent<Rigidbody>();
        cooking = GetComponent<ItemCooking>();
        if (data == null)
        {
            data = new ItemInstanceData(Guid.NewGuid());
        }
    }

    /// <summary>An item on the ground falls until it rests on something below it.</summary>
    private void FixedUpdate()
    {
        if (itemState != ItemState.Ground || rig == null || rig.isKinematic || (_resting && rig.linearVelocity == Vector3.zero))
        {
            return;
        }
        _resting = false;
        var dt = Time.fixedDeltaTime;
        var v = rig.linearVelocity + Physics.gravity * dt;
        var step = v * dt;
        var col = GetComponentInChildren<Collider>();
        var half = col != null ? col.bounds.extents.y : 0.1f;
        var position = transform.position;
        var reach = half + Mathf.Max(0f, -step.y) + 0.02f;
        var mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        var landed = false;
        var nearest = float.MaxValue;
        foreach (var hit in Physics.RaycastAll(position, Vector3.down, reach, mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.transform.IsChildOf(transform) || hit.distance >= nearest)
            {
                continue;
            }
            nearest = hit.distance;
            landed = true;
            position = new Vector3(position.x + step.x, hit.point.y + half, position.z + step.z);
        }
        if (landed && v.y <= 0f)
        {
            rig.linearVelocity = Vector3.zero;
            _resting = true;
        }
        else
        {
            position += step;
            rig.linearVelocity = v;
        }
        transform.position = position;
    }

    public bool CanUsePrimary() => !overrideUsability.IsSome || overrideUsability.Value;

    public Vector3 Center()
    {
        var col = GetComponentInChildren<Collider>();
        return col != null ? col.bounds.center : transform.position;
    }

    public string GetItemName() => UIData.itemName;

    public string GetName() => GetItemName();

    public void ForceSyncForFrames(int frames)
    {
        _syncFrames = Mathf.Max(_syncFrames, frames);
    }

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        return data.GetData(key, () => new T());
    }

    public void SetUseRemainingPercentage(float percent)
    {
        GetData<FloatItemData>(DataEntryKey.UseRemainingPercentage).Value = percent;
    }

    /// <summary>Every item in the database can spawn unless its loot data puts it nowhere.</summary>
    public bool IsValidToSpawn()
    {
        var loot = GetComponent<LootData>();
        return loot == null || loot.spawnLocations != 0;
    }

    /// <summary>Picking an item up from the ground puts it in a free slot.</summary>
    public void Interact(Character interactor)
    {
        if (itemState != ItemState.Ground || interactor == null || interactor.player == null)
        {
            return;
        }
        if (interactor.player.AddItem(itemID, data, out var slot))
        {
            PhotonNetwork.Destroy(gameObject);
            if (interactor.data.currentItem == null && slot != interactor.player.backpackSlot)
            {
                interactor.refs.items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
            }
        }
    }

    public bool IsInteractible(Character interactor) => itemState == ItemState.Ground;
    public void HoverEnter() { }
    public void HoverExit() { }
    public Transform GetTransform() => transform;
    public string GetInteractionText() => LocalizedText.GetText("PICK UP", true);

    [PunRPC]
    public void SetKinematicRPC(bool kinematic, Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rig != null)
        {
            rig.isKinematic = kinematic;
        }
    }

    internal void OnHeld()
    {
        foreach (var component in GetComponents<ItemComponent>())
        {
            component.OnInstanceDataSet();
        }
    }

    /// <summary>Primary use: held for usingTimePrimary, then the cast finishes; secondary use starts on the press.</summary>
    internal void UseFromInput(CharacterInput input)
    {
        if (input == null)
        {
            return;
        }
        if (input.usePrimaryWasPressed && CanUsePrimary())
        {
            _castStart = Time.time;
            _castDone = false;
            OnPrimaryStarted?.Invoke();
        }
        if (input.usePrimaryIsPressed && _castStart >= 0f && !_castDone && Time.time - _castStart >= usingTimePrimary)
        {
            _castDone = true;
            FinishCastPrimary();
        }
        if (!input.usePrimaryIsPressed)
        {
            _castStart = -1f;
        }
        if (input.useSecondaryWasPressed)
        {
            OnSecondaryStarted?.Invoke();
        }
    }

    private void FinishCastPrimary()
    {
        OnPrimaryFinishedCast?.Invoke();
        foreach (var action in GetComponents<ItemActionBase>())
        {
            if (action.runOnCastFinished)
            {
                action.RunAction();
            }
        }
    }

    /// <summary>Consumes the item: its actions hear of it, then it leaves the scout's hand.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public IEnumerator ConsumeDelayed(bool ignoreActions = false)
    {
        if (!ignoreActions)
        {
            OnConsumed?.Invoke();
        }
        yield return null;
        data.spent = true;
    }
}

public abstract class ItemComponent : MonoBehaviour
{
    public Item item;

    public virtual void Awake()
    {
        item = GetComponent<Item>();
    }

    public virtual void OnDisable()
    {
    }

    public abstract void OnInstanceDataSet();

    public void ForceSync()
    {
        item.ForceSyncForFrames(1);
    }

    public T GetData<T>(DataEntryKey key, Func<T> createDefault) where T : DataEntryValue
    {
        return item.data.GetData(key, createDefault);
    }
}

public class ItemActionBase : MonoBehaviour
{
    public Item item;

    /// <summary>Runs when the item's primary cast finishes.</summary>
    public bool runOnCastFinished;

    protected virtual void Awake()
    {
        item = GetComponent<Item>();
    }

    public virtual void RunAction()
    {
    }
}

/// <summary>Spends one use; the last use consumes the item when consumeOnFullyUsed.</summary>
public class Action_ReduceUses : ItemActionBase
{
    public bool consumeOnFullyUsed;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        var uses = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (!uses.HasData)
        {
            uses.HasData = true;
            uses.Value = item.totalUses;
        }
        if (uses.Value > 0)
        {
            uses.Value--;
            item.SetUseRemainingPercentage(item.totalUses > 0 ? (float)uses.Value / item.totalUses : 0f);
        }
        if (uses.Value <= 0 && consumeOnFullyUsed)
        {
            item.StartCoroutine(item.ConsumeDelayed());
        }
    }
}

/// <summary>Eats the item: hunger goes down and the item is consumed.</summary>
public class Action_Consume : ItemActionBase
{
    public float restoreHunger = 0.1f;

    public override void RunAction()
    {
        item.holderCharacter?.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, restoreHunger);
        item.StartCoroutine(item.ConsumeDelayed());
    }
}

/// <summary>Heals injury.</summary>
public class Action_ModifyStatus : ItemActionBase
{
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Injury;
    public float changeAmount = -0.3f;

    public override void RunAction()
    {
        var afflictions = item.holderCharacter?.refs.afflictions;
        if (afflictions == null)
        {
            return;
        }
        if (changeAmount < 0f)
        {
            afflictions.SubtractStatus(statusType, -changeAmount);
        }
        else
        {
            afflictions.AddStatus(statusType, changeAmount);
        }
    }
}

public class ItemUseFeedback : MonoBehaviour
{
}

/// <summary>Cooking an item over a fire: counted in its data.</summary>
public class ItemCooking : ItemComponent
{
    public bool canBeCooked = true;
    public bool disableCooking;
    public bool cookingVisuals;

    public override void Awake()
    {
        base.Awake();
        canBeCooked = !disableCooking;
    }

    public override void OnInstanceDataSet()
    {
        canBeCooked = !disableCooking;
    }

    public void StartCookingVisuals()
    {
        cookingVisuals = true;
    }

    public void CancelCookingVisuals()
    {
        cookingVisuals = false;
    }

    public void FinishCooking()
    {
        cookingVisuals = false;
        item.GetData<IntItemData>(DataEntryKey.CookedAmount).Value++;
    }
}

public class LootData : MonoBehaviour
{
    public Rarity Rarity;
    public int spawnLocations = 1;
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public List<Item> Objects = new List<Item>();
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
}

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte id)
    {
        itemSlotID = id;
    }

    public bool IsEmpty() => prefab == null;

    public void SetItem(Item item, ItemInstanceData instanceData)
    {
        prefab = item;
        data = instanceData;
    }

    public void EmptyOut()
    {
        prefab = null;
        data = null;
    }
}

public class BackpackSlot : ItemSlot
{
    public BackpackSlot(byte id)
        : base(id)
    {
    }
}

/// <summary>A lantern burns its fuel while lit; the secondary use lights it or puts it out.</summary>
public class Lantern : ItemComponent
{
    public bool lit;
    public float fuel;
    public float startingFuel = 60f;

    public override void Awake()
    {
        base.Awake();
        item.OnSecondaryStarted += Toggle;
    }

    public override void OnInstanceDataSet()
    {
        fuel = GetData<FloatItemData>(DataEntryKey.Fuel, SetupDefaultFuel).Value;
    }

    public FloatItemData SetupDefaultFuel() => new FloatItemData { Value = startingFuel };

    private void Toggle()
    {
        lit = !lit && fuel > 0f;
    }

    private void Update()
    {
        UpdateFuel();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateFuel()
    {
        if (!lit || item.data == null)
        {
            return;
        }
        fuel = Mathf.Max(0f, fuel - Time.deltaTime);
        GetData<FloatItemData>(DataEntryKey.Fuel, SetupDefaultFuel).Value = fuel;
        item.SetUseRemainingPercentage(fuel / startingFuel);
        if (fuel <= 0f)
        {
            lit = false;
        }
    }
}

/// <summary>Fires a vine or chain from the hand to the terrain the camera aims at.</summary>
public class VineShooter : ItemComponent
{
    public GameObject vinePrefab;
    public GameObject disableOnFire;
    public float maxLength = 60f;

    public override void Awake()
    {
        base.Awake();
        item.OnPrimaryFinishedCast += Fire;
    }

    public override void OnInstanceDataSet()
    {
    }

    private void Fire()
    {
        var holder = item.holderCharacter;
        if (holder == null || MainCamera.instance == null)
        {
            return;
        }
        var eye = MainCamera.instance.transform.position;
        var hit = HelperFunctions.LineCheck(eye, eye + MainCamera.instance.transform.forward * maxLength, HelperFunctions.LayerType.TerrainMap);
        if (hit.transform == null)
        {
            return;
        }
        var from = holder.Center + Vector3.up * 0.5f;
        var vine = PhotonNetwork.Instantiate(vinePrefab.name, from, Quaternion.identity);
        vine.GetComponent<PhotonView>().RPC("ForceBuildVine_RPC", RpcTarget.AllBuffered, from, hit.point, 0.5f, (from + hit.point) * 0.5f);
        if (disableOnFire != null)
        {
            disableOnFire.SetActive(false);
        }
    }
}

/// <summary>A jetpack worn on the back: its tank (Fuel, amountOfFuelUsed) is full when it is put on new.</summary>
public class JetpackItem : ItemComponent
{
    public float maxFuel = 100f;

    public override void OnInstanceDataSet()
    {
    }

    public void FillTank(ItemInstanceData data)
    {
        if (!data.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData _))
        {
            data.RegisterEntry(DataEntryKey.Fuel, new FloatItemData { Value = maxFuel });
        }
        if (!data.TryGetDataEntry(DataEntryKey.amountOfFuelUsed, out FloatItemData _))
        {
            data.RegisterEntry(DataEntryKey.amountOfFuelUsed, new FloatItemData { Value = 1f });
        }
    }
}

/// <summary>Places its prefab where the scout aims; the preview shows where.</summary>
public class Constructable : ItemComponent
{
    public GameObject constructedPrefab;
    public GameObject previewPrefab;

    public override void OnInstanceDataSet()
    {
    }
}

public class Dynamite : ItemComponent
{
    public GameObject explosionPrefab;

    public override void OnInstanceDataSet()
    {
    }
}

/// <summary>A display copy of an item in the world (the amulet on its statue): picking it up gives the real item.</summary>
public class FakeItem : MonoBehaviour, IInteractible
{
    public ushort index;
    public bool pickedUp;

    public Vector3 Center() => transform.position;

    public void Interact(Character interactor)
    {
        if (pickedUp || interactor == null || interactor.player == null)
        {
            return;
        }
        if (interactor.player.AddItem(index, new ItemInstanceData(Guid.NewGuid()), out _))
        {
            pickedUp = true;
            gameObject.SetActive(false);
        }
    }

    public bool IsInteractible(Character interactor) => !pickedUp;
    public void HoverEnter() { }
    public void HoverExit() { }
    public Transform GetTransform() => transform;
    public string GetInteractionText() => "PICK UP";
    public string GetName() => name;
}
