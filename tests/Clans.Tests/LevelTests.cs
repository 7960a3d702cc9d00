/*
 * Drives a clan's level page end to end inside the test game: client actions go through the
 * server, and each answer's token is checked against the clan record, the items carried, the clan
 * log and the API events. The player joins at the entry rank, and the requirements for an upgrade
 * are then met one at a time, so each refusal shows which check fails next. Answer advances frames
 * until the server's callback arrives. Refused also requires a failure with a given token.
 */
using System;
using System.Collections.Generic;
using Clans.Client;
using Clans.Gameplay;
using Clans.Net;
using Clans.Server;
using Clans.Server.Model;
using Clans.Settings;
using UnityEngine;
using Xunit;

namespace Clans.Tests
{
    public class LevelTests
    {
        [Fact]
        public void Level_page_contributes_upgrades_and_buys_feasts_through_the_server()
        {
            TestGame.Start();
            TestGame.LeaveClan();
            AdminTests.Typed("clans-admin fakeclan Larks 2");
            ClanRecord clan = ClanRules.ClanByName("Larks");
            string me = ClanClient.MyAccount;
            // Joined at the entry rank, which may neither upgrade nor spend on feasts.
            ClanService.AddMember(clan, me, TestGame.Character, ClanRules.EntryRank(clan).Id);
            var events = new List<string>();
            ApiEvents.AddServer(events.Add);
            Give(("Wood", 250), ("Stone", 150), ("Resin", 50), ("DeerHide", 20));

            // Level 2 needs 200 Wood: 250 handed in, 50 come back.
            Assert.True(Answer(done => ClientActions.ContributeLevel("Wood", 250, done)).Ok);
            Assert.Equal(200, clan.LevelContributions["Wood"]);
            Assert.Equal(50, ClientActions.Carried("Wood"));

            Refused("$clans_err_no_permission", done => ClientActions.UpgradeLevel(done));
            GuildFeastDef meadows = ClansSettings.Feasts.Find("Meadows");
            Refused("$clans_err_no_permission", done => ClientActions.BuyFeast(meadows, true, done));
            clan.Members[me].RankId = clan.Ranks[1].Id;   // elder: UpgradeClan and ClanFeasts
            // With the rank allowed, the refusals come in order: xp, then items, then treasury;
            // the xp refusal carries the needed amount as its argument.
            Assert.Equal(new[] { "1000" }, Refused("$clans_err_xp_low", done => ClientActions.UpgradeLevel(done)).Args);
            AdminTests.Typed("clans-admin xp Larks 1000");
            Refused("$clans_err_missing_items", done => ClientActions.UpgradeLevel(done));
            foreach (string item in new[] { "Stone", "Resin", "DeerHide" })
                Answer(done => ClientActions.ContributeLevel(item, ClientActions.Carried(item), done));
            Refused("$clans_err_treasury_low", done => ClientActions.UpgradeLevel(done));
            AdminTests.Typed("clans-admin gold Larks 1000");

            // Typed captures what is printed while the upgrade runs, so the level-up message on
            // screen can be checked.
            string printed = AdminTests.Typed(() => Assert.True(Answer(done => ClientActions.UpgradeLevel(done)).Ok));
            Assert.Equal(2, clan.Level);
            // The treasury had 1000 gold and 750 is left, so the upgrade took 250.
            Assert.Equal(750, clan.Treasury);
            // The level-up clears the contributions, so the next level starts from nothing.
            Assert.Empty(clan.LevelContributions);
            Assert.Equal("$clans_log_levelup", clan.Log[^1].Token);
            Assert.Contains("Your clan reached level 2!", printed);
            Assert.Contains(events, e => e.Contains("\"levelChanged\"") && e.Contains("\"previous\":1"));
            // Level 3 needs no Wood: refused and given back.
            Refused("$clans_err_bad_request", done => ClientActions.ContributeLevel("Wood", 50, done));
            Assert.Equal(50, ClientActions.Carried("Wood"));

            // The player pays for a feast the clan is too low for: the cost comes back.
            GuildFeastDef swamp = ClansSettings.Feasts.Find("Swamp");
            Give(("CookedMeat", 15), ("NeckTailGrilled", 15), ("Turnip", 30));
            int coins = ClientActions.Carried("Coins");
            Refused("$clans_err_level_too_low", done => ClientActions.BuyFeast(swamp, false, done));
            // The refused purchase took no coins and no Turnip from the player.
            Assert.Equal(coins, ClientActions.Carried("Coins"));
            Assert.Equal(30, ClientActions.Carried("Turnip"));

            // The clan pays: coins from the treasury, food from its storage.
            clan.Storage.SharedTabs.Add("");
            Refused("$clans_err_feast_storage_short", done => ClientActions.BuyFeast(meadows, true, done));
            Assert.Equal(750, clan.Treasury);
            Assert.True(StorageService.TryAddShared(clan, Items(("CookedMeat", 10), ("CookedDeerMeat", 10), ("Carrot", 20)), out _));
            // The server takes the cost and the player's game sets the feast out in front of the player.
            Assert.True(Answer(done => ClientActions.BuyFeast(meadows, true, done)).Ok);
            Assert.Contains(ZNetScene.instance.m_instances.Values, view => view != null && view.GetComponent<GuildFeast>() != null
                && Utils.GetPrefabName(view.gameObject) == "Clans_GuildFeast_Meadows"
                && Vector3.Distance(view.transform.position, Player.m_localPlayer.transform.position) < 3f);
            // 750 went down to 250, so the Meadows feast took 500 from the treasury.
            Assert.Equal(250, clan.Treasury);
            // Not even one Carrot can be taken now, so the feast used all 20 from the clan's
            // storage.
            Assert.Equal(StorageService.TakeResult.Short, StorageService.TryTakeShared(clan, new Dictionary<string, int> { ["Carrot"] = 1 }, out _));

            // Unhooks the listener and leaves the clan, so later tests in the same game start
            // without a clan.
            ApiEvents.RemoveServer(events.Add);
            TestGame.LeaveClan();
        }

        /// <summary>
        /// The callback stores the result, then frames run one at a time, at most 100, until it is
        /// set. The test fails if no answer came.
        /// </summary>
        private static NetResult Answer(Action<Action<NetResult>> send)
        {
            NetResult result = null;
            send(r => result = r);
            for (int i = 0; i < 100 && result == null; i++) TestGame.Frames(1);
            Assert.NotNull(result);
            return result;
        }

        /// <summary>
        /// Passes only for a failed answer with exactly this token, and returns it so its arguments
        /// can be checked.
        /// </summary>
        private static NetResult Refused(string token, Action<Action<NetResult>> send)
        {
            NetResult result = Answer(send);
            Assert.Equal((false, token), (result.Ok, result.Token));
            return result;
        }

        private static void Give(params (string Name, int Amount)[] items)
        {
            foreach ((string name, int amount) in items)
                RewardClient.GiveItem(name, amount);
        }

        /// <summary>
        /// Each stack is cloned from its prefab's item data, with the prefab and the amount set,
        /// ready to be put into storage.
        /// </summary>
        private static List<ItemDrop.ItemData> Items(params (string Name, int Amount)[] items)
        {
            var list = new List<ItemDrop.ItemData>();
            foreach ((string name, int amount) in items)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = amount;
                list.Add(item);
            }
            return list;
        }
    }
}
