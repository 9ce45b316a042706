using System;
using System.Collections.Generic;
using System.Linq;
using LostCity.Core;
using LostCity.Gen;
using Photon.Pun;
using UnityEngine;

namespace LostCity.Game;

public static class Loot
{
    // One scene view ID per piece of luggage, counted up from here.
    public const int FirstViewId = 9100;

    public static int Build(CityLayout layout, GameObject vanillaParent, Transform root, ulong seed, List<string> report)
    {
        // Walker loot and rare caches are the game's own luggage, found by name under the vanilla slot.
        var templates = new List<GameObject>();
        foreach (var name in TemplateNames) { var template = Find(vanillaParent.transform, name); if (template != null) templates.Add(template); }
        var rareTemplates = new List<GameObject>();
        var mountSearch = vanillaParent.transform.root;   // rare luggage may sit elsewhere in the scene
        foreach (var name in RareNames)
        {
            var template = Find(vanillaParent.transform, name) ?? Find(mountSearch, name);
            if (template != null) rareTemplates.Add(template);
        }
        report.Add("loot templates: " + string.Join(", ", templates.ConvertAll(t => t.name)) +
            "; rare: " + (rareTemplates.Count > 0 ? string.Join(", ", rareTemplates.ConvertAll(t => t.name)) : "none"));
        if (templates.Count == 0) { report.Add("loot: no luggage template in the vanilla slot"); return 0; }

        var holder = new GameObject("Loot");
        holder.transform.SetParent(root, false);
        var rng = Rng.For(seed, "loot", 0);
        var viewId = FirstViewId;
        var legendaryNames = new List<string>();
        // One grounder sets all loot down onto the surface below it.
        var grounder = holder.AddComponent<LootGrounder>();
        foreach (var decor in layout.Decor)
        {
            if (!decor.Loot) continue;
            var template = decor.Rare && rareTemplates.Count > 0 ? rareTemplates[rng.Range(0, rareTemplates.Count)]
                                                                 : templates[rng.Range(0, templates.Count)];
            if (decor.Legendary) template = Legendary(rareTemplates) ?? template;
            var pile = UnityEngine.Object.Instantiate(template, holder.transform, false);
            pile.name = $"{template.name}_{viewId}";
            if (decor.Legendary) legendaryNames.Add($"{pile.name} at {decor.Position}");
            pile.transform.localPosition = decor.Position + Vector3.up * 0.05f;
            pile.transform.localRotation = Quaternion.Euler(0, rng.Range(0f, 360f), 0);
            pile.transform.localScale = template.transform.lossyScale;

            // Inert: drop every behaviour except the photon view, the luggage and the allow-listed scripts.
            foreach (var comp in pile.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (comp == null || comp is PhotonView || comp is Luggage || KeepScripts.Contains(comp.GetType().Name)) continue;
                try { UnityEngine.Object.DestroyImmediate(comp); }
                catch (Exception e) { Plugin.Log.LogDebug($"loot strip {comp.GetType().Name}: {e.Message}"); }
            }
            // The first view gets the next scene view ID, the others none.
            var views = pile.GetComponentsInChildren<PhotonView>(true);
            for (int i = 0; i < views.Length; i++) views[i].sceneViewId = i == 0 ? viewId : 0;
            grounder.Items.Add(pile.transform);
            viewId++;
        }
        report.Add($"loot: {viewId - FirstViewId} luggage (view IDs {FirstViewId}..{viewId - 1})" +
            (legendaryNames.Count > 0 ? "; legendary: " + string.Join(", ", legendaryNames) : ""));
        return viewId - FirstViewId;
    }

    // Sets each item down onto the nearest surface below it within reach; items with nothing
    // under them are removed.
    public sealed class LootGrounder : MonoBehaviour
    {
        public readonly List<Transform> Items = new List<Transform>();

        private void Start()
        {
            Physics.SyncTransforms();
            var mask = LayerMask.GetMask("Map", "Terrain", "Default");
            var up = transform.up;
            int fell = 0, buried = 0;
            var hits = new RaycastHit[16];
            foreach (var item in Items)
            {
                if (item == null) continue;
                var pos = item.position;
                float below = float.MaxValue;
                int n = Physics.RaycastNonAlloc(pos + up * 1f, -up, hits, 9f, mask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    if (hits[i].collider.transform.IsChildOf(item)) continue;
                    if (hits[i].collider.GetComponentInParent<Character>() != null) continue;
                    if (hits[i].distance < 0.85f) continue;
                    below = Mathf.Min(below, hits[i].distance);
                }
                if (below == float.MaxValue) { Destroy(item.gameObject); buried++; continue; }
                var drop = below - 1f;
                if (drop > 0.1f) { item.position -= up * (drop - 0.02f); fell++; }
            }
            if (fell + buried > 0)
                Plugin.Log.LogInfo($"Loot grounded: {fell} suitcases set down onto the surface, {buried} removed (nothing under them).");
        }
    }

    private static GameObject Legendary(List<GameObject> rare)
    {
        foreach (var prefix in new[] { "LuggageAncient", "LuggageEpic" })
            foreach (var template in rare)
                if (template.name == prefix || template.name.StartsWith(prefix + " (", StringComparison.Ordinal)) return template;
        return rare.Count > 0 ? rare[0] : null;
    }

    // Scripts kept on an otherwise inert suitcase.
    private static readonly HashSet<string> KeepScripts = new HashSet<string>() { "SFX_PlayOneShot" };

    private static readonly string[] TemplateNames = { "LuggageSmall", "LuggageBig" };
    private static readonly string[] RareNames = { "LuggageEpic", "LuggageAncient" };

    // A suitcase of the city that stands on a decor spot the plan marks legendary. The grounder
    // only moves luggage straight down, so the spot is matched across the ground.
    public static bool IsLegendary(Luggage luggage)
    {
        var city = CityRuntime.Current;
        if (luggage == null || city == null || city.Layout == null) return false;
        var at = city.ToLocal(luggage.transform.position);
        foreach (var decor in city.Layout.Decor)
        {
            if (decor.Legendary && new Vector2(decor.Position.x - at.x, decor.Position.z - at.z).sqrMagnitude < 0.25f) return true;
        }
        return false;
    }

    // First luggage under root with the name, or a numbered copy of it.
    private static GameObject Find(Transform root, string name)
    {
        foreach (var luggage in root.GetComponentsInChildren<Luggage>(true))
        {
            if (luggage.name == name || luggage.name.StartsWith(name + " (", StringComparison.Ordinal)) return luggage.gameObject;
        }
        return null;
    }
}
