// Stand-in for BepInEx 5's ManualLogSource: a named source writing to the log output.
namespace BepInEx.Logging;

public class ManualLogSource
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void LogInfo(object data) { LogOutput.Write("Info", SourceName, data); }
    public void LogWarning(object data) { LogOutput.Write("Warning", SourceName, data); }
    public void LogError(object data) { LogOutput.Write("Error", SourceName, data); }
}
