// Stand-in for BepInEx 5: the base class of a plug-in, a MonoBehaviour with its own config file and logger.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public abstract class BaseUnityPlugin : MonoBehaviour
{
    /// <summary>The file is BepInEx/config/&lt;GUID&gt;.cfg.</summary>
    public ConfigFile Config { get; }
    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }

    protected BaseUnityPlugin()
    {
        var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        if (metadata == null)
        {
            throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
        }
        Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) ? info : new PluginInfo { Metadata = metadata };
        Info.Instance = this;
        Logger = new ManualLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
    }
}
