// Stands in for the game's Steam glue (Assembly-CSharp): the SteamManager behaviour and achievement evaluation.
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine;

/// <summary>
/// One SteamManager survives scene loads, starts Steam in Awake, runs its callbacks each Update,
/// and shuts Steam down on quit or destroy.
/// </summary>
public class SteamManager : MonoBehaviour
{
    static SteamManager instance;
    bool initialized;

    public static bool Initialized => instance != null && instance.initialized;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (instance != null)
        {
            Destroy(gameObject);
            return;
        }
        instance = this;
        DontDestroyOnLoad(gameObject);
        initialized = SteamAPI.Init();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (initialized)
        {
            SteamAPI.RunCallbacks();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnApplicationQuit()
    {
        Shutdown();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            Shutdown();
            instance = null;
        }
    }

    void Shutdown()
    {
        if (initialized)
        {
            initialized = false;
            SteamAPI.Shutdown();
        }
    }
}

public static class SteamAchievements
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EvaluateAll()
    {
    }
}
