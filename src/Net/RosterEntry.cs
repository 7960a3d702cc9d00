namespace Clans.Net
{
    // One row of the guild roster: a clan member plus their party and raid. PartyId is 0 for not in a party;
    // RaidId is the party's raid or 0.
    internal sealed class RosterEntry
    {
        internal string Account = "";
        internal string Name = "";
        internal long ClanId;
        internal long PartyId;
        internal long RaidId;
        internal int Squad;
        internal bool PartyLeader;
        internal int RankId;        // the member's guild rank, resolved server-side; 0 = none
        /// <summary>
        /// The -1 default, rather than 0, keeps "no rank" distinct from the first position.
        /// </summary>
        internal int RankIndex = -1;     // its position in the guild's rank order; -1 = none
        internal string RankName = "";
        internal bool RaidLeader;

        /// <summary>
        /// Order must match Read exactly: both ends are in this file.
        /// </summary>
        internal void Write(ZPackage pkg)
        {
            pkg.Write(Account ?? "");
            pkg.Write(Name ?? "");

            pkg.Write(ClanId);
            pkg.Write(PartyId);
            pkg.Write(RaidId);
            pkg.Write(Squad);
            pkg.Write(PartyLeader);
            pkg.Write(RankId);
            pkg.Write(RankIndex);
            pkg.Write(RankName ?? "");
            pkg.Write(RaidLeader);
        }

        internal static RosterEntry Read(ZPackage pkg) => new RosterEntry
        {
            Account = pkg.ReadString(),
            Name = pkg.ReadString(),
            ClanId = pkg.ReadLong(),
            PartyId = pkg.ReadLong(),
            RaidId = pkg.ReadLong(),
            Squad = pkg.ReadInt(),
            PartyLeader = pkg.ReadBool(),
            RankId = pkg.ReadInt(),
            RankIndex = pkg.ReadInt(),
            RankName = pkg.ReadString(),
            RaidLeader = pkg.ReadBool()
        };
    }
}
