/*
 * Carries the player's own membership state from server to client in a fixed field order that
 * Write and Read share: account, clan id, rank id, permissions as an int, then a counted list of
 * application ids.
 */
using System.Collections.Generic;
using Clans.Core;

namespace Clans.Net
{
    // The player's own account as the server sees it: clan, rank, permissions and pending applications.
    // The clan id decides which facet of the screen shows.
    internal sealed class MyAccountInfo
    {
        internal string Account = "";
        internal long ClanId;
        internal int RankId;
        internal ClanPermission Permissions;
        internal List<long> Applications = new List<long>();

        internal static void Write(ZPackage pkg, string account, Server.Model.AccountRecord record, int rankId, ClanPermission permissions)
        {
            pkg.Write(account ?? "");
            // A null record writes clan id 0 and, below, an empty application list, so a player
            // with no stored account reads back as clanless with nothing pending.
            pkg.Write(record?.ClanId ?? 0L);
            
            pkg.Write(rankId);
            pkg.Write((int)permissions);
            
            var apps = record?.PendingApplications ?? new List<long>();
            pkg.Write(apps.Count);
            foreach (var id in apps) pkg.Write(id);
        }

        internal static MyAccountInfo Read(ZPackage pkg)
        {
            var dto = new MyAccountInfo
            {
                Account = pkg.ReadString(),
                ClanId = pkg.ReadLong(),
                RankId = pkg.ReadInt(),
                Permissions = (ClanPermission)pkg.ReadInt()
            };
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++) dto.Applications.Add(pkg.ReadLong());
            return dto;
        }
    }
}
