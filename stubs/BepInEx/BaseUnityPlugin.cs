// Stand-in for BepInEx 5's BaseUnityPlugin: the plugin's logger, its config file and its loader record.
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        // Without BepInPlugin this throws NullReferenceException; BepInEx 5 throws
        // InvalidOperationException.
        BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
        Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info)
            ? info
            : new PluginInfo { Metadata = metadata, Instance = this };
        Logger = new ManualLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
    }

    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
