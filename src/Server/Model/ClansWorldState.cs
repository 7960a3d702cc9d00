/*
 * Defines the persisted data model for one world. ClansWorldState is the root: it holds clans by
 * id, account records by account id, active and past wars, pending deliveries per account, and the
 * counters for new ids. Records refer to one another by id rather than by reference; an account
 * holds its ClanId and pending applications as longs, and a war names its two clans. Every string
 * and collection property starts non-null, so a newly made record can be filled in without null
 * checks. Positions and object IDs are stored as plain numbers, which ActivityInfo and
 * SharedBounty turn back into Vector3 and ZDOID when sending.
 */
using Clans.Core;
using System.Collections.Generic;

namespace Clans.Server.Model
{
    /// <summary>
    /// Everything Clans stores for a world, in one file.
    /// </summary>
    public class ClansWorldState
    {
        /// <summary>
        /// The schema this code defines; SchemaVersion holds whatever a saved state carries.
        /// </summary>
        internal const int CurrentSchema = 1;

        public int SchemaVersion { get; set; }
        public long WorldUid { get; set; }
        public string WorldName { get; set; } = "";

        /// <summary>
        /// The id counters live in the saved state, so they carry over when the world is reloaded
        /// instead of starting again.
        /// </summary>
        public long NextClanId { get; set; }
        public long NextWarId { get; set; }
        public long NextActivityId { get; set; }
        public long NextDeliveryId { get; set; }
        public long DebugWeekOffsetSeconds { get; set; }

        public Dictionary<long, ClanRecord> Clans { get; set; } = new();
        /// <summary>Keyed by account id.</summary>
        public Dictionary<string, AccountRecord> Accounts { get; set; } = new();
        /// <summary>
        /// Both lists hold WarRecord, so the same record type describes a war in either list.
        /// </summary>
        public List<WarRecord> Wars { get; set; } = new();
        public List<WarRecord> WarHistory { get; set; } = new();
        /// <summary>Account id to undelivered deliveries.</summary>
        public Dictionary<string, List<Delivery>> Mailbox { get; set; } = new();
    }

    public class ClanRecord
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Status { get; set; } = "";
        public bool Recruiting { get; set; }
        public long CreatedUtc { get; set; }

        public long Xp { get; set; }
        public int Level { get; set; }
        public long Treasury { get; set; }
        public int NextRankId { get; set; }
        public int WarsWon { get; set; }
        public int ActivitiesCompleted { get; set; }
        public List<RankDef> Ranks { get; set; } = new();
        public Dictionary<string, MemberRecord> Members { get; set; } = new();
        public EmblemData Emblem { get; set; } = new();
        /// <summary>
        /// Keyed by item prefab.
        /// </summary>
        public Dictionary<string, int> LevelContributions { get; set; } = new();
        public List<ApplicationRecord> Applications { get; set; } = new();
        public List<LogEntry> Log { get; set; } = new();
        public ClanStorageRecord Storage { get; set; } = new();

        public Dictionary<string, long> Lockouts { get; set; } = new();
        public List<ActivityInstance> Activities { get; set; } = new();
    }

    /// <summary>
    /// A clan's view of one member. AccountRecord keeps its own LastCharacterName and LastSeenUtc,
    /// so the two copies are separate fields.
    /// </summary>
    public class MemberRecord
    {
        public string Account { get; set; } = "";
        public string LastCharacterName { get; set; } = "";
        public int RankId { get; set; }
        public long JoinedUtc { get; set; }
        public long LastSeenUtc { get; set; }
    }

    /// <summary>
    /// Per account, kept whether or not the account is in a clan.
    /// </summary>
    public class AccountRecord
    {
        public string Account { get; set; } = "";
        public string LastCharacterName { get; set; } = "";
        public long ClanId { get; set; }
        public List<long> PendingApplications { get; set; } = new();
        public long LastSeenUtc { get; set; }

        /// <summary>
        /// Bounties this account shared with its clan.
        /// </summary>
        public List<SharedBountyRecord> Bounties { get; set; } = new();
    }

    /// <summary>
    /// A bounty shared with the clan.
    /// </summary>
    public class SharedBountyRecord
    {
        public string Id { get; set; } = "";
        public string MonsterId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Biome { get; set; } = "";
        /// <summary>
        /// Stored as three floats; SharedBounty.Write packs them into one Vector3 for the wire.
        /// </summary>
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float Radius { get; set; }
        /// <summary>
        /// Kept with the record, but SharedBounty.Write sends none of Adds, Slain, Complete or
        /// SharedUtc.
        /// </summary>
        public List<BountyAddRecord> Adds { get; set; } = new();
        public bool Slain { get; set; }
        public bool Complete { get; set; }
        public long SharedUtc { get; set; }
    }

    public class BountyAddRecord
    {
        public string MonsterId { get; set; } = "";
        public int Count { get; set; }
    }

    public class ApplicationRecord
    {
        public string Account { get; set; } = "";
        public string CharacterName { get; set; } = "";
        public string Message { get; set; } = "";
        public long CreatedUtc { get; set; }
    }

    /// <summary>
    /// Log entries keep their tokens and values rather than translated strings, so the
    /// reader's language is applied on that reader's client at that time.
    /// </summary>
    public class LogEntry
    {
        public long Utc { get; set; }
        public string Token { get; set; } = "";
        public List<string> Args { get; set; } = new();
    }

    /// <summary>
    /// Tab contents are kept as strings: a list for shared tabs and a string map for personal ones.
    /// </summary>
    public class ClanStorageRecord
    {
        public List<string> SharedTabs { get; set; } = new();
        public Dictionary<string, string> PersonalTabs { get; set; } = new();
        public bool PersonalUnlocked { get; set; }
    }

    public class WarRecord
    {
        public long Id { get; set; }
        public long ClanA { get; set; }
        public long ClanB { get; set; }
        public WarState State { get; set; }
        public string ProposedBy { get; set; } = "";
        public long ProposedUtc { get; set; }
        public long StartedUtc { get; set; }
        public long EndsUtc { get; set; }
        public long EndedUtc { get; set; }
        public int KillTarget { get; set; }
        public int KillsA { get; set; }
        public int KillsB { get; set; }
        public long PeaceOfferedBy { get; set; }
        public WarEndReason EndReason { get; set; }
        public long Winner { get; set; }

        internal bool Involves(long clanId) => ClanA == clanId || ClanB == clanId;
        /// <summary>
        /// Other assumes clanId is one side of the war. With ClanA 3 and ClanB 7, Other(7) is 3 and
        /// Other(3) is 7, but Other(9) also returns 3, because any id other than ClanA yields
        /// ClanA.
        /// </summary>
        internal long Other(long clanId) => ClanA == clanId ? ClanB : ClanA;
    }

    /// <summary>
    /// One record holds the fields of every activity type side by side. ActivityInfo.Write sends
    /// all of them whatever the Type, so fields of other types reach the client at their stored
    /// values.
    /// </summary>
    public class ActivityInstance
    {
        public long Id { get; set; }
        public ActivityType Type { get; set; }
        public int Difficulty { get; set; }
        public ActivityState State { get; set; }
        public string StartedBy { get; set; } = "";
        public long StartedUtc { get; set; }
        public long BeganUtc { get; set; }
        public long DeadlineUtc { get; set; }
        public long EndedUtc { get; set; }

        /// <summary>User half of the totem's ZDOID.</summary>
        public long TotemUser { get; set; }
        /// <summary>
        /// Joined with TotemUser by ActivityInfo.Write to rebuild the totem's ZDOID.
        /// </summary>
        public uint TotemZdoId { get; set; }
        public float TotemX { get; set; }
        public float TotemY { get; set; }
        public float TotemZ { get; set; }
        /// <summary>Asked for but not placed yet.</summary>
        public bool TotemPending { get; set; }
        public int ParticipantCountAtBegin { get; set; }

        // Raid.
        public string BossId { get; set; } = "";
        /// <summary>
        /// Clients see only the size of this list, as ActivityInfo.Participants.
        /// </summary>
        public List<string> Participants { get; set; } = new();
        public int Phase { get; set; }

        // Goods.
        public List<int> ChestSerials { get; set; } = new();
        /// <summary>
        /// Likewise sent only as a count, into ActivityInfo.Delivered.
        /// </summary>
        public List<int> Delivered { get; set; } = new();
        public bool ChestsSpawned { get; set; }
        public int ChestsTotal { get; set; }
        public string FortressHandle { get; set; } = "";

        // Escort.
        public long DestUser { get; set; }
        /// <summary>
        /// Joined with DestUser on send to rebuild the destination ZDOID, as with the totem.
        /// </summary>
        public uint DestZdoId { get; set; }
        public float DestX { get; set; }
        public float DestY { get; set; }
        public float DestZ { get; set; }
        public bool DestPending { get; set; }

        // Hunt.
        /// <summary>Prefab, required, count, boss.</summary>
        public List<HuntTarget> Targets { get; set; } = new();
    }

    /// <summary>
    /// Used both in the stored instance and on the wire. ActivityInfo writes Prefab, Required,
    /// Count and IsBoss for each target and reads them into new HuntTarget objects.
    /// </summary>
    public class HuntTarget
    {
        public string Prefab { get; set; } = "";
        public int Required { get; set; }
        public int Count { get; set; }
        public bool IsBoss { get; set; }
    }

    /// <summary>
    /// Coins and items queued for one account in ClansWorldState.Mailbox until delivered.
    /// </summary>
    public class Delivery
    {
        public long Id { get; set; }
        public int Coins { get; set; }
        public string Reason { get; set; } = "";
        public List<DeliveryItem> Items { get; set; } = new();
        public List<string> Inventories { get; set; } = new();
        public long CreatedUtc { get; set; }
    }

    public class DeliveryItem
    {
        public string Prefab { get; set; } = "";
        public int Stack { get; set; }
        public int Quality { get; set; }
        public bool Magic { get; set; }
        public int Rarity { get; set; }
    }
}
