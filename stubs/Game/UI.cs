// Stand-in for the game's HUD, camera and helpers: GUIManager and its bars, MainCamera, GamefeelHandler, LocalizedText, HelperFunctions, Interaction.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BarAffliction : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE afflictionType;
}

/// <summary>The stamina bar: its fill follows the local scout's stamina.</summary>
public class StaminaBar : MonoBehaviour
{
    public RectTransform fullBar;
    public RectTransform staminaBar;
    public RectTransform extraBar;
    public RectTransform staminaGlow;
    public RectTransform extraStaminaGlow;
    public RectTransform rainbowStamina;
    public RectTransform moraleBoostText;
    public RectTransform staminaBarOutlineOverflowBar;
    public RectTransform maxStaminaBar;

    private void Update()
    {
        var c = Character.localCharacter;
        var fill = staminaBar != null ? staminaBar.GetComponent<Image>() : null;
        if (c != null && fill != null)
        {
            fill.fillAmount = c.data.currentStamina;
        }
    }
}

/// <summary>One hotbar slot: its fuel bar shows how much of the slot's item is left.</summary>
public class InventoryItemUI : MonoBehaviour
{
    public GameObject fuelBar;
    public Image fuelBarFill;
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public StaminaBar bar;
    public InventoryItemUI[] items = new InventoryItemUI[0];
    public string mainPrompt;
    public string secondaryPrompt;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        var c = Character.localCharacter;
        if (c == null || c.player == null)
        {
            return;
        }
        for (var i = 0; i < items.Length && i < c.player.itemSlots.Length; i++)
        {
            var slot = c.player.itemSlots[i];
            FloatItemData left = null;
            var shown = !slot.IsEmpty() && !slot.prefab.UIData.hideFuel && slot.data != null
                && slot.data.TryGetDataEntry(DataEntryKey.UseRemainingPercentage, out left);
            items[i].fuelBar.SetActive(shown);
            if (shown)
            {
                items[i].fuelBarFill.fillAmount = left.Value;
            }
        }
        UpdateItemPrompts();
    }

    /// <summary>Shows the held item's use prompts.</summary>
    public void UpdateItemPrompts()
    {
        var held = Character.localCharacter != null ? Character.localCharacter.data.currentItem : null;
        mainPrompt = held != null ? LocalizedText.GetText(held.UIData.mainInteractPrompt, true) : null;
        secondaryPrompt = held != null && held.UIData.hasSecondInteract && !held.UIData.hideSecondInteract
            ? LocalizedText.GetText(held.UIData.secondaryInteractPrompt, true)
            : null;
    }
}

/// <summary>The first-person camera: it sits in the local scout's head and looks where the scout looks.</summary>
public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    public Camera cam;

    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }

    private void LateUpdate()
    {
        var c = Character.localCharacter;
        if (c == null)
        {
            return;
        }
        var rotation = Quaternion.LookRotation(c.data.lookDirection, Vector3.up);
        if (transform.position != c.Head || transform.rotation != rotation)
        {
            transform.SetPositionAndRotation(c.Head, rotation);
        }
    }
}

/// <summary>Camera shake: the strength of shakes near the camera adds up and fades.</summary>
public class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;

    public float shake;

    private void Awake()
    {
        instance = this;
    }

    public void AddPerlinShakeProximity(Vector3 position, float amount, float duration, float fullRange, float maxRange)
    {
        var cam = MainCamera.instance != null ? MainCamera.instance.transform.position : position;
        var d = Vector3.Distance(cam, position);
        var share = d <= fullRange ? 1f : Mathf.Clamp01(1f - (d - fullRange) / Mathf.Max(0.01f, maxRange - fullRange));
        shake += amount * share;
    }

    private void Update()
    {
        shake = Mathf.MoveTowards(shake, 0f, shake * Time.deltaTime * 2f + Time.deltaTime);
    }
}

/// <summary>The text table: one row per key, one column per language.</summary>
public class LocalizedText : MonoBehaviour
{
    public enum Language
    {
        English,
        French,
        Italian,
        German,
        SpanishSpain,
        SpanishLatam,
        BRPortuguese,
        Russian,
        Ukrainian,
        SimplifiedChinese,
        TraditionalChinese,
        Japanese,
        Korean,
        Polish,
        Turkish
    }

    public static Language CURRENT_LANGUAGE = Language.English;
    public static Dictionary<string, List<string>> mainTable;

    /// <summary>Reads the table from Resources' "Localization/MainTable" text: a key, then its texts by language, separated by tabs.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void LoadMainTable()
    {
        mainTable = new Dictionary<string, List<string>>();
        var asset = Resources.Load<TextAsset>("Localization/MainTable");
        if (asset == null)
        {
            return;
        }
        foreach (var line in asset.text.Split('\n'))
        {
            var cells = line.TrimEnd('\r').Split('\t');
            if (cells.Length < 2)
            {
                continue;
            }
            mainTable[cells[0].ToUpperInvariant()] = new List<string>(cells[1..]);
        }
    }

    /// <summary>The key's text in the current language; the key itself when the table lacks it.</summary>
    public static string GetText(string key, bool printDebug = true)
    {
        if (key == null)
        {
            return "";
        }
        if (mainTable == null)
        {
            LoadMainTable();
        }
        if (mainTable.TryGetValue(key.ToUpperInvariant(), out var row) && row.Count > 0)
        {
            var i = (int)CURRENT_LANGUAGE;
            return i < row.Count && row[i].Length > 0 ? row[i] : row[0];
        }
        return key;
    }
}

public static class HelperFunctions
{
    public enum LayerType
    {
        AllPhysical,
        Terrain,
        Map,
        TerrainMap,
        Default
    }

    public static LayerMask GetMask(LayerType layerType)
    {
        switch (layerType)
        {
            case LayerType.Terrain:
                return LayerMask.GetMask("Terrain");
            case LayerType.Map:
                return LayerMask.GetMask("Map");
            case LayerType.TerrainMap:
                return LayerMask.GetMask("Terrain", "Map", "Default");
            case LayerType.Default:
                return LayerMask.GetMask("Default");
            default:
                return LayerMask.GetMask("Terrain", "Map", "Default", "Character");
        }
    }

    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f, QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var d = to - from;
        RaycastHit hit;
        if (radius > 0f)
        {
            Physics.SphereCast(from, radius, d.normalized, out hit, d.magnitude, GetMask(layerType), triggerInteraction);
        }
        else
        {
            Physics.Raycast(from, d.normalized, out hit, d.magnitude, GetMask(layerType), triggerInteraction);
        }
        return hit;
    }

    /// <summary>Look angles in degrees (x: yaw from +z toward +x, y: pitch up) for a direction.</summary>
    public static Vector2 DirectionToLook(Vector3 direction)
    {
        var flat = new Vector2(direction.x, direction.z).magnitude;
        return new Vector2(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, Mathf.Atan2(direction.y, flat) * Mathf.Rad2Deg);
    }
}

/// <summary>What the local scout looks at within reach, and holding interact on it; interact lets go of a held vine.</summary>
public class Interaction : MonoBehaviour
{
    public const float Reach = 4f;

    public static Interaction instance;

    public IInteractible bestInteractable;
    public float constantInteractableProgress;
    private IInteractibleConstant _casting;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Hovers what the scout looks at and holds interact on it, from the input sampled this frame.</summary>
    internal void UpdateInteraction(Character c)
    {
        if (c.data.isVineClimbing && c.input != null && c.input.interactWasPressed)
        {
            c.refs.vineClimbing.Stop();
            return;
        }
        var found = Find(c);
        if (!ReferenceEquals(found, bestInteractable))
        {
            bestInteractable?.HoverExit();
            found?.HoverEnter();
            bestInteractable = found;
        }
        var input = c.input;
        if (input == null)
        {
            return;
        }
        if (input.interactWasPressed && bestInteractable != null)
        {
            bestInteractable.Interact(c);
            if (bestInteractable is IInteractibleConstant constant && constant.IsConstantlyInteractable(c))
            {
                _casting = constant;
                constantInteractableProgress = 0f;
            }
        }
        if (_casting == null)
        {
            return;
        }
        if (!input.interactIsPressed || !ReferenceEquals(_casting, bestInteractable))
        {
            _casting.CancelCast(c);
            _casting.ReleaseInteract(c);
            _casting = null;
            return;
        }
        constantInteractableProgress += Time.deltaTime;
        if (constantInteractableProgress >= _casting.GetInteractTime(c))
        {
            var done = _casting;
            _casting = null;
            done.Interact_CastFinished(c);
        }
    }

    /// <summary>The interactible nearest the look ray: hit by it, or with a collider of it within reach and a narrow cone around it.</summary>
    private static IInteractible Find(Character c)
    {
        var eye = c.Head;
        var look = c.data.lookDirection;
        if (Physics.Raycast(eye, look, out var hit, Reach, ~0, QueryTriggerInteraction.Collide))
        {
            var direct = Owner(hit.collider, c);
            if (direct != null)
            {
                return direct;
            }
        }
        IInteractible best = null;
        var bestAngle = 12f;
        foreach (var col in Physics.OverlapSphere(eye, Reach, ~0, QueryTriggerInteraction.Collide))
        {
            var candidate = Owner(col, c);
            if (candidate == null)
            {
                continue;
            }
            for (var t = 1f; t <= Reach; t += 1f)
            {
                var near = col.ClosestPoint(eye + look * t) - eye;
                var angle = Vector3.Angle(look, near);
                if (near.magnitude <= Reach && angle < bestAngle)
                {
                    bestAngle = angle;
                    best = candidate;
                }
            }
        }
        return best;
    }

    private static IInteractible Owner(Collider col, Character c)
    {
        foreach (var mb in col.GetComponentsInParent<MonoBehaviour>())
        {
            if (mb is IInteractible interactible && interactible.IsInteractible(c))
            {
                return interactible;
            }
        }
        return null;
    }
}
