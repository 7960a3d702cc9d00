/*
 * Declares the Clans settings as static BepInEx config entries and creates them in Bind, grouped
 * by config section. Most are bound through ValConfig.BindServerConfig with optional range, sync
 * and admin options, while the Client section and the weekly reset day are bound directly on
 * ValConfig.cfg. Every field stays null until Bind runs, so Bind must come before any entry,
 * Tracked or IsSkillExcluded is read. IsSkillExcluded parses the excluded-skills string into a
 * cached set, and Bind hooks that entry's change event to drop the cache so an edited list is
 * parsed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Clans.Server.Model;

namespace Clans.Settings;

internal static class ClansConfig
{
    /// <summary>
    /// Feature switches. Each of them defaults to true in Bind, so a fresh config file starts with
    /// every feature on.
    /// </summary>
    internal static ConfigEntry<bool> EnableParties;
    internal static ConfigEntry<bool> EnableWars;
    internal static ConfigEntry<bool> EnableStorage;
    internal static ConfigEntry<bool> EnableActivities;
    internal static ConfigEntry<bool> EnableBanners;
    internal static ConfigEntry<bool> EnableFeasts;

    internal static ConfigEntry<int>  CreationFee;
    internal static ConfigEntry<int>  NameMinLength;
    internal static ConfigEntry<int>  NameMaxLength;
    internal static ConfigEntry<int>  MaxPendingApplications;
    internal static ConfigEntry<int>  ApplicationExpiryDays;
    internal static ConfigEntry<int>  LogEntriesKept;
    internal static ConfigEntry<bool> TreasuryWithdrawEnabled;
    internal static ConfigEntry<bool> DisbandRefund;

    /// <summary>
    /// Party and raid limits. As their descriptions define them, the defaults allow 4 squads of 5,
    /// so 20 players in one raid, and the upper bounds allow 8 × 10 = 80.
    /// </summary>
    internal static ConfigEntry<int>   MaxPartySize;
    internal static ConfigEntry<int>   MaxSquadsPerRaid;
    internal static ConfigEntry<int>   InviteExpirySeconds;
    internal static ConfigEntry<int>   DisconnectGraceSeconds;
    internal static ConfigEntry<float> PositionRelaySeconds;
    internal static ConfigEntry<float> NearbyInviteRange;

    internal static ConfigEntry<bool>  XpShareEnabled;
    internal static ConfigEntry<float> XpShareFraction;
    internal static ConfigEntry<float> XpShareRange;
    internal static ConfigEntry<bool>  XpShareClanmatesAnyDistance;
    internal static ConfigEntry<string> XpShareExcludedSkills;
    internal static ConfigEntry<float> XpShareBatchSeconds;
    internal static ConfigEntry<float> XpShareMaxFactorPerSecond;

    /// <summary>
    /// Server-wide permissions for the map features. The per-player choices for the same features
    /// are PingClanOnly, VisibleToClan and ShareBounties in the Client group.
    /// </summary>
    internal static ConfigEntry<bool> ClanPings;
    internal static ConfigEntry<bool> ClanPositions;
    internal static ConfigEntry<bool> ClanBounties;

    internal static ConfigEntry<bool> BlockPartyDamage;
    internal static ConfigEntry<bool> BlockClanDamage;
    internal static ConfigEntry<bool> LockTombstones;

    internal static ConfigEntry<int> WarDurationHours;
    internal static ConfigEntry<int> WarProposalExpiryHours;
    internal static ConfigEntry<int> WarKillTargetMin;
    internal static ConfigEntry<int> WarKillTargetMax;
    internal static ConfigEntry<int> WarProposalCooldownHours;
    internal static ConfigEntry<int> WarWinnerClanXp;

    /// <summary>
    /// Together with WeeklyResetHourUtc these fix the reset moment. The defaults give Monday at
    /// 00:00 UTC.
    /// </summary>
    internal static ConfigEntry<DayOfWeek> WeeklyResetDay;
    internal static ConfigEntry<int>       WeeklyResetHourUtc;

    internal static ConfigEntry<float> ActivityParticipantRadius;
    internal static ConfigEntry<bool>  ActivityPinsForEveryone;
    internal static ConfigEntry<bool>  LootRolls;

    internal static ConfigEntry<bool> GlobalChat;
    internal static ConfigEntry<int>  ChatMaxLength;
    internal static ConfigEntry<int>  ChatRateLimit;
    /// <summary>
    /// These chat display settings are declared beside the chat limits, but Bind puts them in the
    /// Client section rather than the Chat section.
    /// </summary>
    internal static ConfigEntry<bool> ChatPanel;
    internal static ConfigEntry<float> ChatIdleOpacity;
    internal static ConfigEntry<bool>  ChatTimestamps;
    internal static ConfigEntry<string> ChatPanelRect;
    internal static ConfigEntry<string> TrackerPosition;
    internal static ConfigEntry<string> PartyFramePosition;

    internal static ConfigEntry<bool> DebugSplitAccountsByCharacter;

    internal static ConfigEntry<bool>  ShowNameplateEmblems;
    internal static ConfigEntry<bool>  ShowPartyFrame;
    internal static ConfigEntry<float> InviteToastSeconds;
    /// <summary>
    /// Per-player client settings, bound straight on the config file without BindServerConfig.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> ClansHotkey;
    internal static ConfigEntry<bool> TrackTrophyHunt;
    internal static ConfigEntry<bool> TrackRace;
    internal static ConfigEntry<bool> TrackWorldBoss;
    internal static ConfigEntry<bool> PingClanOnly;
    internal static ConfigEntry<bool> VisibleToClan;
    internal static ConfigEntry<bool> ShareBounties;
    internal static ConfigEntry<bool> AnnounceBounties;
    internal static ConfigEntry<bool> PrivateTombstones;

    /// <summary>
    /// Section and key strings identify each entry in the config file. Changing one binds a
    /// different entry, so a value already saved under the old name is no longer read.
    /// </summary>
    internal static void Bind()
    {
        EnableParties  = ValConfig.BindServerConfig("Features", "Parties", true, "Lets players form parties and raids.");
        EnableWars     = ValConfig.BindServerConfig("Features", "Wars",    true, "Lets clans declare war on each other.");
        EnableStorage  = ValConfig.BindServerConfig("Features", "Clan Storage", true,
            "Lets clans buy and use storage tabs for items. Off: clans only keep coins, in their treasury; items already stored stay there until this is turned back on. Which items may be stored is set in storage.yaml.");
        EnableActivities = ValConfig.BindServerConfig("Features", "Clan Activities", true,
            "Lets clans run weekly activities (Trophy Hunt, Race, World Boss Battles).");
        EnableBanners = ValConfig.BindServerConfig("Features", "Clan Banners", true,
            "Lets clan members build clan banners, in seven colours, which show their clan's emblem to everyone. Banners already up keep showing it.");
        EnableFeasts = ValConfig.BindServerConfig("Features", "Guild Feasts", true,
            "Lets clan members set out guild feasts, stronger copies of the vanilla feasts that anyone may eat from, unlocked by clan level. Which feasts, their cost and strength are set in feasts.yaml.");

        // Only Log Entries Kept in this group passes synced: true. The others here pass only range
        // bounds, or nothing at all for the two switches.
        CreationFee              = ValConfig.BindServerConfig("Clans", "Creation Fee", 1000, "Coins the founder pays to create a clan.", minValue: 0, maxValue: 100000);
        NameMinLength            = ValConfig.BindServerConfig("Clans", "Name Min Length", 3, "Shortest clan name allowed.", minValue: 1, maxValue: 32);
        NameMaxLength            = ValConfig.BindServerConfig("Clans", "Name Max Length", 24, "Longest clan name allowed.", minValue: 4, maxValue: 32);
        MaxPendingApplications   = ValConfig.BindServerConfig("Clans", "Max Pending Applications", 10, "How many clans one player can have applied to at once.", minValue: 1, maxValue: 50);
        ApplicationExpiryDays    = ValConfig.BindServerConfig("Clans", "Application Expiry Days", 7, "Days before an unanswered application is withdrawn.", minValue: 1, maxValue: 60);
        LogEntriesKept           = ValConfig.BindServerConfig("Clans", "Log Entries Kept", 100, "How many recent actions each clan's log keeps.", synced: true, minValue: 10, maxValue: 500);
        TreasuryWithdrawEnabled  = ValConfig.BindServerConfig("Clans", "Treasury Withdraw Enabled", true, "Lets ranks with the treasury withdraw permission take coins out of the clan treasury.");
        DisbandRefund            = ValConfig.BindServerConfig("Clans", "Disband Refund", false, "When a clan disbands, sends its treasury to the leader instead of losing it.");

        // Position Relay Seconds is the one synced entry in this group. The rest carry only their
        // minValue and maxValue bounds.
        MaxPartySize          = ValConfig.BindServerConfig("Parties", "Max Party Size", 5, "Players in one party (squad).", minValue: 2, maxValue: 10);
        MaxSquadsPerRaid      = ValConfig.BindServerConfig("Parties", "Max Squads Per Raid", 4, "Parties that can join one raid.", minValue: 1, maxValue: 8);
        InviteExpirySeconds   = ValConfig.BindServerConfig("Parties", "Invite Expiry Seconds", 60, "Seconds before an unanswered party invite lapses.", minValue: 10, maxValue: 600);
        DisconnectGraceSeconds = ValConfig.BindServerConfig("Parties", "Disconnect Grace Seconds", 120, "Seconds a disconnected player keeps their party slot.", minValue: 0, maxValue: 1800);
        PositionRelaySeconds  = ValConfig.BindServerConfig("Parties", "Position Relay Seconds", 2f, "Seconds between party position and health updates (and clan map positions).", synced: true, minValue: 0.5f, maxValue: 10f);
        NearbyInviteRange     = ValConfig.BindServerConfig("Parties", "Nearby Invite Range", 40f, "Metres within which players show in the Nearby invite list.", minValue: 5f, maxValue: 200f);

        // Worked example from the descriptions: with Fraction 0.25, a party member outside the
        // gainer's clan who is within 50 metres gets 1 point of a 4-point skill gain. Batch
        // Seconds and Max Factor Per Second are synced, and the other entries in this group are
        // not.
        XpShareEnabled             = ValConfig.BindServerConfig("Experience Sharing", "Enabled", true, "Party members share part of the skill experience they gain.");
        XpShareFraction            = ValConfig.BindServerConfig("Experience Sharing", "Fraction", 0.25f, "Share of each skill gain that party members outside the gainer's clan receive. Clanmates receive the share their clan's level gives (levels.yaml).", minValue: 0f, maxValue: 1f);
        XpShareRange               = ValConfig.BindServerConfig("Experience Sharing", "Range", 50f, "Metres within which party members outside the gainer's clan share experience. Clanmates use their clan level's range (levels.yaml).", minValue: 5f, maxValue: 500f);
        XpShareClanmatesAnyDistance = ValConfig.BindServerConfig("Experience Sharing", "Clanmates Any Distance", true, "Lets clanmates in the same party share experience at any distance once their clan's level allows it (XpShareAnyDistance in levels.yaml). Off: never.");
        XpShareExcludedSkills      = ValConfig.BindServerConfig("Experience Sharing", "Excluded Skills", "Run,Jump,Swim,Sneak", "Comma-separated skill names that are never shared.");
        XpShareBatchSeconds        = ValConfig.BindServerConfig("Experience Sharing", "Batch Seconds", 2f, "Seconds of skill gains bundled into one network message.", synced: true, minValue: 0.5f, maxValue: 10f);
        XpShareMaxFactorPerSecond  = ValConfig.BindServerConfig("Experience Sharing", "Max Factor Per Second", 10f, "Cap on how much skill gain one player can share per second, against exploits.", synced: true, minValue: 0.5f, maxValue: 100f);
        // The handler runs after the entry is assigned on the line above. Without it,
        // excludedSkillsCache would keep the list parsed before the setting was edited, until
        // restart.
        XpShareExcludedSkills.SettingChanged += (_, _) => excludedSkillsCache = null;

        ClanPings     = ValConfig.BindServerConfig("Map", "Clan Pings", true, "Lets players send their map pings to their clan only, with a switch on the large map.");
        ClanPositions = ValConfig.BindServerConfig("Map", "Clan Positions", true, "Lets players show their map position to their clan only, with a switch on the large map.");
        ClanBounties  = ValConfig.BindServerConfig("Map", "Clan Bounties", true, "Lets players show their Epic Loot bounties on their clanmates' maps, with a switch on the large map. Needs Epic Loot with API 2.");

        BlockPartyDamage = ValConfig.BindServerConfig("PvP", "Block Party Damage", true, "Party members cannot hurt each other, even with PvP on.");
        BlockClanDamage  = ValConfig.BindServerConfig("PvP", "Block Clan Damage", true, "Clanmates cannot hurt each other, even with PvP on.");

        LockTombstones = ValConfig.BindServerConfig("Tombstones", "Lock To Clan", true, "Only a tombstone's owner and their clanmates can open it, so nobody else can loot a player killed in PvP or take what they left behind. A player without a clan is the only one who can open theirs, and players can make theirs private. Off: anyone can open any tombstone, as in vanilla.");

        // Hour values, worked: the default 168 is 7 days, and the Duration upper bound 2160 is 90
        // days. The Proposal Expiry bound 336 is 14 days, and the Cooldown bound 720 is 30 days.
        WarDurationHours         = ValConfig.BindServerConfig("Wars", "Duration Hours", 168, "Hours a war lasts before it ends on its own.", minValue: 1, maxValue: 2160);
        WarProposalExpiryHours   = ValConfig.BindServerConfig("Wars", "Proposal Expiry Hours", 24, "Hours a declaration of war waits for an answer.", minValue: 1, maxValue: 336);
        WarKillTargetMin         = ValConfig.BindServerConfig("Wars", "Kill Target Min", 5, "Smallest kill target a clan can set when declaring war.", minValue: 1, maxValue: 1000);
        WarKillTargetMax         = ValConfig.BindServerConfig("Wars", "Kill Target Max", 100, "Largest kill target a clan can set when declaring war. 0 turns kill targets off.", minValue: 0, maxValue: 10000);
        WarProposalCooldownHours = ValConfig.BindServerConfig("Wars", "Redeclare Cooldown Hours", 24, "Hours before the same two clans can go to war again.", minValue: 0, maxValue: 720);
        WarWinnerClanXp          = ValConfig.BindServerConfig("Wars", "Winner Clan XP", 500, "Clan experience for winning a war by kill target.", minValue: 0, maxValue: 100000);

        // This entry goes through ValConfig.cfg.Bind with a ConfigDescription that has no
        // acceptable-value list, so any DayOfWeek value is accepted. The IsAdminOnly attribute
        // marks it for ConfigurationManager.
        WeeklyResetDay     = ValConfig.cfg.Bind("Weekly Reset", "Day", DayOfWeek.Monday, new ConfigDescription("Day of the week clan activities reset.",
            null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        WeeklyResetHourUtc = ValConfig.BindServerConfig("Weekly Reset", "Hour UTC", 0, "Hour of the day (UTC) clan activities reset.", minValue: 0, maxValue: 23);

        // Participant Radius is measured from an activity totem and ranges from 10 to 500 metres.
        // Both switches default to on.
        ActivityParticipantRadius = ValConfig.BindServerConfig("Activities", "Participant Radius", 60f, "Metres from an activity totem within which clan members count as taking part.", minValue: 10f, maxValue: 500f);
        ActivityPinsForEveryone   = ValConfig.BindServerConfig("Activities", "Map Markers For Everyone", true, "Every player sees every clan's activity totems and race destinations on the map. Off: only the clan's own members see them.");
        LootRolls                 = ValConfig.BindServerConfig("Activities", "Loot Rolls", true, "Members who take part in an activity together in a party or raid roll Need, Greed or Pass for its magic item rewards, dropped at the activity. Needs Item Favorite Framework (with its loot rolls on) and Epic Loot on the server; otherwise rewards arrive by mailbox.");

        // Server chat limits. The chat panel's own look and placement entries are bound later in
        // the Client section.
        GlobalChat    = ValConfig.BindServerConfig("Chat", "Global Chat", true, "A server-wide chat channel (/g), where players can also post party and clan invites.");
        ChatMaxLength = ValConfig.BindServerConfig("Chat", "Max Message Length", 300, "Longest Global, Clan, Party or Raid chat message, in characters.", minValue: 20, maxValue: 1000);
        ChatRateLimit = ValConfig.BindServerConfig("Chat", "Messages Per 10 Seconds", 8, "How many Clans chat messages one player may send in 10 seconds. 0: no limit.", minValue: 0, maxValue: 100);

        // This is the only entry in Bind that passes adminOnly: true.
        DebugSplitAccountsByCharacter = ValConfig.BindServerConfig("Debug", "Split Accounts By Character", false, "Treats each character as its own account, so one person can test with two characters. Never leave this on for real play.", adminOnly: true);

        // Client entries use plain ConfigFile.Bind with a default and a description string. No
        // range applies to them, except ChatIdleOpacity below.
        ShowNameplateEmblems = ValConfig.cfg.Bind("Client", "Show Nameplate Emblems", true, "Shows clan emblems next to player names.");
        ShowPartyFrame       = ValConfig.cfg.Bind("Client", "Show Party Frame", true, "Shows your party on the left side of the screen.");
        InviteToastSeconds   = ValConfig.cfg.Bind("Client", "Invite Toast Seconds", 8f, "Seconds a party invite notice stays on screen.");
        ChatPanel            = ValConfig.cfg.Bind("Client", "Chat Panel", true, "Replaces the chat window with the Clans chat panel (tabs for Global, Clan, Party and Raid, clickable links). Off, or with Chatter installed, Clans chat lines go into the usual chat window. Takes effect on the next login.");
        // BepInEx applies the AcceptableValueRange when a value is set, so the opacity stays
        // between 0 and 1.
        ChatIdleOpacity      = ValConfig.cfg.Bind("Client", "Chat Idle Opacity", 0f, new ConfigDescription("How visible the chat panel stays while nobody is chatting: 0 hides it, 1 keeps it fully visible.", new AcceptableValueRange<float>(0f, 1f)));
        ChatTimestamps       = ValConfig.cfg.Bind("Client", "Chat Timestamps", true, "Shows the time of each chat message in the chat panel.");
        // The three position entries default to an empty string, which their descriptions give as
        // the default placement.
        ChatPanelRect        = ValConfig.cfg.Bind("Client", "Chat Panel Position", "", "Where the chat panel sits and how big it is (x, y, width, height from the bottom-left); set by dragging it. Empty: the default spot.");
        TrackerPosition      = ValConfig.cfg.Bind("Client", "Tracker Position", "", "Where the activity tracker sits, as fractions of the screen (x, y from the bottom-left); set from the Layout button in the Clans window. Empty: next to the minimap.");
        PartyFramePosition   = ValConfig.cfg.Bind("Client", "Party Frame Position", "", "Where the party frame sits, as fractions of the screen (x, y from the bottom-left); set from the Layout button in the Clans window. Empty: the default spot at the left.");
        // KeyboardShortcut.Empty means no hotkey is set until the player assigns one.
        ClansHotkey          = ValConfig.cfg.Bind("Client", "Clans Window Hotkey", KeyboardShortcut.Empty, "Opens the Clans window. Useful when another mod replaces the inventory screen.");
        TrackTrophyHunt = ValConfig.cfg.Bind("Client", "Track Trophy Hunt", true, "Lists your clan's Trophy Hunt kills next to the minimap while it runs. Also switched from the tracker button in the inventory.");
        TrackRace       = ValConfig.cfg.Bind("Client", "Track Race", true, "Shows your clan's Race next to the minimap while it runs. Also switched from the tracker button in the inventory.");
        TrackWorldBoss  = ValConfig.cfg.Bind("Client", "Track World Boss", true, "Shows your clan's World Boss Battle next to the minimap while it runs. Also switched from the tracker button in the inventory.");
        // Per-player switches matching the Map-section server settings ClanPings, ClanPositions
        // and ClanBounties. Their defaults are all off.
        PingClanOnly        = ValConfig.cfg.Bind("Client", "Ping Clan Only", false, "Your map pings are seen by your clan only. Also switched on the large map.");
        VisibleToClan       = ValConfig.cfg.Bind("Client", "Visible To Clan", false, "Your clan sees where you are on the map, even while you are not visible to other players. Also switched on the large map.");
        ShareBounties       = ValConfig.cfg.Bind("Client", "Share Bounties", false, "Your clan sees the areas of your Epic Loot bounties on their maps, so they can help. Also switched on the large map.");
        AnnounceBounties    = ValConfig.cfg.Bind("Client", "Announce Bounties", false, "When you take a bounty while sharing them, a line in clan chat shows your clanmates where it is.");
        PrivateTombstones   = ValConfig.cfg.Bind("Client", "Private Tombstones", false, "Only you can open your tombstones, not your clanmates. Applies to tombstones made from then on; alt-use (Shift + E) on one of your own tombstones switches that one.");
    }

    /// <summary>
    /// Returns the client tracker switch for an activity. TrophyHunt and Race have their own
    /// entries, and any other value, including an undefined one, falls through to TrackWorldBoss.
    /// </summary>
    internal static ConfigEntry<bool> Tracked(ActivityType type) => type switch
    {
        ActivityType.TrophyHunt => TrackTrophyHunt,
        ActivityType.Race       => TrackRace,
        _                       => TrackWorldBoss,
    };

    /// <summary>
    /// Null means the set has not been built yet, or the excluded-skills setting changed since it
    /// was last built.
    /// </summary>
    private static HashSet<string> excludedSkillsCache;

    /// <summary>
    /// Builds the set on the first call after start or after a change, then answers from it. The
    /// string is split on commas, each piece is trimmed and empty pieces are dropped, and matching
    /// ignores case. Example: "Run, jump,,Swim" gives {Run, jump, Swim}, so Jump is excluded. A
    /// null value becomes "", which gives an empty set, so nothing is excluded.
    /// </summary>
    internal static bool IsSkillExcluded(Skills.SkillType skill)
    {
        excludedSkillsCache ??= new HashSet<string>(
            (XpShareExcludedSkills.Value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        // skill.ToString() yields the enum member name, so entries in the setting must be spelled
        // as the SkillType names.
        return excludedSkillsCache.Contains(skill.ToString());
    }
}
