/*
 * Runs three server request handlers for clan levels and feasts. Each reads its fields from the
 * request body in a fixed order, finds the sender's clan, checks it, then changes the clan record,
 * marks the clan's detail for broadcast and marks the store dirty before answering Ok or Fail.
 * Contributions build up in LevelContributions until an upgrade needs all of them, and the upgrade
 * then clears them.
 */
using System;
using System.Linq;
using Clans.Core;
using Clans.Net;
using Clans.Server.Model;
using Clans.Settings;

namespace Clans.Server
{
    /// <summary>
    /// Clan levels and guild feasts: resources handed in toward the next level, the upgrade itself,
    /// and feasts paid by the clan or by the player.
    /// </summary>
    internal static class LevelService
    {
        internal static void Register()
        {
            // Each op code is tied to one handler here, so a request of that op is routed to the
            // matching method below.
            ClanNet.RegisterServer(Op.ContributeLevel, OnContribute);
            ClanNet.RegisterServer(Op.UpgradeLevel, OnUpgrade);
            ClanNet.RegisterServer(Op.BuyFeast, OnBuyFeast);
        }

        /// <summary>
        /// Counts what the next level still needs of the item; the answer says how many were taken,
        /// and the player gets the rest back.
        /// </summary>
        private static void OnContribute(ServerRequest request)
        {
            string item = request.Body.ReadString();
            int amount = request.Body.ReadInt();
            ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
            if (clan == null)
            {
                request.Fail("$clans_err_not_in_clan");
                return;
            }
            ClanLevelDef next = ClanRules.NextLevel(clan);
            // A zero or negative amount, a clan with no next level, or an item the next level does
            // not ask for all get the same bad-request answer.
            if (amount <= 0 || next == null || !next.Resources.TryGetValue(item, out int need))
            {
                request.Fail("$clans_err_bad_request");
                return;
            }

            clan.LevelContributions.TryGetValue(item, out int contributed);
            // The amount is capped at what is still missing: need 50, already 45, offered 10 gives
            // 5 accepted. Max keeps the result at 0 once the contribution already meets or passes
            // the need.
            int accepted = Math.Max(0, Math.Min(amount, need - contributed));
            // With nothing accepted the record is left alone and not saved, but the answer is
            // still Ok, carrying 0.
            if (accepted > 0)
            {
                clan.LevelContributions[item] = contributed + accepted;
                Broadcaster.MarkDetail(clan.Id);
                // MarkDirty sets the store's timer to zero, so the change is written on the
                // store's next Tick rather than after the delayed wait.
                ClanStore.MarkDirty();
            }
            request.Ok(pkg => pkg.Write(accepted));
        }

        private static void OnUpgrade(ServerRequest request)
        {
            ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
            if (clan == null)
            {
                request.Fail("$clans_err_not_in_clan");
                return;
            }
            if (!ClanRules.Can(clan, request.Sender.Account, ClanPermission.UpgradeClan))
            {
                request.Fail("$clans_err_no_permission");
                return;
            }
            ClanLevelDef next = ClanRules.NextLevel(clan);
            if (next == null)
            {
                request.Fail("$clans_err_bad_request");
                return;
            }
            if (clan.Xp < next.XpRequired)
            {
                request.Fail("$clans_err_xp_low", next.XpRequired.ToString());
                return;
            }
            // Every resource of the next level must be fully handed in; a resource with no entry
            // counts as 0 given.
            if (next.Resources.Any(r => (clan.LevelContributions.TryGetValue(r.Key, out int given) ? given : 0) < r.Value))
            {
                request.Fail("$clans_err_missing_items");
                return;
            }
            if (clan.Treasury < next.TreasuryCost)
            {
                request.Fail("$clans_err_treasury_low", clan.Treasury.ToString());
                return;
            }

            // All checks have passed, so nothing below can refuse; the new level is exactly one
            // above the current one.
            int before = ClanRules.Level(clan);
            int level = before + 1;
            clan.Level = level;
            // Cleared so the following level starts counting its own resources from zero.
            clan.LevelContributions.Clear();
            ClanRules.AddTreasury(clan, -next.TreasuryCost);
            ClanRules.Log(clan, "$clans_log_levelup", level.ToString());
            ClanService.NotifyClan(clan, null, "$clans_notice_levelup", level.ToString());
            // The old level is passed along so listeners can see both the old and the new value.
            ApiEvents.LevelChanged(clan, before);
            Broadcaster.MarkDetail(clan.Id);
            Broadcaster.MarkDirectory();
            ClanStore.MarkDirty();
            request.Ok();
        }

        /// <summary>
        /// A player-paid feast was already paid for on the player's side; a clan-paid one takes the
        /// coins from the treasury and the rest from the clan's storage. The answer carries the
        /// feast's lifetime in minutes.
        /// </summary>
        private static void OnBuyFeast(ServerRequest request)
        {
            string biome = request.Body.ReadString();
            bool clanPays = request.Body.ReadBool();
            // The feature switch is checked first, before the clan or the biome is looked up.
            if (!ClansConfig.EnableFeasts.Value)
            {
                request.Fail("$clans_err_feasts_off");
                return;
            }
            ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
            if (clan == null)
            {
                request.Fail("$clans_err_not_in_clan");
                return;
            }
            GuildFeastDef def = ClansSettings.Feasts.Find(biome);
            if (def == null)
            {
                request.Fail("$clans_err_bad_request");
                return;
            }
            if (ClanRules.Level(clan) < def.MinClanLevel)
            {
                request.Fail("$clans_err_level_too_low", def.MinClanLevel.ToString());
                return;
            }

            if (clanPays)
            {
                if (!ClanRules.Can(clan, request.Sender.Account, ClanPermission.ClanFeasts))
                {
                    request.Fail("$clans_err_no_permission");
                    return;
                }
                // The "Coins" entry is paid from the treasury and counts as 0 when absent; every
                // other entry is an item taken from the clan's storage.
                def.Cost.TryGetValue("Coins", out int coins);
                var items = def.Cost.Where(c => c.Key != "Coins").ToDictionary(c => c.Key, c => c.Value);
                // A cost with items cannot be paid while storage is off, even when the treasury
                // could cover the coins.
                if (items.Count > 0 && !ClansConfig.EnableStorage.Value)
                {
                    request.Fail("$clans_err_storage_off");
                    return;
                }
                // The treasury is checked before the items are taken, so a shortage of coins
                // refuses the request without emptying storage.
                if (clan.Treasury < coins)
                {
                    request.Fail("$clans_err_treasury_low", clan.Treasury.ToString());
                    return;
                }
                string error = StorageService.TakeFromShared(clan, items, out string openBy);
                if (error != null)
                {
                    // openBy, when set, is passed into the failure message; otherwise an empty
                    // string is passed.
                    request.Fail(error, openBy ?? "");
                    return;
                }
                // Coins are deducted only after the items were taken successfully.
                if (coins > 0) ClanRules.AddTreasury(clan, -coins);
            }
            // A player-paid feast skips every cost check here; both paths answer with the same
            // configured lifetime.
            request.Ok(pkg => pkg.Write(ClansSettings.Feasts.LifetimeMinutes));
        }
    }
}
