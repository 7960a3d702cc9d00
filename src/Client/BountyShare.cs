/*
 * Reports the local player's EpicLoot bounties to the server and stores the clanmates' bounties
 * the server sends back. A settings change, an EpicLoot data change, a welcome or a change of clan
 * marks the state dirty. Tick then reports at most once per second, and Report skips the send when
 * the encoded clan and bounty list match the last report. OnBounties replaces Shared and bumps
 * Version, which BountyPins watches in order to redraw.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Clans.Compat;
using Clans.Net;
using Clans.Settings;
using UnityEngine;

namespace Clans.Client;

/// <summary>
/// Reports your active EpicLoot bounties to the server while sharing is on, and keeps the
/// clanmates' bounties the server sends back.
/// </summary>
internal static class BountyShare
{
    private const float ReportGapSeconds = 1f;
    /// <summary>
    /// Example: with 25 active bounties, only the first 20 are reported.
    /// </summary>
    private const int MaxReportedBounties = 20;

    private static bool dirty;
    private static float gapTimer;
    /// <summary>
    /// A difference from the current clan id forces a new report on joining, leaving or switching
    /// clans, even when no bounty changed.
    /// </summary>
    private static long reportedClan;
    private static string? lastReport;

    internal static int Version { get; private set; }
    internal static readonly List<SharedBounty> Shared = new();

    internal static bool Available => ClansConfig.ClanBounties.Value && ClanClient.InClan && EpicLootApi.BountiesAvailable;

    internal static void Init()
    {
        ClanNet.RegisterClient(Op.ClanBounties, OnBounties);
        ClansConfig.ShareBounties.SettingChanged += OnSettingChanged;
        ClansConfig.ClanBounties.SettingChanged += OnSettingChanged;
        if (EpicLootApi.BountiesAvailable)
        {
            // The listener is registered only when EpicLoot bounties are available at Init.
            EpicLootApi.AddAdventureDataChangedListener(() => dirty = true);
        }
    }

    internal static void Reset()
    {
        Shared.Clear();
        Version++;
        dirty = false;
        gapTimer = 0f;
        reportedClan = 0L;
        lastReport = null;
    }

    internal static void OnWelcome()
    {
        dirty = true;
        // Clearing lastReport lets the next report go out even if it matches the one sent before
        // the welcome.
        lastReport = null;
    }

    internal static void Tick(float dt)
    {
        if (!ClanClient.Welcomed || !EpicLootApi.BountiesAvailable)
        {
            return;
        }

        long clan = ClanClient.Me?.ClanId ?? 0L;
        if (clan != reportedClan)
        {
            dirty = true;
        }

        gapTimer -= dt;
        if (!dirty || gapTimer > 0f)
        {
            return;
        }

        dirty = false;
        gapTimer = ReportGapSeconds;
        Report(clan);
    }

    private static void Report(long clan)
    {
        bool share = clan != 0L && ClansConfig.ClanBounties.Value && ClansConfig.ShareBounties.Value
            && Player.m_localPlayer != null;
        // When sharing is off, you are in no clan or there is no local player, an empty list is
        // still encoded. It is sent if it differs from the last report.
        var bounties = share ? EpicLootBounties.ParseActive(EpicLootApi.ActiveBountiesJson()) : new List<ReportedBounty>();
        if (bounties.Count > MaxReportedBounties)
        {
            bounties.RemoveRange(MaxReportedBounties, bounties.Count - MaxReportedBounties);
        }

        // Only reports when the clan or the bounties changed since the last report.
        var pkg = new ZPackage();
        // This package only serves as the comparison key and is not sent. The announce flag is
        // left out of it, so changing that setting alone does not trigger a new report.
        pkg.Write(clan);
        WriteBounties(pkg, bounties);
        string base64 = pkg.GetBase64();
        // Updated before the comparison, so an unchanged report still clears the clan-change
        // trigger in Tick.
        reportedClan = clan;
        if (base64 == lastReport)
        {
            return;
        }
        lastReport = base64;
        bool announce = ClansConfig.AnnounceBounties.Value;
        ClanRequests.Report(Op.BountyReport, pkg =>
        {
            pkg.Write(announce);
            WriteBounties(pkg, bounties);
        });
    }

    private static void WriteBounties(ZPackage pkg, List<ReportedBounty> bounties)
    {
        pkg.Write(bounties.Count);
        foreach (var bounty in bounties)
        {
            bounty.Write(pkg);
        }
    }

    private static void OnBounties(uint reqId, ZPackage body)
    {
        Shared.Clear();
        int count = body.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var bounty = SharedBounty.Read(body);
            // Entries owned by your own account are dropped, so Shared holds only the clanmates'
            // bounties.
            if (bounty.OwnerAccount != ClanClient.MyAccount)
            {
                Shared.Add(bounty);
            }
        }
        // Bumped on every batch, even an unchanged one, which makes BountyPins redraw on its next
        // tick.
        Version++;
    }

    private static void OnSettingChanged(object sender, System.EventArgs args)
    {
        dirty = true;
    }

    internal static void ShowOnMap(Vector3 position)
    {
        if (Minimap.instance == null || Player.m_localPlayer == null)
        {
            return;
        }
        Minimap.instance.ShowPointOnMap(position);
    }
}
