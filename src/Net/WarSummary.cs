/*
 * Copies a server war record into a client summary field by field and reads it back in the same
 * order, with the state narrowed to one byte. The helpers answer questions from one clan's side
 * without the caller checking which slot it holds.
 */
using Clans.Server.Model;

namespace Clans.Net
{
    // A war the client mirrors, keyed by Id. KillsA/KillsB belong to ClanA/ClanB.
    internal sealed class WarSummary
    {
        internal long Id;
        internal long ClanA;
        internal long ClanB;
        internal WarState State;
        internal long ProposedUtc;
        internal long StartedUtc;
        internal long EndsUtc;
        internal int KillTarget;
        internal int KillsA;
        internal int KillsB;
        internal long PeaceOfferedBy;

        internal bool Involves(long clanId) => ClanA == clanId || ClanB == clanId;
        /// <summary>
        /// Any id other than ClanA maps to ClanA: with ClanA 5 and ClanB 9, Other(5) is 9, Other(9)
        /// is 5 and Other(7) is 5, so check Involves first.
        /// </summary>
        internal long Other(long clanId) => ClanA == clanId ? ClanB : ClanA;
        /// <summary>
        /// Likewise any id other than ClanA gets KillsB, so a clan outside the war reads ClanB's
        /// kills.
        /// </summary>
        internal int KillsOf(long clanId) => ClanA == clanId ? KillsA : KillsB;

        internal static void Write(ZPackage pkg, Server.Model.WarRecord war)
        {
            pkg.Write(war.Id);

            pkg.Write(war.ClanA);
            pkg.Write(war.ClanB);
            pkg.Write((byte)war.State);
            pkg.Write(war.ProposedUtc);
            pkg.Write(war.StartedUtc);
            pkg.Write(war.EndsUtc);
            pkg.Write(war.KillTarget);
            pkg.Write(war.KillsA);
            pkg.Write(war.KillsB);
            pkg.Write(war.PeaceOfferedBy);
        }

        internal static WarSummary Read(ZPackage pkg) => new WarSummary
        {
            Id = pkg.ReadLong(),
            ClanA = pkg.ReadLong(),
            ClanB = pkg.ReadLong(),
            State = (WarState)pkg.ReadByte(),
            ProposedUtc = pkg.ReadLong(),
            StartedUtc = pkg.ReadLong(),
            EndsUtc = pkg.ReadLong(),
            KillTarget = pkg.ReadInt(),
            KillsA = pkg.ReadInt(),
            KillsB = pkg.ReadInt(),
            PeaceOfferedBy = pkg.ReadLong()
        };
    }
}
