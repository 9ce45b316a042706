// Stand-in for BepInEx 5: what the chainloader records about a loaded plug-in.
namespace BepInEx;

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }
    public string Location { get; internal set; }

    public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
}
