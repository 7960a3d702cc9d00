/*
 * Checks a shared clan storage tab against a member whose rank may deposit but not withdraw. Five
 * Wood are moved into the tab and three more are merged onto that stack, and the server then
 * counts eight. A tab stored in a form it cannot read is then left unchanged by the next move into
 * the tab.
 */
using System;
using System.Linq;
using Clans.Client;
using Clans.Core;
using Clans.Net;
using Clans.Server;
using Clans.Server.Model;
using Xunit;

namespace Clans.Tests
{
    public class StorageTests
    {
        [Fact]
        public void A_shared_tab_takes_deposits_by_the_members_rights_and_keeps_stored_contents_it_cannot_read()
        {
            TestGame.Start();
            TestGame.LeaveClan();
            AdminTests.Typed("clans-admin fakeclan Vault 2");
            ClanRecord clan = ClanRules.ClanByName("Vault");
            clan.Storage.SharedTabs.Add("");
            // The entry rank may deposit but not withdraw.
            RankDef entry = ClanRules.EntryRank(clan);
            // Sets the deposit bit and clears the withdraw bit, keeping the rank's other rights as
            // they were.
            entry.Permissions = (entry.Permissions | ClanPermission.StorageDeposit) & ~ClanPermission.StorageWithdraw;
            ClanService.AddMember(clan, ClanClient.MyAccount, TestGame.Character, entry.Id);
            // Opening waits until the player's own game has learned of the membership and its
            // right.
            TestGame.RunUntil(() => ClanClient.HasPermission(ClanPermission.StorageDeposit));

            NetResult opened = null;
            // The callback stores the result, and RunUntil runs frames until it arrives.
            ClanStorageClient.Open(StorageService.TabKind.Shared, 0, r => opened = r);
            TestGame.RunUntil(() => opened != null);
            Assert.True(opened.Ok, opened.Message());
            InventoryGui gui = InventoryGui.instance;
            Inventory mine = Player.m_localPlayer.GetInventory();
            Inventory tab = gui.m_currentContainer.GetInventory();

            // Drops any Wood already carried so that Wood() finds only the stacks given here.
            foreach (ItemDrop.ItemData left in mine.GetAllItems().Where(IsWood).ToList()) mine.RemoveItem(left);
            // Five Wood moved in, then three more dropped onto that stack: a merge withdraws nothing.
            RewardClient.GiveItem("Wood", 5);
            TestGame.Frames(1);
            gui.OnSelectedItem(gui.m_playerGrid, Wood(mine), Wood(mine).m_gridPos, InventoryGrid.Modifier.Move);
            RewardClient.GiveItem("Wood", 3);
            // Select on the carried stack picks it up, and Select on the tab's stack drops it
            // there, so 5 + 3 merge into one stack of 8.
            gui.OnSelectedItem(gui.m_playerGrid, Wood(mine), Wood(mine).m_gridPos, InventoryGrid.Modifier.Select);
            gui.OnSelectedItem(gui.m_containerGrid, Wood(tab), Wood(tab).m_gridPos, InventoryGrid.Modifier.Select);
            TestGame.RunUntil(() => API.CountStorageItem(clan.Id, "Wood") == 8);
            // All of the carried Wood went into the tab, so none is left in the player's
            // inventory.
            Assert.Null(Wood(mine));

            // A stored tab that does not read (an older inventory format) is not overwritten by a snapshot.
            var old = new ZPackage();
            // An int and a zero ushort, base64-encoded the way shared tabs are stored.
            old.Write(107);
            old.Write((ushort)0);
            string stored = Convert.ToBase64String(old.GetArray());
            clan.Storage.SharedTabs[0] = stored;
            RewardClient.GiveItem("Wood", 2);
            gui.OnSelectedItem(gui.m_playerGrid, Wood(mine), Wood(mine).m_gridPos, InventoryGrid.Modifier.Move);
            // Waits for the open tab to show no items, then runs five more frames so any snapshot
            // would have been sent before the stored text is compared.
            TestGame.RunUntil(() => tab.NrOfItems() == 0);
            TestGame.Frames(5);
            Assert.Equal(stored, clan.Storage.SharedTabs[0]);

            gui.Hide();
            TestGame.LeaveClan();
        }

        /// <summary>
        /// Matches on the shared item name rather than on the prefab.
        /// </summary>
        private static bool IsWood(ItemDrop.ItemData item) => item.m_shared.m_name == "$item_wood";

        private static ItemDrop.ItemData Wood(Inventory inventory) => inventory.GetAllItems().FirstOrDefault(IsWood);
    }
}
