/*
 * Carries a clan's full details over a ZPackage. Write serialises the server's record together
 * with the computed level, each member's online state and only the newest log entries, and Read
 * rebuilds the same fields on the receiving side. The stream has no tags and each list is a count
 * followed by its entries, so both methods must keep exactly the same field order and types. The
 * lookup helpers then find ranks, members and contributions in the copy that was read.
 */
using System;
using System.Collections.Generic;
using Clans.Core;
using Clans.Server.Model;

namespace Clans.Net;

internal sealed class ClanDetailInfo
{
    internal long Id;
    internal bool Recruiting;
    internal long Xp;
    internal int Level;
    internal long Treasury;
    internal int SharedTabs;
    internal bool PersonalUnlocked;

    internal string Name = "";
    internal string Description = "";
    internal string Status = "";
    internal EmblemData Emblem = new();
    internal List<RankDef> Ranks = new();
    internal List<MemberInfo> Members = new();
    internal List<ApplicationInfo> Applications = new();
    internal List<LogInfo> Log = new();

    /// <summary>
    /// isOnline is called once per member with that member's account, and logEntries caps how many
    /// log entries are sent.
    /// </summary>
    internal static void Write(ZPackage pkg, ClanRecord clan, int level, Func<string, bool> isOnline, int logEntries)
    {
        pkg.Write(clan.Id);
        // Null strings are written as empty, so Read never yields null for them.
        pkg.Write(clan.Name ?? "");
        pkg.Write(clan.Description ?? "");
        pkg.Write(clan.Status ?? "");
        (clan.Emblem ?? new EmblemData()).Write(pkg);
        pkg.Write(clan.Recruiting);
        pkg.Write(clan.Xp);
        pkg.Write(level);
        pkg.Write(clan.Treasury);

        pkg.Write(clan.Ranks.Count);
        foreach (RankDef rank in clan.Ranks)
        {
            rank.Write(pkg);
        }

        pkg.Write(clan.Members.Count);
        foreach (MemberRecord member in clan.Members.Values)
        {
            pkg.Write(member.Account ?? "");
            pkg.Write(member.LastCharacterName ?? "");
            pkg.Write(member.RankId);
            pkg.Write(member.JoinedUtc);
            pkg.Write(member.LastSeenUtc);
            pkg.Write(isOnline(member.Account));
        }

        pkg.Write(clan.Applications.Count);
        foreach (ApplicationRecord app in clan.Applications)
        {
            pkg.Write(app.Account ?? "");
            pkg.Write(app.CharacterName ?? "");
            pkg.Write(app.Message ?? "");
            pkg.Write(app.CreatedUtc);
        }

        // Only the newest logEntries entries are sent. With 50 entries and logEntries 20, first is
        // 30 and entries 30 to 49 go out; with 12 entries, all 12 go out.
        int first = clan.Log.Count > logEntries ? clan.Log.Count - logEntries : 0;
        pkg.Write(clan.Log.Count - first);
        for (int i = first; i < clan.Log.Count; i++)
        {
            LogEntry entry = clan.Log[i];
            pkg.Write(entry.Utc);
            pkg.Write(entry.Token ?? "");
            List<string> args = entry.Args ?? new List<string>();
            pkg.Write(args.Count);
            foreach (string arg in args)
            {
                pkg.Write(arg ?? "");
            }
        }

        // Only the number of shared tabs is sent, not their contents.
        pkg.Write(clan.Storage.SharedTabs.Count);
        pkg.Write(clan.Storage.PersonalUnlocked);
        pkg.Write(clan.Lockouts.Count);
        foreach (KeyValuePair<string, long> lockout in clan.Lockouts)
        {
            pkg.Write(lockout.Key ?? "");
            pkg.Write(lockout.Value);
        }
        pkg.Write(clan.LevelContributions.Count);
        foreach (KeyValuePair<string, int> contribution in clan.LevelContributions)
        {
            pkg.Write(contribution.Key ?? "");
            pkg.Write(contribution.Value);
        }
    }

    internal static ClanDetailInfo Read(ZPackage pkg)
    {
        ClanDetailInfo info = new()
        {
            Id = pkg.ReadLong(),
            Name = pkg.ReadString(),
            Description = pkg.ReadString(),
            Status = pkg.ReadString(),
            Emblem = EmblemData.Read(pkg),
            Recruiting = pkg.ReadBool(),
            Xp = pkg.ReadLong(),
            Level = pkg.ReadInt(),
            Treasury = pkg.ReadLong(),
        };

        // Each count read here decides how many entries follow, so a mismatch with Write shifts
        // every later field.
        int rankCount = pkg.ReadInt();
        for (int i = 0; i < rankCount; i++)
        {
            info.Ranks.Add(RankDef.Read(pkg));
        }

        int memberCount = pkg.ReadInt();
        for (int i = 0; i < memberCount; i++)
        {
            info.Members.Add(new MemberInfo
            {
                Account = pkg.ReadString(),
                Name = pkg.ReadString(),
                RankId = pkg.ReadInt(),
                JoinedUtc = pkg.ReadLong(),
                LastSeenUtc = pkg.ReadLong(),
                Online = pkg.ReadBool(),
            });
        }

        int appCount = pkg.ReadInt();
        for (int i = 0; i < appCount; i++)
        {
            info.Applications.Add(new ApplicationInfo
            {
                Account = pkg.ReadString(),
                Name = pkg.ReadString(),
                Message = pkg.ReadString(),
                CreatedUtc = pkg.ReadLong(),
            });
        }

        int logCount = pkg.ReadInt();
        for (int i = 0; i < logCount; i++)
        {
            LogInfo entry = new()
            {
                Utc = pkg.ReadLong(),
                Token = pkg.ReadString(),
            };
            int argCount = pkg.ReadInt();
            entry.Args = new string[argCount];
            for (int j = 0; j < argCount; j++)
            {
                entry.Args[j] = pkg.ReadString();
            }

            info.Log.Add(entry);
        }

        info.SharedTabs = pkg.ReadInt();
        info.PersonalUnlocked = pkg.ReadBool();
        int lockouts = pkg.ReadInt();
        for (int i = 0; i < lockouts; i++)
        {
            string name = pkg.ReadString();
            long until = pkg.ReadLong();
            // Names that don't parse as an ActivityType are still read and then dropped, which
            // keeps the stream aligned. A repeated type keeps the last value read.
            if (System.Enum.TryParse(name, out ActivityType type))
            {
                info.Lockouts[type] = until;
            }
        }

        int contributions = pkg.ReadInt();
        for (int i = 0; i < contributions; i++)
        {
            string item = pkg.ReadString();
            // A repeated item name keeps the last count read.
            info.Contributions[item] = pkg.ReadInt();
        }

        return info;
    }

    /// <summary>
    /// Rank gives null and RankIndex gives -1 when no rank has that id; Member gives null for an
    /// unknown account.
    /// </summary>
    internal RankDef? Rank(int rankId) => Ranks.Find(r => r.Id == rankId);

    internal int RankIndex(int rankId) => Ranks.FindIndex(r => r.Id == rankId);

    internal MemberInfo? Member(string account) => Members.Find(m => m.Account == account);

    internal Dictionary<ActivityType, long> Lockouts = new();
    internal Dictionary<string, int> Contributions = new();

    /// <summary>
    /// An item that was never contributed counts as 0.
    /// </summary>
    internal int Contributed(string item) => Contributions.TryGetValue(item, out int n) ? n : 0;
}
