using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using DressmakerCoop.Plugin;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The stand-ins set up and driven as the Launcher does, for the plugin-level tests.
static class PluginStage
{
    // A fresh root for BepInEx and the persistent data, with the co-op plugin's session settings
    // if given, and the stand-in scenes; returns the root.
    public static string Prepare(string name, string session = null)
    {
        string root = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
        Paths.SetRoot(root);
        if (session != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, "local.dressmaker.coop.cfg"), "[Session]\n" + session);
        EnginePlayer.DataRoot = Directory.CreateDirectory(Path.Combine(root, "PersistentData")).FullName;
        EnginePlayer.SceneBuilder = StandInScenes.Build;
        return root;
    }

    // The co-op plugin on its own object kept across scenes, then the scene loaded and one frame.
    public static CoopPlugin Launch(string scene)
    {
        var holder = new GameObject("local.dressmaker.coop");
        UnityEngine.Object.DontDestroyOnLoad(holder);
        CoopPlugin plugin = holder.AddComponent<CoopPlugin>();
        SceneManager.LoadScene(scene);
        EnginePlayer.Frame();
        return plugin;
    }

    // Runs frames until done; after the given seconds fails with the detail and what the screen shows.
    public static void Until(Func<bool> done, double seconds = 30, Func<string> detail = null, Action each = null)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds >= seconds) Assert.Fail("timed out" + detail?.Invoke() + "; the screen shows:\n" + EnginePlayer.Describe());
            each?.Invoke();
            Thread.Sleep(15);
            EnginePlayer.Frame();
        }
    }

    // Clicks a button once a page, redrawn now and then, shows it.
    public static void Press(string label) => Until(() => EnginePlayer.Click(label));

    // Clicks a button shown now, then runs a frame.
    public static void Tap(string label)
    {
        EnginePlayer.Click(label);
        EnginePlayer.Frame();
    }

    // Destroys the plugin's object, loads an empty scene, runs a frame and deletes the root.
    public static void Close(Component plugin, string root = null)
    {
        if (plugin != null) UnityEngine.Object.DestroyImmediate(plugin.gameObject);
        SceneManager.LoadScene("Empty");
        EnginePlayer.Frame();
        if (root != null) try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
