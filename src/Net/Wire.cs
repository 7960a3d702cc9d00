/*
 * Holds the constants shared by the network layer: caps on bounty sizes and ranges, caps on chat
 * shares, the byte-backed chat channel and link kinds, and the ushort operation codes. Every enum
 * member is given an explicit literal. Its value therefore stays fixed when members are added,
 * removed or reordered. Codes are grouped in numbered ranges with unassigned values between them.
 */
namespace Clans.Net
{
    internal static class BountyLimits
    {
        /// <summary>
        /// These are integer count and length caps, next to float caps for radius and coordinates.
        /// </summary>
        internal const int MaxPerAccount = 20;
        internal const int MaxAdds = 10;
        internal const int MaxId = 128;
        internal const int MaxMonsterId = 64;
        internal const int MaxName = 64;
        internal const int MaxBiome = 32;
        /// <summary>
        /// A radius must fall between 5 and 500. MaxCoordinate caps a coordinate at 100000.
        /// </summary>
        internal const float MinRadius = 5f;
        internal const float MaxRadius = 500f;
        internal const float MaxCoordinate = 100000f;
    }

    /// <summary>
    /// Values 0–3 and 10–13 form two groups, and 4–9 are unassigned. Casting an arbitrary byte to
    /// this enum yields a value that matches no member.
    /// </summary>
    internal enum ChatChannel : byte
    {
        Say = 0,
        Shout = 1,
        Whisper = 2,
        System = 3,
        Global = 10,
        Clan = 11,
        Party = 12,
        Raid = 13,
    }

    internal enum ChatLinkKind : byte
    {
        /// <summary>
        /// Link kinds run 0 to 3 in a byte.
        /// </summary>
        Item = 0,
        PartyInvite = 1,
        ClanInvite = 2,
        Bounty = 3,
    }

    /// Chat share limits.
    internal static class ChatLimits
    {
        /// Share links per message (item shares and invites)
        internal const int MaxLinks = 4;
        /// Client-authored link label
        internal const int MaxLinkLabel = 80;
        /// ZPackage ToBase64 of one item
        internal const int MaxItemPayload = 6000;
        /// <summary>
        /// This is a length cap, set alongside the label and payload caps above it.
        /// </summary>
        internal const int MaxPlatformId = 96;
    }

    /// <summary>
    /// Backed by ushort, so every code must fit in 0 to 65535. None at 0 is also the value of an
    /// unset field.
    /// </summary>
    internal enum Op : ushort
    {
        None = 0,
        Hello = 100,
        Ping = 101,
        CreateClan = 110,
        ConfirmCreateFee = 111,
        Apply = 112,
        WithdrawApplication = 113,
        ResolveApplication = 114,
        Leave = 115,
        Kick = 116,
        SetRank = 117,
        TransferLeader = 118,
        Disband = 119,
        EditInfo = 120,
        EditEmblem = 121,
        EditRanks = 122,
        RequestDetail = 123,
        DonateTreasury = 124,
        WithdrawTreasury = 125,
        CancelCreate = 126,
        ContributeLevel = 127,
        UpgradeLevel = 128,
        BuyFeast = 129,
        ProposeWar = 130,
        RespondWar = 131,
        CancelWarProposal = 132,
        OfferPeace = 133,
        RespondPeace = 134,
        ReportPvpDeath = 135,
        CreateParty = 140,
        InviteParty = 141,
        RespondInvite = 142,
        LeaveParty = 143,
        KickParty = 144,
        SetPartyLeader = 145,
        InviteSquadToRaid = 146,
        LeaveRaid = 147,
        MoveToSquad = 148,
        SetRaidLeader = 149,
        /// <summary>
        /// These are declared before PlayerStatus, yet their values of 190–193 are higher.
        /// Declaration order has no effect on explicit values.
        /// </summary>
        ChatSend = 190,
        ChatPostInvite = 191,
        ChatJoinInvite = 192,
        ChatAttach = 193,
        PlayerStatus = 150,
        MapSharing = 151,
        BountyReport = 152,
        /// <summary>
        /// This is 155, which leaves 153 and 154 unassigned after BountyReport at 152.
        /// </summary>
        SkillXpBatch = 155,
        OpenStorage = 160,
        StorageSnapshot = 161,
        CloseStorage = 162,
        BuyStorageUpgrade = 163,
        ReadStorage = 164,
        StartActivity = 170,
        CancelActivity = 171,
        BeginActivity = 172,
        ReportKill = 173,
        ReportWorldBossState = 174,
        /// <summary>
        /// 176 follows 174, so 175 is unassigned.
        /// </summary>
        ReportRaceChests = 176,
        TakeRaceChest = 177,
        AckDelivery = 180,
        /// <summary>
        /// Codes from 200 upward begin a second group. Welcome, Response and Pong sit at 200 to
        /// 202.
        /// </summary>
        Welcome = 200,
        Response = 201,
        Pong = 202,
        DirectoryFull = 210,
        RosterFull = 212,
        MyAccount = 214,
        ClanDetail = 215,
        PartyState = 220,
        Invite = 221,
        InviteClosed = 222,
        PartyPositions = 223,
        ClanPositions = 224,
        SkillXpShare = 225,
        ClanBounties = 226,
        StorageLease = 230,
        StorageResync = 231,
        StorageClosed = 232,
        ActivityState = 240,
        HuntTargetsGlobal = 241,
        RewardGrant = 245,
        Notify = 250,
        ChatMessage = 255,
        ChatAttachments = 256,
        /// <summary>
        /// ConfigSync at 260 is the highest code in use.
        /// </summary>
        ConfigSync = 260,
    }
}
