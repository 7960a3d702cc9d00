/*
 * Patches Harmony prefixes onto inventory and inventory-GUI methods to enforce the local player's
 * put and take rights and the storage accept list. All AddItem overloads and CanAddItem go through
 * Admit, which makes them report failure for items the list does not accept, except while storage
 * is loading. GUI prefixes return false to cancel the original click, drag, take-all or stack-all,
 * showing an error through Refuse or Accepted. Clicks are checked only while an open container
 * counts as clan storage.
 */
using HarmonyLib;
using UnityEngine;
using Clans.Net;
using Clans.Settings;
using Clans.UI;

namespace Clans.Client
{
    // Enforces deposit and withdraw rights and the accepted-item list while a clan
    // storage container is open.
    internal static class StorageGuards
    {
        /// <summary>
        /// True when the currently open container is a clan storage one.
        /// </summary>
        private static bool StorageOpen(InventoryGui gui) => ClanStorageClient.IsOurs(gui.m_currentContainer);

        private static bool IsStorageGrid(InventoryGui gui, InventoryGrid grid)
        {
            // Compares by reference whether the clicked grid shows the open container's inventory.
            return grid != null && gui.m_currentContainer != null
                && ReferenceEquals(grid.GetInventory(), gui.m_currentContainer.GetInventory());
        }

        private static bool Refuse(string token)
        {
            ClanNotices.ShowError(Localization.instance.Localize(token));
            // Returns false so that a prefix can cancel the original method; it is used as "right
            // || Refuse(...)".
            return false;
        }

        private static bool Accepted(ItemDrop.ItemData item)
        {
            if (ClansSettings.Storage.Accepts(item))
            {
                return true;
            }
            ClanNotices.ShowError(UiBind.Loc("$clans_storage_not_accepted", Localization.instance.Localize(item.m_shared.m_name)));
            return false;
        }

        // Dropping a dragged item onto a different item swaps the two; that path must
        // honor the rights and the list too.
        private static bool Swaps(ItemDrop.ItemData dragged, int amount, ItemDrop.ItemData target)
        {
            // No swap happens onto an empty slot, onto the dragged item itself, or when only part
            // of the stack is dragged.
            if (target is null || ReferenceEquals(target, dragged) || dragged.m_stack != amount)
            {
                return false;
            }
            if (dragged.m_shared.m_name != target.m_shared.m_name)
            {
                return true;
            }
            var otherQuality = dragged.m_shared.m_maxQuality > 1 && target.m_quality != dragged.m_quality;
            // Items with the same name swap only when their quality differs on an item with
            // quality levels, or when they cannot stack; otherwise they merge.
            return otherQuality || target.m_shared.m_maxStackSize == 1;
        }

        // Items outside the accepted list never enter clan storage, except while it is being loaded.
        private static bool Admit(Inventory inventory, ItemDrop.ItemData item, ref bool result)
        {
            // Returns true to run the original method. A false return with result set to false
            // makes AddItem or CanAddItem report failure for an unaccepted item bound for clan
            // storage.
            if (item is null || !ClanStorageClient.IsOurs(inventory) || ClanStorageClient.Loading
                || ClansSettings.Storage.Accepts(item))
            {
                return true;
            }
            result = false;
            return false;
        }

        /// <summary>
        /// Every AddItem overload and CanAddItem is gated, so each route into storage checks the
        /// list.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
        private static class AddItemPatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                return Admit(__instance, item, ref __result);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[]
        {
            typeof(ItemDrop.ItemData), typeof(Vector2i)
        })]
        private static class AddItemAtPatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                return Admit(__instance, item, ref __result);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[]
        {
            typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool)
        })]
        private static class AddItemMovePatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                return Admit(__instance, item, ref __result);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[]
        {
            typeof(ItemDrop.ItemData), typeof(int)
        })]
        private static class CanAddItemPatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                return Admit(__instance, item, ref __result);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        private static class SelectedItemPatch
        {
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
            {
                if (!StorageOpen(__instance))
                {
                    return true;
                }
                // True when the clicked grid is the storage side.
                var intoStorage = IsStorageGrid(__instance, grid);
                var storage = __instance.m_currentContainer.GetInventory();
                if (__instance.m_dragGo != null)
                {
                    // Dropping a player item into storage needs put rights and an accepted item;
                    // if it swaps a storage item out, it also needs take rights.
                    if (intoStorage && !ReferenceEquals(__instance.m_dragInventory, storage))
                    {
                        if (!ClanStorageClient.CanPut)
                        {
                            return Refuse("$clans_storage_no_deposit");
                        }
                        if (!Accepted(__instance.m_dragItem))
                        {
                            return false;
                        }
                        if (Swaps(__instance.m_dragItem, __instance.m_dragAmount, item) && !ClanStorageClient.CanTake)
                        {
                            return Refuse("$clans_storage_no_withdraw");
                        }
                    }
                    // Dropping a storage item onto a different item in the player's
                    // inventory swaps that item into storage.
                    if (!intoStorage && ReferenceEquals(__instance.m_dragInventory, storage)
                        && Swaps(__instance.m_dragItem, __instance.m_dragAmount, item))
                    {
                        if (!ClanStorageClient.CanPut)
                        {
                            return Refuse("$clans_storage_no_deposit");
                        }
                        if (!Accepted(item))
                        {
                            return false;
                        }
                    }
                    // Drops that stay within one side pass unchecked.
                    return true;
                }
                if (item is null)
                {
                    return true;
                }
                // With no drag in progress, any click on a storage item requires take rights.
                if (intoStorage && !ClanStorageClient.CanTake)
                {
                    return Refuse("$clans_storage_no_withdraw");
                }
                // A Move-modified click on a player item sends it into storage, so it needs put
                // rights and an accepted item.
                if (!intoStorage && mod == InventoryGrid.Modifier.Move)
                {
                    if (!ClanStorageClient.CanPut)
                    {
                        return Refuse("$clans_storage_no_deposit");
                    }
                    if (!Accepted(item))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
        private static class RightClickPatch
        {
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid)
            {
                // Only right clicks on the storage grid are restricted.
                if (!StorageOpen(__instance) || !IsStorageGrid(__instance, grid))
                {
                    return true;
                }
                return ClanStorageClient.CanTake || Refuse("$clans_storage_no_withdraw");
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
        private static class TakeAllPatch
        {
            private static bool Prefix(InventoryGui __instance)
            {
                if (!StorageOpen(__instance))
                {
                    return true;
                }
                // Take-all while clan storage is open requires take rights.
                return ClanStorageClient.CanTake || Refuse("$clans_storage_no_withdraw");
            }
        }

        // Stacking all deposits matching items into the open storage.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnStackAll))]
        private static class StackAllPatch
        {
            private static bool Prefix(InventoryGui __instance)
            {
                if (!StorageOpen(__instance))
                {
                    return true;
                }
                // Cancelled without put rights.
                return ClanStorageClient.CanPut || Refuse("$clans_storage_no_deposit");
            }
        }
    }
}
