using System;
using System.Collections.Generic;
using System.Globalization;
using Clans.Compat;
using Clans.Net;
using Clans.UI;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace Clans.Client;

/// <summary>
/// SenderKey is a platform user id string, "title:" plus a title, "status:" plus a clan name, or a
/// sender account. LinkIds lists the link ids registered for this line.
/// </summary>
internal sealed class ChatEntry
{
    internal ChatChannel Channel;
    internal string Sender = "";
    internal string SenderKey = "";
    internal string Body = "";
    internal DateTime Time;
    internal readonly List<string> LinkIds = new();
}

/// <summary>
/// Fields are filled by Kind: Item for item links, Position for bounties, and InviteId copied from
/// the link's Id.
/// </summary>
internal sealed class ChatLinkTarget
{
    internal ChatLinkKind Kind;
    internal long InviteId;
    internal ItemDrop.ItemData Item;
    internal Vector3 Position;
    internal string Label = "";
}

// Collects chat lines for the chat panel; inactive while the panel is absent, so the vanilla chat prints them instead.
internal static class ChatLog
{
    /// <summary>
    /// Oldest first, trimmed to MaxEntries by Add.
    /// </summary>
    internal static readonly List<ChatEntry> Entries = new();
    internal const int MaxEntries = 300;
    internal static bool PanelActive;
    /// <summary>
    /// Raised only after an entry has been stored, which requires PanelActive.
    /// </summary>
    internal static event Action<ChatEntry> Added;

    private static readonly Dictionary<string, ChatLinkTarget> links = new();
    /// <summary>
    /// Never reset, not even by Clear, so an id is not handed out twice.
    /// </summary>
    private static long nextLink;
    private const float AttachmentSeconds = 10f;

    /// <summary>
    /// Set by the player and titled prefixes and cleared by their postfixes. While it is set, the
    /// single-string postfix records nothing, so a line is not stored twice.
    /// </summary>
    private static bool capturing;

    private sealed class Attachment
    {
        internal ChatLink Link;
        internal float Time;
    }

    /// <summary>
    /// Keyed by sender platform string, which must equal the SenderKey AddPlayer receives
    /// (user.ToString() for player lines).
    /// </summary>
    private static readonly Dictionary<string, List<Attachment>> attachments = new();

    internal static void Clear()
    {
        Entries.Clear();
        links.Clear();
        attachments.Clear();
        capturing = false;
    }

    /// <summary>
    /// Ignores an empty key or an empty list. Expired attachments for that sender are pruned before
    /// the new ones are added with the current unscaled time.
    /// </summary>
    internal static void AddAttachments(string senderPlatform, List<ChatLink> sent)
    {
        if (string.IsNullOrEmpty(senderPlatform) || sent.Count == 0)
            return;
        if (!attachments.TryGetValue(senderPlatform, out var pending))
        {
            pending = new List<Attachment>();
            attachments[senderPlatform] = pending;
        }
        float now = Time.unscaledTime;
        pending.RemoveAll(a => now - a.Time > AttachmentSeconds);
        foreach (ChatLink link in sent)
            pending.Add(new Attachment { Link = link, Time = now });
    }

    internal static ChatLinkTarget Link(string id)
    {
        return id != null && links.TryGetValue(id, out ChatLinkTarget target) ? target : null;
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new[] { typeof(PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) })]
    private static class PlayerLinePatch
    {
        private static void Prefix(Terminal __instance, PlatformUserID user, string text, Talker.Type type)
        {
            if (!PanelActive || !(__instance is Chat))
                return;
            // Lines from users ZNet cannot resolve are not captured here.
            if (!ZNet.TryGetPlayerByPlatformUserID(user, out ZNet.PlayerInfo player))
                return;
            capturing = true;
            string name = ChatItems.Plain(CensorShittyWords.FilterUGC(player.m_name, UGCType.SteamUserName, user));
            // user.ToString() becomes the SenderKey, which is what lets ApplyAttachments find this
            // sender's attachments.
            AddPlayer(Channel(type), name, user.ToString(), Cased(text, type));
        }

        private static void Postfix()
        {
            capturing = false;
        }
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new[] { typeof(string), typeof(string), typeof(Talker.Type), typeof(bool) })]
    private static class TitledLinePatch
    {
        private static void Prefix(Terminal __instance, string title, string text, Talker.Type type)
        {
            if (!PanelActive || !(__instance is Chat))
                return;
            capturing = true;
            AddPlayer(Channel(type), title, "title:" + title, Cased(text, type));
        }

        private static void Postfix()
        {
            capturing = false;
        }
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new[] { typeof(string) })]
    private static class SystemLinePatch
    {
        private static void Postfix(Terminal __instance, string text)
        {
            if (!PanelActive || capturing || !(__instance is Chat))
                return;
            Add(new ChatEntry { Channel = ChatChannel.System, Body = text ?? "" });
        }
    }

    /// <summary>
    /// Attachments are applied to the raw text before the MLUI markers are replaced.
    /// </summary>
    internal static void AddPlayer(ChatChannel channel, string sender, string senderKey, string text)
    {
        var entry = new ChatEntry { Channel = channel, Sender = sender ?? "", SenderKey = senderKey ?? "" };
        entry.Body = ApplyMyLittleUiLinks(ApplyAttachments(senderKey, text ?? "", entry), entry);
        Add(entry);
    }

    private static string ApplyMyLittleUiLinks(string text, ChatEntry entry)
    {
        if (!PanelActive)
            return text;
        const string prefix = "\uE000MLUI_ITEM_LINK:";
        int start = text.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        while (start >= 0)
        {
            int idStart = start + prefix.Length;
            int end = text.IndexOf("\uE001", idStart, StringComparison.Ordinal);
            // An unterminated marker ends the scan and is left in the text.
            if (end < 0)
                break;
            string idText = text.Substring(idStart, end - idStart);
            // NumberStyles.None accepts digits only. An unparsable or unknown id gets a generic
            // "linked item" label with no link.
            var item = int.TryParse(idText, NumberStyles.None, CultureInfo.InvariantCulture, out int id)
                ? MyLittleUiLinks.Item(id)
                : null;
            string markup;
            if (item == null || item.m_shared == null)
                markup = ChatItems.DecoratedName(null, UiBind.Loc("$clans_chat_linked_item"));
            else
            {
                var target = new ChatLinkTarget { Kind = ChatLinkKind.Item, Item = item, Label = ChatItems.PlainName(item) };
                // A stack above one gets a count after the link, e.g. " x5".
                markup = Linked(target, ChatItems.DecoratedName(item, target.Label), entry) + (item.m_stack > 1 ? " x" + item.m_stack : "");
            }
            text = text.Substring(0, start) + markup + text.Substring(end + "\uE001".Length);
            // Searching resumes after the inserted markup, so the replacement is never rescanned.
            start = text.IndexOf(prefix, start + markup.Length, StringComparison.OrdinalIgnoreCase);
        }
        return text;
    }

    /// <summary>
    /// Each unexpired attachment is placed once, at a range that overlaps no earlier placement, and
    /// is then removed. Attachments that find no place wait until they expire. Iterating over a
    /// copy allows removing from pending inside the loop.
    /// </summary>
    private static string ApplyAttachments(string senderKey, string text, ChatEntry entry)
    {
        if (!PanelActive || string.IsNullOrEmpty(senderKey) || !attachments.TryGetValue(senderKey, out var pending))
            return text;
        float now = Time.unscaledTime;
        pending.RemoveAll(a => now - a.Time > AttachmentSeconds);
        var placed = new List<(int Start, int Length, ChatLink Link)>();
        foreach (Attachment attachment in pending.ToArray())
        {
            int start = -1, length = 0;
            if (attachment.Link.Kind == ChatLinkKind.Item)
            {
                string token = "[" + attachment.Link.Label + "]";
                start = FreeIndex(text, token, placed);
                length = token.Length;
            }
            else
            {
                // Non-item links always take the first '[' and the next ']'. Example: "join
                // [Wolves] now" gives start 5 and length 8. If that range is already taken, the
                // link is not placed.
                int open = text.IndexOf('['), close = open >= 0 ? text.IndexOf(']', open) : -1;
                // close > open also rejects text with no '[', where both are -1.
                if (close > open && placed.TrueForAll(h => close < h.Start || open >= h.Start + h.Length))
                {
                    start = open;
                    length = close - open + 1;
                }
            }
            if (start < 0)
                continue;
            placed.Add((start, length, attachment.Link));
            pending.Remove(attachment);
        }
        // later offsets first so replacing one never moves another still to be replaced
        placed.Sort((a, b) => b.Start.CompareTo(a.Start));
        foreach (var at in placed)
            text = text.Substring(0, at.Start) + Markup(at.Link, entry) + text.Substring(at.Start + at.Length);
        return text;
    }

    /// <summary>
    /// Returns the first case-insensitive occurrence that overlaps no placed range. Example: with
    /// "[Axe] [Axe]" and (0,5) already placed, the match at 0 collides, the search moves on and
    /// returns 6.
    /// </summary>
    private static int FreeIndex(string text, string token, List<(int Start, int Length, ChatLink Link)> hits)
    {
        int from = 0;
        while (from <= text.Length - token.Length)
        {
            int at = text.IndexOf(token, from, StringComparison.OrdinalIgnoreCase);
            if (at < 0)
                return -1;
            if (hits.TrueForAll(h => at + token.Length <= h.Start || at >= h.Start + h.Length))
                return at;
            from = at + 1;
        }
        return -1;
    }

    /// <summary>
    /// With the panel inactive the line goes to the vanilla chat, or nowhere if there is no Chat
    /// instance.
    /// </summary>
    internal static void AddSystem(string richText)
    {
        if (!PanelActive)
        {
            ((Terminal)Chat.instance)?.AddString(richText);
            return;
        }
        Add(new ChatEntry { Channel = ChatChannel.System, Body = richText ?? "" });
    }

    internal static void AddClans(ChatMessageInfo message)
    {
        // The local player's own messages skip the word filter; everyone else's are filtered.
        string text = message.SenderAccount == ClanClient.MyAccount
            ? message.Text
            : CensorShittyWords.FilterUGC(message.Text, UGCType.Chat);
        string sender = ChatItems.Plain(CensorShittyWords.FilterUGC(message.SenderName, UGCType.SteamUserName));
        var entry = new ChatEntry { Channel = message.Channel, Sender = sender, SenderKey = message.SenderAccount };
        // Angle brackets are removed before placeholders become markup, so only link markup
        // carries tags.
        entry.Body = InsertLinks(ChatItems.Plain(text), message.Links, entry);
        Add(entry);
        if (!PanelActive)
            ((Terminal)Chat.instance)?.AddString(Line(entry));
        if (Chat.instance != null)
            Chat.instance.m_hideTimer = 0f;
    }

    internal static void AddClanStatus(string clanName, string status)
    {
        // A blank status adds nothing.
        if (string.IsNullOrWhiteSpace(status))
            return;
        string sender = UiBind.Loc("$clans_chat_login_status", ChatItems.Plain(clanName));
        var entry = new ChatEntry
        {
            Channel = ChatChannel.Clan,
            Sender = sender,
            SenderKey = "status:" + clanName,
            Body = ChatItems.Plain(CensorShittyWords.FilterUGC(status, UGCType.Chat)),
        };
        Add(entry);
        if (!PanelActive)
            ((Terminal)Chat.instance)?.AddString(Line(entry));
        if (Chat.instance != null)
            Chat.instance.m_hideTimer = 0f;
    }

    /// <summary>
    /// The time is stamped even when the entry is not stored. Trimming removes the oldest entries'
    /// link ids, so Link stops resolving them.
    /// </summary>
    private static void Add(ChatEntry entry)
    {
        entry.Time = DateTime.Now;
        if (!PanelActive)
            return;
        Entries.Add(entry);
        while (Entries.Count > MaxEntries)
        {
            foreach (string id in Entries[0].LinkIds)
                links.Remove(id);
            Entries.RemoveAt(0);
        }
        Added?.Invoke(entry);
    }

    /// <summary>
    /// Placeholder "[[i]]" is paired with messageLinks[i], first occurrence only. A missing
    /// placeholder leaves that link unused. Example: "look [[0]] now" gets link 0's markup.
    /// </summary>
    private static string InsertLinks(string text, List<ChatLink> messageLinks, ChatEntry entry)
    {
        for (int i = 0; i < messageLinks.Count; i++)
        {
            string token = "[[" + i + "]]";
            int index = text.IndexOf(token, StringComparison.Ordinal);
            if (index >= 0)
                text = text.Substring(0, index) + Markup(messageLinks[i], entry) + text.Substring(index + token.Length);
        }
        return text;
    }

    /// <summary>
    /// Item links show a gold fallback label when deserializing fails. Any kind other than item,
    /// party invite or bounty is shown as a clan invite.
    /// </summary>
    private static string Markup(ChatLink link, ChatEntry entry)
    {
        var target = new ChatLinkTarget { Kind = link.Kind, InviteId = link.Id, Label = ChatItems.Plain(link.Label) };
        string label;
        switch (link.Kind)
        {
            case ChatLinkKind.Item:
                target.Item = ChatItems.Deserialize(link.Payload);
                label = ChatItems.DecoratedName(target.Item, target.Label);
                break;
            case ChatLinkKind.PartyInvite:
                label = "<color=" + ColorHex(ChatChannel.Party) + "><u>[" + UiBind.Loc("$clans_chat_join_party", target.Label) + "]</u></color>";
                break;
            case ChatLinkKind.Bounty:
                return BountyMarkup(link, target, entry);
            default:
                label = "<color=" + ColorHex(ChatChannel.Clan) + "><u>[" + UiBind.Loc("$clans_chat_join_clan", target.Label) + "]</u></color>";
                break;
        }
        if (!PanelActive)
            return link.Kind != ChatLinkKind.Item ? label + " " + UiBind.Loc("$clans_chat_join_hint", link.Id.ToString()) : label;
        return Linked(target, label, entry);
    }

    private static string BountyMarkup(ChatLink link, ChatLinkTarget target, ChatEntry entry)
    {
        BountyLink.TryRead(link.Payload, out target.Position, out string biome);
        string name = Localization.instance.Localize(target.Label);
        // Example: a biome string "Meadows" looks up "$biome_meadows"; an empty biome leaves just
        // the name.
        string area = string.IsNullOrEmpty(biome) ? name : name + ", " + UiBind.Loc("$biome_" + biome.ToLowerInvariant());
        if (!PanelActive)
            return UiBind.Loc("$clans_chat_bounty_shared", "[" + area + "]");
        string caption = "<color=" + ColorHex(ChatChannel.Clan) + "><u>[" +
                         UiBind.Loc("$clans_chat_show_on_map", area) + "]</u></color>";
        return UiBind.Loc("$clans_chat_bounty_shared", Linked(target, caption, entry));
    }

    private static string Linked(ChatLinkTarget target, string label, ChatEntry entry)
    {
        // The pre-increment makes the first id "L1".
        string id = "L" + ++nextLink;
        links[id] = target;
        entry.LinkIds.Add(id);
        return "<link=\"" + id + "\">" + label + "</link>";
    }

    /// <summary>
    /// Format: a channel-coloured "[tag]", an orange sender name, ": " and the body.
    /// </summary>
    internal static string Line(ChatEntry entry)
    {
        string tag = Localization.instance.Localize(Tag(entry.Channel));
        string head = "<color=" + ColorHex(entry.Channel) + ">[" + tag + "]</color> ";
        return head + "<color=orange>" + entry.Sender + "</color>: " + entry.Body;
    }

    internal static string Tag(ChatChannel channel)
    {
        // Example: ChatChannel.Party gives "$clans_chat_tag_party".
        return "$clans_chat_tag_" + channel.ToString().ToLowerInvariant();
    }

    internal static string ColorHex(ChatChannel channel)
    {
        switch (channel)
        {
            case ChatChannel.Global: return "#F2C48C";
            case ChatChannel.Clan: return "#40FF40";
            case ChatChannel.Party: return "#AAAAFF";
            case ChatChannel.Raid: return "#FF7F00";
            case ChatChannel.Shout: return "#FFEB04";
            case ChatChannel.Whisper: return "#C8C8C8";
            case ChatChannel.System: return "#A0A0A0";
            default: return "#FFFFFF";
        }
    }

    /// <summary>
    /// Every type other than whisper and shout maps to Say.
    /// </summary>
    private static ChatChannel Channel(Talker.Type type)
    {
        switch (type)
        {
            case Talker.Type.Whisper: return ChatChannel.Whisper;
            case Talker.Type.Shout: return ChatChannel.Shout;
            default: return ChatChannel.Say;
        }
    }

    /// <summary>
    /// Null becomes "". Shouts are upper-cased with the current culture and whispers lower-cased
    /// invariantly.
    /// </summary>
    private static string Cased(string text, Talker.Type type)
    {
        if (text == null)
            return "";
        if (type == Talker.Type.Shout)
            return text.ToUpper();
        if (type == Talker.Type.Whisper)
            return text.ToLowerInvariant();
        return text;
    }
}
