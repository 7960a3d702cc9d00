/*
 * Keeps a client-side mirror of the server's clan state and drives the handshake that starts it.
 * Init points each server message type at a handler here; every handler replaces its whole slice
 * (directory, roster, own account, clan detail) and then raises an event for the UI. After the
 * local player spawns, Tick resends Hello every few seconds until a Welcome arrives. The Welcome
 * sets the account, the clock offset behind ServerNow and the pay period. Shutting down the
 * network clears everything and resets each subsystem. ClanMap holds the latest clanmate positions
 * and can route pings to clanmates only, and ClanNotices puts result text on the HUD.
 */
using System.Collections.Generic;
using Clans.Compat;
using Clans.Core;
using Clans.Gameplay;
using Clans.Net;
using Clans.Server.Model;
using Clans.Settings;
using Clans.UI;
using HarmonyLib;
using UnityEngine;

namespace Clans.Client;

// Runs on the player's machine and mirrors the server's clan state for the UI.
internal static class ClanClient
{
    /// <summary>
    /// Delay between Hello resends while no Welcome has arrived. The first send happens on the next
    /// Tick, because the spawn patch zeroes the timer.
    /// </summary>
    private const float HelloRetrySeconds = 5f;

    /// <summary>
    /// Seconds to add to the local Unix clock to get the server's clock, set by OnWelcome. For
    /// example, server 1000 and local 990 give an offset of 10.
    /// </summary>
    private static long serverClockOffset;
    private static bool helloWanted;
    private static float helloTimer;
    /// <summary>
    /// Set by the first Welcome after a reset. Cleared once the clan status line is posted, or when
    /// the account turns out to have no clan.
    /// </summary>
    private static bool loginStatusDue;

    /// <summary>
    /// Stays true from the first Welcome until OnWorldUnload. It stops Hello retries and lets
    /// ReportSharing send.
    /// </summary>
    internal static bool Welcomed { get; private set; }
    internal static ModPresence.Capability ServerCapabilities { get; private set; }
    internal static long PeriodStartUtc { get; private set; }
    internal static long PeriodEndUtc { get; private set; }
    internal static ClanDetailInfo MyClan { get; private set; }
    internal static int DirectoryVersion { get; private set; }
    internal static int RosterVersion { get; private set; }

    internal static string MyAccount { get; private set; } = "";
    /// <summary>
    /// Keyed by clan id and rebuilt from scratch by every directory message.
    /// </summary>
    internal static readonly Dictionary<long, ClanSummary> Clans = new Dictionary<long, ClanSummary>();
    internal static readonly List<WarSummary> Wars = new List<WarSummary>();
    /// <summary>
    /// Keyed by account and rebuilt from scratch by every roster message.
    /// </summary>
    internal static readonly Dictionary<string, RosterEntry> Roster = new Dictionary<string, RosterEntry>();

    /// <summary>
    /// Starts as an empty info, whose ClanId of 0 means no clan. OnWorldUnload puts a fresh one
    /// back.
    /// </summary>
    internal static MyAccountInfo Me { get; private set; } = new MyAccountInfo();

    internal static event System.Action DirectoryChanged;
    internal static event System.Action RosterChanged;
    internal static event System.Action AccountChanged;
    internal static event System.Action DetailChanged;

    /// <summary>
    /// Registers the handlers for server replies, then initializes the client subsystems so they
    /// can register theirs.
    /// </summary>
    internal static void Init()
    {
        ClanRequests.Init();
        ClanNet.RegisterClient(Op.Welcome, OnWelcome);
        ClanNet.RegisterClient(Op.DirectoryFull, OnDirectory);
        ClanNet.RegisterClient(Op.RosterFull, OnRoster);
        ClanNet.RegisterClient(Op.MyAccount, OnMyAccount);
        ClanNet.RegisterClient(Op.ClanDetail, OnDetail);
        ClanNet.RegisterClient(Op.Notify, OnNotify);
        ClanNet.RegisterClient(Op.Pong, OnPong);

        RewardClient.Init();
        PartyClient.Init();
        SkillShareClient.Init();
        ClanStorageClient.Init();
        ActivityClient.Init();
        ChatClient.Init();
        ClanMap.Init();
        BountyShare.Init();
    }

    /// <summary>
    /// Current server time in Unix seconds. The offset is zero until the first Welcome, so before
    /// then this is local time.
    /// </summary>
    internal static long ServerNow => System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() + serverClockOffset;

    /// <summary>
    /// A ClanId of 0 means no clan throughout this code.
    /// </summary>
    internal static bool InClan => Me != null && Me.ClanId != 0;

    /// <summary>
    /// Frame driver. It pumps requests, runs the Hello retry countdown, ticks each subsystem and
    /// posts the pending login status line.
    /// </summary>
    internal static void Tick(float dt)
    {
        ClanRequests.Tick();
        if (helloWanted && !Welcomed)
        {
            helloTimer -= dt;
            if (helloTimer <= 0f)
            {
                helloTimer = HelloRetrySeconds;
                // The Hello body is just the integer 2. The timer is reset first, so the next
                // attempt waits the full interval.
                ClanRequests.Report(Op.Hello, pkg => pkg.Write(2));
            }
        }

        RewardClient.Tick(dt);
        PartyClient.Tick();
        SkillShareClient.Tick(dt);
        ClanStorageClient.Tick(dt);
        RaceChests.Tick(dt);
        ActivityPins.Tick(dt);
        BountyShare.Tick(dt);
        BountyPins.Tick(dt);
        ChatClient.Tick();
        ChatPanel.Ensure();

        // The status line needs both the clan detail and the chat instance, so it waits until both
        // exist. The flag is cleared first, so the line posts only once.
        if (loginStatusDue && MyClan != null && Chat.instance != null)
        {
            loginStatusDue = false;
            ChatLog.AddClanStatus(MyClan.Name, MyClan.Status);
        }
    }

    /// <summary>
    /// Clears every mirrored collection and version back to its starting value, so the next world
    /// begins with a fresh handshake. It then resets each subsystem and raises ApiEvents so
    /// listeners see the empty state.
    /// </summary>
    internal static void OnWorldUnload()
    {
        Welcomed = false;
        helloWanted = false;
        loginStatusDue = false;
        MyAccount = "";
        Clans.Clear();
        Wars.Clear();
        Roster.Clear();
        Me = new MyAccountInfo();
        MyClan = null;
        DirectoryVersion = 0;
        RosterVersion = 0;

        ClanRequests.Reset();
        RewardClient.Reset();
        PartyClient.Reset();
        SkillShareClient.Reset();
        ClanStorageClient.Reset();
        ActivityClient.Reset();
        ActivityPins.Reset();
        ChatClient.Reset();
        ClanMap.Reset();
        BountyShare.Reset();
        BountyPins.Reset();
        PlayerMap.Reset();
        WeeklyClock.DebugOffsetSeconds = 0;
        ApiEvents.RaiseChanged();
    }

    /// <summary>
    /// Returns null for id 0 or for an id not in the directory.
    /// </summary>
    internal static ClanSummary Clan(long id)
    {
        if (id == 0)
            return null;
        Clans.TryGetValue(id, out ClanSummary clan);
        return clan;
    }

    internal static RosterEntry RosterOf(string account)
    {
        if (string.IsNullOrEmpty(account))
            return null;
        Roster.TryGetValue(account, out RosterEntry entry);
        return entry;
    }

    /// <summary>
    /// For the player's own account, Me is used. It arrives on its own message and can be newer
    /// than the roster. Any other account comes from the roster, or 0 when it is unknown.
    /// </summary>
    internal static long ClanIdOf(string account)
    {
        if (account == MyAccount)
            return Me.ClanId;
        return RosterOf(account)?.ClanId ?? 0;
    }

    internal static ClanSummary ClanOfPlayer(Player player)
    {
        // Account, then clan id, then summary. Any step that finds nothing ends in null.
        return Clan(ClanIdOf(PlayerMap.AccountOf(player)));
    }

    /// <summary>
    /// Returns the first war in Wars order that is Active and involves both clans. A pair with no
    /// clan, or the same clan twice, never matches.
    /// </summary>
    internal static WarSummary ActiveWar(long clanA, long clanB)
    {
        if (clanA == 0 || clanB == 0 || clanA == clanB)
            return null;
        foreach (WarSummary war in Wars)
        {
            if (war.State == WarState.Active && war.Involves(clanA) && war.Involves(clanB))
                return war;
        }

        return null;
    }

    internal static bool HasPermission(ClanPermission permission)
    {
        // Checks the permission bits from the latest account message.
        return Me != null && ClanPermissions.Has(Me.Permissions, permission);
    }

    /// <summary>
    /// Raised with the ping round trip in milliseconds.
    /// </summary>
    internal static event System.Action<float> PongReceived;

    // Welcome: protocol, account, server clock, pay period, optional mod caps.
    private static void OnWelcome(uint reqId, ZPackage body)
    {
        // The reads must follow the server's field order: protocol, account, clock, period start,
        // period end, capabilities.
        int protocolVersion = body.ReadInt();
        MyAccount = body.ReadString();
        long serverNow = body.ReadLong();
        PeriodStartUtc = body.ReadLong();
        PeriodEndUtc = body.ReadLong();
        ServerCapabilities = (ModPresence.Capability)body.ReadInt();
        // The server sends its own time, and the difference from local time is kept as an offset.
        serverClockOffset = serverNow - System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Only the first Welcome after a reset queues the login status. A later Welcome while
        // already welcomed does not post it again.
        if (!Welcomed)
            loginStatusDue = true;
        Welcomed = true;
        // Sent here because ReportSharing sends nothing until Welcomed is true.
        ClanMap.ReportSharing();
        BountyShare.OnWelcome();
        Logger.LogDebug($"Clans server says hello: account {MyAccount}, protocol {protocolVersion}.");
    }

    private static void OnDirectory(uint reqId, ZPackage body)
    {
        // Clans and wars are cleared and refilled, so anything missing from the message
        // disappears. When a clan id repeats, the last entry wins.
        DirectoryVersion = body.ReadInt();
        Clans.Clear();
        int clanCount = body.ReadInt();
        for (int i = 0; i < clanCount; i++)
        {
            ClanSummary clan = ClanSummary.Read(body);
            Clans[clan.Id] = clan;
        }

        Wars.Clear();
        int warCount = body.ReadInt();
        for (int i = 0; i < warCount; i++)
            Wars.Add(WarSummary.Read(body));

        Raise(DirectoryChanged);
    }

    private static void OnRoster(uint reqId, ZPackage body)
    {
        // The same full replace as the directory. When an account repeats, the last entry wins.
        RosterVersion = body.ReadInt();
        Roster.Clear();
        int count = body.ReadInt();
        for (int i = 0; i < count; i++)
        {
            RosterEntry entry = RosterEntry.Read(body);
            Roster[entry.Account] = entry;
        }

        Raise(RosterChanged);
    }

    private static void OnMyAccount(uint reqId, ZPackage body)
    {
        Me = MyAccountInfo.Read(body);
        // If the message has an empty account, the account from Welcome is kept.
        if (!string.IsNullOrEmpty(Me.Account))
            MyAccount = Me.Account;
        // Without a clan there is no own detail and no status to report, so both are dropped.
        if (Me.ClanId == 0)
        {
            MyClan = null;
            loginStatusDue = false;
        }

        Raise(AccountChanged);
    }

    private static void OnDetail(uint reqId, ZPackage body)
    {
        ClanDetailInfo detail = ClanDetailInfo.Read(body);
        // Once joined, our own clan owns this view. A clan the player does not
        // belong to can still be browsed from the list — that must not steal it.
        if (Me.ClanId != 0 && detail.Id != Me.ClanId)
            return;
        // While the player has no clan, any detail is accepted, so MyClan can hold a clan being
        // browsed.
        MyClan = detail;
        Raise(DetailChanged);
    }

    private static void OnNotify(uint reqId, ZPackage body)
    {
        // Status 0 is success and shows top-left as info. Any other value shows in the center as
        // an error. The text comes from the line key and its string arguments.
        byte status = body.ReadByte();
        string line = body.ReadString();
        int argCount = body.ReadInt();
        string[] args = new string[argCount];
        for (int i = 0; i < argCount; i++)
            args[i] = body.ReadString();

        string text = new NetResult(status == 0, line, args, null).Message();
        if (status == 0)
            ClanNotices.ShowInfo(text);
        else
            ClanNotices.ShowError(text);
    }

    private static void OnPong(uint reqId, ZPackage body)
    {
        // The server echoes the DateTime ticks that went out with the ping, so the gap to now is
        // the round trip. For example, 5,000,000 ticks is 500 ms.
        long sentTick = body.ReadLong();
        float ms = (float)System.TimeSpan.FromTicks(System.DateTime.UtcNow.Ticks - sentTick).TotalMilliseconds;
        PongReceived?.Invoke(ms);
    }

    private static void Raise(System.Action handler)
    {
        // A subscriber touching a UI element Valheim already destroyed must not
        // skip the subscribers after it.
        if (handler == null)
            return;
        // Each subscriber runs on its own. A failure is logged and the loop goes on to the next
        // one.
        foreach (System.Delegate subscriber in handler.GetInvocationList())
        {
            try
            {
                ((System.Action)subscriber)();
            }
            catch (System.Exception exception)
            {
                Logger.LogError($"A Clans update listener failed: {exception}");
            }
        }
    }

    // Leaving the world (the game's network shutdown) resets the client state.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class WorldUnloadPatch
    {
        private static void Postfix() => OnWorldUnload();
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class SpawnedPatch
    {
        /// <summary>
        /// Only the local player's spawn starts the handshake, and only while not yet welcomed. A
        /// zero timer makes the next Tick send Hello at once.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Welcomed)
                return;
            helloWanted = true;
            helloTimer = 0f;
        }
    }
}

// The local player's clan map: clanmate positions and clan-only pings.
internal static class ClanMap
{
    // The padding keeps a marker from blinking off under a brief network pause.
    private const float PositionLifetime = 12f;

    /// <summary>
    /// Both features need their config switch on and the player in a clan.
    /// </summary>
    internal static bool PingsAvailable => ClansConfig.ClanPings.Value && ClanClient.InClan;
    internal static bool PositionsAvailable => ClansConfig.ClanPositions.Value && ClanClient.InClan;

    /// <summary>
    /// True only while the list came within the last 12 seconds of unscaled time. For example, data
    /// received at 100 is current at 111 and stale at 113.
    /// </summary>
    internal static bool ClanmatesCurrent =>
        Clanmates.Count > 0 && ClanClient.InClan &&
        Time.unscaledTime - receivedAt <= PositionLifetime;

    internal struct Clanmate
    {
        internal string Account;
        internal Vector3 Position;
    }

    internal static readonly List<Clanmate> Clanmates = new List<Clanmate>();

    /// <summary>
    /// Starting one lifetime in the past makes any leftover list read as stale.
    /// </summary>
    private static float receivedAt = -PositionLifetime;

    internal static void Init()
    {
        ClanNet.RegisterClient(Op.ClanPositions, OnPositions);
        // Each change to the visibility setting resends the preference.
        ClansConfig.VisibleToClan.SettingChanged += (_, _) => ReportSharing();
    }

    internal static void Reset()
    {
        Clanmates.Clear();
        receivedAt = -PositionLifetime;
    }

    // Sent on connect and whenever the setting changes.
    internal static void ReportSharing()
    {
        if (!ClanClient.Welcomed)
            return;
        ClanRequests.Report(Op.MapSharing, pkg => pkg.Write(ClansConfig.VisibleToClan.Value));
    }

    private static void OnPositions(uint reqId, ZPackage body)
    {
        // Each message replaces the whole list. Sorting by account ordinal keeps the order stable
        // between updates.
        Clanmates.Clear();
        int count = body.ReadInt();
        for (int i = 0; i < count; i++)
        {
            Clanmates.Add(new Clanmate
            {
                Account = body.ReadString(),
                Position = body.ReadVector3(),
            });
        }

        Clanmates.Sort((a, b) => string.CompareOrdinal(a.Account, b.Account));
        receivedAt = Time.unscaledTime;
    }

    // Character ids of the clanmates currently connected, taken from the roster.
    private static List<long> ClanmatePeers()
    {
        // Skips entries from other clans and the player's own entry, then skips accounts with no
        // connected character. A repeated id is added once, so no peer gets the ping twice.
        List<long> peers = new List<long>();
        long clan = ClanClient.Me.ClanId;
        foreach (RosterEntry entry in ClanClient.Roster.Values)
        {
            if (entry.ClanId != clan || entry.Account == ClanClient.MyAccount)
                continue;
            if (!PlayerMap.TryInfo(entry.Account, out ZNet.PlayerInfo info) ||
                info.m_characterID.IsNone())
                continue;
            long id = info.m_characterID.UserID;
            if (!peers.Contains(id))
                peers.Add(id);
        }

        return peers;
    }

    // With clan-only pings on, the ping goes to the local player and clanmates only.
    [HarmonyPatch(typeof(Chat), nameof(Chat.SendPing))]
    private static class PingPatch
    {
        private static bool Prefix(Vector3 position)
        {
            // Returning true lets the game's normal ping run. The end of the method returns false,
            // which replaces it.
            if (!ClansConfig.PingClanOnly.Value || !PingsAvailable)
                return true;
            Player local = Player.m_localPlayer;
            if (local == null || ZRoutedRpc.instance == null)
                return true;

            // The ping is placed at the player's height. It goes first to the player's own
            // session, so the player sees it, and then to each clanmate.
            Vector3 stamped = position;
            stamped.y = local.transform.position.y;
            UserInfo user = UserInfo.GetLocalUser();
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZDOMan.GetSessionID(), "ChatMessage", stamped, (int)Talker.Type.Ping, user, "");
            foreach (long peer in ClanmatePeers())
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    peer, "ChatMessage", stamped, (int)Talker.Type.Ping, user, "");
            return false;
        }
    }
}

// Shows server results and notices on the HUD.
internal static class ClanNotices
{
    internal static void ShowInfo(string text)
    {
        // Empty text shows nothing. Info goes top-left and errors go center, and both are also
        // logged.
        if (string.IsNullOrEmpty(text))
            return;
        Logger.LogDebug($"Clans notice: {text}");
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
    }

    internal static void ShowError(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;
        Logger.LogDebug($"Clans error: {text}");
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
    }
}
