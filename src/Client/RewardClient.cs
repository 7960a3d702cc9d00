/*
 * Queues reward deliveries from the server and applies at most one per Tick to the local player,
 * placing items in the inventory or dropping them in front of the player. Tick waits while there
 * is no living, non-teleporting player. It holds back the head of the queue for RoomRetrySeconds
 * when more than MaxDroppedStacks stacks would have to be dropped. Once a delivery is handled, its
 * id goes into unsaved and a profile save is scheduled a second later. SavedPatch then sends one
 * AckDelivery per id once that save succeeds. A delivery whose application throws is logged and
 * not requeued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clans.Compat;
using Clans.Net;
using Clans.Server;
using Clans.Server.Model;
using Clans.UI;

namespace Clans.Client
{
    // Applies server-ordered deliveries. Applied delivery ids are kept in the character's custom data,
    // so a delivery that arrives again is not applied twice.
    internal static class RewardClient
    {
        private const string AppliedKey = "Clans_Deliveries";
        /// <summary>
        /// Only the newest 200 applied keys are stored, because older ones are trimmed from the
        /// front, so a delivery repeated after 200 later ones would be applied again.
        /// </summary>
        private const int AppliedKept = 200;
        private const float SaveDelaySeconds = 1f;
        private const int MaxDroppedStacks = 10;
        private const float RoomRetrySeconds = 5f;

        /// <summary>
        /// Deliveries in arrival order; only the head is ever examined.
        /// </summary>
        private static readonly Queue<Delivery> waiting = new Queue<Delivery>();
        /// <summary>
        /// Ids handled since the last successful profile save and still waiting to be acknowledged.
        /// </summary>
        private static readonly List<long> unsaved = new List<long>();
        /// <summary>
        /// Countdown to the scheduled profile save; -1 means no save is pending.
        /// </summary>
        private static float saveTimer = -1f;
        private static float roomWait;
        /// <summary>
        /// Id of the delivery whose need-room notice was last shown, so each blocked delivery shows
        /// it only once.
        /// </summary>
        private static long roomNoticeFor;

        internal static void Init()
        {
            ClanNet.RegisterClient(Op.RewardGrant, OnGrant);
        }

        private static void OnGrant(uint reqId, ZPackage body)
        {
            waiting.Enqueue(DeliveryCodec.Read(body));
        }

        internal static void Tick(float dt)
        {
            SaveWhenDue(dt);

            var player = Player.m_localPlayer;
            if (waiting.Count == 0 || player == null || player.IsDead() || player.IsTeleporting())
            {
                return;
            }
            // The room wait only counts down while a delivery is queued and the player is usable,
            // so it pauses otherwise.
            if (roomWait > 0f)
            {
                roomWait -= dt;
                return;
            }

            var delivery = waiting.Peek();
            // The room check is skipped for a delivery that is already applied, so a resent one
            // passes straight through to be acknowledged again.
            if (!AlreadyApplied(player, delivery.Id))
            {
                var inventory = player.GetInventory();
                // Stacks that would not fit and would be dropped. For example, 14 new stacks with
                // 2 empty slots gives 12, which exceeds 10 and waits; 12 stacks with 2 empty slots
                // gives 10, which proceeds and drops up to 10.
                var needed = StacksNeeded(inventory, delivery) - inventory.GetEmptySlots();
                if (needed > MaxDroppedStacks)
                {
                    // Deliveries retain their original order, and items must not be dropped
                    // in bulk merely because the player's bags are temporarily full.
                    roomWait = RoomRetrySeconds;
                    if (roomNoticeFor != delivery.Id)
                    {
                        roomNoticeFor = delivery.Id;
                        ClanNotices.ShowInfo(UiBind.Loc("$clans_delivery_need_room", needed.ToString()));
                    }
                    return;
                }
            }
            // Dequeued before applying, so a delivery that throws is not retried; it is then
            // neither marked nor acknowledged.
            waiting.Dequeue();

            try
            {
                if (!AlreadyApplied(player, delivery.Id))
                {
                    Apply(player, delivery);
                    MarkApplied(player, delivery.Id);
                }
                // Already-applied ids are acknowledged too, so a resent delivery is confirmed to
                // the server after the next save; the check keeps each id in unsaved once.
                if (!unsaved.Contains(delivery.Id))
                {
                    unsaved.Add(delivery.Id);
                }
                // Every handled delivery restarts the one-second timer, so a burst of deliveries
                // ends in a single save.
                saveTimer = SaveDelaySeconds;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not apply Clans delivery {delivery.Id}: {ex}");
            }
        }

        // Estimate from the live inventory immediately before applying each queued delivery.
        private static int StacksNeeded(Inventory inventory, Delivery delivery)
        {
            var stacks = 0;
            if (delivery.Coins > 0)
            {
                stacks += StacksFor(inventory, "Coins", delivery.Coins);
            }
            foreach (var item in delivery.Items)
            {
                stacks += StacksFor(inventory, item.Prefab, item.Stack);
            }
            foreach (var encoded in delivery.Inventories)
            {
                // Each item in an encoded inventory counts as a full new stack, with no merging
                // into existing stacks.
                stacks += ItemsIn(encoded);
            }
            return stacks;
        }

        private static int StacksFor(Inventory inventory, string prefabName, int amount)
        {
            var prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefabName);
            var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null || amount <= 0)
            {
                return 0;
            }
            // Free room in partial stacks of the same item name reduces the amount first. For
            // example, with a max of 50, an amount of 120 and existing stacks of 30 and 50, the
            // free room is 20, leaving 100, which needs 2 stacks.
            var max = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            if (max > 1)
            {
                foreach (var existing in inventory.GetAllItems())
                {
                    if (existing.m_shared.m_name == drop.m_itemData.m_shared.m_name)
                    {
                        amount -= Math.Max(0, max - existing.m_stack);
                    }
                }
            }
            // Rounds up: 101 with a max of 50 gives (101+49)/50 = 3.
            return amount <= 0 ? 0 : (amount + max - 1) / max;
        }

        private static int ItemsIn(string encoded)
        {
            if (string.IsNullOrEmpty(encoded))
            {
                return 0;
            }
            try
            {
                // Decodes into a temporary 8x8 inventory only to count its items, the same size
                // GiveInventory uses.
                var holder = new Inventory("clans_delivery", null, 8, 8);
                holder.Load(new ZPackage(encoded));
                return holder.GetAllItems().Count;
            }
            catch (Exception)
            {
                // An unreadable snapshot counts as no stacks; applying it reports the error.
                return 0;
            }
        }

        private static void SaveWhenDue(float dt)
        {
            if (saveTimer < 0f)
            {
                return;
            }
            saveTimer -= dt;
            if (saveTimer > 0f)
            {
                return;
            }
            saveTimer = -1f;
            // If no game or player exists when the timer fires, no save is requested and the ids
            // stay in unsaved until a later save.
            if (Game.instance != null && Player.m_localPlayer != null)
            {
                // The save postfix below acknowledges the deliveries once the profile is written.
                Game.instance.SavePlayerProfile(false, false);
            }
        }

        /// <summary>
        /// Applies coins, then item grants, then encoded inventories, and finally shows the reason
        /// text, which is run through localization.
        /// </summary>
        private static void Apply(Player player, Delivery delivery)
        {
            var inventory = player.GetInventory();
            if (delivery.Coins > 0)
            {
                Give(player, inventory, "Coins", delivery.Coins, 1, false, 0);
            }
            foreach (var item in delivery.Items)
            {
                Give(player, inventory, item.Prefab, item.Stack, item.Quality, item.Magic, item.Rarity);
            }
            foreach (var encoded in delivery.Inventories)
            {
                GiveInventory(player, inventory, encoded);
            }
            if (!string.IsNullOrEmpty(delivery.Reason))
            {
                ClanNotices.ShowInfo(Localization.instance.Localize(delivery.Reason));
            }
        }

        /// <summary>
        /// Gives items outside the delivery flow, so nothing is marked as applied or acknowledged.
        /// </summary>
        internal static void GiveItem(string prefabName, int amount)
        {
            var player = Player.m_localPlayer;
            if (player == null || amount <= 0)
            {
                return;
            }
            Give(player, player.GetInventory(), prefabName, amount, 1, false, 0);
        }

        private static void Give(Player player, Inventory inventory, string prefabName, int amount, int quality, bool magic, int rarity)
        {
            var prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefabName);
            var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null)
            {
                Logger.LogWarning($"Clans reward item '{prefabName}' does not exist; skipped.");
                return;
            }
            var stack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            // An amount of 0 or less still gives one item. The amount is split into full stacks,
            // so 120 with a stack size of 50 places 50, 50 and 20.
            var remaining = Math.Max(1, amount);
            while (remaining > 0)
            {
                // Each stack is a fresh clone of the prefab's item data, so the placed items are
                // separate objects.
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_quality = Math.Max(1, quality);
                item.m_stack = Math.Min(remaining, stack);
                remaining -= item.m_stack;
                // Magic is only attempted when EpicLootApi says the item can be magic, and the
                // rarity is passed through unchanged.
                if (magic && EpicLootApi.CanBeMagicItem(item))
                {
                    EpicLootApi.TryMakeMagicItem(item, rarity);
                }
                Place(player, inventory, item);
            }
        }

        private static void GiveInventory(Player player, Inventory inventory, string encoded)
        {
            if (string.IsNullOrEmpty(encoded))
            {
                return;
            }
            var source = new Inventory("clans_delivery", null, 8, 8);
            source.Load(new ZPackage(encoded));
            // Places clones of the decoded items; an exception from decoding propagates to the
            // catch in Tick.
            foreach (var item in source.GetAllItems().ToList())
            {
                Place(player, inventory, item.Clone());
            }
        }

        private static void Place(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            // When the item cannot be added, it is dropped about one unit in front of and one unit
            // above the player.
            if (inventory.CanAddItem(item) && inventory.AddItem(item))
            {
                return;
            }
            var position = player.transform.position + player.transform.forward + UnityEngine.Vector3.up;
            ItemDrop.DropItem(item, item.m_stack, position, UnityEngine.Quaternion.identity);
        }

        /// <summary>
        /// Prefixes the delivery id with the world uid in hex, so the same id in another world is
        /// tracked separately; 0 is used when there is no world.
        /// </summary>
        private static string Key(long id) =>
            $"{(ZNet.World is null ? 0L : ZNet.World.m_uid):x}:{id}";

        private static bool AlreadyApplied(Player player, long id) => Applied(player).Contains(Key(id));

        private static void MarkApplied(Player player, long id)
        {
            var keys = Applied(player);
            keys.Add(Key(id));
            if (keys.Count > AppliedKept)
            {
                keys.RemoveRange(0, keys.Count - AppliedKept);
            }
            // Keys are stored comma-joined, oldest first, which is the order the trimming relies
            // on.
            player.m_customData[AppliedKey] = string.Join(",", keys);
        }

        private static List<string> Applied(Player player)
        {
            // A missing or empty value yields an empty list.
            return player.m_customData.TryGetValue(AppliedKey, out var raw) && !string.IsNullOrEmpty(raw)
                ? raw.Split(',').ToList() : new List<string>();
        }

        internal static void Reset()
        {
            // Clears the queue and any pending acknowledgements without saving or sending them.
            waiting.Clear();
            unsaved.Clear();
            saveTimer = -1f;
            roomWait = 0f;
            roomNoticeFor = 0L;
        }

        // Acknowledge only after the game has actually written the character profile.
        [HarmonyLib.HarmonyPatch(typeof(PlayerProfile), "SavePlayerToDisk")]
        private static class SavedPatch
        {
            private static void Postfix(PlayerProfile __instance, bool __result)
            {
                // Acknowledges only after a successful save of the current game's profile; saves
                // of other profiles are ignored.
                if (!__result || unsaved.Count == 0 || Game.instance == null || Game.instance.GetPlayerProfile() != __instance)
                {
                    return;
                }
                foreach (var id in unsaved)
                {
                    // Each report carries exactly one delivery id, copied into a local for the
                    // lambda.
                    var acked = id;
                    ClanRequests.Report(Op.AckDelivery, pkg => pkg.Write(acked));
                }
                unsaved.Clear();
            }
        }
    }
}
