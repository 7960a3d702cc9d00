/*
 * Packs a server clan record into a browse-list row and reads it back on the client. Write takes
 * the level and leader from its caller rather than from the record. Read must pull the fields in
 * exactly the order Write puts them, or every later field is misread.
 */
using Clans.Core;

namespace Clans.Net
{
    // One row of the browse list: what a clan looks like to someone wondering whether to join.
    internal sealed class ClanSummary
    {
        internal long Id;
        internal string Name = "";
        internal EmblemData Emblem = new EmblemData();
        internal int Level;
        internal int MemberCount;
        internal bool Recruiting;
        internal string LeaderName = "";

        internal string Description = "";

        // The clan leader's account (empty for clans with no leader).
        internal string LeaderAccount = "";

        /// <summary>
        /// A null leader writes empty strings for both LeaderName and LeaderAccount, and a null
        /// emblem writes a fresh default EmblemData, so Read always finds every field present.
        /// </summary>
        internal static void Write(ZPackage pkg, Server.Model.ClanRecord clan, int level, Server.Model.MemberRecord leader)
        {
            pkg.Write(clan.Id);
            pkg.Write(clan.Name ?? "");
            (clan.Emblem ?? new EmblemData()).Write(pkg);
            pkg.Write(level);
            pkg.Write(clan.Members.Count);
            pkg.Write(clan.Recruiting);
            pkg.Write(leader?.LastCharacterName ?? "");
            pkg.Write(clan.Description ?? "");
            pkg.Write(leader?.Account ?? "");
        }

        internal static ClanSummary Read(ZPackage pkg) => new ClanSummary
        {
            Id = pkg.ReadLong(),
            Name = pkg.ReadString(),
            Emblem = EmblemData.Read(pkg),
            Level = pkg.ReadInt(),
            MemberCount = pkg.ReadInt(),
            Recruiting = pkg.ReadBool(),
            LeaderName = pkg.ReadString(),
            Description = pkg.ReadString(),
            LeaderAccount = pkg.ReadString()
        };
    }
}
