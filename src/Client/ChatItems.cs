/*
 * Lets a player Shift+right-click an inventory item to put a bracketed name token into the chat
 * input, and remembers the item behind each token until the line is sent. Insert writes the token
 * and arms Tick, which must be called repeatedly afterwards: it refocuses the input once the right
 * button is up, and on a later call moves the caret to the end. TakeLinks or CollectLinks turn
 * tokens still in the text into ChatLink records with a serialized item, and both empty the
 * pending list, so each inserted item is linked at most once. Serialize and Deserialize round-trip
 * an item through a ZPackage that starts with the prefab name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Clans.Compat;
using Clans.Net;
using HarmonyLib;
using UnityEngine;

namespace Clans.Client;

internal static class ChatItems
{
    /// <summary>
    /// Token to the value of item.Clone(). Inserting the same token again replaces the earlier
    /// entry, so keys stay unique.
    /// </summary>
    private static readonly List<KeyValuePair<string, ItemDrop.ItemData>> pending = new();
    private static bool moveCaret;
    private static bool activateOnRelease;

    internal static void Reset()
    {
        pending.Clear();
        moveCaret = false;
        activateOnRelease = false;
    }

    /// <summary>
    /// Ordinal substring test against every remembered token; true as soon as one still appears in
    /// the text.
    /// </summary>
    internal static bool HasPending(string text)
    {
        foreach (var link in pending)
            if (text.Contains(link.Key))
                return true;
        return false;
    }

    // Terminal.SetText keeps the cursor where the click left it; move it back to the end
    internal static void Tick()
    {
        Chat chat = Chat.instance;
        if (chat == null || chat.m_input == null)
            return;
        // Two-step sequence: the first Tick after the button is released activates the input, and
        // the caret move waits for the following Tick.
        if (activateOnRelease)
        {
            // the right click is still held while SetText runs; refocusing there selects the text
            if (ZInput.GetKey(KeyCode.Mouse1, false))
                return;
            activateOnRelease = false;
            chat.m_hideTimer = 0f;
            chat.m_input.ActivateInputField();
            moveCaret = true;
        }
        else if (moveCaret)
        {
            moveCaret = false;
            chat.m_input.MoveTextEnd(false);
        }
    }

    internal static void Insert(ItemDrop.ItemData item)
    {
        Chat chat = Chat.instance;
        // Example: a quality 2 "Bronze sword" gives the token "[Bronze sword (2)]".
        string token = "[" + PlainName(item) + "]";
        pending.RemoveAll(p => p.Key == token);
        pending.Add(new KeyValuePair<string, ItemDrop.ItemData>(token, item.Clone()));
        chat.m_hideTimer = 0f;
        chat.m_chatWindow.gameObject.SetActive(true);
        chat.m_input.gameObject.SetActive(true);
        string text = chat.m_input.text ?? "";
        // A space separates the token from existing text unless the text is empty or already ends
        // in one. Example: "hi" becomes "hi [Axe] " and "" becomes "[Axe] ".
        chat.m_input.text = text.Length == 0 || text.EndsWith(" ") ? text + token + " " : text + " " + token + " ";
        activateOnRelease = true;
    }

    [HarmonyPatch(typeof(InventoryGrid), "OnRightDown")]
    private static class RightClickPatch
    {
        // ZInput.ResetButsStatus keeps the state across chat closing, so Shift is the live test
        private static bool Prefix(InventoryGrid __instance, UIInputHandler element)
        {
            // Returning true lets the game's own right-click run; false skips it after the item
            // has gone into chat.
            if (!ZInput.GetKey(KeyCode.LeftShift, true) && !ZInput.GetKey(KeyCode.RightShift, true))
                return true;
            if (Chat.instance == null || Chat.instance.m_input == null || __instance.GetInventory() == null)
                return true;
            Vector2i pos = __instance.GetButtonPos(element.gameObject);
            ItemDrop.ItemData item = __instance.GetInventory().GetItemAt(pos.x, pos.y);
            if (item == null || item.m_shared == null)
                return true;
            Insert(item);
            return false;
        }
    }

    /// <summary>
    /// Walks pending in insertion order, stops after ChatLimits.MaxLinks links, and rewrites the
    /// text in place.
    /// </summary>
    internal static List<ChatLink> TakeLinks(ref string text)
    {
        var links = new List<ChatLink>();
        foreach (var link in pending)
        {
            if (links.Count >= ChatLimits.MaxLinks)
                break;
            int index = text.IndexOf(link.Key, StringComparison.Ordinal);
            if (index < 0)
                continue;
            byte[] payload = Serialize(link.Value);
            // A failed or oversized payload is skipped, so its token stays in the text as plain
            // words.
            if (payload == null || payload.Length > ChatLimits.MaxItemPayload)
                continue;
            // Only the first occurrence is replaced, by a placeholder whose number is the link's
            // index in the returned list. Example: "look [Axe] now" becomes "look [[0]] now".
            // Skipped items take no index, and InsertLinks in ChatLog matches "[[i]]" to links[i].
            text = text.Substring(0, index) + "[[" + links.Count + "]]" + text.Substring(index + link.Key.Length);
            links.Add(new ChatLink { Kind = ChatLinkKind.Item, Label = PlainName(link.Value), Payload = payload });
        }
        pending.Clear();
        return links;
    }

    /// <summary>
    /// Same selection as TakeLinks but leaves the text untouched, so the bracketed tokens remain
    /// readable.
    /// </summary>
    internal static List<ChatLink> CollectLinks(string text)
    {
        var links = new List<ChatLink>();
        foreach (var link in pending)
        {
            if (links.Count >= ChatLimits.MaxLinks)
                break;
            if (text.IndexOf(link.Key, StringComparison.Ordinal) < 0)
                continue;
            byte[] payload = Serialize(link.Value);
            if (payload != null && payload.Length <= ChatLimits.MaxItemPayload)
                links.Add(new ChatLink { Kind = ChatLinkKind.Item, Label = PlainName(link.Value), Payload = payload });
        }
        pending.Clear();
        return links;
    }

    internal static string PlainName(ItemDrop.ItemData item)
    {
        string name = BareName(item);
        return item.m_quality > 1 ? name + " (" + item.m_quality + ")" : name;
    }

    internal static string DecoratedName(ItemDrop.ItemData item, string fallbackLabel)
    {
        if (item == null)
            return "<color=#FFD800>[" + Plain(fallbackLabel) + "]</color>";
        string color = EpicLootApi.RarityColor(item) ?? "#FFD800";
        return "<color=" + color + ">[" + PlainName(item) + "]</color>";
    }

    internal static string BareName(ItemDrop.ItemData item)
    {
        string rolled = EpicLootApi.DecoratedName(item);
        // An Epic Loot name, if one is returned, wins over the shared item name; its tags are
        // stripped before localizing.
        string name = Localization.instance.Localize(rolled != null ? StripTags(rolled) : item.m_shared.m_name);
        return Plain(name);
    }

    internal static string Plain(string text)
    {
        // the game's rich-text scanner runs on it: a stray '<' swallows the rest of the label
        return (text ?? "").Replace('<', ' ').Replace('>', ' ');
    }

    /// <summary>
    /// Drops everything from '&lt;' to the next '&gt;'. Example: "&lt;b&gt;Axe&lt;/b&gt;" gives
    /// "Axe"; a '&lt;' that is never closed drops the rest of the string.
    /// </summary>
    private static string StripTags(string text)
    {
        var result = new StringBuilder(text.Length);
        bool inTag = false;
        foreach (char c in text)
        {
            if (c == '<') inTag = true;
            else if (c == '>') inTag = false;
            else if (!inTag) result.Append(c);
        }
        return result.ToString();
    }

    /// <summary>
    /// Payload layout: prefab name, then the int 110, which Deserialize reads back as the
    /// Version.Item passed to Load, then the item's own Save data. Returns null when no prefab name
    /// is found or saving throws.
    /// </summary>
    internal static byte[] Serialize(ItemDrop.ItemData item)
    {
        string prefab = PrefabName(item);
        if (string.IsNullOrEmpty(prefab))
            return null;
        try
        {
            var pkg = new ZPackage();
            pkg.Write(prefab);
            pkg.Write(110);
            item.Save(pkg);
            return pkg.GetArray();
        }
        catch (Exception e)
        {
            Logger.LogWarning("Could not link " + item.m_shared.m_name + " in chat: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns null for an empty payload, no ObjectDB, an unknown prefab or any read error.
    /// Otherwise it returns the loaded item rebuilt from the local prefab.
    /// </summary>
    internal static ItemDrop.ItemData Deserialize(byte[] payload)
    {
        if (payload == null || payload.Length == 0 || ObjectDB.instance == null)
            return null;
        try
        {
            var pkg = new ZPackage(payload);
            string prefab = pkg.ReadString();
            var version = (Version.Item)pkg.ReadInt();
            (int hash, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(pkg, version);
            // Looks up by the stored prefab name first, then by the hash returned from Load.
            GameObject dropPrefab = ObjectDB.instance.GetItemPrefab(prefab) ?? ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop source = dropPrefab != null ? dropPrefab.GetComponent<ItemDrop>() : null;
            if (source == null)
                return null;
            item.m_shared = source.m_itemData.m_shared;
            item.m_dropPrefab = dropPrefab;
            // The shared data and drop prefab come from the local ObjectDB prefab; the equipped
            // flag is cleared on the returned item.
            item.m_equipped = false;
            return item;
        }
        catch (Exception e)
        {
            Logger.LogDebug("Could not read a linked item: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Uses the item's drop prefab name if set. Otherwise it returns the first ObjectDB prefab
    /// whose shared m_name equals the item's, or null.
    /// </summary>
    private static string PrefabName(ItemDrop.ItemData item)
    {
        if (item.m_dropPrefab != null)
            return item.m_dropPrefab.name;
        if (ObjectDB.instance == null)
            return null;
        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_name == item.m_shared.m_name)
                return prefab.name;
        }
        return null;
    }
}
