using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Clans.Client;
using Clans.Compat;
using Clans.Net;
using Clans.Settings;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Clans.UI;

// The Clans chat window. It takes over the stock chat box -- the game's input
// field is moved into it, and the stock box is hidden -- and shows the Clans
// channels with Clans' own look.
//   - The tabs switch the history: All, Global, Clan, Party and Raid.
//   - Consecutive messages from the same sender, in the same channel, shortly
//     apart are shown together.
//   - Item links show the game's tooltip; bounty and invite links act on a click.
//   - The move handle and the corner resizer drag the window, and its size and
//     position are saved in the configuration and placed by the HUD layout mode.
//   - It fades to an idle opacity while not in use.
//
// If Chatter is installed, this panel is not used. If the asset bundle lacks
// parts, the usual chat window is kept and the log says so.
internal sealed class ChatPanel : MonoBehaviour
{
    // --- the size of the history, and the window ------------------------

    private const int MaxRows = 120;             // display rows kept in the panel
    private const int MaxLinesPerRow = 30;       // grouping a sender: from this on a new row
    private const double GroupMinutes = 3.0;     // grouping a sender: a gap cuts
    private const int DefaultSortingOrder = 900;
    private static readonly Vector2 DefaultPosition = new(10f, 110f);
    private static readonly Vector2 DefaultSize = new(540f, 300f);
    private static readonly Vector2 MinSize = new(320f, 150f);
    private static readonly Vector2 MaxSize = new(1600f, 1000f);

    // The tabs, in the order they are shown.
    private enum TabKey { All, Global, Clan, Party, Raid }

    private static readonly Tab[] allTabs =
    {
        new() { Key = TabKey.All,    Channel = ChatChannel.Say,    Title = "$clans_chat_tab_all" },
        new() { Key = TabKey.Global, Channel = ChatChannel.Global, Title = "$clans_chat_tag_global" },
        new() { Key = TabKey.Clan,   Channel = ChatChannel.Clan,   Title = "$clans_chat_tag_clan" },
        new() { Key = TabKey.Party,  Channel = ChatChannel.Party,  Title = "$clans_chat_tag_party" },
        new() { Key = TabKey.Raid,   Channel = ChatChannel.Raid,   Title = "$clans_chat_tag_raid" },
    };

    private sealed class Tab
    {
        internal TabKey Key;
        internal ChatChannel Channel;
        internal string Title;
        internal GameObject Button;
        internal bool Unread;
    }

    // A block of the history as shown: consecutive messages of one sender in one
    // channel.
    private sealed class Row
    {
        internal ChatChannel Channel;
        internal string Sender;            // a system message: empty
        internal string Key;
        internal DateTime First;
        internal DateTime Last;
        internal readonly StringBuilder Body = new();
        internal int Lines = 1;
        internal int Version;              // bumped when Body changes
        internal GameObject View;          // its display object, when one is made
        internal int BoundVersion = -1;
    }

    private readonly List<Tab> tabs = new();
    private readonly List<Row> rows = new();
    private readonly Stack<GameObject> spareViews = new();
    private readonly Dictionary<GameObject, TMP_Text> bodies = new();   // view -> its Body text
    private int tabMask = -1;         // the tabs last built, as a mask
    private bool linksStale = true;   // look for the link under the mouse again

    private TemplateList tabButtons;
    private GameObject rowTemplate;
    private bool shownTimestamps;

    // The scroll list.
    private ScrollRect scroll;
    // The window's opacity, while idle.
    private CanvasGroup group;
    // The channel shown next to the input.
    private TMP_Text channelLabel;

    // The window's layout on the HUD, moved by the handle and the resizer.
    private RectTransform rect;
    private HudLayout.Movable movable;
    private UITooltip tooltip;

    private TabKey current = TabKey.All;
    private bool stickToBottom;       // scroll to the bottom on the next LateUpdate
    private bool rowsDirty;           // new or changed rows: fill in their views
    private ChatChannel? shownChannel; // the channel the label shows

    private static ChatPanel instance;
    private static bool broken;

    // Link hover tracking, followed in Update.
    private readonly List<RaycastResult> raycastHits = new();
    private bool linkUsable;
    private Vector3 linkPointer;
    private float linkScroll;
    private string linkId;
    private TMP_Text linkText;
    private string hoveredLink;
    private float tooltipTimer;
    private PointerEventData pointerData;
    private EventSystem pointerEvents;

    // Builds the Clans chat window onto the game's Chat panel, if it is there and
    // Chatter is not installed.
    internal static void Ensure()
    {
        // Once built, the panel stays the single instance until it is destroyed; OnDestroy clears
        // it.
        if (instance != null)
        {
            return;
        }

        // Off when not in use.
        ChatLog.PanelActive = false;

        // Once a bundle is found missing parts, the check is not repeated for the rest of the
        // session, so the warning is logged once.
        if (broken || !ClansConfig.ChatPanel.Value
            || ModPresence.Is(ModPresence.Capability.Chatter))
        {
            return;
        }

        Chat chat = Chat.instance;
        if (chat == null || chat.m_chatWindow == null || chat.m_input == null
            || Hud.instance == null || Hud.instance.m_rootObject == null
            || Hud.instance.m_rootObject.transform.parent == null
            || Player.m_localPlayer == null)
        {
            return;   // the window has not been built, or there is no local player yet
        }

        GameObject template = ClansAssets.Prefab("Clans_HUD_Chat");
        if (template == null)
        {
            return;
        }

        // A bundle that is partly out of date would leave references null, and
        // that would throw. In that case the usual chat window is left alone and
        // it is said so, once, rather than in every frame.
        if (UiBind.Find(template.transform, "InputRow/InputSlot") == null
            || UiBind.Find(template.transform, "Header/Tabs") == null
            || UiBind.Find(template.transform, "List") == null
            || template.GetComponentInChildren<ScrollRect>(true) == null)
        {
            broken = true;
            Logger.LogWarning("The Clans chat panel in the asset bundle is missing"
                + " parts; the usual chat window is used instead.");
            return;
        }

        // Placed under the Hud root's parent, sorted like the stock chat box.
        GameObject window = UnityEngine.Object.Instantiate(template, Hud.instance.m_rootObject.transform.parent, false);
        window.name = "Clans_Chat";

        Canvas hudCanvas = chat.m_chatWindow.GetComponent<Canvas>();
        Canvas own = window.AddComponent<Canvas>();
        own.overrideSorting = true;
        // The window uses the stock chat box's sorting order so that it layers like it; the
        // default is used only when the stock box has no canvas.
        own.sortingOrder = hudCanvas != null ? hudCanvas.sortingOrder : DefaultSortingOrder;
        window.AddComponent<GraphicRaycaster>();
        ClansStyle.Apply(window);

        instance = window.AddComponent<ChatPanel>();
        instance.Build(chat);
    }

    private void Build(Chat chat)
    {
        rect = (RectTransform)transform;
        group = GetComponent<CanvasGroup>();
        if (group == null)
        {
            group = gameObject.AddComponent<CanvasGroup>();
        }

        tabButtons = new TemplateList(UiBind.Find(transform, "Header/Tabs"), "Tab");

        // The list's row view, kept hidden as a template to copy.
        Transform list = UiBind.Find(transform, "List");
        Transform row = list != null ? (list.Find("Row") ?? UiBind.Find(list, "Row")) : null;
        rowTemplate = row != null ? row.gameObject : null;
        if (rowTemplate != null)
        {
            rowTemplate.SetActive(false);
        }
        shownTimestamps = ClansConfig.ChatTimestamps.Value;
        scroll = GetComponentInChildren<ScrollRect>(true);
        channelLabel = UiBind.Get<TMP_Text>(transform, "InputRow/Channel");

        // The stock input is moved into our window, over the drawn slot.
        Transform inputSlot = UiBind.Find(transform, "InputRow/InputSlot");
        // The stock input is moved, not copied, so the game's own submit and focus logic keeps
        // working on it.
        RectTransform input = (RectTransform)chat.m_input.transform;
        input.SetParent(inputSlot, false);
        input.anchorMin = Vector2.zero;
        input.anchorMax = Vector2.one;
        input.offsetMin = input.offsetMax = Vector2.zero;

        Image backing = inputSlot.GetComponent<Image>();
        if (backing != null)
        {
            backing.enabled = false;   // the input draws its own
        }

        // The stock box stays behind (hidden), to keep its own logic working.
        CanvasGroup stock = chat.m_chatWindow.GetComponent<CanvasGroup>();
        if (stock == null)
        {
            stock = chat.m_chatWindow.gameObject.AddComponent<CanvasGroup>();
        }
        stock.alpha = 0f;
        stock.blocksRaycasts = false;
        stock.interactable = false;

        // Dragging the window by its header and resizing it by the corner.
        AddDrag("Header", resize: false);
        AddDrag("Resize", resize: true);

        ApplySavedRect();
        ClansConfig.ChatPanelRect.SettingChanged += OnRectChanged;

        // The layout mode arranges it together with the other parts of the HUD.
        movable = new HudLayout.Movable
        {
            Label = "$clans_layout_chat",
            Rect = rect,
            EmptySize = DefaultSize,
            HasContent = () => true,
            Place = ApplySavedRect,
            Save = SaveRect,
            Reset = () =>
            {
                // An empty value fails to parse, which makes ApplySavedRect fall back to the
                // default position and size.
                ClansConfig.ChatPanelRect.Value = "";
                ApplySavedRect();
            },
        };
        HudLayout.Register(movable);

        // The game's tooltip, for a hovered link: its prefab is taken from the
        // inventory grid's elements.
        tooltip = gameObject.AddComponent<UITooltip>();
        if (InventoryGui.instance != null && InventoryGui.instance.m_playerGrid != null)
        {
            UITooltip prefab = InventoryGui.instance.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>();
            if (prefab != null)
            {
                tooltip.m_tooltipPrefab = prefab.m_tooltipPrefab;
            }
        }

        ChatLog.PanelActive = true;

        // What arrived before the panel was built is in the stock chat buffer;
        // copy the tail of it in.
        List<string> buffered = chat.m_chatBuffer;
        // Only the last 40 lines of the stock buffer are copied; all are added as system messages,
        // so none of them are grouped.
        for (int i = Math.Max(0, buffered.Count - 40); i < buffered.Count; i++)
        {
            ChatLog.AddSystem(buffered[i]);
        }

        ChatLog.Added += OnAdded;
        ChatClient.ChannelChanged += OnChannelChanged;
        // The tabs are built before the history, so that a missing tab resets the current one
        // before the rows are made.
        RefreshTabs();
        Rebuild();
    }

    private void OnDestroy()
    {
        ChatLog.Added -= OnAdded;
        ChatClient.ChannelChanged -= OnChannelChanged;
        ClansConfig.ChatPanelRect.SettingChanged -= OnRectChanged;
        HudLayout.Unregister(movable);
        // Only the live instance clears the static state, so a stray copy being destroyed does not
        // switch the panel mode off.
        if (instance == this)
        {
            instance = null;
            ChatLog.PanelActive = false;
        }
    }

    // Shows the tabs that can be used right now: All, and a tab for each
    // channel that is available. The buttons are only rebuilt when that set
    // changes.
    private void RefreshTabs()
    {
        int mask = 0;
        for (int i = 0; i < allTabs.Length; i++)
        {
            // Each tab is a bit by its place in allTabs; All is always present. With Global and
            // Clan available, the mask is 0b00111, which is 7.
            if (allTabs[i].Key == TabKey.All || ChatClient.Available(allTabs[i].Channel))
            {
                mask |= 1 << i;
            }
        }

        if (mask == tabMask)
        {
            return;
        }

        tabMask = mask;
        tabs.Clear();
        for (int i = 0; i < allTabs.Length; i++)
        {
            if ((mask & (1 << i)) != 0)
            {
                tabs.Add(allTabs[i]);
            }
        }

        // The current tab's channel is no longer available, so the view falls back to All and sets
        // the chat channel to match.
        if (!tabs.Exists(t => t.Key == current))
        {
            Select(TabKey.All, setChannel: true);
        }

        tabButtons.Sync(tabs.Count, (button, i) =>
        {
            Tab tab = tabs[i];
            tab.Button = button;
            UiBind.SetButtonText(button.GetComponent<Button>(), UiBind.Loc(tab.Title));
            UiBind.OnClick(button.GetComponent<Button>(), () => Select(tab.Key, setChannel: true));
        });

        ShowTabState();
    }

    private void Select(TabKey key, bool setChannel)
    {
        Tab tab = Array.Find(allTabs, t => t.Key == key);
        // When the channel cannot be set, the tab does not change either, so the tab and the input
        // channel never disagree.
        if (setChannel && !ChatClient.SetChannel(tab.Channel, quiet: false))
        {
            return;
        }

        if (current != key)
        {
            current = key;
            Rebuild();
        }

        tab.Unread = false;
        ShowTabState();
    }

    private void ShowTabState()
    {
        foreach (Tab tab in tabs)
        {
            if (tab.Button == null)
            {
                continue;
            }

            bool selected = tab.Key == current;
            UiBind.SetTabSelected(tab.Button.GetComponent<Button>(), selected);

            // A small pip on any tab but the current one marks unread messages.
            Transform pip = tab.Button.transform.Find("Unread");
            if (pip != null)
            {
                pip.gameObject.SetActive(tab.Unread && !selected);
            }
        }
    }

    // The channel was changed elsewhere (a command, or the server); the tab
    // follows it.
    private void OnChannelChanged()
    {
        Select(TabOf(ChatClient.Current), setChannel: false);
    }

    // --- what shows, on a tab -------------------------------------------

    private static TabKey TabOf(ChatChannel channel) => channel switch
    {
        ChatChannel.Global => TabKey.Global,
        ChatChannel.Clan => TabKey.Clan,
        ChatChannel.Party => TabKey.Party,
        ChatChannel.Raid => TabKey.Raid,
        _ => TabKey.All,
    };

    /// <summary>
    /// Say and System messages map to All in TabOf, so they show only there; the extra checks keep
    /// a channel tab from showing them.
    /// </summary>
    private static bool Shows(TabKey key, ChatEntry entry)
    {
        if (key == TabKey.All)
        {
            return true;
        }
        return TabOf(entry.Channel) == key
            && entry.Channel != ChatChannel.Say
            && entry.Channel != ChatChannel.System;
    }

    // --- the history, as rows ---------------------------------------------

    // Builds all the rows again, from the history and the current tab. Scrolls
    // to the newest message. This is only for a tab being opened; adding a
    // single message does not go through here.
    private void Rebuild()
    {
        foreach (Row row in rows)
        {
            Release(row);
        }
        rows.Clear();

        foreach (ChatEntry entry in ChatLog.Entries)
        {
            if (Shows(current, entry))
            {
                Append(entry);
            }
        }

        rowsDirty = true;
        stickToBottom = true;
    }

    private void OnAdded(ChatEntry entry)
    {
        if (Shows(current, entry))
        {
            // Only follow the bottom when the view was already there, so that
            // scrolling back to read does not snap away.
            bool atBottom = scroll == null || scroll.verticalNormalizedPosition <= 0.02f
                || scroll.content.rect.height <= scroll.viewport.rect.height;
            Append(entry);
            rowsDirty = true;
            if (atBottom)
            {
                stickToBottom = true;
            }
        }

        // A message on another channel, while reading this one. The "All" tab
        // is never marked unread; it shows everything there is.
        bool changed = false;
        foreach (Tab tab in tabs)
        {
            // Tabs are marked unread only once; ShowTabState runs only when at least one mark is
            // new.
            if (tab.Key != current && tab.Key != TabKey.All && Shows(tab.Key, entry) && !tab.Unread)
            {
                tab.Unread = true;
                changed = true;
            }
        }
        if (changed)
        {
            ShowTabState();
        }
    }

    // Adds one message to the history, merging it into the previous row when it
    // is from the same sender and in the same channel shortly before. A system
    // message is never merged.
    private void Append(ChatEntry entry)
    {
        // A message joins the last row only if nothing else came in between, since only the final
        // row is checked; a message on another channel in the "All" tab starts a new row, and the
        // next one from the first sender starts yet another.
        Row last = rows.Count > 0 ? rows[rows.Count - 1] : null;
        if (last != null
            && entry.Channel != ChatChannel.System
            && last.Channel == entry.Channel
            && last.Key == entry.SenderKey
            && (entry.Time - last.Last).TotalMinutes < GroupMinutes
            && last.Lines < MaxLinesPerRow)
        {
            last.Body.Append('\n').Append(entry.Body);
            last.Last = entry.Time;
            last.Lines++;
            last.Version++;
            return;
        }

        Row row = new()
        {
            Channel = entry.Channel,
            Sender = entry.Sender,
            Key = entry.SenderKey,
            First = entry.Time,
            Last = entry.Time,
        };
        row.Body.Append(entry.Body);
        rows.Add(row);

        // The oldest rows are dropped once the history is full.
        while (rows.Count > MaxRows)
        {
            Release(rows[0]);
            rows.RemoveAt(0);
        }
    }

    // Hides a row's display object, ready to be taken again.
    private void Release(Row row)
    {
        if (row.View == null)
        {
            return;
        }
        row.View.SetActive(false);
        spareViews.Push(row.View);
        row.View = null;
    }

    // Fills in the rows that have no object yet, or whose text has changed,
    // without touching any row already correct.
    private void SyncRows()
    {
        if (rowTemplate == null)
        {
            return;
        }

        foreach (Row row in rows)
        {
            if (row.View == null)
            {
                // Views are reused from the spare stack before new ones are made; SetAsLastSibling
                // keeps the view order the same as the row order, since rows are visited oldest
                // first.
                row.View = spareViews.Count > 0 ? spareViews.Pop()
                    : UnityEngine.Object.Instantiate(rowTemplate, rowTemplate.transform.parent);
                row.View.name = "Row Item";
                row.View.transform.SetAsLastSibling();
                row.View.SetActive(true);
                // A view taken from the stack still shows an older row's text, so it must be
                // filled in again.
                row.BoundVersion = -1;
            }

            if (row.BoundVersion != row.Version)
            {
                row.BoundVersion = row.Version;
                // A row that fails to draw is logged and not retried until its text changes, so
                // one bad message does not fail every frame.
                try
                {
                    Bind(row.View.transform, row);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Clans chat: drawing a row failed: " + ex);
                }
            }
        }

        // Rows may have moved or changed text, so the link under the mouse must be looked for
        // again.
        linksStale = true;
    }

    private TMP_Text BodyOf(GameObject view)
    {
        // The body text of each view is looked up once and cached; views are reused, never
        // destroyed, so the cache stays valid.
        if (!bodies.TryGetValue(view, out TMP_Text body))
        {
            body = UiBind.Get<TMP_Text>(view.transform, "Body");
            bodies[view] = body;
        }
        return body;
    }

    // Fills in a row's own text.
    private void Bind(Transform view, Row row)
    {
        bool system = row.Channel == ChatChannel.System;
        UiBind.SetActive(view, "Head", !system);
        if (!system)
        {
            // Only in the "All" tab is the channel named; a channel tab already
            // is one, and a name on every line would be noise.
            bool showChannel = current == TabKey.All && row.Channel != ChatChannel.Say;
            UiBind.SetActive(view, "Head/Channel", showChannel);
            if (showChannel)
            {
                UiBind.SetText(view, "Head/Channel",
                    "<color=" + ChatLog.ColorHex(row.Channel) + ">["
                    + UiBind.Loc(ChatLog.Tag(row.Channel)) + "]</color>");
            }

            UiBind.SetText(view, "Head/Name", row.Sender);
            UiBind.SetActive(view, "Head/Time", ClansConfig.ChatTimestamps.Value);
            // The time shown is that of the row's first message, not its last.
            UiBind.SetText(view, "Head/Time", row.First.ToString("HH:mm", CultureInfo.CurrentCulture));
        }

        TMP_Text body = BodyOf(view.gameObject);
        if (body != null)
        {
            // The messages carry rich-text tags and links.
            body.parseCtrlCharacters = false;
            body.text = row.Body.ToString();
            body.color = system ? new Color(0.82f, 0.82f, 0.82f, 1f)
                : (row.Channel == ChatChannel.Say ? Color.white : ParseColor(ChatLog.ColorHex(row.Channel)));
        }
    }

    private static Color ParseColor(string hex)
    {
        // A colour that fails to parse falls back to white.
        return ColorUtility.TryParseHtmlString(hex, out Color color) ? color : Color.white;
    }

    // --- the rest ---------------------------------------------------------

    private void Update()
    {
        Chat chat = Chat.instance;
        if (chat == null)
        {
            return;
        }

        RefreshTabs();

        // The time stamps show or hide at once when the setting changes.
        if (ClansConfig.ChatTimestamps.Value != shownTimestamps)
        {
            shownTimestamps = ClansConfig.ChatTimestamps.Value;
            foreach (Row row in rows)
            {
                row.BoundVersion = -1;
            }
            rowsDirty = true;
        }

        if (rowsDirty)
        {
            rowsDirty = false;
            SyncRows();
        }

        // The window's opacity: visible while there is something to read or to
        // type, faded to its idle level otherwise. (While the layout mode is
        // open it stays visible too.)
        UpdateVisibility(chat);

        // The label by the input shows the current channel, in its colour.
        if (channelLabel != null && shownChannel != ChatClient.Current)
        {
            ChatChannel channel = ChatClient.Current;
            shownChannel = channel;
            channelLabel.text = "<color=" + ChatLog.ColorHex(channel) + ">"
                + UiBind.Loc(ChatLog.Tag(channel)) + "</color>";
        }

        UpdateLinks();
    }

    // Scrolls to the newest message, after the list has been laid out at its new
    // height.
    private void LateUpdate()
    {
        if (!stickToBottom || scroll == null)
        {
            return;
        }
        stickToBottom = false;

        // The new rows have not been laid out yet in this frame; without forcing the canvases, the
        // scroll would be set against the old content height and stop short of the newest row.
        Canvas.ForceUpdateCanvases();
        scroll.verticalNormalizedPosition = 0f;
    }

    private void UpdateVisibility(Chat chat)
    {
        // A hidden HUD overrides everything else, including an open input or the layout mode, and
        // fades the window to zero.
        bool hudHidden = Hud.instance != null && Hud.IsUserHidden();
        // The mouse counts only while the cursor is shown.
        bool pointed = ZCursor.IsVisible && RectTransformUtility.RectangleContainsScreenPoint(
            rect, ZInput.pointerPosition, null);
        bool active = chat.m_input.isFocused || chat.m_hideTimer < chat.m_hideDelay
            || InventoryGui.IsVisible() || pointed || HudLayout.Editing;
        float goal = hudHidden ? 0f
            : active ? 1f : Mathf.Clamp01(ClansConfig.ChatIdleOpacity.Value);
        // At four units a second, a full fade from 1 to 0 takes a quarter of a second; unscaled
        // time keeps it moving while the game is paused.
        group.alpha = Mathf.MoveTowards(group.alpha, goal, Time.unscaledDeltaTime * 4f);
        // The window only takes clicks while it is visible enough and the cursor is shown, so a
        // faded window does not block clicks in the world.
        group.blocksRaycasts = group.alpha > 0.05f && ZCursor.IsVisible;
    }

    // Finds the link under the mouse, over the list. The search runs again when
    // the pointer, the scroll position or the rows change, or on a click. A left
    // click on a bounty link shows it on the map, and on an invite link joins
    // it; an item link shows the game's tooltip while hovered.
    private void UpdateLinks()
    {
        Vector3 pointer = ZInput.pointerPosition;
        bool usable = ZCursor.IsVisible && group.alpha > 0.5f;
        float position = scroll != null ? scroll.verticalNormalizedPosition : 0f;
        bool clicked = usable && ZInput.GetKeyDown(KeyCode.Mouse0, false);

        // The link search is skipped in frames where nothing that could move a link has changed.
        if (linksStale | clicked || usable != linkUsable || pointer != linkPointer || position != linkScroll)
        {
            linksStale = false;
            linkUsable = usable;
            linkPointer = pointer;
            linkScroll = position;
            FindLink(usable, pointer);
        }

        ChatLinkTarget target = ChatLog.Link(linkId);
        if (clicked && target != null)
        {
            if (target.Kind == ChatLinkKind.Bounty)
            {
                BountyShare.ShowOnMap(target.Position);
            }
            else if (target.Kind != ChatLinkKind.Item)
            {
                ChatClient.JoinInvite(target.InviteId);
            }
        }
        ShowItemTooltip(target?.Kind == ChatLinkKind.Item ? target : null, linkId, linkText);
    }

    // The link under the mouse, over the list: its id, and the text it is in.
    private void FindLink(bool usable, Vector3 pointer)
    {
        linkId = null;
        linkText = null;
        if (!usable || !PointerOnList(pointer))
        {
            return;
        }

        // The first row whose body contains the pointer ends the search, whether or not a link is
        // under it; body rects do not overlap, so no later row can hold it.
        foreach (Row row in rows)
        {
            if (row.View == null)
            {
                continue;
            }
            TMP_Text body = BodyOf(row.View);
            if (body == null || !RectTransformUtility.RectangleContainsScreenPoint(
                body.rectTransform, pointer, null))
            {
                continue;
            }
            int index = TMP_TextUtilities.FindIntersectingLink(body, pointer, null);
            if (index >= 0)
            {
                // The link id is what ChatLog resolves into a target; a null id gives no target,
                // which hides any tooltip.
                linkId = body.textInfo.linkInfo[index].GetLinkID();
                linkText = body;
            }
            return;
        }
    }

    // Whether the mouse is over the list and nothing above it: a window or a
    // panel opened across the middle draws above the window, and must keep
    // its clicks.
    private bool PointerOnList(Vector3 pointer)
    {
        if (scroll == null || scroll.viewport == null
            || !RectTransformUtility.RectangleContainsScreenPoint(scroll.viewport, pointer, null))
        {
            return false;
        }
        EventSystem events = EventSystem.current;
        if (events == null)
        {
            return true;
        }
        // The pointer event data is kept across frames and only made again when the event system
        // is replaced.
        if (pointerData == null || pointerEvents != events)
        {
            pointerData = new PointerEventData(events);
            pointerEvents = events;
        }
        pointerData.position = pointer;
        raycastHits.Clear();
        events.RaycastAll(pointerData, raycastHits);
        // Only the topmost hit is checked; if anything outside this window is hit first, the link
        // is not taken, so the window or panel above keeps the click. No hits at all means nothing
        // covers the list.
        return raycastHits.Count == 0 || raycastHits[0].gameObject.transform.IsChildOf(transform);
    }

    // Draws the game's tooltip for the item under the mouse (or none, once the
    // mouse has left).
    private void ShowItemTooltip(ChatLinkTarget target, string id, TMP_Text over)
    {
        if (target == null || target.Item == null || tooltip == null
            || tooltip.m_tooltipPrefab == null || Player.m_localPlayer == null)
        {
            // The tooltip is hidden only once, when the hover ends, rather than in every frame
            // with no link.
            if (hoveredLink != null)
            {
                hoveredLink = null;
                UITooltip.HideTooltip();
            }
            return;
        }

        // The timer runs down only while an item link is hovered; the tooltip is set again every
        // quarter second even for the same link, so its text stays current.
        tooltipTimer -= Time.unscaledDeltaTime;
        if (id == hoveredLink && tooltipTimer > 0f)
        {
            return;
        }
        tooltipTimer = TooltipRefreshSeconds;

        tooltip.Set(ChatItems.DecoratedName(target.Item, target.Label),
            target.Item.GetTooltip(-1), null, default);
        // OnHoverStart is called only when the hovered link changes, not on each refresh.
        if (id != hoveredLink)
        {
            hoveredLink = id;
            tooltip.OnHoverStart(over.gameObject);
        }
    }

    private const float TooltipRefreshSeconds = 0.25f;

    // Hooks an area of the header or the edge to drag the window from.
    private void AddDrag(string path, bool resize)
    {
        Transform part = UiBind.Find(transform, path);
        if (part == null)
        {
            return;
        }
        ChatDrag drag = part.gameObject.AddComponent<ChatDrag>();
        drag.Panel = this;
        drag.Resize = resize;
    }

    // Moves the window by a drag: the position, or (the resizer) the size. The
    // drag is in screen pixels, so it is divided by the root canvas's scale.
    internal void DragBy(Vector2 delta, bool resize)
    {
        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas != null)
        {
            canvas = canvas.rootCanvas;
        }
        // A zero or missing scale is treated as 1, to avoid dividing by zero.
        float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
        delta /= scale;

        if (resize)
        {
            Vector2 size = rect.sizeDelta + new Vector2(delta.x, -delta.y);
            Vector2 clamped = new(Mathf.Clamp(size.x, MinSize.x, MaxSize.x),
                Mathf.Clamp(size.y, MinSize.y, MaxSize.y));

            // The pivot is at the bottom; keep the top edge where it is.
            rect.anchoredPosition += new Vector2(0f, rect.sizeDelta.y - clamped.y);
            rect.sizeDelta = clamped;
        }
        else
        {
            rect.anchoredPosition += delta;
        }
    }

    // Stores the window's position and size, so that it stays where it has been
    // put, and so the configuration keeps it.
    internal void SaveRect()
    {
        Vector2 pos = rect.anchoredPosition;
        Vector2 size = rect.sizeDelta;
        // Whole pixels in invariant culture, as "x,y,w,h", so the value reads back the same with
        // any locale; a decimal comma would break the four-part split.
        ClansConfig.ChatPanelRect.Value = string.Join(",",
            new[] { pos.x, pos.y, size.x, size.y }.Select(v =>
                Mathf.Round(v).ToString(CultureInfo.InvariantCulture)));
    }

    private void ApplySavedRect()
    {
        // The anchors and pivot are reset to the bottom-left before every placement, so the saved
        // values always mean the same corner.
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.pivot = Vector2.zero;
        rect.anchoredPosition = DefaultPosition;
        rect.sizeDelta = DefaultSize;

        if (TryParseRect(ClansConfig.ChatPanelRect.Value, out float[] values))
        {
            rect.anchoredPosition = new Vector2(values[0], values[1]);
            // A saved position is used as it is, but the size is clamped to the limits;
            // HudLayout.Clamp then keeps the window on screen.
            rect.sizeDelta = new Vector2(Mathf.Clamp(values[2], MinSize.x, MaxSize.x),
                Mathf.Clamp(values[3], MinSize.y, MaxSize.y));
        }
        HudLayout.Clamp(rect, rect.sizeDelta);
    }

    private static bool TryParseRect(string value, out float[] values)
    {
        values = new float[4];
        // A null value is treated as empty, which does not split into four parts and so gives the
        // defaults.
        string[] parts = (value ?? "").Split(',');
        if (parts.Length != 4)
        {
            return false;
        }
        for (int i = 0; i < 4; i++)
        {
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The setting can also be changed from outside, such as the configuration manager, and the
    /// window follows at once.
    /// </summary>
    private void OnRectChanged(object sender, EventArgs e) => ApplySavedRect();
}

// A handle or corner of the Clans chat window, dragged to move -- or, on the
// corner, resize -- the window.
internal sealed class ChatDrag : MonoBehaviour, IDragHandler, IEndDragHandler
{
    internal ChatPanel Panel;
    internal bool Resize;

    public void OnDrag(PointerEventData eventData)
    {
        // Panel can be null if the drag component was added without one; the drag then does
        // nothing.
        Panel?.DragBy(eventData.delta, Resize);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        // The window is saved only when a drag ends, not on every drag step.
        Panel?.SaveRect();
    }
}
