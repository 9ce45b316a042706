// Stand-in for BepInEx 5: the folders BepInEx uses, here under ./BepInEx in the working folder.
using System.IO;

namespace BepInEx;

public static class Paths
{
    /// <summary>./BepInEx under the current working folder, created when missing.</summary>
    public static string BepInExRootPath => Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx")).FullName;

    public static string ConfigPath => Directory.CreateDirectory(Path.Combine(BepInExRootPath, "config")).FullName;

    public static string PluginPath => Directory.CreateDirectory(Path.Combine(BepInExRootPath, "plugins")).FullName;
}
