// Stand-in for BepInEx 5's Paths, rooted where the host says (SetRoot is the stand-in's own).
using System.IO;
using BepInEx.Logging;

namespace BepInEx;

public static class Paths
{
    public static string GameRootPath { get; private set; }
    public static string BepInExRootPath { get; private set; }
    public static string ConfigPath { get; private set; }
    public static string PluginPath { get; private set; }

    public static void SetRoot(string root)
    {
        GameRootPath = root;
        BepInExRootPath = Path.Combine(root, "BepInEx");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
        Directory.CreateDirectory(ConfigPath);
        Directory.CreateDirectory(PluginPath);
        LogOutput.Open(Path.Combine(BepInExRootPath, "LogOutput.log"));
    }
}
