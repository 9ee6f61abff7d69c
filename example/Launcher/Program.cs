using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Launcher;

// Hosts the two plugins as BepInEx's chainloader and the engine's player loop would:
// loads them in dependency order, loads the title screen, then runs frames and the
// commands read from standard input.
static class Program
{
    static readonly string[] PluginAssemblies = { "DressmakerCoop.Plugin", "DressmakerCourier" };
    static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
    static readonly List<GameObject> Holders = new List<GameObject>();
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Clock time in seconds before which no queued command is taken; the wait command sets it, and
    /// it is 0 until then.
    /// </summary>
    static double resumeAt;

    static int Main(string[] args)
    {
        string root = null;
        double seconds = 0;
        // The i + 1 < args.Length test keeps each flag paired with a value: a trailing flag
        // without one is ignored, and unknown arguments are skipped one at a time.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--root") root = args[++i];
            else if (args[i] == "--seconds") seconds = double.Parse(args[++i], CultureInfo.InvariantCulture);
        }
        if (root == null)
        {
            Console.Error.WriteLine("usage: Launcher --root DIR [--seconds N] [game arguments]");
            return 2;
        }
        root = Path.GetFullPath(root);
        // SetRoot creates the config and plugin folders and opens the log, so it must come before
        // any logging and before plugins bind their config files.
        Paths.SetRoot(root);
        EnginePlayer.DataRoot = Path.Combine(root, "PersistentData");
        Directory.CreateDirectory(EnginePlayer.DataRoot);
        EnginePlayer.SceneBuilder = StandInScenes.Build;
        StandInContent.Load();

        LoadPlugins();
        SceneManager.LoadScene("TitleScreen");
        EnginePlayer.Frame();
        EnginePlayer.Focus(true);

        var commands = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so it runs on a background thread that does not keep the
        // process alive, and the frame loop only polls the queue.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Enqueue(line);
        }) { IsBackground = true }.Start();

        // A seconds value of 0 or less runs until quit; frame counts frames since start, so frame
        // n is due at n/60 seconds.
        for (long frame = 1; seconds <= 0 || Clock.Elapsed.TotalSeconds < seconds; frame++)
        {
            // At most one command per frame, and none while a wait is pending; a quit leaves the
            // loop before the frame runs.
            if (Clock.Elapsed.TotalSeconds >= resumeAt && commands.TryDequeue(out string command) && Run(command.Trim())) break;
            EnginePlayer.Frame();
            // Sleep until this frame's slot: frame 30 is due at 0.5 s, so at 0.48 s elapsed it
            // sleeps 20 ms, while a late frame does not sleep and later frames catch up.
            TimeSpan idle = TimeSpan.FromSeconds(frame / 60.0) - Clock.Elapsed;
            if (idle > TimeSpan.Zero) Thread.Sleep(idle);
        }
        // Reverse order destroys each plugin before the plugins it depends on, since dependencies
        // were added to Holders first.
        for (int i = Holders.Count - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(Holders[i]);
        // Exit ends the process here, so the return below is not reached.
        Environment.Exit(0);
        return 0;
    }

    // The chainloader's part: plugin types found by their BepInPlugin attribute, ordered so
    // each comes after the plugins it depends on (hard or soft), one GameObject each.
    static void LoadPlugins()
    {
        // Plugin GUID to type; a later type with the same GUID replaces the earlier one.
        var found = new Dictionary<string, Type>();
        foreach (string name in PluginAssemblies)
            foreach (Type type in Assembly.Load(name).GetTypes())
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                // Both the attribute and a BaseUnityPlugin base are needed; other types are
                // skipped.
                if (metadata != null && typeof(BaseUnityPlugin).IsAssignableFrom(type)) found[metadata.GUID] = type;
            }

        var ordered = new List<string>();
        // Depth-first: a GUID is appended only after its dependencies that are present in found,
        // so dependencies come first; absent ones are left to the hard-dependency check below.
        void Visit(string guid)
        {
            if (ordered.Contains(guid)) return;
            foreach (BepInDependency dependency in found[guid].GetCustomAttributes<BepInDependency>())
                if (found.ContainsKey(dependency.DependencyGUID)) Visit(dependency.DependencyGUID);
            ordered.Add(guid);
        }
        // Ordinal GUID order keeps the load order the same on every run among plugins that no
        // dependency ties together.
        foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

        foreach (string guid in ordered)
        {
            Type type = found[guid];
            // Soft dependencies never block loading; a hard one blocks when it is not registered
            // yet, which covers both a plugin that is absent and one skipped earlier for its own
            // missing dependency.
            BepInDependency missing = type.GetCustomAttributes<BepInDependency>().FirstOrDefault(d =>
                (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID));
            if (missing != null)
            {
                Log.LogError("Could not load [" + guid + "]: it needs " + missing.DependencyGUID);
                continue;
            }
            var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>(), Location = type.Assembly.Location };
            Log.LogInfo("Loading [" + info.Metadata.Name + " " + info.Metadata.Version + "]");
            // Registered before AddComponent, so the BaseUnityPlugin constructor finds this
            // PluginInfo instead of making its own.
            Chainloader.PluginInfos[guid] = info;
            var holder = new GameObject(guid);
            // The holder survives scene loads, including the TitleScreen load that follows.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            Holders.Add(holder);
            info.Instance = (BaseUnityPlugin)holder.AddComponent(type);
        }
    }

    // One command line; true for quit.
    static bool Run(string command)
    {
        if (command.Length == 0) return false;
        // A limit of 2 keeps everything after the first space in rest, spaces included: "field 3
        // two words" gives "field" and "3 two words".
        string[] words = command.Split(' ', 2);
        string rest = words.Length > 1 ? words[1] : "";
        try
        {
            switch (words[0])
            {
                case "click": EnginePlayer.Click(rest); break;
                case "field":
                    string[] parts = rest.Split(' ', 2);
                    // The first word is the field's int index; the text after it may be empty.
                    EnginePlayer.Field(int.Parse(parts[0], CultureInfo.InvariantCulture), parts.Length > 1 ? parts[1] : "");
                    break;
                case "key": EnginePlayer.Key(rest); break;
                case "show": Console.WriteLine(EnginePlayer.Describe()); break;
                // "wait N" stops command intake for N seconds from now while frames keep running.
                case "wait": resumeAt = Clock.Elapsed.TotalSeconds + double.Parse(rest, CultureInfo.InvariantCulture); break;
                case "quit": return true;
                default: Console.Error.WriteLine("unknown command: " + command); break;
            }
        }
        catch (FormatException) { Console.Error.WriteLine("bad number in: " + command); }
        return false;
    }
}
