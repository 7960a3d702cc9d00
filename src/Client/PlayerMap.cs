/*
 * Maps loaded players and network peer ids to account strings, using a cache built from the
 * server's player list. The local player and the local session always resolve to
 * ClanClient.MyAccount without touching the cache. AccountOf, AccountOfPeer and TryInfo call
 * Refresh first, and Refresh rebuilds both dictionaries at most once per RefreshSeconds, so a
 * lookup can see data up to a second old. PlayerOf scans the loaded players and resolves each one
 * through AccountOf. Reset empties the cache and zeroes the timer, so the next lookup rebuilds it
 * at once.
 */
using System.Collections.Generic;
using Clans.Core;

namespace Clans.Client
{
    // Resolves characters and peers to accounts from the player list, refreshed at most once per second.
    internal static class PlayerMap
    {
        private const float RefreshSeconds = 1f;

        /// <summary>
        /// Unscaled time before which Refresh does nothing; 0 makes the next call rebuild.
        /// </summary>
        private static float nextRefresh;
        private static readonly Dictionary<ZDOID, string> accountByCharacter = new Dictionary<ZDOID, string>();
        private static readonly Dictionary<string, ZNet.PlayerInfo> infoByAccount = new Dictionary<string, ZNet.PlayerInfo>();

        internal static string AccountOf(Player player)
        {
            if (player == null)
            {
                return null;
            }
            if (player == Player.m_localPlayer)
            {
                return ClanClient.MyAccount;
            }
            Refresh();
            accountByCharacter.TryGetValue(player.GetZDOID(), out var account);
            return account;
        }

        internal static string AccountOfPeer(long peer)
        {
            if (peer == ZDOMan.GetSessionID())
            {
                return ClanClient.MyAccount;
            }
            Refresh();
            // Matches the UserID part of each cached character id against the peer, so peers whose
            // player has no character yet are not found and yield null.
            foreach (var pair in accountByCharacter)
            {
                if (pair.Key.UserID == peer)
                {
                    return pair.Value;
                }
            }
            return null;
        }

        internal static Player PlayerOf(string account)
        {
            if (string.IsNullOrEmpty(account))
            {
                return null;
            }
            if (account == ClanClient.MyAccount)
            {
                return Player.m_localPlayer;
            }
            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null && AccountOf(player) == account)
                {
                    return player;
                }
            }
            return null;
        }

        internal static bool TryInfo(string account, out ZNet.PlayerInfo info)
        {
            Refresh();
            // A null account is looked up as an empty string, because Dictionary rejects null
            // keys.
            return infoByAccount.TryGetValue(account ?? "", out info);
        }

        internal static void Reset()
        {
            accountByCharacter.Clear();
            infoByAccount.Clear();
            nextRefresh = 0f;
        }

        private static void Refresh()
        {
            // Without a network instance the timer is not advanced, so the cache keeps its old
            // contents and a rebuild happens on the first call after the network exists.
            if (UnityEngine.Time.unscaledTime < nextRefresh || ZNet.instance == null)
            {
                return;
            }
            nextRefresh = UnityEngine.Time.unscaledTime + RefreshSeconds;

            // Both maps are rebuilt from scratch so that departed players drop out; if two entries
            // give the same account, the later one wins.
            accountByCharacter.Clear();
            infoByAccount.Clear();
            foreach (var info in ZNet.instance.GetPlayerList())
            {
                var account = AccountId.ForPlayerInfo(info);
                infoByAccount[account] = info;
                var character = info.m_characterID;
                if (!character.IsNone())
                {
                    accountByCharacter[info.m_characterID] = account;
                }
            }
        }
    }
}
