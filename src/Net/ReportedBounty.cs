/*
 * Wire formats for bounties and chat links. A ReportedBounty travels with its extra monsters and
 * its slain and complete flags. A SharedBounty is the form each clan member sees, with the
 * sharer's account and name added. A ChatLink carries a kind, a label, an id and a raw payload.
 * Each type pairs a Write with a Read that consumes fields in the same order; SharedBounty writes
 * from a stored SharedBountyRecord but reads into its own class.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Clans.Net
{
    /// <summary>
    /// One extra monster kind, and how many of them, that accompanies a reported bounty.
    /// </summary>
    internal sealed class ReportedBountyAdd
    {
        internal string MonsterId = "";
        internal int Count;
    }

    internal sealed class ReportedBounty
    {
        internal string Id = "";
        internal string MonsterId = "";
        internal string Name = "";
        internal string Biome = "";
        internal Vector3 Position;
        internal float Radius;
        internal readonly List<ReportedBountyAdd> Adds = new();
        internal bool Slain;
        internal bool Complete;

        /// <summary>
        /// Slain and Complete are written before the add list, not in declaration order, and Read
        /// expects exactly this order.
        /// </summary>
        internal void Write(ZPackage pkg)
        {
            pkg.Write(Id ?? "");
            pkg.Write(MonsterId ?? "");
            pkg.Write(Name ?? "");
            pkg.Write(Biome ?? "");
            pkg.Write(Position);
            pkg.Write(Radius);
            pkg.Write(Slain);
            pkg.Write(Complete);
            pkg.Write(Adds.Count);
            foreach (var add in Adds)
            {
                pkg.Write(add.MonsterId ?? "");
                pkg.Write(add.Count);
            }
        }

        internal static ReportedBounty Read(ZPackage pkg)
        {
            var bounty = new ReportedBounty
            {
                Id = pkg.ReadString(),
                MonsterId = pkg.ReadString(),
                Name = pkg.ReadString(),
                Biome = pkg.ReadString(),
                Position = pkg.ReadVector3(),
                Radius = pkg.ReadSingle(),
                Slain = pkg.ReadBool(),
                Complete = pkg.ReadBool(),
            };
            var adds = pkg.ReadInt();
            for (var i = 0; i < adds; i++)
            {
                var add = new ReportedBountyAdd { MonsterId = pkg.ReadString(), Count = pkg.ReadInt() };
                // Every add is read even past the limit, so the package stays aligned for whatever
                // follows; only the first BountyLimits.MaxAdds are kept. If the limit were 4 and 6
                // arrived, all 6 would be consumed and 4 stored.
                if (i < BountyLimits.MaxAdds)
                {
                    bounty.Adds.Add(add);
                }
            }
            return bounty;
        }
    }

    /// <summary>
    /// A bounty shared with the clan, as every member's client sees it, together with
    /// the account and name of the member who shared it.
    /// </summary>
    internal sealed class SharedBounty
    {
        /// <summary>
        /// Filled from Write's account argument, not from the record.
        /// </summary>
        internal string OwnerAccount = "";
        /// <summary>The sharer's character name at the time it was shared.</summary>
        internal string OwnerName = "";
        internal string Id = "";
        internal string MonsterId = "";
        internal string Name = "";
        internal string Biome = "";
        internal Vector3 Position;
        internal float Radius;

        /// <summary>
        /// Sends only identity, name, biome, position and radius; the record's adds, slain and
        /// complete flags and shared time stay on the server. The record's X, Y and Z are packed
        /// into one Vector3.
        /// </summary>
        internal static void Write(ZPackage pkg, string account, string ownerName, Server.Model.SharedBountyRecord record)
        {
            pkg.Write(account ?? "");
            pkg.Write(ownerName ?? "");
            pkg.Write(record.Id ?? "");
            pkg.Write(record.MonsterId ?? "");
            pkg.Write(record.Name ?? "");
            pkg.Write(record.Biome ?? "");
            pkg.Write(new Vector3(record.X, record.Y, record.Z));
            pkg.Write(record.Radius);
        }

        internal static SharedBounty Read(ZPackage pkg)
        {
            return new SharedBounty
            {
                OwnerAccount = pkg.ReadString(),
                OwnerName = pkg.ReadString(),
                Id = pkg.ReadString(),
                MonsterId = pkg.ReadString(),
                Name = pkg.ReadString(),
                Biome = pkg.ReadString(),
                Position = pkg.ReadVector3(),
                Radius = pkg.ReadSingle(),
            };
        }
    }

    internal sealed class ChatLink
    {
        internal ChatLinkKind Kind;
        internal string Label = "";
        internal long Id;
        internal byte[] Payload = new byte[0];

        internal void Write(ZPackage pkg)
        {
            pkg.Write((byte)Kind);
            pkg.Write(Label ?? "");
            pkg.Write(Id);
            // A null payload goes out as an empty array, so Read's ReadByteArray always finds a
            // length.
            pkg.Write(Payload ?? new byte[0]);
        }

        internal static ChatLink Read(ZPackage pkg)
        {
            return new ChatLink { Kind = (ChatLinkKind)pkg.ReadByte(), Label = pkg.ReadString(), Id = pkg.ReadLong(), Payload = pkg.ReadByteArray() };
        }
    }
}
