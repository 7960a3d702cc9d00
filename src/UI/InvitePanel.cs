/*
 * Builds the inventory's invite list once, refills it whenever PartyClient raises InvitesChanged,
 * and re-checks its visibility every frame. Create must run for the component to exist: it
 * instantiates the prefab, attaches the component, binds the list, subscribes, and does a first
 * Refresh. Refresh writes one line of text and two buttons per invite, and each button sends
 * PartyActions.Respond with that invite's id. Failures are shown through ClanNotices. Visibility
 * is set on the children and the background image, never on the panel's own GameObject.
 */
using Clans.Client;
using Clans.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI
{
    // Pending party and raid invites in the inventory window, placed beside the
    // Trophies panel, each with accept and decline buttons. Shown only while the
    // inventory is open and there is an invite.
    internal sealed class InvitePanel : MonoBehaviour
    {
        private TemplateList list;
        private GameObject panel;

        internal static void Create(InventoryGui gui)
        {
            GameObject prefab = ClansAssets.Prefab("Clans_INV_InvitePanel");
            // The panel becomes a sibling of the trophies panel. Without the inventory GUI or its
            // trophies panel there is nowhere to put it, and Create does nothing.
            Transform host = gui != null && gui.m_trophiesPanel != null ? gui.m_trophiesPanel.transform.parent : null;
            if (prefab == null || host == null)
            {
                return;
            }

            GameObject go = UnityEngine.Object.Instantiate(prefab, host, false);
            go.name = "Clans_InvitePanel";
            ClansStyle.Apply(go);
            InvitePanel panel = go.AddComponent<InvitePanel>();
            panel.panel = go;
            panel.list = new TemplateList(UiBind.Find(go.transform, "List"), "Item");

            // The event is static, so OnDestroy removes this handler; otherwise a destroyed panel
            // would still be called back.
            PartyClient.InvitesChanged += panel.Refresh;
            panel.Refresh();
        }

        private void OnDestroy()
        {
            PartyClient.InvitesChanged -= Refresh;
        }

        private void Refresh()
        {
            if (panel == null)
            {
                return;
            }

            var invites = PartyClient.Invites;
            list.Sync(invites.Count, (item, i) =>
            {
                PartyClient.InviteInfo invite = invites[i];
                string text = invite.Raid
                    ? UiBind.Loc("$clans_invite_raid_body", invite.FromName)
                    : UiBind.Loc("$clans_invite_party_body", invite.FromName, invite.MemberCount, ClansConfig.MaxPartySize.Value);
                UiBind.SetText(item.transform, "Text", text);

                // The id is copied into a local, so each button's closure sends the id of its own
                // invite.
                long id = invite.Id;
                UiBind.OnClick(item.transform, "Accept", () => PartyActions.Respond(id, true, Report));
                UiBind.OnClick(item.transform, "Decline", () => PartyActions.Respond(id, false, Report));
            });

            UpdateVisibility();
        }

        private static void Report(Net.NetResult result)
        {
            if (!result.Ok)
            {
                ClanNotices.ShowError(result.Message());
            }
        }

        // Checked every frame: the inventory window opens and shuts without
        // telling this panel.
        private void LateUpdate()
        {
            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            bool show = PartyClient.Invites.Count > 0 && InventoryGui.IsVisible();
            // The children and the strip image are toggled, not the panel's GameObject. That
            // object stays active, so LateUpdate keeps running and can show the panel again.
            for (int i = 0; i < panel.transform.childCount; i++)
            {
                GameObject child = panel.transform.GetChild(i).gameObject;
                if (child.activeSelf != show)
                {
                    child.SetActive(show);
                }
            }

            Image strip = panel.GetComponent<Image>();
            if (strip != null && strip.enabled != show)
            {
                strip.enabled = show;
            }
        }
    }
}
