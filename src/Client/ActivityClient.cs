/*
 * Keeps the client's copy of the server's weekly activity state and reports kills of trophy-hunt
 * targets. Init registers OnState for the ActivityState op, and each message replaces Active and
 * HuntTargets entirely, sets the period bounds and the shared clock offset, then raises Changed.
 * The death patch reads HuntTargets to decide which deaths to report, and Reset empties everything
 * until the next message arrives.
 */
using System;
using System.Collections.Generic;
using Clans.Core;
using Clans.Net;
using Clans.Server.Model;
using HarmonyLib;

namespace Clans.Client;

internal static class ActivityClient
{
    internal static readonly List<ActivityInfo> Active = new();
    /// <summary>
    /// Holds the prefabs of running trophy hunts whose Count is still below Required, so a filled
    /// target stops producing kill reports.
    /// </summary>
    internal static readonly HashSet<string> HuntTargets = new();
    internal static long PeriodStartUtc { get; private set; }
    internal static long PeriodEndUtc { get; private set; }
    /// <summary>
    /// Stays false until the first state message after Init or Reset, so an empty list can be told
    /// apart from one not yet received.
    /// </summary>
    internal static bool Received { get; private set; }
    internal static event Action Changed;

    internal static void Init()
    {
        ClanNet.RegisterClient(Op.ActivityState, OnState);
    }

    internal static void Reset()
    {
        Active.Clear();
        HuntTargets.Clear();
        PeriodStartUtc = 0;
        PeriodEndUtc = 0;
        Received = false;
    }

    internal static ActivityInfo Get(long id) => Active.Find(a => a.Id == id);

    internal static ActivityInfo MineOf(ActivityType type)
    {
        long clan = ClanClient.Me.ClanId;
        // A ClanId of 0 means no clan and gives null; otherwise the first active entry of that
        // type for the player's clan is returned.
        return clan != 0 ? Active.Find(a => a.ClanId == clan && a.Type == type) : null;
    }

    internal static bool LockedOut(ActivityType type)
    {
        var clan = ClanClient.MyClan;
        // A lockout holds only while its stored value equals the current period start, so it
        // lapses by itself once a new period begins with a different start.
        return clan != null && clan.Lockouts.TryGetValue(type, out long closed) && closed == PeriodStartUtc;
    }

    private static void OnState(uint reqId, ZPackage body)
    {
        // Fields are read in a fixed order: start, end, clock offset, then a counted list of
        // activities.
        PeriodStartUtc = body.ReadLong();
        PeriodEndUtc = body.ReadLong();
        // The skip tool advances every client's clock together with the server's.
        global::Clans.Core.WeeklyClock.DebugOffsetSeconds = body.ReadLong();
        Active.Clear();
        HuntTargets.Clear();
        int count = body.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var info = ActivityInfo.Read(body);
            Active.Add(info);
            if (info.Type == ActivityType.TrophyHunt && info.State == ActivityState.Running)
            {
                foreach (var t in info.Targets)
                    if (t.Count < t.Required)
                        HuntTargets.Add(t.Prefab);
            }
        }
        Received = true;
        Changed?.Invoke();
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static class DeathPatch
    {
        private static readonly List<string> killers = new();

        private static void Prefix(Character __instance)
        {
            if (HuntTargets.Count == 0 || __instance is Player)
                return;
            // Only the client owning the dying creature's view goes on to report it.
            if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
                return;
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            if (!HuntTargets.Contains(prefab))
                return;
            // The shared buffer is cleared per death; Add skips empty and repeated accounts, so
            // one player named by both the last hit and the attacker flags is credited once.
            killers.Clear();
            if (__instance.m_lastHit is { } hit && hit.GetAttacker() is Player attacker)
                Add(PlayerMap.AccountOf(attacker));
            var zdo = __instance.m_nview.GetZDO();
            if (ZNet.instance != null && zdo.GetInt(ZDOVars.s_attackers, 0) > 0)
            {
                foreach (var info in ZNet.instance.GetPlayerList())
                    if (zdo.GetBool(ZDOVars.s_attackers + info.m_name, false))
                        Add(AccountId.ForPlayerInfo(info));
            }
            if (killers.Count == 0)
                return;
            var zdoId = __instance.GetZDOID();
            var position = __instance.transform.position;
            // The copy keeps the written account list apart from later Clear calls on the shared
            // buffer.
            var accounts = new List<string>(killers);
            ClanRequests.Report(Op.ReportKill, pkg =>
            {
                pkg.Write(prefab);
                pkg.Write(zdoId);
                pkg.Write(position);
                pkg.Write(accounts.Count);
                foreach (var account in accounts)
                    pkg.Write(account);
            });
        }

        private static void Add(string account)
        {
            if (!string.IsNullOrEmpty(account) && !killers.Contains(account))
                killers.Add(account);
        }
    }
}
