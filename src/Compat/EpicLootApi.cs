using System;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Clans.Compat;

/// <summary>
/// Epic Loot's public enchanting API called via reflection so Clans has no hard dependency on it.
/// Clans only ever *asks* Epic Loot to roll a magic item for an item it did not create, through the
/// official <c>EpicLoot.API</c> - it never changes the enchantment itself, so Epic Loot owns its
/// own rolling, magic effects and visuals.
/// </summary>
internal static class EpicLootApi
{
    private static bool resolved;
    private static MethodInfo canBeMagicItem;
    private static MethodInfo tryMakeMagicItem;
    private static MethodInfo isMagicItem;
    private static MethodInfo getItemDecoratedName;
    private static MethodInfo getItemRarityColor;

    internal static bool Available
    {
        get
        {
            Resolve();
            return tryMakeMagicItem != null;
        }
    }

    private static void Resolve()
    {
        if (resolved) { return; }
        // Marked resolved before the lookup, so a missing or partial API is looked up only once;
        // later calls reuse the null fields and never retry.
        resolved = true;
        // This returns null when Epic Loot is not loaded, which leaves every method field null so
        // each wrapper below returns its fallback.
        Type api = Type.GetType("EpicLoot.API, EpicLoot");
        if (api == null) { return; }
        // The parameter types must match exactly; if a signature differs, only that field stays
        // null and only that call is disabled.
        canBeMagicItem = api.GetMethod("CanBeMagicItem", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(ItemDrop.ItemData) }, null);
        tryMakeMagicItem = api.GetMethod("TryMakeMagicItem", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(float), typeof(string) }, null);
        isMagicItem = api.GetMethod("IsMagicItem", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(ItemDrop.ItemData) }, null);
        getItemDecoratedName = api.GetMethod("GetItemDecoratedName", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(ItemDrop.ItemData), typeof(string) }, null);
        getItemRarityColor = api.GetMethod("GetItemRarityColor", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(ItemDrop.ItemData) }, null);
        // The bounty fields are declared further down, but they are filled in this same single
        // pass.
        getActiveBounties = api.GetMethod("GetActiveBounties", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
        getBountyPinType = api.GetMethod("GetBountyPinType", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
        addAdventureDataChangedListener = api.GetMethod("AddAdventureDataChangedListener", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Action) }, null);
        addBountyTargetSlainListener = api.GetMethod("AddBountyTargetSlainListener", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Action<string>) }, null);
        // Only this lookup warns, because Available depends on it alone.
        if (tryMakeMagicItem == null)
        {
            Logger.LogWarning("Epic Loot is installed but its TryMakeMagicItem API was not found; Clans rewards will be ordinary items.");
        }
    }

    // ---------------------------------------------------------------
    // Epic Loot's own bounty system. The query returns Epic Loot's serialized active
    // bounty state and the two callbacks let Clans observe changes and bounty kills.
    // ---------------------------------------------------------------

    private static MethodInfo getActiveBounties;
    private static MethodInfo getBountyPinType;
    private static MethodInfo addAdventureDataChangedListener;
    private static MethodInfo addBountyTargetSlainListener;

    internal static bool BountiesAvailable
    {
        get
        {
            Resolve();
            // Bounty support needs the query and both listeners; any one missing turns the whole
            // feature off.
            return getActiveBounties != null && addAdventureDataChangedListener != null && addBountyTargetSlainListener != null;
        }
    }

    internal static string ActiveBountiesJson()
    {
        Resolve();
        if (getActiveBounties == null) { return "[]"; }
        // A null or non-string result becomes "[]", so parsers always get a readable empty array.
        try { return getActiveBounties.Invoke(null, null) as string ?? "[]"; }
        catch (Exception ex) { Logger.LogWarning("Epic Loot GetActiveBounties failed: " + ex.Message); return "[]"; }
    }

    internal static int BountyPinType()
    {
        Resolve();
        if (getBountyPinType == null) { return -1; }
        // -1 stands for no pin type; the unboxing cast throws if Epic Loot returns anything but an
        // int, and that is caught.
        try { return (int)getBountyPinType.Invoke(null, null); }
        catch (Exception) { return -1; }
    }

    internal static bool AddAdventureDataChangedListener(Action listener)
    {
        Resolve();
        if (addAdventureDataChangedListener == null || listener == null) { return false; }
        // Returns Epic Loot's own result, and false when the API or listener is missing or the
        // call throws.
        try { return (bool)addAdventureDataChangedListener.Invoke(null, new object[] { listener }); }
        catch (Exception ex) { Logger.LogWarning("Epic Loot AddAdventureDataChangedListener failed: " + ex.Message); return false; }
    }

    internal static bool AddBountyTargetSlainListener(Action<string> listener)
    {
        Resolve();
        if (addBountyTargetSlainListener == null || listener == null) { return false; }
        try { return (bool)addBountyTargetSlainListener.Invoke(null, new object[] { listener }); }
        catch (Exception ex) { Logger.LogWarning("Epic Loot AddBountyTargetSlainListener failed: " + ex.Message); return false; }
    }

    /// <summary>
    /// Whether Epic Loot recognises the item as a kind it could roll.
    /// Clans uses this to gate attempting a magic roll; failure just keeps the item ordinary.
    /// </summary>
    internal static bool CanBeMagicItem(ItemDrop.ItemData item)
    {
        Resolve();
        if (canBeMagicItem == null || item == null) { return false; }
        try { return (bool)canBeMagicItem.Invoke(null, new object[] { item }); }
        catch (Exception ex)
        {
            Logger.LogWarning("Epic Loot CanBeMagicItem failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Whether Epic Loot has already marked the item with its own magic-item data.
    /// </summary>
    internal static bool IsMagicItem(ItemDrop.ItemData item)
    {
        Resolve();
        if (isMagicItem == null || item == null) { return false; }
        try { return (bool)isMagicItem.Invoke(null, new object[] { item }); }
        catch (Exception) { return false; }
    }

    /// <summary>Epic Loot's coloured magic name when an item is already magical, otherwise null.</summary>
    internal static string DecoratedName(ItemDrop.ItemData item)
    {
        Resolve();
        // Ordinary items get null here rather than any name from Epic Loot; the second argument is
        // passed as null.
        if (getItemDecoratedName == null || item == null || !IsMagicItem(item)) { return null; }
        try { return getItemDecoratedName.Invoke(null, new object[] { item, null }) as string; }
        catch (Exception) { return null; }
    }

    /// <summary>Epic Loot's native rarity colour for a magical item, otherwise null.</summary>
    internal static string RarityColor(ItemDrop.ItemData item)
    {
        Resolve();
        if (getItemRarityColor == null || item == null || !IsMagicItem(item)) { return null; }
        try
        {
            string colour = getItemRarityColor.Invoke(null, new object[] { item }) as string;
            // Only #RRGGBB or #RRGGBBAA is accepted, such as "#A0C4FF" or "#A0C4FF80"; anything
            // else gives null so callers keep their own colour.
            return colour != null && Regex.IsMatch(colour, "^#[0-9A-Fa-f]{6}([0-9A-Fa-f]{2})?$") ? colour : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Ask Epic Loot to roll a magic item on an ordinary item at a fixed rarity. Epic Loot chooses
    /// the magic effects, name information, visuals and everything else by its own rules.
    /// Returns true when Epic Loot made the item magic.
    /// </summary>
    internal static bool TryMakeMagicItem(ItemDrop.ItemData item, int rarity)
    {
        Resolve();
        if (tryMakeMagicItem == null || item == null) { return false; }
        // Only the item and rarity come from Clans; the other two arguments are always fixed.
        try { return (bool)tryMakeMagicItem.Invoke(null, new object[] { item, rarity, 0f, "" }); }
        catch (Exception ex)
        {
            Logger.LogWarning("Epic Loot TryMakeMagicItem failed: " + ex.Message);
            return false;
        }
    }
}
