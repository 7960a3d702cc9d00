/*
 * Decides where race chest items may be and removes them when they break the rules. Harmony
 * prefixes on Inventory.AddItem and CanAddItem call Refuse, which uses AllowedIn. AllowedIn relies
 * on the inventory-to-container tables filled by the Container.Awake postfix. While any
 * Inventory.Load runs, a counter turns the vetoes off. Tick, given elapsed seconds, drops chests
 * from the local player and from owned ships and carts that jump more than 50 units, and every 10
 * seconds purges chests of races that are not running. Item stands and teleporting are also
 * blocked for chests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Clans.Gameplay
{
    /// The whole race restriction: chests may only be kept on a player, in a ship, cart or tombstone, or in the
    /// destination of their own race, and cannot be teleported with.
    internal static class RaceChests
    {
        /// <summary>
        /// Movement of more than this between two ticks counts as a jump.
        /// </summary>
        private const float JumpDistance = 50f;
        private const float PurgeSeconds = 10f;
        /// <summary>
        /// Prefabs sets each chest's name to this prefix plus its tier, for example
        /// "$clans_race_chest_2".
        /// </summary>
        private const string RaceChestName = "$clans_race_chest_";

        internal static bool IsRaceChest(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            string name = item.m_shared?.m_name;
            return name != null && name.StartsWith(RaceChestName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns 0 when the tag is missing or does not parse. AllowedIn requires a nonzero
        /// destination id, so an untagged chest fits no destination.
        /// </summary>
        internal static long RaceOf(ItemDrop.ItemData item)
        {
            string value;
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(ClansPrefabs.RaceIdData, out value) && long.TryParse(value, out long id) ? id : 0;
        }

        /// <summary>
        /// Returns 0 when the tag is missing or does not parse.
        /// </summary>
        internal static int SerialOf(ItemDrop.ItemData item)
        {
            string value;
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(ClansPrefabs.RaceSerialData, out value) && int.TryParse(value, out int serial) ? serial : 0;
        }

        internal static bool Carrying(Humanoid humanoid)
        {
            Inventory inventory = humanoid?.GetInventory();
            if (inventory == null) return false;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (IsRaceChest(item)) return true;
            return false;
        }

        /// <summary>
        /// An id of 0, an unknown id or a race that is not running all give false, so untagged
        /// chests count as stale in Purge.
        /// </summary>
        private static bool RaceActive(long raceId)
        {
            Net.ActivityInfo race = Client.ActivityClient.Get(raceId);
            return race != null && race.Type == Server.Model.ActivityType.Race && race.State == Server.Model.ActivityState.Running;
        }

        /// Inventory.Load rebuilds the inventory one item at a time through AddItem; those calls must not veto.
        private static int loading;

        /// Every container's inventory, the destinations among them, and the ships and carts that move.
        private static readonly ConditionalWeakTable<Inventory, Container> containers = new ConditionalWeakTable<Inventory, Container>();
        /// <summary>
        /// The destinations table is a subset of the containers table, keyed by the same
        /// inventories.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, Container> destinations = new ConditionalWeakTable<Inventory, Container>();
        /// <summary>
        /// A strong list of carriers. Entries are dropped in WatchCarriers once Unity reports the
        /// container destroyed.
        /// </summary>
        private static readonly List<Container> carriers = new List<Container>();
        private static readonly Dictionary<Container, Vector3> carrierPositions = new Dictionary<Container, Vector3>();

        private static Vector3 lastPlayerPosition;
        private static bool havePlayerPosition;
        /// <summary>
        /// Starts full, so the first purge happens about 10 seconds into play.
        /// </summary>
        private static float purgeTimer = PurgeSeconds;

        /// <summary>
        /// Any player's inventory accepts a chest. Otherwise the inventory must belong to a
        /// recorded container, and an inventory that is neither is refused.
        /// </summary>
        internal static bool AllowedIn(Inventory inventory, ItemDrop.ItemData item)
        {
            if (inventory == null) return false;

            // A player's body: the chest in hand, worn or in the pack.
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && player.GetInventory() == inventory) return true;
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetInventory() == inventory) return true;

            if (!containers.TryGetValue(inventory, out Container container) || container == null) return false;

            // A ship, cart or tombstone.
            if (container.m_wagon != null || container.GetComponentInParent<Ship>() != null || container.GetComponent<TombStone>() != null) return true;

            // A destination, but only for the chest's own race.
            RaceDestination destination = container.GetComponentInParent<RaceDestination>();
            return destination != null && destination.ActivityId != 0 && destination.ActivityId == RaceOf(item);
        }

        /// <summary>
        /// Follows the Harmony prefix convention: true lets the original run, while false skips it
        /// and leaves result false. A race chest passes only where AllowedIn agrees. Any other item
        /// passes unless the inventory is a destination.
        /// </summary>
        private static bool Refuse(Inventory inventory, ItemDrop.ItemData item, ref bool result)
        {
            if (loading > 0 || item == null) return true;
            if (IsRaceChest(item))
            {
                if (AllowedIn(inventory, item)) return true;
            }
            else if (inventory == null || !destinations.TryGetValue(inventory, out _))
                // Only race chests belong in a destination.
                return true;

            result = false;
            return false;
        }

        internal static void Tick(float dt)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                // Cleared so that the first position after the player returns is not compared with
                // an old one.
                havePlayerPosition = false;
                return;
            }

            WatchPlayer(player);
            WatchCarriers();

            purgeTimer -= dt;
            if (purgeTimer <= 0f)
            {
                purgeTimer = PurgeSeconds;
                // Waits until the activity client has received data, so chests are not purged
                // before any races are known.
                if (Client.ActivityClient.Received)
                    Purge(player);
            }
        }

        /// A player who moves more than the jump distance at once while alive leaves the chests behind.
        private static void WatchPlayer(Player player)
        {
            Vector3 position = player.transform.position;
            // Example: moving from (0,0,0) to (60,0,0) in one tick while carrying a chest drops it
            // back at (0,0,0).
            if (havePlayerPosition && !player.IsDead() && Vector3.Distance(position, lastPlayerPosition) > JumpDistance && Carrying(player))
            {
                DropChests(player.GetInventory(), lastPlayerPosition);
                player.Message(MessageHud.MessageType.Center, "$clans_race_chests_left_behind");
            }
            lastPlayerPosition = position;
            // Stays false while the player is dead, so the move to the respawn point is not taken
            // as a jump.
            havePlayerPosition = !player.IsDead();
        }

        /// The same jump check for ships and carts; only the owner's copy drops the chests, so they drop once.
        private static void WatchCarriers()
        {
            // Walked backwards so that RemoveAt does not skip an entry.
            for (int i = carriers.Count - 1; i >= 0; i--)
            {
                Container carrier = carriers[i];
                if (carrier == null)
                {
                    carriers.RemoveAt(i);
                    continue;
                }

                Vector3 position = carrier.transform.position;
                // Every client records the position, but only the owner drops the chests.
                if (carrierPositions.TryGetValue(carrier, out Vector3 last) && Vector3.Distance(position, last) > JumpDistance &&
                    carrier.m_nview != null && carrier.m_nview.IsOwner())
                    DropChests(carrier.GetInventory(), last);
                carrierPositions[carrier] = position;
            }

            // Pruned once there are more entries than twice the carriers plus 16; with 5 carriers,
            // that is at 27 entries. Destroyed containers still serve as keys but compare equal to
            // null.
            if (carrierPositions.Count > carriers.Count * 2 + 16)
            {
                List<Container> gone = new List<Container>();
                foreach (Container carrier in carrierPositions.Keys)
                    if (carrier == null) gone.Add(carrier);
                foreach (Container carrier in gone)
                    carrierPositions.Remove(carrier);
            }
        }

        private static void DropChests(Inventory inventory, Vector3 at)
        {
            if (inventory == null) return;
            // FindAll collects the chests first, so removing them does not disturb the iteration.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().FindAll(IsRaceChest))
            {
                inventory.RemoveItem(item);
                // Each chest lands about one unit above the old position, plus a random offset
                // within one unit.
                ItemDrop.DropItem(item, item.m_stack, at + Vector3.up + UnityEngine.Random.insideUnitSphere, Quaternion.identity);
            }
        }

        /// Chests of races no longer running are removed from the player, owned carriers and owned drops in the world.
        private static void Purge(Player player)
        {
            RemoveStale(player.GetInventory());

            foreach (Container carrier in carriers)
                if (carrier != null && carrier.m_nview != null && carrier.m_nview.IsOwner())
                    RemoveStale(carrier.GetInventory());

            // Stale drops are collected first and destroyed afterwards, so s_instances is not
            // changed while it is being enumerated.
            List<ItemDrop> stale = new List<ItemDrop>();
            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                if (drop == null || !IsRaceChest(drop.m_itemData)) continue;
                // Only the owner destroys a drop, so each stale drop is removed once.
                if (drop.m_nview == null || !drop.m_nview.IsValid() || !drop.m_nview.IsOwner()) continue;
                if (!RaceActive(RaceOf(drop.m_itemData))) stale.Add(drop);
            }
            foreach (ItemDrop drop in stale)
                ZNetScene.instance.Destroy(drop.gameObject);
        }

        private static void RemoveStale(Inventory inventory)
        {
            if (inventory == null) return;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().FindAll(IsRaceChest))
                if (!RaceActive(RaceOf(item)))
                    inventory.RemoveItem(item);
        }

        [HarmonyPatch]
        private static class LoadPatch
        {
            /// <summary>
            /// Patches every instance overload named Load that Inventory declares.
            /// </summary>
            static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() =>
                HarmonyLib.AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(m => m.Name == "Load" && !m.IsStatic);

            static void Prefix() => loading++;
            /// <summary>
            /// A finalizer runs even if Load throws, so the counter always comes back down; it is
            /// clamped so it never goes below 0.
            /// </summary>
            static void Finalizer() => loading = Mathf.Max(0, loading - 1);
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class ContainerAwakePatch
        {
            static void Postfix(Container __instance)
            {
                Inventory inventory = __instance.GetInventory();
                if (inventory == null) return;
                // ConditionalWeakTable.Add throws on an existing key, so any earlier entry is
                // removed first.
                containers.Remove(inventory);
                containers.Add(inventory, __instance);

                if (__instance.GetComponentInParent<RaceDestination>() != null)
                {
                    destinations.Remove(inventory);
                    destinations.Add(inventory, __instance);
                }

                if (__instance.m_wagon != null || __instance.GetComponentInParent<Ship>() != null)
                    carriers.Add(__instance);
            }
        }

        /// <summary>
        /// All three AddItem overloads and CanAddItem share Refuse, so the capacity checks and the
        /// actual adds give the same answer.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new Type[] { typeof(ItemDrop.ItemData) })]
        private static class AddItemPatch
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) => Refuse(__instance, item, ref __result);
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        private static class AddItemAtPatch
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) => Refuse(__instance, item, ref __result);
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        private static class AddItemMovePatch
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) => Refuse(__instance, item, ref __result);
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        private static class CanAddItemPatch
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) => Refuse(__instance, item, ref __result);
        }

        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.CanAttach))]
        private static class ItemStandPatch
        {
            /// <summary>
            /// Any race chest is refused by every item stand; other items fall through to the
            /// game's own check.
            /// </summary>
            static bool Prefix(ItemDrop.ItemData item, ref bool __result)
            {
                if (!IsRaceChest(item)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        private static class TeleportPatch
        {
            /// <summary>
            /// A player carrying any race chest cannot teleport; the player is told why and the
            /// original method is skipped.
            /// </summary>
            static bool Prefix(Player __instance, ref bool __result)
            {
                if (!Carrying(__instance)) return true;
                __instance.Message(MessageHud.MessageType.Center, "$clans_race_no_teleport");
                __result = false;
                return false;
            }
        }
    }
}
