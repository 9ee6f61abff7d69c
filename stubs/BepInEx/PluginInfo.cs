// Stand-in for BepInEx 5's PluginInfo: one loaded plugin.
namespace BepInEx;

public class PluginInfo
{
    public BepInPlugin Metadata { get; set; }
    public BaseUnityPlugin Instance { get; set; }
    public string Location { get; set; }
}
