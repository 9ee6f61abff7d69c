// Stands in for Steam (Steamworks.NET): the ids, handles, enums and callback structs the co-op plugin uses.
using System;
using System.Runtime.InteropServices;
namespace Steamworks;

public struct CSteamID : IEquatable<CSteamID>
{
    public static readonly CSteamID Nil = new();
    public ulong m_SteamID;

    public CSteamID(ulong ulSteamID)
    {
        m_SteamID = ulSteamID;
    }

    /// <summary>
    /// Any non-zero id counts as valid here. Steam's CSteamID also checks the account type and
    /// universe.
    /// </summary>
    public bool IsValid() => m_SteamID != 0;
    public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
    public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
    public override int GetHashCode() => m_SteamID.GetHashCode();
    public override string ToString() => m_SteamID.ToString();
    public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;
    public static bool operator !=(CSteamID x, CSteamID y) => x.m_SteamID != y.m_SteamID;
}

public struct SteamAPICall_t
{
    public ulong m_SteamAPICall;

    public SteamAPICall_t(ulong value)
    {
        m_SteamAPICall = value;
    }
}

public struct HSteamListenSocket : IEquatable<HSteamListenSocket>
{
    public static readonly HSteamListenSocket Invalid = new(0);
    public uint m_HSteamListenSocket;

    public HSteamListenSocket(uint value)
    {
        m_HSteamListenSocket = value;
    }

    public bool Equals(HSteamListenSocket other) => m_HSteamListenSocket == other.m_HSteamListenSocket;
    public override bool Equals(object obj) => obj is HSteamListenSocket other && Equals(other);
    public override int GetHashCode() => m_HSteamListenSocket.GetHashCode();
    public static bool operator ==(HSteamListenSocket x, HSteamListenSocket y) => x.m_HSteamListenSocket == y.m_HSteamListenSocket;
    public static bool operator !=(HSteamListenSocket x, HSteamListenSocket y) => x.m_HSteamListenSocket != y.m_HSteamListenSocket;
}

public struct HSteamNetConnection : IEquatable<HSteamNetConnection>
{
    public static readonly HSteamNetConnection Invalid = new(0);
    public uint m_HSteamNetConnection;

    public HSteamNetConnection(uint value)
    {
        m_HSteamNetConnection = value;
    }

    public bool Equals(HSteamNetConnection other) => m_HSteamNetConnection == other.m_HSteamNetConnection;
    public override bool Equals(object obj) => obj is HSteamNetConnection other && Equals(other);
    public override int GetHashCode() => m_HSteamNetConnection.GetHashCode();
    public static bool operator ==(HSteamNetConnection x, HSteamNetConnection y) => x.m_HSteamNetConnection == y.m_HSteamNetConnection;
    public static bool operator !=(HSteamNetConnection x, HSteamNetConnection y) => x.m_HSteamNetConnection != y.m_HSteamNetConnection;
}

public enum ELobbyType
{
    k_ELobbyTypeFriendsOnly = 1,
}

public enum EResult
{
    k_EResultOK = 1,
    k_EResultFail = 2,
    k_EResultNoConnection = 3,
    k_EResultInvalidParam = 8,
    k_EResultInvalidState = 11,
    k_EResultLimitExceeded = 25,
}

/// <summary>
/// Only four states exist here. Steam's enum also has None and FindingRoute, among others, and a
/// connection here never reports FindingRoute.
/// </summary>
public enum ESteamNetworkingConnectionState
{
    k_ESteamNetworkingConnectionState_Connecting = 1,
    k_ESteamNetworkingConnectionState_Connected = 3,
    k_ESteamNetworkingConnectionState_ClosedByPeer = 4,
    k_ESteamNetworkingConnectionState_ProblemDetectedLocally = 5,
}

public enum ESteamNetworkingConfigDataType
{
    k_ESteamNetworkingConfig_Int32 = 1,
}

public enum ESteamNetworkingConfigValue
{
    k_ESteamNetworkingConfig_IP_AllowWithoutAuth = 23,
}

public struct FriendGameInfo_t
{
    public CSteamID m_steamIDLobby;
}

public struct GameLobbyJoinRequested_t
{
    public CSteamID m_steamIDLobby;
    public CSteamID m_steamIDFriend;
}

public struct GameRichPresenceJoinRequested_t
{
    public CSteamID m_steamIDFriend;
    public string m_rgchConnect { get; set; }
}

public struct LobbyCreated_t
{
    public EResult m_eResult;
    public ulong m_ulSteamIDLobby;
}

public struct LobbyEnter_t
{
    public ulong m_ulSteamIDLobby;
    public uint m_EChatRoomEnterResponse;
}

public struct LobbyDataUpdate_t
{
    public ulong m_ulSteamIDLobby;
}

public struct SteamNetworkingIdentity
{
    private ulong steamID;

    public CSteamID GetSteamID() => new(steamID);
    public void SetSteamID(CSteamID steamID) => this.steamID = steamID.m_SteamID;
}

public struct SteamNetworkingIPAddr
{
    public uint m_ipv4;
    public ushort m_port;

    public void Clear()
    {
        m_ipv4 = 0;
        m_port = 0;
    }

    public void SetIPv4(uint nIP, ushort nPort)
    {
        m_ipv4 = nIP;
        m_port = nPort;
    }
}

public struct SteamNetworkingConfigValue_t
{
    public ESteamNetworkingConfigValue m_eValue;
    public ESteamNetworkingConfigDataType m_eDataType;
    public OptionValue m_val;

    public struct OptionValue
    {
        public int m_int32;
    }
}

public struct SteamNetConnectionInfo_t
{
    public SteamNetworkingIdentity m_identityRemote;
    public HSteamListenSocket m_hListenSocket;
    public ESteamNetworkingConnectionState m_eState;
}

public struct SteamNetConnectionStatusChangedCallback_t
{
    public HSteamNetConnection m_hConn;
    public SteamNetConnectionInfo_t m_info;
}

/// <summary>A received message lives in one unmanaged block: this header, then the payload m_pData points at.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct SteamNetworkingMessage_t
{
    public IntPtr m_pData;
    public int m_cbSize;

    public static SteamNetworkingMessage_t FromIntPtr(IntPtr msg) => Marshal.PtrToStructure<SteamNetworkingMessage_t>(msg);

    /// <summary>
    /// Frees the block with FreeHGlobal, which pairs with the AllocHGlobal in
    /// ReceiveMessagesOnConnection. Steam's Release hands the message back to the library instead,
    /// and its struct carries more fields, such as the connection and the message number.
    /// </summary>
    public static void Release(IntPtr pointer) => Marshal.FreeHGlobal(pointer);
}
