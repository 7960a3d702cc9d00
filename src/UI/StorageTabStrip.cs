/*
 * Adds a row of tab buttons to the inventory's container pane and keeps it in step with the clan
 * vault every frame. LateUpdate shows the row only while the open container belongs to the clan
 * and our clan's details are known. It rebuilds the buttons when a stamp made from the tab count,
 * the personal unlock and the open tab changes. Change events from ClanClient and
 * ClanStorageClient reset the stamp to request a rebuild. Clicking a tab asks ClanStorageClient to
 * open it and reports failures through ClanNotices.
 */
using Clans.Client;
using Clans.Net;
using Clans.Server;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI
{
    // The clan vault's tabs, on the open container: one per shared tab and, once
    // unlocked, a last one for the member's personal stash. Shown only while one of
    // the clan's containers is open.
    internal sealed class StorageTabStrip : MonoBehaviour
    {
        private InventoryGui gui;
        private TemplateList tabs;
        private bool shown;
        /// <summary>
        /// Stamp of the tab set last built. Invalidate and SetShown(true) set it to -1 to request a
        /// rebuild.
        /// </summary>
        private int builtFor = -1;

        internal static void Create(InventoryGui gui)
        {
            GameObject prefab = ClansAssets.Prefab("Clans_INV_StorageTabs");
            if (prefab == null || gui == null || gui.m_container == null)
            {
                return;
            }

            GameObject go = UnityEngine.Object.Instantiate(prefab, gui.m_container, false);
            go.name = "Clans_StorageTabs";
            ClansStyle.Apply(go);
            StorageTabStrip strip = go.AddComponent<StorageTabStrip>();
            strip.gui = gui;
            // The template list works on the strip's own root, where the "Tab" child is the item
            // template.
            strip.tabs = new TemplateList(go.transform, "Tab");

            ClanClient.DetailChanged += strip.Invalidate;
            ClanStorageClient.Changed += strip.Invalidate;
            // The strip starts hidden; LateUpdate shows it once one of the clan's containers is
            // open.
            strip.SetShown(false);
        }

        private void OnDestroy()
        {
            ClanClient.DetailChanged -= Invalidate;
            ClanStorageClient.Changed -= Invalidate;
        }

        private void Invalidate()
        {
            builtFor = -1;
        }

        private void LateUpdate()
        {
            bool ours = gui != null && ClanStorageClient.IsOurs(gui.m_currentContainer) && ClanClient.MyClan != null;
            if (ours != shown)
            {
                SetShown(ours);
            }
            if (!ours)
            {
                return;
            }

            // Rebuild when the tab set or the open tab changes.
            ClanDetailInfo clan = ClanClient.MyClan;
            // Example: with 3 shared tabs, the personal stash unlocked and shared tab 2 open, the
            // stamp is 6 + 1 + 200 = 207, plus 10000 times OpenKind's numeric value.
            int stamp = clan.SharedTabs * 2 + (clan.PersonalUnlocked ? 1 : 0)
                + ClanStorageClient.OpenIndex * 100 + (int)ClanStorageClient.OpenKind * 10000;
            if (stamp != builtFor)
            {
                builtFor = stamp;
                Rebuild(clan);
            }
        }

        // Shows or hides every child but the "Tab" template.
        private void SetShown(bool show)
        {
            shown = show;
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform child = transform.GetChild(i);
                if (child.name == "Tab")
                {
                    continue;
                }
                child.gameObject.SetActive(show);
            }
            if (show)
            {
                // Showing the strip again forces a rebuild, because the vault may have changed
                // while it was hidden.
                builtFor = -1;
            }
        }

        private void Rebuild(ClanDetailInfo clan)
        {
            int count = clan.SharedTabs + (clan.PersonalUnlocked ? 1 : 0);
            tabs.Sync(count, (item, i) =>
            {
                // Indices past the shared tabs are the personal stash, opened as index 0 of its
                // kind. Example: 3 shared tabs plus the stash give buttons 1, 2, 3 and the
                // personal label, and i = 3 opens Personal 0.
                bool personal = i >= clan.SharedTabs;
                StorageService.TabKind kind = personal ? StorageService.TabKind.Personal : StorageService.TabKind.Shared;
                int index = personal ? 0 : i;
                UiBind.SetButtonText(item.GetComponent<Button>(), personal
                    ? UiBind.Loc("$clans_storage_personal_short")
                    : (i + 1).ToString());

                // current is captured when the button is built, so a click on the open tab does
                // nothing. Opening another tab changes the stamp, and the buttons are then rebuilt
                // with new values.
                bool current = ClanStorageClient.OpenKind == kind && ClanStorageClient.OpenIndex == index;
                UiBind.SetTabSelected(item.GetComponent<Button>(), current);
                UiBind.OnClick(item.GetComponent<Button>(), () =>
                {
                    if (current)
                    {
                        return;
                    }
                    ClanStorageClient.Open(kind, index, Report);
                });
            });
        }

        private static void Report(Net.NetResult result)
        {
            if (!result.Ok)
            {
                ClanNotices.ShowError(result.Message());
            }
        }
    }
}
