// Stands in for Steam (Steamworks.NET): start-up, callbacks and call results, and the folder two processes share.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
namespace Steamworks;

/// <summary>
/// Steam is "running" when DRESSMAKER_STEAM_DIR names a folder; every process using the same folder is a friend of
/// every other. DRESSMAKER_STEAM_ID and DRESSMAKER_STEAM_NAME give this process's Steam id and persona name.
/// DRESSMAKER_STEAM_JOIN (a friend's Steam id) plays the user choosing Join Game on that friend once they show a
/// "connect" rich presence.
/// </summary>
public static class SteamAPI
{
    private static long nextPoll;
    private static string joined;

    public static bool Init()
    {
        string dir = Environment.GetEnvironmentVariable("DRESSMAKER_STEAM_DIR");
        if (string.IsNullOrEmpty(dir)) return false;
        if (SteamHub.Running) return true;
        SteamHub.Dir = Path.GetFullPath(dir);
        SteamHub.Me = ulong.TryParse(Environment.GetEnvironmentVariable("DRESSMAKER_STEAM_ID"), out ulong id) ? id : 76561197960265728UL + (ulong)Environment.ProcessId;
        SteamHub.Name = Environment.GetEnvironmentVariable("DRESSMAKER_STEAM_NAME") ?? Environment.UserName;
        // A fresh client is in no lobby, shows no rich presence and has no invites waiting.
        foreach (string lobby in SteamHub.Entries("lobbies", true)) SteamHub.Delete(Path.Combine(lobby, SteamHub.Me + ".member"));
        foreach (string invite in SteamHub.Entries(Path.Combine("invites", SteamHub.Me.ToString()), false)) SteamHub.Delete(invite);
        SteamHub.Delete(SteamHub.PathOf("presence", SteamHub.Me.ToString()));
        SteamHub.Write(SteamHub.PathOf("users", SteamHub.Me.ToString()), Environment.ProcessId + "\n" + SteamHub.Name);
        SteamHub.Running = true;
        return true;
    }

    public static void Shutdown()
    {
        if (!SteamHub.Running) return;
        SteamHub.Delete(SteamHub.PathOf("presence", SteamHub.Me.ToString()));
        SteamHub.Write(SteamHub.PathOf("users", SteamHub.Me.ToString()), "0\n" + SteamHub.Name);
        SteamHub.Running = false;
    }

    public static void RunCallbacks()
    {
        if (!SteamHub.Running) return;
        if (Environment.TickCount64 >= nextPoll)
        {
            nextPoll = Environment.TickCount64 + 200;
            Poll();
        }
        foreach (Action dispatch in SteamHub.TakePending()) dispatch();
    }

    /// <summary>Invites and Join Game wait until the game listens for them, as a player would.</summary>
    private static void Poll()
    {
        if (Callback<GameLobbyJoinRequested_t>.Listening)
        {
            foreach (string invite in SteamHub.Entries(Path.Combine("invites", SteamHub.Me.ToString()), false))
            {
                if (!ulong.TryParse(Path.GetFileName(invite), out ulong lobby)) continue;
                string from = SteamHub.Read(invite);
                SteamHub.Delete(invite);
                if (ulong.TryParse(from, out ulong friend))
                    Callback<GameLobbyJoinRequested_t>.Post(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(lobby), m_steamIDFriend = new CSteamID(friend) });
            }
        }
        if (Callback<GameRichPresenceJoinRequested_t>.Listening && ulong.TryParse(Environment.GetEnvironmentVariable("DRESSMAKER_STEAM_JOIN"), out ulong host))
        {
            SteamHub.ReadMap(SteamHub.PathOf("presence", host.ToString())).TryGetValue("connect", out string connect);
            if (!string.IsNullOrEmpty(connect) && connect != joined)
            {
                joined = connect;
                Callback<GameRichPresenceJoinRequested_t>.Post(new GameRichPresenceJoinRequested_t { m_steamIDFriend = new CSteamID(host), m_rgchConnect = connect });
            }
        }
    }
}

public sealed class Callback<T>
{
    public delegate void DispatchDelegate(T param);

    private static readonly List<Callback<T>> live = new();
    private readonly DispatchDelegate func;

    private Callback(DispatchDelegate func)
    {
        this.func = func;
    }

    public static Callback<T> Create(DispatchDelegate func)
    {
        var callback = new Callback<T>(func);
        lock (live) live.Add(callback);
        return callback;
    }

    internal static bool Listening
    {
        get { lock (live) return live.Count > 0; }
    }

    internal static void Post(T param)
    {
        SteamHub.Post(() =>
        {
            Callback<T>[] now;
            lock (live) now = live.ToArray();
            foreach (Callback<T> callback in now) callback.func(param);
        });
    }
}

public sealed class CallResult<T>
{
    public delegate void APIDispatchDelegate(T param, bool bIOFailure);

    private static readonly Dictionary<ulong, CallResult<T>> waiting = new();
    private APIDispatchDelegate func;
    private ulong call;

    private CallResult(APIDispatchDelegate func)
    {
        this.func = func;
    }

    public static CallResult<T> Create(APIDispatchDelegate func = null) => new(func);

    public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
    {
        if (func != null) this.func = func;
        lock (waiting)
        {
            if (call != 0) waiting.Remove(call);
            call = hAPICall.m_SteamAPICall;
            waiting[call] = this;
        }
    }

    /// <summary>The call is done at once; its result is handed over by the next RunCallbacks.</summary>
    internal static SteamAPICall_t Post(T result)
    {
        ulong id = SteamHub.NewCall();
        SteamHub.Post(() =>
        {
            CallResult<T> target;
            lock (waiting)
            {
                if (!waiting.Remove(id, out target)) return;
                target.call = 0;
            }
            target.func?.Invoke(result, false);
        });
        return new SteamAPICall_t(id);
    }
}

/// <summary>
/// The shared folder: users/ID (pid, then name; pid 0 once shut down), presence/ID (rich presence),
/// lobbies/LOBBY/ (owner: "owner max", data: lobby data, ID.member: members), invites/ID/LOBBY (from whom),
/// listen/ID-VPORT (the loopback TCP port of a P2P listen socket).
/// </summary>
internal static class SteamHub
{
    public static volatile bool Running;
    public static string Dir;
    public static ulong Me;
    public static string Name;
    private static readonly object gate = new();
    private static List<Action> pending = new();
    private static ulong lastCall;

    public static void Check()
    {
        if (!Running) throw new InvalidOperationException("Steam is not running (DRESSMAKER_STEAM_DIR is not set or SteamAPI.Init was not called).");
    }

    public static void Post(Action dispatch)
    {
        lock (gate) pending.Add(dispatch);
    }

    public static List<Action> TakePending()
    {
        lock (gate)
        {
            List<Action> now = pending;
            pending = new List<Action>();
            return now;
        }
    }

    public static ulong NewCall()
    {
        lock (gate) return ++lastCall;
    }

    public static string PathOf(params string[] parts) => Path.Combine(Dir, Path.Combine(parts));

    public static string[] Entries(string folder, bool directories)
    {
        try { return directories ? Directory.GetDirectories(PathOf(folder)) : Directory.GetFiles(PathOf(folder)); }
        catch (DirectoryNotFoundException) { return Array.Empty<string>(); }
    }

    public static string Read(string path)
    {
        try { return File.ReadAllText(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>Written aside and renamed, so the other process never reads half a file.</summary>
    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string aside = path + "." + Path.GetRandomFileName();
        File.WriteAllText(aside, text);
        File.Move(aside, path, true);
    }

    public static void Delete(string path)
    {
        try { File.Delete(path); }
        catch (DirectoryNotFoundException) { }
    }

    public static Dictionary<string, string> ReadMap(string path)
    {
        string text = Read(path);
        return text == null ? new Dictionary<string, string>() : JsonSerializer.Deserialize<Dictionary<string, string>>(text);
    }

    public static void WriteMap(string path, Dictionary<string, string> map) => Write(path, JsonSerializer.Serialize(map));

    /// <summary>The persona name of a user registered in the folder, or null.</summary>
    public static string NameOf(ulong user)
    {
        string text = Read(PathOf("users", user.ToString()));
        return text?.Substring(text.IndexOf('\n') + 1);
    }

    /// <summary>A friend is in game while the process that registered them runs.</summary>
    public static bool Playing(ulong user)
    {
        string text = Read(PathOf("users", user.ToString()));
        if (user == Me || text == null || !int.TryParse(text.Substring(0, text.IndexOf('\n')), out int pid) || pid == 0) return false;
        try
        {
            using Process process = Process.GetProcessById(pid);
            return true;
        }
        catch (ArgumentException) { return false; }
    }
}
