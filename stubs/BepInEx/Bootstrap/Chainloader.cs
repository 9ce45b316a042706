// Stand-in for BepInEx 5: the chainloader, which finds the plug-ins in an assembly and starts them.
using System;
using System.Collections.Generic;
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
            // A plug-in whose object was destroyed (an engine reset) counts as gone and loads again.
            if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo loaded) && loaded.Instance != null)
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
