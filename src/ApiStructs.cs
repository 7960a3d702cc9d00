/*
 * Plain data holders that receivers fill and ApiReceiver writes out as JSON. A RaidView groups
 * PartyView entries as its squads, and each party lists PartyMemberView rows.
 */
using System.Collections.Generic;

namespace Clans;

internal sealed class MemberView
{
    internal string Account = "";
    internal string Name = "";
    internal int RankId;
    /// <summary>
    /// -1 means no rank was resolved. GetMembersJson writes it unchanged and marks a member as
    /// leader only at index 0.
    /// </summary>
    internal int RankIndex = -1;
    internal string RankName = "";
    internal bool Online;
    internal long JoinedUtc;
    internal long LastSeenUtc;
}

internal sealed class PartyMemberView
{
    internal string Account = "";
    internal string Name = "";
    internal bool Online;
    internal long ClanId;
}

internal sealed class PartyView
{
    internal long Id;
    internal string Leader = "";
    internal long RaidId;
    internal int Squad;
    internal List<PartyMemberView> Members = new();
}

internal sealed class RaidView
{
    internal long Id;
    internal string Leader = "";
    internal List<PartyView> Squads = new();
}
