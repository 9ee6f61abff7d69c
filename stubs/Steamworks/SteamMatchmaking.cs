// Stands in for Steam (Steamworks.NET): lobbies, friends, rich presence and the user, kept as small files in the shared folder.
using System;
using System.IO;
namespace Steamworks;

public static class SteamMatchmaking
{
    // k_EChatRoomEnterResponse values.
    private const uint EnterSuccess = 1, EnterDoesntExist = 2, EnterFull = 4;
    private static readonly object gate = new();

    private static string Folder(CSteamID lobby) => SteamHub.PathOf("lobbies", lobby.m_SteamID.ToString());

    private static string[] Members(CSteamID lobby) =>
        Array.FindAll(SteamHub.Entries(Path.Combine("lobbies", lobby.m_SteamID.ToString()), false), f => f.EndsWith(".member", StringComparison.Ordinal));

    private static string[] OwnerAndMax(CSteamID lobby) => SteamHub.Read(Path.Combine(Folder(lobby), "owner"))?.Split(' ');

    public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
    {
        SteamHub.Check();
        // The lobby type is neither stored nor checked here, so any user who knows the id can join
        // a lobby that is not full. Steam uses the type to limit who may find and join the lobby.
        var lobby = new CSteamID(0x0186000000000000UL | (uint)Random.Shared.Next(1, int.MaxValue));
        SteamHub.Write(Path.Combine(Folder(lobby), "owner"), SteamHub.Me + " " + cMaxMembers);
        File.WriteAllText(Path.Combine(Folder(lobby), SteamHub.Me + ".member"), "");
        return CallResult<LobbyCreated_t>.Post(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = lobby.m_SteamID });
    }

    public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
    {
        SteamHub.Check();
        string[] owner = OwnerAndMax(steamIDLobby);
        string member = Path.Combine(Folder(steamIDLobby), SteamHub.Me + ".member");
        uint response = EnterSuccess;
        if (owner == null) response = EnterDoesntExist;
        else if (!File.Exists(member) && Members(steamIDLobby).Length >= int.Parse(owner[1])) response = EnterFull;
        else File.WriteAllText(member, "");
        return CallResult<LobbyEnter_t>.Post(new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = response });
    }

    /// <summary>The last member out closes the lobby; an owner who leaves hands it to a member who stays.</summary>
    public static void LeaveLobby(CSteamID steamIDLobby)
    {
        SteamHub.Check();
        SteamHub.Delete(Path.Combine(Folder(steamIDLobby), SteamHub.Me + ".member"));
        string[] left = Members(steamIDLobby);
        string[] owner = OwnerAndMax(steamIDLobby);
        if (owner == null) return;
        if (left.Length == 0)
        {
            try { Directory.Delete(Folder(steamIDLobby), true); }
            catch (IOException) { }
        }
        else if (owner[0] == SteamHub.Me.ToString())
            SteamHub.Write(Path.Combine(Folder(steamIDLobby), "owner"), Path.GetFileNameWithoutExtension(left[0]) + " " + owner[1]);
    }

    public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
    {
        SteamHub.Check();
        string[] owner = OwnerAndMax(steamIDLobby);
        return owner == null ? CSteamID.Nil : new CSteamID(ulong.Parse(owner[0]));
    }

    public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
    {
        SteamHub.Check();
        return SteamHub.ReadMap(Path.Combine(Folder(steamIDLobby), "data")).TryGetValue(pchKey, out string value) ? value : "";
    }

    /// <summary>Only the owner writes lobby data, so the data file has one writer.</summary>
    public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
    {
        if (GetLobbyOwner(steamIDLobby) != SteamUser.GetSteamID()) return false;
        string path = Path.Combine(Folder(steamIDLobby), "data");
        lock (gate)
        {
            var data = SteamHub.ReadMap(path);
            data[pchKey] = pchValue;
            SteamHub.WriteMap(path, data);
        }
        return true;
    }

    /// <summary>The data is read from the folder when asked for; the update only tells the caller it is there.</summary>
    public static bool RequestLobbyData(CSteamID steamIDLobby)
    {
        SteamHub.Check();
        if (!steamIDLobby.IsValid()) return false;
        Callback<LobbyDataUpdate_t>.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID });
        return true;
    }
}

public static class SteamFriends
{
    private static readonly object gate = new();

    public static string GetPersonaName()
    {
        SteamHub.Check();
        return SteamHub.Name;
    }

    public static string GetFriendPersonaName(CSteamID steamIDFriend)
    {
        SteamHub.Check();
        return SteamHub.NameOf(steamIDFriend.m_SteamID) ?? "";
    }

    /// <summary>A running friend is in game; m_steamIDLobby is a lobby they are a member of, or Nil.</summary>
    public static bool GetFriendGamePlayed(CSteamID steamIDFriend, out FriendGameInfo_t pFriendGameInfo)
    {
        SteamHub.Check();
        pFriendGameInfo = default;
        if (!SteamHub.Playing(steamIDFriend.m_SteamID)) return false;
        foreach (string lobby in SteamHub.Entries("lobbies", true))
        {
            if (File.Exists(Path.Combine(lobby, steamIDFriend.m_SteamID + ".member")) && ulong.TryParse(Path.GetFileName(lobby), out ulong id))
            {
                pFriendGameInfo.m_steamIDLobby = new CSteamID(id);
                break;
            }
        }
        return true;
    }

    /// <summary>No overlay here: the invite goes to every friend who is running, who accepts it as it arrives.</summary>
    public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
    {
        SteamHub.Check();
        foreach (string user in SteamHub.Entries("users", false))
        {
            if (ulong.TryParse(Path.GetFileName(user), out ulong friend) && SteamHub.Playing(friend))
                SteamHub.Write(SteamHub.PathOf("invites", friend.ToString(), steamIDLobby.m_SteamID.ToString()), SteamHub.Me.ToString());
        }
    }

    /// <summary>
    /// Key length, value length and the number of keys go unchecked here, so this always returns
    /// true. Steam returns false when a key or value is too long or there are too many keys.
    /// </summary>
    public static bool SetRichPresence(string pchKey, string pchValue)
    {
        SteamHub.Check();
        string path = SteamHub.PathOf("presence", SteamHub.Me.ToString());
        lock (gate)
        {
            var presence = SteamHub.ReadMap(path);
            if (string.IsNullOrEmpty(pchValue)) presence.Remove(pchKey);
            else presence[pchKey] = pchValue;
            SteamHub.WriteMap(path, presence);
        }
        return true;
    }

    public static void ClearRichPresence()
    {
        SteamHub.Check();
        SteamHub.Delete(SteamHub.PathOf("presence", SteamHub.Me.ToString()));
    }
}

public static class SteamUser
{
    public static CSteamID GetSteamID()
    {
        SteamHub.Check();
        return new CSteamID(SteamHub.Me);
    }
}
