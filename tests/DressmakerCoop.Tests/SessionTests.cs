using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DressmakerCoop;
using DressmakerCoop.Plugin;
using Steamworks;
using UnityEngine;
using Xunit;
using static PluginStage;

// The co-op plugin on the stand-in title screen, driven through its Co-op page and F8 panel.
[Collection("Engine")]
public sealed class SessionTests : IDisposable
{
    /// <summary>
    /// Set by Start, and read by the tests and by Dispose.
    /// </summary>
    CoopPlugin plugin;
    string root;
    int port;

    [Fact]
    public void DirectHostShowsItsKeyAndSeesTheGuestWhoUsesIt()
    {
        Start();
        Press("Co-op");
        Press("Host on LAN or VPN");
        // Waits until the host is running and its page shows the key it generated, which the guest
        // then uses.
        Until(() => plugin.Work.Connected && EnginePlayer.Describe().Contains("Key: " + plugin.DirectKey));
        Assert.Contains("127.0.0.1", EnginePlayer.Describe());
        using (var guest = new SessionClient("127.0.0.1", port, plugin.DirectKey, plugin.Fingerprint, "guest", null, "guest-resume"))
        {
            // The welcome state lists two players: the host and this guest.
            Assert.Equal(2, guest.Welcome.State.Players.Count);
            Until(() => plugin.Campaign.PlayerCount == 2 && EnginePlayer.Describe().Contains("is connected."));
        }
    }

    [Fact]
    public void JoiningWithAWrongKeyIsRefusedWithAMessage()
    {
        Start();
        using (var host = new SessionHost(IPAddress.Loopback, 0, "the-hosts-own-key-1234", plugin.Fingerprint, true))
        {
            Press("Co-op");
            Press("Join on LAN or VPN");
            // Field is retried until the join page has drawn field 1 and takes the host's address.
            Until(() => EnginePlayer.Field(1, "127.0.0.1:" + host.Port));
            EnginePlayer.Field(2, "not-the-hosts-key-5678");
            Press("Join");
            Until(() => plugin.Status.StartsWith("Cannot join the shared session: unauthorized", StringComparison.Ordinal));
            Assert.False(plugin.Work.Connected);
        }
    }

    // After a LAN session the Mode setting says Host; Host with Steam must still host through Steam.
    [Fact]
    public void HostWithSteamAfterALanSessionCarriesAFriendOverSteam()
    {
        Start(steam: true);
        Press("Co-op");
        Press("Host on LAN or VPN");
        Until(() => plugin.Work.Connected);
        Press("Stop hosting");
        Until(() => !plugin.SessionRunning);
        // Binding the same port shows the LAN listener let go of it before Steam hosting starts;
        // Start throws if the port is still held.
        var freed = new TcpListener(IPAddress.Loopback, port);
        freed.Start();
        freed.Stop();
        Press("Host with Steam");
        Until(() => plugin.Work.Connected && plugin.Steam.InLobby);

        // The friend's side as the Steam guest does it: a P2P connection to the lobby owner,
        // bridged to a local socket the session client connects to.
        CSteamID lobby = plugin.Steam.Lobby;
        var local = new TcpListener(IPAddress.Loopback, 0);
        local.Start();
        var identity = new SteamNetworkingIdentity();
        identity.SetSteamID(SteamMatchmaking.GetLobbyOwner(lobby));
        HSteamNetConnection connection = SteamNetworkingSockets.ConnectP2P(ref identity, 0, 0, null);
        int localPort = ((IPEndPoint)local.LocalEndpoint).Port;
        // The client runs on a task so its handshake can wait while this thread accepts its socket
        // and builds the bridge.
        Task<SessionClient> joining = Task.Run(() => new SessionClient("127.0.0.1", localPort,
            SteamMatchmaking.GetLobbyData(lobby, "key"), plugin.Fingerprint, "friend", null, "friend-resume"));
        using (var bridge = new LinkBridge(local.AcceptTcpClient(), new SteamMessageLink(connection)))
        {
            // Frames keep running while waiting, so the plugin's hosting side can answer through
            // Steam.
            Until(() => joining.IsCompleted);
            using (SessionClient friend = joining.Result)
            {
                Assert.Equal(2, friend.Welcome.State.Players.Count);
                Until(() => plugin.Campaign.PlayerCount == 2);
            }
        }
        local.Stop();
    }

    [Fact]
    public void F8SettingsRefuseABadPortAndAShortKeyThenGenerateAndSaveAndConnect()
    {
        Start();
        EnginePlayer.Key("F8");
        EnginePlayer.Frame();
        Tap("Set up co-op");
        Tap("Host");
        // 70000 is past the highest port, so the panel shows the range message.
        Settle(2, "70000");
        Assert.Contains("Enter a port from 1 to 65535.", EnginePlayer.Describe());
        Settle(2, port.ToString());
        // With a valid port in place, a 9-character key is still refused and no session starts.
        Settle(3, "short-key");
        Assert.Contains("The session key needs at least 16 characters", EnginePlayer.Describe());
        Assert.False(plugin.SessionRunning);
        Tap("Generate");
        // A click without a frame; the Until below runs the frames that connect.
        EnginePlayer.Click("Save and connect");
        Until(() => plugin.Work.Connected);
        // The generated key has 24 characters.
        Assert.Equal(24, plugin.DirectKey.Length);
    }

    // Clicks a button of the Co-op page once the page, redrawn twice a second, shows it.
    void Press(string label) => Until(() => EnginePlayer.Click(label));

    /// <summary>
    /// Adds the plugin's status to the timeout message.
    /// </summary>
    void Until(Func<bool> done) => PluginStage.Until(done, detail: () => "; status: " + plugin.Status);

    // Types into a field of the settings panel, then presses Save and connect.
    static void Settle(int field, string text)
    {
        // A frame runs after typing and again after the click, so the assertions that follow read
        // the redrawn panel.
        EnginePlayer.Field(field, text);
        EnginePlayer.Frame();
        Tap("Save and connect");
        EnginePlayer.Frame();
    }

    // As the Launcher does it, with a free loopback port saved in the plugin's settings.
    void Start(bool steam = false)
    {
        // The probe frees the system-chosen port at once so the plugin can bind it from its
        // settings.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        root = Prepare("coop-session", "BindAddress = 127.0.0.1\nPort = " + port + "\n");
        // A Steam directory under the root is set only for Steam tests; null removes the variable.
        Environment.SetEnvironmentVariable("DRESSMAKER_STEAM_DIR", steam ? Path.Combine(root, "steam") : null);
        // Removes any SteamManager left by an earlier test before the plugin launches.
        DestroySteamManager();
        plugin = Launch("TitleScreen");
        EnginePlayer.Frame();
    }

    static void DestroySteamManager()
    {
        // Finds a SteamManager anywhere in the loaded scenes and destroys its whole object.
        SteamManager steam = UnityEngine.Object.FindObjectOfType<SteamManager>();
        if (steam != null) UnityEngine.Object.DestroyImmediate(steam.gameObject);
    }

    public void Dispose()
    {
        CoopScreen.CloseForProbe();
        if (plugin != null) UnityEngine.Object.DestroyImmediate(plugin.gameObject);
        DestroySteamManager();
        // The plugin is already destroyed, so Close gets null and only loads the Empty scene and
        // deletes the root.
        Close(null, root);
        Environment.SetEnvironmentVariable("DRESSMAKER_STEAM_DIR", null);
    }
}
