using Clans.Settings;
using Splatform;

namespace Clans.Core;

/// <summary>
/// A character's owner. Platform (SteamID) is the part that cannot be faked,
/// so every security-relevant check is made by AccountId, never by character name.
/// </summary>
internal static class AccountId
{
    private const string NamePrefix = "name:";

    internal static string Make(PlatformUserID platformId, string characterName)
    {
        // Without a valid platform ID the account falls back to the character name, which players
        // can choose freely.
        string id = platformId.IsValid ? platformId.ToString() : NamePrefix + characterName;
        // Debug option: adds the character name to the platform ID, so one platform user's
        // characters count as separate accounts.
        if (ClansConfig.DebugSplitAccountsByCharacter != null &&
            ClansConfig.DebugSplitAccountsByCharacter.Value && platformId.IsValid)
            id += ":" + characterName;
        return id;
    }

    // The platform ID is read from the peer's socket host name, according to the online backend in use.
    internal static PlatformUserID PlatformIdOf(ZNetPeer peer)
    {
        if (peer == null || peer.m_socket == null)
            return PlatformUserID.None;
        string host = peer.m_socket.GetHostName();
        if (string.IsNullOrEmpty(host))
            return PlatformUserID.None;

        // On Steam the host name is the bare Steam ID; on PlayFab it must parse as a full platform
        // user ID, otherwise None.
        if (ZNet.m_onlineBackend == OnlineBackendType.Steamworks)
            return new PlatformUserID(ZNet.instance.m_steamPlatform, host);
        if (ZNet.m_onlineBackend == OnlineBackendType.PlayFab && PlatformUserID.TryParse(host, out var id))
            return id;
        return PlatformUserID.None;
    }

    internal static string ForPeer(ZNetPeer peer) => Make(PlatformIdOf(peer), peer?.m_playerName);

    internal static string ForLocalUser(string characterName) =>
        Make(PlatformManager.DistributionPlatform.LocalUser.PlatformUserID, characterName);

    internal static string ForPlayerInfo(ZNet.PlayerInfo info) => Make(info.m_userInfo.m_id, info.m_name);
}
