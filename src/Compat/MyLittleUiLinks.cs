/*
 * Looks up a chat-linked item by integer id through My Little UI's link table. The method is found
 * by reflection once and cached, and Item returns null when that mod or its method is absent.
 */
using System;
using System.Reflection;

namespace Clans.Compat;

/// <summary>
/// Optional bridge to My Little UI's chat item links. Clans stays optional: this bridge resolves
/// the lookup only when that UI mod is installed.
/// </summary>
internal static class MyLittleUiLinks
{
    internal const string MarkerPrefix = "\uE000MLUI_ITEM_LINK:";
    internal const string MarkerSuffix = "\uE001";

    private static bool resolved;
    private static MethodInfo tryGetLinkedItem;
    private static void Resolve()
    {
        if (resolved) { return; }
        // The flag is set before the lookup, so a failed lookup is not retried and its warning is
        // logged once.
        resolved = true;
        Type links = Type.GetType("MyLittleUI.ChatItemLinks, MyLittleUI");
        if (links == null) { return; }
        tryGetLinkedItem = links.GetMethod("TryGetLinkedItem", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(int), typeof(ItemDrop.ItemData).MakeByRefType() }, null);
        if (tryGetLinkedItem == null)
        {
            Logger.LogWarning("My Little UI is installed but its item link lookup was not found; its item links show as plain names in the Clans chat panel.");
        }
    }

    internal static ItemDrop.ItemData Item(int id)
    {
        Resolve();
        if (tryGetLinkedItem == null) { return null; }
        try
        {
            object[] arguments = { id, null };
            // The second parameter is by-reference, so Invoke writes the found item back into the
            // array's second slot.
            return (bool)tryGetLinkedItem.Invoke(null, arguments) ? arguments[1] as ItemDrop.ItemData : null;
        }
        catch (Exception ex)
        {
            // Any failure is logged at debug level and treated like a missing item.
            Logger.LogDebug("My Little UI item link lookup failed: " + ex.Message);
            return null;
        }
    }
}
