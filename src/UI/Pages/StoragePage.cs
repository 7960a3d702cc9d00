/*
 * Draws one row per shared storage tab plus an optional personal row, using the local clan's
 * detail info, the storage settings and the player's storage permissions. Refresh works out the
 * row count and hands each row to FillShared or FillPersonal. These set the row texts, show or
 * hide the Open and Buy buttons and bind their clicks. Buy asks for confirmation and then sends a
 * BuyStorageUpgrade request carrying the tab kind as a single byte. The header shows the treasury,
 * an access summary and the accepted-items note built by AcceptsNote.
 */
using System.Collections.Generic;
using System.Linq;
using Clans.Client;
using Clans.Core;
using Clans.Net;
using Clans.Server;
using Clans.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI.Pages
{
    /// <summary>
    /// Every storage tab, with what it holds and what the next one costs. Buying a tab is confirmed
    /// first and then requested from the server.
    /// </summary>
    internal sealed class StoragePage : ClanPage
    {
        /// <summary>Accepted items beyond this many are counted rather than spelled out.</summary>
        private const int NamesShown = 6;

        private TemplateList list;

        internal override string Id
        {
            get { return "storage"; }
        }

        internal override string Prefab
        {
            get { return "Clans_Page_Storage"; }
        }

        /// <summary>
        /// The page is offered only while the player is in a clan.
        /// </summary>
        internal override bool AvailableNow()
        {
            return ClanClient.InClan;
        }

        protected override void Bind()
        {
            list = new TemplateList(UiBind.Find(T, "List"), "Item");
        }

        internal override void Refresh()
        {
            // Without clan details, Refresh returns without touching the list.
            ClanDetailInfo clan = ClanClient.MyClan;
            if (clan == null)
            {
                return;
            }

            StorageSettings settings = ClansSettings.Storage;
            bool canTake = ClanClient.HasPermission(ClanPermission.StorageWithdraw);
            bool canPut = ClanClient.HasPermission(ClanPermission.StorageDeposit);
            bool canBuy = ClanClient.HasPermission(ClanPermission.UpgradeStorage);

            UiBind.SetText(T, "Treasury", UiBind.Loc("$clans_overview_treasury", clan.Treasury));
            // Both permissions give full access, and deposit or withdraw alone give their own
            // labels. Neither gives none.
            string access = canTake && canPut ? "$clans_storage_access_full"
                : canPut ? "$clans_storage_access_deposit"
                : canTake ? "$clans_storage_access_withdraw" : "$clans_storage_access_none";
            UiBind.SetText(T, "Access", UiBind.Loc(access));
            UiBind.SetText(T, "Note", AcceptsNote(settings));

            // Rows cover both unlocked and configured tabs: 5 unlocked with 3 configured gives 5
            // rows, and 2 unlocked with 3 configured gives 3.
            int sharedRows = Mathf.Max(clan.SharedTabs, settings.SharedTabs.Count);
            // The personal row is added when it is configured or already unlocked.
            int total = sharedRows + (settings.PersonalTab != null || clan.PersonalUnlocked ? 1 : 0);

            list.Sync(total, delegate (GameObject item, int i)
            {
                Transform t = item.transform;
                // Shared rows come first, and the personal row, if any, takes the last index.
                if (i < sharedRows)
                {
                    // Open is allowed with either deposit or withdraw permission.
                    FillShared(t, clan, settings, i, canBuy, canTake || canPut);
                }
                else
                {
                    FillPersonal(t, clan, settings, canBuy);
                }
            });
        }

        private void FillShared(Transform t, ClanDetailInfo clan, StorageSettings settings, int index,
            bool canBuy, bool canOpen)
        {
            // With 2 unlocked tabs, indices 0 and 1 are open, index 2 is next for purchase, and
            // index 3 and up are later.
            bool unlocked = index < clan.SharedTabs;
            bool next = index == clan.SharedTabs;
            UiBind.SetText(t, "Texts/Title", UiBind.Loc("$clans_storage_tab_name", index + 1));

            StorageTabDef def = index < settings.SharedTabs.Count ? settings.SharedTabs[index] : null;
            // Later tabs pass their index, which equals the 1-based number of the tab just before
            // them. Tabs beyond the configured list that are not unlocked get empty info.
            string info = unlocked ? UiBind.Loc("$clans_storage_tab_open_info", 20)
                : def == null ? "" : next ? UiBind.Loc("$clans_storage_tab_price", def.Cost, def.MinClanLevel)
                : UiBind.Loc("$clans_storage_tab_later", index);
            UiBind.SetText(t, "Texts/Info", info);

            UiBind.SetActive(t, "Open", unlocked && canOpen);
            // Buy is offered only on the next tab, only when it is configured, and only to members
            // with upgrade permission.
            UiBind.SetActive(t, "Buy", next && def != null && canBuy);
            if (next && def != null)
            {
                // Greyed out until both the clan level and the treasury meet the tab's
                // requirements.
                UiBind.SetInteractable(UiBind.Get<Button>(t, "Buy"),
                    clan.Level >= def.MinClanLevel && clan.Treasury >= def.Cost);
            }

            // Copied so each row's Open handler keeps its own tab index.
            int tab = index;
            UiBind.OnClick(t, "Open", delegate
            {
                ClanStorageClient.Open(StorageService.TabKind.Shared, tab, ClansWindow.ReportFailure);
            });
            // def may be null here; Buy then does nothing.
            UiBind.OnClick(t, "Buy", delegate { Buy(StorageService.TabKind.Shared, def); });
        }

        private void FillPersonal(Transform t, ClanDetailInfo clan, StorageSettings settings, bool canBuy)
        {
            StorageTabDef def = settings.PersonalTab;
            UiBind.SetText(t, "Texts/Title", UiBind.Loc("$clans_storage_personal"));
            string info = clan.PersonalUnlocked ? UiBind.Loc("$clans_storage_personal_info")
                : def == null ? "" : UiBind.Loc("$clans_storage_personal_price", def.Cost, def.MinClanLevel);
            UiBind.SetText(t, "Texts/Info", info);

            // Unlike shared rows, Open on the personal tab is not gated by the storage
            // permissions.
            UiBind.SetActive(t, "Open", clan.PersonalUnlocked);
            // Buy stays hidden once the personal tab is unlocked, when it is not configured, or
            // when the member lacks upgrade permission.
            UiBind.SetActive(t, "Buy", !clan.PersonalUnlocked && def != null && canBuy);
            if (!clan.PersonalUnlocked && def != null)
            {
                UiBind.SetInteractable(UiBind.Get<Button>(t, "Buy"),
                    clan.Level >= def.MinClanLevel && clan.Treasury >= def.Cost);
            }
            UiBind.OnClick(t, "Open", delegate
            {
                // The personal tab is opened with index 0.
                ClanStorageClient.Open(StorageService.TabKind.Personal, 0, ClansWindow.ReportFailure);
            });
            UiBind.OnClick(t, "Buy", delegate { Buy(StorageService.TabKind.Personal, def); });
        }

        /// <summary>
        /// The accepted items as a sentence, or the general note when storage takes anything.
        /// </summary>
        private static string AcceptsNote(StorageSettings settings)
        {
            // Without item restrictions, the general note is shown.
            if (!settings.RestrictItems)
            {
                return UiBind.Loc("$clans_storage_note");
            }

            // Each accepted prefab is turned into a display name by ItemName.
            List<string> names = settings.AcceptedItems().Select(delegate (string prefab)
            {
                return ItemName(prefab);
            }).ToList();
            if (names.Count == 0)
            {
                return UiBind.Loc("$clans_storage_accepts_nothing");
            }
            // With 9 accepted items, the first 6 are listed and the remaining 3 are given as a
            // count.
            string shown = string.Join(", ", names.Take(NamesShown));
            return names.Count <= NamesShown
                ? UiBind.Loc("$clans_storage_accepts", shown)
                : UiBind.Loc("$clans_storage_accepts_more", shown, names.Count - NamesShown);
        }

        /// <summary>
        /// Falls back to the raw prefab name when the object database is missing or the prefab has
        /// no ItemDrop.
        /// </summary>
        private static string ItemName(string prefab)
        {
            GameObject asset = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = asset != null ? asset.GetComponent<ItemDrop>() : null;
            return drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
        }

        /// <summary>
        /// A missing tab definition makes this a no-op.
        /// </summary>
        private static void Buy(StorageService.TabKind kind, StorageTabDef def)
        {
            if (def == null)
            {
                return;
            }
            // The dialog body shows the tab's cost, and the request is only sent after the player
            // confirms.
            ConfirmDialog.Ask(ClansWindow.Root, "$clans_storage_buy",
                UiBind.Loc("$clans_storage_buy_body", def.Cost), delegate
                {
                    // The tab kind is written as a single byte into the request payload.
                    ClanRequests.Send(Op.BuyStorageUpgrade, delegate (ZPackage pkg)
                    {
                        pkg.Write((byte)kind);
                    }, delegate (NetResult result) { if (result.Ok) ClansWindow.Status(UiBind.Loc("$clans_storage_bought"), false); else ClansWindow.ReportFailure(result); });
                });
        }
    }
}
