/*
 * Pays out one activity's reward to a clan and its participants. Grant adds clan XP, adds and logs
 * treasury coins when they are positive, picks a magic-item pool for the biome, and starts a loot
 * roll with that pool. It then builds one mailbox delivery per participant. Accounts in the set
 * returned by the roll get coins and configured items but no mailed magic items, and PickRarity
 * chooses each magic item's rarity index by weight.
 */
using System.Collections.Generic;
using Clans.Server.Model;
using Clans.Settings;
using UnityEngine;

namespace Clans.Server
{
    /// <summary>
    ///     Grants activity rewards: clan XP and treasury coins, then mailed coins and items for each participant.
    ///     Participants chosen by a loot roll get no magic items by mail.
    /// </summary>
    internal static class RewardService
    {
        internal static void Grant(ClanRecord clan, ActivityInstance activity, ActivityReward reward,
            Heightmap.Biome biome, Vector3 lootPoint)
        {
            // A null reward grants nothing, not even clan XP.
            if (reward == null)
            {
                return;
            }
            string activityName = ActivityService.Name(activity.Type);
            ClanRules.AddXp(clan, reward.ClanXp, activityName);
            if (reward.TreasuryCoins > 0)
            {
                ClanRules.AddTreasury(clan, reward.TreasuryCoins);
                ClanRules.Log(clan, "$clans_log_treasury_reward", reward.TreasuryCoins.ToString(), activityName);
            }

            // Magic-item pool for their biome, falling back to the Meadows pool.
            List<string> pool = Pool(biome);
            HashSet<string> chosen = LootRolls.Start(clan, activity, reward, pool, lootPoint);

            foreach (string account in activity.Participants)
            {
                // A negative ParticipantCoins value becomes 0 coins.
                Delivery delivery = new Delivery { Reason = "$clans_mail_activity_reward", Coins = Mathf.Max(0, reward.ParticipantCoins) };
                if (reward.ParticipantItems != null)
                {
                    foreach (KeyValuePair<string, int> item in reward.ParticipantItems)
                    {
                        // Entries with an empty prefab name or a stack of zero or less are
                        // skipped.
                        if (!string.IsNullOrEmpty(item.Key) && item.Value > 0)
                        {
                            delivery.Items.Add(new DeliveryItem { Prefab = item.Key, Stack = item.Value, Quality = 1 });
                        }
                    }
                }
                // The loop does not run for accounts chosen by the loot roll or when the pool is
                // empty. Each item draws from the pool independently, so the same prefab can come
                // up more than once.
                for (int i = 0; i < reward.MagicItems && pool.Count > 0 && !chosen.Contains(account); i++)
                {
                    delivery.Items.Add(new DeliveryItem
                    {
                        Prefab = pool[UnityEngine.Random.Range(0, pool.Count)],
                        Stack = 1,
                        Quality = 1,
                        Magic = true,
                        Rarity = PickRarity(reward.MagicRarityWeights),
                    });
                }
                // Deliveries with neither coins nor items are not mailed.
                if (delivery.Coins > 0 || delivery.Items.Count > 0)
                {
                    MailboxService.Add(account, delivery);
                }
            }
        }

        /// <summary>
        /// Looks up the pool by the biome's enum name. If that list is missing or empty, it falls
        /// back to the Meadows entry, and if that entry is also missing it returns a new empty
        /// list.
        /// </summary>
        private static List<string> Pool(Heightmap.Biome biome)
        {
            System.Collections.Generic.Dictionary<string, List<string>> pools =
                ClansSettings.Activities.MagicItemPools;
            if (pools != null && pools.TryGetValue(biome.ToString(), out List<string> list) && list is { Count: > 0 })
            {
                return list;
            }
            return pools != null && pools.TryGetValue("Meadows", out List<string> fallback) && fallback != null
                ? fallback
                : new List<string>();
        }

        /// <summary>
        /// Weighted pick in which negative weights count as zero. For example, weights [60, 30, 10]
        /// sum to 100; a roll of 75 minus 60 leaves 15, and minus 30 leaves -15, so index 1 is
        /// returned. Returns 0 when the weights are null, empty or all zero or less.
        /// </summary>
        internal static int PickRarity(List<int> weights)
        {
            if (weights == null || weights.Count == 0)
            {
                return 0;
            }
            int sum = 0;
            foreach (int w in weights)
            {
                sum += Mathf.Max(0, w);
            }
            if (sum <= 0)
            {
                return 0;
            }
            // Unity's integer Range excludes its upper bound, so the roll falls between 0 and sum
            // - 1.
            int roll = UnityEngine.Random.Range(0, sum);
            for (int i = 0; i < weights.Count; i++)
            {
                roll -= Mathf.Max(0, weights[i]);
                if (roll < 0)
                {
                    return i;
                }
            }
            return 0;
        }
    }
}
