using System;
using System.Collections.Generic;
using Clans.Client;
using Clans.Net;
using Clans.Settings;
using Clans.UI.Pages;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Clans.UI
{
    // The whole clan UI: one window that swaps pages in place, instead of a row of
    // themed windows per topic. The tab bar is built around the clan the player is
    // in, so the same piece works for somebody with no clan, a commander, and an
    // officer.
    //
    // It sits beside the trophies panel under the inventory screen and is shown
    // on top of it while it is open.
    internal sealed class ClansWindow : MonoBehaviour
    {
        private static ClansWindow instance;

        private Transform panel;
        private Transform pagesRoot;
        private TemplateList tabButtons;
        private ClanPage current;
        private string currentTab;
        private bool lastInClan;
        private bool holdingInput;
        private TMP_Text status;
        private float statusUntil;

        private readonly List<TabDef> tabs = new List<TabDef>();
        private readonly Dictionary<string, ClanPage> pages = new Dictionary<string, ClanPage>();

        internal static bool IsOpen => instance != null && instance.gameObject.activeSelf;

        // True while a text box has the keyboard. The game polls keys through Input
        // instead of taking them out of the event queue, so Esc and the inventory
        // key are otherwise still live while the guild name is being typed — which
        // closed the window and tore the field down under the player's hand. The
        // hotkey module reads this and stands down until focus goes back.
        internal static bool IsTyping => IsOpen && EditingText();

        internal static Transform Root => instance != null ? instance.transform : null;

        internal static void Toggle()
        {
            if (IsOpen) Close(); else Open();
        }

        internal static void Open(string page = null)
        {
            ClansWindow window = Ensure();
            if (window == null)
            {
                ClanNotices.ShowError(UiBind.Loc("$clans_ui_missing"));
                return;
            }

            // The window is a sibling of the trophies panel under the inventory screen, so the
            // inventory has to be up for it to be seen at all.
            if (InventoryGui.instance != null && !InventoryGui.IsVisible())
                InventoryGui.instance.Show(null);

            window.gameObject.SetActive(true);
            // Drawn over the trophies panel and anything else under the same parent.
            window.transform.SetAsLastSibling();
            // The detail is asked for on every open; the answer arrives through DetailChanged and
            // refreshes the header and page then.
            ClientActions.RequestDetail();
            window.ShowDefault(page);
        }

        internal static void Close()
        {
            if (instance == null) return;
            ConfirmDialog.Close();
            instance.gameObject.SetActive(false);
        }

        internal static void ShowPage(string id)
        {
            if (instance != null) instance.ShowDefault(id);
        }

        internal static void Status(string text, bool error = false)
        {
            // A status line only helps while the window is on screen; otherwise the text goes to
            // the game's notices instead.
            if (instance == null || instance.status == null || !IsOpen)
            {
                // Showing a failure to nobody is the same silence this exists to stop.
                if (error) ClanNotices.ShowError(text);
                else ClanNotices.ShowInfo(text);
                return;
            }
            instance.status.text = text ?? "";
            instance.status.color = error ? new Color(1f, 0.45f, 0.35f) : GUIManager.Instance.ValheimOrange;
            // The status line clears itself six seconds of unscaled time later, so a paused game
            // still clears it.
            instance.statusUntil = Time.unscaledTime + 6f;
        }

        // Whatever the server answered that was not a success. Called by the pages
        // rather than their pushes, because a failure is an answer to a verb: it is
        // read in the second the window is on screen, and there is nowhere for it to
        // be remembered from.
        internal static void ReportFailure(NetResult result)
        {
            if (result != null && !result.Ok) Status(result.Message(), true);
        }

        private static ClansWindow Ensure()
        {
            // The window is built once, lazily, the first time it is asked for, and then reused.
            if (instance != null) return instance;

            InventoryGui inventory = InventoryGui.instance;
            // Before the inventory screen exists there is nothing to hang the window on; the
            // caller reports the missing UI.
            if (inventory == null || inventory.m_trophiesPanel == null) return null;

            GameObject prefab = ClansAssets.Prefab("Clans_UI_Window");
            if (prefab == null) return null;

            GameObject go = Instantiate(prefab, inventory.m_trophiesPanel.transform.parent, false);
            go.name = "Clans_Window";
            // Built hidden, so OnEnable does not block input until the window is actually opened.
            go.SetActive(false);
            ClansStyle.Apply(go);

            instance = go.AddComponent<ClansWindow>();
            instance.Build();
            return instance;
        }

        private void Build()
        {
            panel = UiBind.Find(transform, "Panel");
            pagesRoot = UiBind.Find(transform, "Panel/Pages");

            status = UiBind.Get<TMP_Text>(transform, "Panel/Status");
            if (status != null) status.text = "";

            tabButtons = new TemplateList(UiBind.Find(transform, "Panel/Tabs"), "Tab");

            UiBind.OnClick(transform, "Panel/Close", Close);
            UiBind.OnClick(transform, "Backdrop", Close);

            // The slot the prefab reserves in its header is the one docked. The
            // header is the fallback for a bundle built before the toggle got a
            // home there, and leaves a loud note rather than disappearing the toggle.
            Transform pvpHome = UiBind.Find(transform, "Panel/Header/PvpSlot");
            if (pvpHome == null)
                Logger.LogWarning("The Clans window has no PvP slot; the PvP toggle is put in its header.");
            // Falls back to the header, and failing that to the window root, so the toggle always
            // has a parent.
            pvpHome = pvpHome ?? (UiBind.Find(transform, "Panel/Header") ?? transform);
            PvpToggleMover.MoveInto(pvpHome);

            Button layoutButton = UiBind.OnClick(transform, "Panel/Header/LayoutButton", HudLayout.BeginEditing);
            if (layoutButton != null) ClansStyle.Tooltip(layoutButton.gameObject, "$clans_layout_tooltip");

            Register(new NoClanPage());
            Register(new CreateClanPage());
            Register(new JoinClanPage());
            Register(new OverviewPage());
            Register(new LevelPage());
            Register(new MembersPage());
            Register(new PartyPage());
            Register(new WarPage());
            Register(new StoragePage());
            Register(new ActivitiesPage());

            // Every one of these is undone in OnDestroy; these are static events, so a missed
            // unsubscribe keeps a destroyed window alive.
            ClanClient.DirectoryChanged += OnDataChanged;
            ClanClient.RosterChanged += OnDataChanged;
            ClanClient.AccountChanged += OnAccountChanged;
            ClanClient.DetailChanged += OnDataChanged;
            ClansSettings.Changed += OnDataChanged;
            PartyClient.Changed += OnDataChanged;
            // Seeds the join/leave check in OnAccountChanged, so the first account change after
            // building is not taken for one.
            lastInClan = ClanClient.InClan;
        }

        private void OnDestroy()
        {
            ClanClient.DirectoryChanged -= OnDataChanged;
            ClanClient.RosterChanged -= OnDataChanged;
            ClanClient.AccountChanged -= OnAccountChanged;
            ClanClient.DetailChanged -= OnDataChanged;
            ClansSettings.Changed -= OnDataChanged;
            PartyClient.Changed -= OnDataChanged;
            // Pages are owned by the window and torn down with it.
            foreach (ClanPage page in pages.Values) page.Destroy();
            // A window destroyed while open never gets its input block released otherwise.
            ReleaseInput();
            if (instance == this) instance = null;
        }

        private void Register(ClanPage page)
        {
            GameObject prefab = ClansAssets.Prefab(page.Prefab);
            if (prefab == null)
            {
                // One page missing from the bundle is survivable: the rest of the
                // window still works, and the log says what to rebuild.
                Logger.LogWarning($"Clans UI: the bundle has no {page.Prefab}; the {page.Id} page is not available.");
                return;
            }

            GameObject go = Instantiate(prefab, pagesRoot, false);
            go.SetActive(false);
            ClansStyle.Apply(go);
            page.Attach(go);
            // A page is only reachable by its Id if its prefab loaded; AddTab and Show both skip
            // unknown Ids.
            pages[page.Id] = page;
        }

        // ------------------------------------------------------------- tabs

        // The tab bar is the whole navigation model: one place that says where the
        // player is and where they can go, instead of a window per topic.
        private void RebuildTabs()
        {
            // Rebuilt from scratch each time: membership and the config switches decide which tabs
            // exist.
            tabs.Clear();

            if (ClanClient.InClan)
            {
                AddTab("overview", "$clans_tab_overview");
                AddTab("level", "$clans_tab_level");
                AddTab("members", "$clans_tab_members");
                if (ClansConfig.EnableWars.Value) AddTab("war", "$clans_tab_war");
                if (ClansConfig.EnableActivities.Value) AddTab("activities", "$clans_tab_activities");
                if (ClansConfig.EnableStorage.Value) AddTab("storage", "$clans_tab_storage");
            }
            else
                AddTab("noclan", "$clans_tab_clan");

            // The party tab is shown whether or not the player is in a clan.
            AddTab("party", "$clans_tab_party");

            tabButtons.Sync(tabs.Count, (go, i) =>
            {
                TabDef tab = tabs[i];
                tab.Button = go;
                UiBind.SetButtonText(go.GetComponent<Button>(), UiBind.Loc(tab.Title));
                // The click captures this TabDef, not the index, so a later Sync does not make an
                // old button open a different tab.
                UiBind.OnClick(go.GetComponent<Button>(), () => Show(tab.Id));
            });
        }

        private void AddTab(string id, string title)
        {
            // A tab whose page failed to load is left out rather than shown as a dead button.
            if (!pages.ContainsKey(id)) return;
            tabs.Add(new TabDef { Id = id, Title = title });
        }

        private void ShowDefault(string requested)
        {
            RebuildTabs();

            if (requested != null && pages.ContainsKey(requested))
            {
                Show(requested);
                return;
            }

            // Reopening should land somewhere useful, not back at the overview.
            if (current != null && current.Root.activeSelf && current.AvailableNow())
            {
                Show(current.Id);
                return;
            }

            Show(ClanClient.InClan ? "overview" : "noclan");
        }

        private void Show(string id)
        {
            if (!pages.TryGetValue(id, out ClanPage next)) return;

            // A dialog belongs to the page that opened it and must not outlive a page switch.
            ConfirmDialog.Close();
            // Reshowing the same page skips OnHide, so it only sees OnShow again.
            if (current != null && !ReferenceEquals(current, next))
            {
                current.OnHide();
                current.Root.SetActive(false);
            }

            current = next;
            // Several pages may report the same TabId, so the highlight follows TabId rather than
            // the page Id.
            currentTab = next.TabId;
            next.Root.SetActive(true);
            next.OnShow();

            foreach (TabDef tab in tabs)
                UiBind.SetTabSelected(tab.Button != null ? tab.Button.GetComponent<Button>() : null, tab.Id == currentTab);

            RefreshHeader();
        }

        private void OnAccountChanged()
        {
            // Joining or leaving is the one change that rebuilds the whole bar; the
            // rest is a refresh.
            if (ClanClient.InClan != lastInClan)
            {
                lastInClan = ClanClient.InClan;
                if (IsOpen) ShowDefault(null);
                return;
            }

            OnDataChanged();
        }

        private void OnDataChanged()
        {
            // A hidden window ignores pushes; Open rebuilds and refreshes on the way back in.
            if (!IsOpen) return;
            RefreshHeader();
            if (current != null && current.Root.activeSelf) current.Refresh();
        }

        private void RefreshHeader()
        {
            Transform header = UiBind.Find(transform, "Panel/Header");
            ClanDetailInfo clan = ClanClient.MyClan;
            if (clan == null)
            {
                EmblemView.Apply(UiBind.Find(header, "Emblem"), ClansSettings.Emblems.Default);
                UiBind.SetText(header, "ClanName", Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "");
                UiBind.SetText(header, "ClanSub", UiBind.Loc("$clans_header_no_clan"));
                UiBind.SetActive(header, "XpBar", false);
                return;
            }

            EmblemView.Apply(UiBind.Find(header, "Emblem"), clan.Emblem);
            UiBind.SetText(header, "ClanName", clan.Name);

            int cap = ClansSettings.Levels.Get(clan.Level).MaxMembers;
            UiBind.SetText(header, "ClanSub", UiBind.Loc("$clans_header_sub", clan.Level, clan.Members.Count, cap));

            // Progress towards the next level, as a fraction of the gap this level made.
            UiBind.SetActive(header, "XpBar", true);
            LevelsSettings levels = ClansSettings.Levels;
            // Example: level 3 needs 1000, level 4 needs 1600, the clan has 1300 xp: the bar is
            // (1300-1000)/600 = 0.5 and reads "300 / 600".
            long floor = levels.Get(clan.Level).XpRequired;
            bool maxed = clan.Level >= levels.MaxLevel;
            long ceiling = maxed ? floor : levels.Get(clan.Level + 1).XpRequired;
            // A level table that does not rise between levels shows a full bar instead of dividing
            // by zero or going negative.
            float fraction = maxed || ceiling <= floor ? 1f : (float)(clan.Xp - floor) / (ceiling - floor);
            UiBind.SetBar(UiBind.Get<Image>(header, "XpBar/Fill"), fraction);

            // The fill says how far along; the words say how far away, which is what
            // moves the player - a half-full bar reads as "not close".
            string xpText = maxed
                ? UiBind.Loc("$clans_header_max_level")
                : (clan.Xp >= ceiling
                    ? UiBind.Loc("$clans_header_level_ready")
                    : $"{Math.Max(0L, clan.Xp - floor)} / {ceiling - floor}");
            UiBind.SetText(header, "XpBar/Text", xpText);
        }

        // ------------------------------------------------------------- input

        private void OnEnable()
        {
            // The flag keeps the block counted once, however often OnEnable and OnDisable are
            // paired with Destroy.
            if (!holdingInput)
            {
                holdingInput = true;
                GUIManager.BlockInput(true);
            }
        }

        private void OnDisable()
        {
            ReleaseInput();
            // Hiding the window counts as hiding its page, so the page can stop whatever it runs
            // while shown.
            if (current != null) current.OnHide();
        }

        private void ReleaseInput()
        {
            if (!holdingInput) return;
            holdingInput = false;
            GUIManager.BlockInput(false);
        }

        // The level page streams contributions and changes with no push behind
        // them, so it is re-read on a slow beat while it is on screen.
        private float pageTick;

        private void Update()
        {
            pageTick -= Time.unscaledDeltaTime;
            if (pageTick <= 0f)
            {
                // Pages tick once a second of unscaled time, not every frame.
                pageTick = 1f;
                if (current != null && current.Root.activeSelf) current.Tick();
            }

            if (status != null && statusUntil > 0f && Time.unscaledTime > statusUntil)
            {
                statusUntil = 0f;
                status.text = "";
            }

            // The game polls keys through Input rather than eating them, so without
            // this the inventory key closes the window while its name box has focus
            // and everything typed afterwards lands on nothing.
            if (EditingText()) return;

            if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
            {
                // Esc closes only the dialog when one is up, leaving the window open beneath it.
                if (ConfirmDialog.IsOpen) ConfirmDialog.Close();
                else Close();
            }
            else if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY"))
            {
                Close();
                // The inventory key closes both, since the window would otherwise sit over
                // nothing.
                if (InventoryGui.instance != null) InventoryGui.instance.Hide();
            }
        }

        private static bool EditingText()
        {
            GameObject focused = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            TMP_InputField field = focused != null ? focused.GetComponent<TMP_InputField>() : null;
            // Only a TMP input field that actually has focus counts; a selected button or an
            // unfocused field does not.
            return field != null && field.isFocused;
        }

        private sealed class TabDef
        {
            internal string Id;
            internal string Title;
            internal GameObject Button;
        }

        // Closing the inventory closes the clan window with it.
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        private static class HidePatch
        {
            private static void Postfix()
            {
                // Close is a no-op when the window was never built, so this runs safely on every
                // inventory hide.
                Close();
            }
        }
    }
}
