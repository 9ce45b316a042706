// Stand-in for BepInEx 5: the chainloader, which finds the plug-ins in an assembly and starts them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static readonly ManualLogSource Log = new("BepInEx");
    private static GameObject _manager;

    /// <summary>Every loaded plug-in by GUID.</summary>
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

    /// <summary>
    /// The stand-in's own entry point (the host and tests call it): every [BepInPlugin] class in the
    /// assembly is recorded and added as a component to the manager object, which survives scene loads.
    /// </summary>
    public static void Load(Assembly assembly)
    {
        if (_manager == null)
        {
            _manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(_manager);
        }
        // A plug-in whose object was destroyed (an engine reset) is gone and no longer listed.
        foreach (var gone in PluginInfos.Where(p => p.Value.Instance == null).Select(p => p.Key).ToList())
        {
            PluginInfos.Remove(gone);
        }
        foreach (Type type in assembly.GetTypes())
        {
            if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
            {
                continue;
            }
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            if (metadata == null)
            {
                continue;
            }
            if (PluginInfos.ContainsKey(metadata.GUID))
            {
                Log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}]: a plug-in with GUID {metadata.GUID} is already loaded.");
                continue;
            }
            var info = new PluginInfo { Metadata = metadata, Location = assembly.Location };
            PluginInfos[metadata.GUID] = info;
            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            try
            {
                info.Instance = (BaseUnityPlugin)_manager.AddComponent(type);
            }
            catch (Exception e)
            {
                PluginInfos.Remove(metadata.GUID);
                Log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {e}");
            }
        }
    }
}
