using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Clans.Client
{
    /// <summary>
    /// Adds party companions and, while their positions are current, clanmates to the list of public
    /// players the map draws pins for.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "GetOtherPublicPlayers")]
    internal static class MapPins
    {
        private static void Postfix(ZNet __instance, List<ZNet.PlayerInfo> playerList)
        {
            // Party companions are always drawn.
            foreach (var companion in PartyClient.Companions)
            {
                Append(__instance, playerList, companion.Account, companion.Position);
            }

            // Clanmates are added only while their positions are current; companions are added
            // regardless.
            if (!ClanMap.ClanmatesCurrent)
            {
                return;
            }

            foreach (var clanmate in ClanMap.Clanmates)
            {
                Append(__instance, playerList, clanmate.Account, clanmate.Position);
            }
        }

        private static void Append(
            ZNet net,
            List<ZNet.PlayerInfo> playerList,
            string account,
            Vector3 position)
        {
            // Accounts the PlayerMap does not know get no pin.
            if (!PlayerMap.TryInfo(account, out var info))
            {
                return;
            }

            // The local player and anyone already on the list are left as they are.
            if (info.m_characterID.IsNone() || info.m_characterID == net.m_characterID)
            {
                return;
            }
            if (AlreadyListed(playerList, info.m_characterID))
            {
                return;
            }

            // The entry is marked public so the map draws it, at the position last reported rather
            // than the player's own setting.
            info.m_publicPosition = true;
            info.m_position = position;
            playerList.Add(info);
        }

        private static bool AlreadyListed(List<ZNet.PlayerInfo> list, ZDOID id)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].m_characterID == id)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
