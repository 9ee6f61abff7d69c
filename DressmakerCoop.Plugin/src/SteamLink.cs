/*
 * Carries the co-op session's TCP traffic over Steam networking. As host, it opens a P2P listen
 * socket and a friends-only lobby of two, tagged with a marker, build and key. When a peer
 * connects, it pairs that Steam connection through a LinkBridge with a TCP client to the local
 * session port. As guest, it joins a lobby, checks the marker and build, and opens a loopback TCP
 * listener for the plugin. Each client that listener accepts is bridged to a P2P connection to the
 * lobby owner. The bridges dictionary is shared by Steam callbacks, the guest accept thread and
 * bridge Closed handlers, so it is guarded by gate. Tick must be called repeatedly to register
 * callbacks and expire searches.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Steamworks;
using UnityEngine;
namespace DressmakerCoop.Plugin;

/// <summary>
/// Holds one session at a time: Host and Join both call Leave first, so earlier bridges, listeners,
/// the listen socket and lobby membership are torn down before a new one starts.
/// </summary>
internal sealed class SteamLink
{
    /// <summary>
    /// Lobby data key whose value "1" marks a lobby as a co-op session; OnLobbyEntered and
    /// OnLobbyData reject lobbies without it.
    /// </summary>
    private const string LobbyMarker = "dmcoop";
    /// <summary>
    /// Connect strings are this token, one space, then the lobby ID in decimal, e.g.
    /// "+connect_lobby 42".
    /// </summary>
    private const string ConnectPrefix = "+connect_lobby";

    private readonly CoopPlugin plugin;
    private bool started;
    /// <summary>
    /// These callback and call-result objects are stored in fields so the registrations remain
    /// referenced after Tick, Host or Join returns.
    /// </summary>
    private Callback<GameLobbyJoinRequested_t> lobbyJoinRequested;
    private Callback<GameRichPresenceJoinRequested_t> presenceJoinRequested;
    private Callback<SteamNetConnectionStatusChangedCallback_t> connectionChanged;
    private Callback<LobbyDataUpdate_t> lobbyDataUpdated;
    private CallResult<LobbyCreated_t> lobbyCreated;
    private CallResult<LobbyEnter_t> lobbyEntered;

    /// <summary>
    /// Invalid means there is no listen socket; Leave closes it and resets the field to Invalid.
    /// </summary>
    private HSteamListenSocket listen = HSteamListenSocket.Invalid;
    /// <summary>
    /// Guest-side loopback listener that the plugin's client connects to; Leave stops it.
    /// </summary>
    private TcpListener guestLocal;
    /// <summary>
    /// Live bridges keyed by their Steam connection; every access takes gate because it is touched
    /// from several threads.
    /// </summary>
    private readonly Dictionary<HSteamNetConnection, LinkBridge> bridges = new();
    private readonly object gate = new();
    private string build;
    private string campaign;
    /// <summary>
    /// Queried when a host-side connection reaches Connected, so it yields the local session's port
    /// at that moment rather than at Host time.
    /// </summary>
    private Func<int> sessionPort;

    /// <summary>
    /// Pending-search state for FindHostedCampaign; a non-null searchDone means a search is open,
    /// and exactly one of OnLobbyData or Tick's timeout ends it.
    /// </summary>
    private CSteamID searchFriend = CSteamID.Nil;
    private CSteamID searchLobby = CSteamID.Nil;
    private string searchCampaign;
    private float searchUntil;
    private Action<CSteamID> searchDone;

    public bool Hosting;
    public string Key;
    public CSteamID Lobby = CSteamID.Nil;
    public CSteamID Owner = CSteamID.Nil;
    public string Error;
    public string PartnerName;
    /// <summary>
    /// Written as "steam:" plus the remote decimal ID, the same format FindHostedCampaign parses
    /// back.
    /// </summary>
    public volatile string PartnerId;
    /// <summary>
    /// Invite held while the plugin is busy; this class only sets it, so clearing it is up to the
    /// caller.
    /// </summary>
    public CSteamID PendingLobby = CSteamID.Nil;

    public SteamLink(CoopPlugin plugin)
    {
        this.plugin = plugin;
    }

    /// <summary>
    /// Any exception while checking Steam's initialization is treated as not ready.
    /// </summary>
    public static bool Ready
    {
        get
        {
            try { return SteamManager.Initialized; }
            catch (Exception) { return false; }
        }
    }

    public bool InLobby => Lobby != CSteamID.Nil;

    public string Persona
    {
        get
        {
            try { return SteamFriends.GetPersonaName(); }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// The one-time setup runs on the first call after Steam is ready; the search timeout check
    /// runs on every call.
    /// </summary>
    public void Tick()
    {
        if (!started && Ready)
        {
            started = true;
            lobbyJoinRequested = Callback<GameLobbyJoinRequested_t>.Create(r => Join(r.m_steamIDLobby));
            presenceJoinRequested = Callback<GameRichPresenceJoinRequested_t>.Create(r => JoinFromConnectString(r.m_rgchConnect));
            connectionChanged = Callback<SteamNetConnectionStatusChangedCallback_t>.Create(OnConnectionChanged);
            lobbyDataUpdated = Callback<LobbyDataUpdate_t>.Create(OnLobbyData);
            SteamNetworkingUtils.InitRelayNetworkAccess();
            // A connect command passed at launch also counts.
            string[] args = Environment.GetCommandLineArgs();
            // Stopping at i + 1 < args.Length ensures the lobby ID follows the token, e.g. args
            // "+connect_lobby", "42" gives JoinFromConnectString("+connect_lobby 42").
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == ConnectPrefix) JoinFromConnectString(ConnectPrefix + " " + args[i + 1]);
            }
        }

        if (searchDone != null && Time.realtimeSinceStartup > searchUntil)
        {
            // searchDone is cleared before the callback runs, so a callback that starts a new
            // search keeps it and the old callback cannot fire twice.
            Action<CSteamID> done = searchDone;
            searchDone = null;
            done(CSteamID.Nil);
        }
    }

    /// <summary>
    /// Only input of exactly two space-separated parts, the prefix and a parseable ulong, leads to
    /// Join; null becomes empty and is ignored like any other malformed input.
    /// </summary>
    private void JoinFromConnectString(string connect)
    {
        string[] parts = (connect ?? "").Split(' ');
        if (parts.Length == 2 && parts[0] == ConnectPrefix && ulong.TryParse(parts[1], out ulong raw))
            Join(new CSteamID(raw));
    }

    public void Host(string key, string build, Func<int> sessionPort)
    {
        Leave();
        Key = key;
        this.build = build;
        this.sessionPort = sessionPort;
        Hosting = true;
        Error = null;
        // The listen socket uses virtual port 0, the same port AcceptGuest dials with ConnectP2P.
        listen = SteamNetworkingSockets.CreateListenSocketP2P(0, 0, null);
        lobbyCreated = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
        // The lobby allows 2 members; the result arrives later through OnLobbyCreated.
        lobbyCreated.Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 2));
    }

    private void OnLobbyCreated(LobbyCreated_t result, bool failure)
    {
        // On failure only Error is set; Lobby stays Nil, so InLobby is false and Invite does
        // nothing.
        if (failure || result.m_eResult != EResult.k_EResultOK)
        {
            Error = "Steam could not create a lobby (" + result.m_eResult + ")";
            return;
        }
        Lobby = new CSteamID(result.m_ulSteamIDLobby);
        Owner = SteamUser.GetSteamID();
        SteamMatchmaking.SetLobbyData(Lobby, LobbyMarker, "1");
        SteamMatchmaking.SetLobbyData(Lobby, "build", build);
        SteamMatchmaking.SetLobbyData(Lobby, "key", Key);
        // The campaign is only written here if SetCampaign ran before the lobby existed; later
        // changes are written by SetCampaign itself.
        if (campaign != null) SteamMatchmaking.SetLobbyData(Lobby, "campaign", campaign);
        // A friend's Join Game sends this connect string back through
        // GameRichPresenceJoinRequested, which JoinFromConnectString parses.
        SteamFriends.SetRichPresence("connect", ConnectPrefix + " " + Lobby.m_SteamID);
        SteamFriends.SetRichPresence("status", "Sewing together in Dressmaker Co-op");
        plugin.Notify("Your Steam lobby is open. Invite a friend from the Co-op screen, or they can choose Join Game on you in Steam.");
    }

    public void Invite()
    {
        if (InLobby) SteamFriends.ActivateGameOverlayInviteDialog(Lobby);
    }

    /// <summary>Record that the host has entered a campaign, so a friend's "Join Game" can tell lobbies belonging to
    /// different shops apart.</summary>
    public void SetCampaign(string id)
    {
        // Setting the same id again does nothing, and a null id is recorded but never written, so
        // the lobby keeps its previous campaign tag.
        if (campaign == id) return;
        campaign = id;
        if (Hosting && InLobby && id != null) SteamMatchmaking.SetLobbyData(Lobby, "campaign", id);
    }

    private void OnConnectionChanged(SteamNetConnectionStatusChangedCallback_t change)
    {
        HSteamNetConnection connection = change.m_hConn;
        ESteamNetworkingConnectionState state = change.m_info.m_eState;

        // Peers connecting to our own listen socket are accepted here; their Connected
        // notification arrives as a separate callback.
        if (Hosting && change.m_info.m_hListenSocket == listen
            && state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
        {
            SteamNetworkingSockets.AcceptConnection(connection);
            return;
        }
        if (Hosting && state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected
            && change.m_info.m_hListenSocket == listen)
        {
            lock (gate)
            {
                // The check keeps one bridge per connection if Connected is reported more than
                // once.
                if (!bridges.ContainsKey(connection))
                {
                    try
                    {
                        // If the local session is not listening, the constructor throws and the
                        // Steam connection is closed with "host unavailable" instead of being left
                        // half-open.
                        var bridge = new LinkBridge(new TcpClient("127.0.0.1", sessionPort()), new SteamMessageLink(connection));
                        // Removal also takes gate, because Closed may be raised on a different
                        // thread from this callback.
                        bridge.Closed += () => { lock (gate) bridges.Remove(connection); };
                        bridges[connection] = bridge;
                    }
                    catch (Exception e)
                    {
                        SteamNetworkingSockets.CloseConnection(connection, 0, "host unavailable", false);
                        Error = "Could not reach the local session: " + e.Message;
                        return;
                    }
                    // The partner's identity is only recorded once the bridge exists.
                    CSteamID remote = change.m_info.m_identityRemote.GetSteamID();
                    PartnerId = "steam:" + remote.m_SteamID;
                    PartnerName = SteamFriends.GetFriendPersonaName(remote);
                }
            }
            return;
        }
        if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer
            || state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally)
        {
            LinkBridge bridge;
            // The lookup runs under gate and Dispose runs after the lock is released; an unknown
            // connection is closed directly.
            lock (gate) bridges.TryGetValue(connection, out bridge);
            if (bridge != null) bridge.Dispose();
            else SteamNetworkingSockets.CloseConnection(connection, 0, "closed", false);
        }
    }

    public void Join(CSteamID lobby)
    {
        if (!Ready || lobby == CSteamID.Nil) return;
        // While busy the invite is parked in PendingLobby and the current lobby is left untouched.
        if (plugin.Busy)
        {
            // Keep the invite; the player has to leave the shop first - otherwise the accepted invite is
            // silently lost with no sign that anything happened.
            PendingLobby = lobby;
            plugin.Notify("Leave this shop first (pause menu, then return to title), then accept the invite again to join your friend.");
            return;
        }
        Leave();
        Error = null;
        lobbyEntered = CallResult<LobbyEnter_t>.Create(OnLobbyEntered);
        lobbyEntered.Set(SteamMatchmaking.JoinLobby(lobby));
    }

    private void OnLobbyEntered(LobbyEnter_t result, bool failure)
    {
        CSteamID lobby = new(result.m_ulSteamIDLobby);
        // Any enter response other than 1 counts as failure.
        if (failure || result.m_EChatRoomEnterResponse != 1)
        {
            Error = "Could not join your friend's lobby; ask them for a new invite";
            return;
        }
        if (SteamMatchmaking.GetLobbyData(lobby, LobbyMarker) != "1")
        {
            // On a marker or build mismatch the lobby is left at once, so Lobby stays Nil and no
            // bridge is created.
            SteamMatchmaking.LeaveLobby(lobby);
            Error = "That Steam lobby is not a Dressmaker Co-op session";
            return;
        }
        // The lobby's build must equal plugin.Fingerprint exactly; the host stored its own build
        // string in Host.
        if (SteamMatchmaking.GetLobbyData(lobby, "build") != plugin.Fingerprint)
        {
            SteamMatchmaking.LeaveLobby(lobby);
            Error = "Your friend has a different version of the game or of Dressmaker Co-op. Both players need the same versions.";
            return;
        }
        Lobby = lobby;
        Owner = SteamMatchmaking.GetLobbyOwner(lobby);
        Key = SteamMatchmaking.GetLobbyData(lobby, "key");
        Hosting = false;
        PartnerName = SteamFriends.GetFriendPersonaName(Owner);
        // The Unity client needs a plaintext TCP endpoint: bridge it to P2P over Steam.
        guestLocal = new TcpListener(IPAddress.Loopback, 0);
        guestLocal.Start();
        var listener = guestLocal;
        // Local copies let the thread keep its listener and owner even after Leave nulls
        // guestLocal or resets Owner.
        var owner = Owner;
        new Thread(() => AcceptGuest(listener, owner)) { IsBackground = true, Name = "DressmakerCoop.SteamGuest" }.Start();
        plugin.StartSteamGuest(((IPEndPoint)guestLocal.LocalEndpoint).Port, Key, PartnerName);
    }

    /// <summary>
    /// Each accepted local client gets its own P2P connection to the owner on virtual port 0. The
    /// loop only ends when the listener is stopped, for example by Leave, which surfaces as one of
    /// the two caught exceptions.
    /// </summary>
    private void AcceptGuest(TcpListener listener, CSteamID owner)
    {
        try
        {
            while (true)
            {
                TcpClient local = listener.AcceptTcpClient();
                SteamNetworkingIdentity identity = default;
                identity.SetSteamID(owner);
                HSteamNetConnection connection = SteamNetworkingSockets.ConnectP2P(ref identity, 0, 0, null);
                var bridge = new LinkBridge(local, new SteamMessageLink(connection));
                lock (gate) bridges[connection] = bridge;
                bridge.Closed += () => { lock (gate) bridges.Remove(connection); };
            }
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    // ---- Test harness (loopback socket addresses, never Steam servers) ----
    private static SteamNetworkingConfigValue_t[] TestConfig()
    {
        // The test listener and test connection both use this setting, which allows IP connections
        // without authentication so the harness can run between two local processes.
        var config = new SteamNetworkingConfigValue_t
        {
            m_eValue = ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_IP_AllowWithoutAuth,
            m_eDataType = ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32
        };
        config.m_val.m_int32 = 1;
        return new[] { config };
    }

    private static SteamNetworkingIPAddr Loopback(ushort port)
    {
        SteamNetworkingIPAddr address = default;
        address.Clear();
        address.SetIPv4(0x7F000001, port);
        return address;
    }

    /// <summary>
    /// Because listen is set here, OnConnectionChanged accepts and bridges these IP connections
    /// exactly as it does P2P ones.
    /// </summary>
    internal void ListenForTest(ushort port, Func<int> target)
    {
        Hosting = true;
        sessionPort = target;
        var address = Loopback(port);
        listen = SteamNetworkingSockets.CreateListenSocketIP(ref address, 1, TestConfig());
    }

    /// <summary>
    /// Returns the local TCP port at once. A background thread bridges only the first client to
    /// connect there to the test listener, and any exception quietly ends that thread.
    /// </summary>
    internal int ConnectForTest(ushort port)
    {
        guestLocal = new TcpListener(IPAddress.Loopback, 0);
        guestLocal.Start();
        var listener = guestLocal;
        new Thread(() =>
        {
            try
            {
                TcpClient local = listener.AcceptTcpClient();
                var address = Loopback(port);
                HSteamNetConnection connection = SteamNetworkingSockets.ConnectByIPAddress(ref address, 1, TestConfig());
                var bridge = new LinkBridge(local, new SteamMessageLink(connection));
                lock (gate) bridges[connection] = bridge;
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)guestLocal.LocalEndpoint).Port;
    }

    /// <summary>Ask Steam whether our Steam friend is currently in a Dressmaker Co-op lobby for the given campaign.
    /// done receives that lobby, or Nil when there is none or no answer arrives in time.</summary>
    public void FindHostedCampaign(string partner, string campaignId, Action<CSteamID> done)
    {
        // Substring(6) drops "steam:", e.g. "steam:42" yields 42; any other format, or Steam not
        // ready, answers Nil immediately.
        if (!Ready || partner == null || !partner.StartsWith("steam:", StringComparison.Ordinal) || !ulong.TryParse(partner.Substring(6), out ulong raw))
        {
            done(CSteamID.Nil);
            return;
        }
        searchFriend = new CSteamID(raw);
        // The friend must be playing and report a valid lobby, otherwise there is nothing to
        // query.
        if (!SteamFriends.GetFriendGamePlayed(searchFriend, out FriendGameInfo_t played) || !played.m_steamIDLobby.IsValid())
        {
            done(CSteamID.Nil);
            return;
        }
        searchLobby = played.m_steamIDLobby;
        searchCampaign = campaignId;
        searchDone = done;
        // The answer must come within 4 seconds of real time, or Tick reports Nil.
        searchUntil = Time.realtimeSinceStartup + 4;
        // The lobby marker and campaign tag are metadata - Steam may already hold them, otherwise it fetches and we
        // hear OnLobbyData.
        if (!SteamMatchmaking.RequestLobbyData(searchLobby))
        {
            // If the request cannot be sent, the search is closed before answering, so Tick will
            // not report it a second time.
            searchDone = null;
            done(CSteamID.Nil);
        }
    }

    private void OnLobbyData(LobbyDataUpdate_t update)
    {
        // Updates for other lobbies, or those arriving when no search is open, are ignored.
        if (searchDone == null || update.m_ulSteamIDLobby != searchLobby.m_SteamID) return;
        Action<CSteamID> done = searchDone;
        searchDone = null;
        // A match needs both the co-op marker and a campaign tag equal to the one searched for.
        bool match = SteamMatchmaking.GetLobbyData(searchLobby, LobbyMarker) == "1"
                     && SteamMatchmaking.GetLobbyData(searchLobby, "campaign") == searchCampaign;
        done(match ? searchLobby : CSteamID.Nil);
    }

    public void Leave()
    {
        lock (gate)
        {
            // The values are copied first so Closed handlers that remove entries during Dispose do
            // not change the collection being enumerated.
            foreach (LinkBridge bridge in new List<LinkBridge>(bridges.Values)) bridge.Dispose();
            bridges.Clear();
        }
        if (guestLocal != null)
        {
            try { guestLocal.Stop(); } catch (Exception) { }
            guestLocal = null;
        }
        if (listen != HSteamListenSocket.Invalid)
        {
            SteamNetworkingSockets.CloseListenSocket(listen);
            listen = HSteamListenSocket.Invalid;
        }
        if (InLobby) SteamMatchmaking.LeaveLobby(Lobby);
        if (Ready) SteamFriends.ClearRichPresence();
        // Key, Error and PartnerId are not reset here, so they still hold their last values after
        // leaving.
        Lobby = Owner = CSteamID.Nil;
        Hosting = false;
        PartnerName = null;
    }
}

/// <summary>
/// Adapts one Steam connection to IMessageLink: Send is reliable and retries while Steam's queue is
/// full, Receive copies a batch of messages into managed arrays, and Close runs only once.
/// </summary>
internal sealed class SteamMessageLink : IMessageLink
{
    private readonly HSteamNetConnection connection;
    private volatile bool closed;
    /// <summary>
    /// Reused pointer buffer, so each Receive call takes at most 64 messages.
    /// </summary>
    private readonly IntPtr[] incoming = new IntPtr[64];

    public SteamMessageLink(HSteamNetConnection connection)
    {
        this.connection = connection;
    }

    public bool Send(byte[] data, int count)
    {
        if (closed) return false;
        // The array is pinned so the native send can read it in place; the finally block always
        // frees the pin.
        var pin = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            // k_nSteamNetworkingSend_Reliable, and retry briefly if Steam's queue is momentarily full.
            while (!closed)
            {
                EResult result = SteamNetworkingSockets.SendMessageToConnection(connection, pin.AddrOfPinnedObject(), (uint)count, 8, out _);
                if (result == EResult.k_EResultOK) return true;
                // LimitExceeded means the queue is full, so it waits 5 ms and retries until the
                // send succeeds, fails another way, or the link closes.
                if (result != EResult.k_EResultLimitExceeded) return false;
                Thread.Sleep(5);
            }
            return false;
        }
        finally
        {
            pin.Free();
        }
    }

    public bool Receive(List<byte[]> into)
    {
        if (closed) return false;
        int count = SteamNetworkingSockets.ReceiveMessagesOnConnection(connection, incoming, incoming.Length);
        // A negative count means the connection is unusable; zero messages still returns true with
        // nothing added.
        if (count < 0) return false;
        for (int i = 0; i < count; i++)
        {
            SteamNetworkingMessage_t message = SteamNetworkingMessage_t.FromIntPtr(incoming[i]);
            var bytes = new byte[message.m_cbSize];
            System.Runtime.InteropServices.Marshal.Copy(message.m_pData, bytes, 0, message.m_cbSize);
            // Each native message is released right after its payload is copied, since the managed
            // array now holds the data.
            SteamNetworkingMessage_t.Release(incoming[i]);
            into.Add(bytes);
        }
        return true;
    }

    public void Close()
    {
        if (closed) return;
        closed = true;
        SteamNetworkingSockets.CloseConnection(connection, 0, "closed", true);
    }
}
