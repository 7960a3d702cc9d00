using System;
using System.Collections.Generic;
using Clans.Core;
using Clans.Gameplay;
using Clans.Net;
using Clans.Settings;
using UnityEngine;

namespace Clans.Client
{
    /// <summary>
    /// What the game's client can ask the server, one method per verb.
    ///
    /// Where an action costs coins or items, the client takes them from the player's inventory itself and
    /// gives them back if the server refuses. When the server never answers, nothing is given back.
    /// </summary>
    internal static class ClientActions
    {
        /// <summary>
        /// The name the inventory counts coins under, read from the Coins prefab; before ObjectDB
        /// is loaded it falls back to the token "$item_coins".
        /// </summary>
        internal static string CoinName
        {
            get
            {
                var coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                var drop = coins != null ? coins.GetComponent<ItemDrop>() : null;
                return drop != null ? drop.m_itemData.m_shared.m_name : "$item_coins";
            }
        }

        internal static int CoinsCarried()
        {
            var player = Player.m_localPlayer;
            return player != null ? player.GetInventory().CountItems(CoinName) : 0;
        }

        /// <summary>
        /// Zero or less takes nothing and succeeds, so a free fee passes without a player.
        /// Otherwise the whole amount must be carried or nothing is taken.
        /// </summary>
        private static bool TakeCoins(int amount)
        {
            var player = Player.m_localPlayer;
            if (amount <= 0)
            {
                return true;
            }
            if (player == null || CoinsCarried() < amount)
            {
                return false;
            }
            player.GetInventory().RemoveItem(CoinName, amount);
            return true;
        }

        /// <summary>
        /// The refund goes through RewardClient by prefab name "Coins", not by the display name
        /// TakeCoins removed under.
        /// </summary>
        private static void RefundCoins(int amount)
        {
            RewardClient.GiveItem("Coins", amount);
        }

        // ------------------------------------------------------- clan founding ------

        /// <summary>
        /// Found a clan. Two round trips: the first reserves the name and quotes the fee, the second confirms it
        /// once the coins are taken.
        ///
        /// The coins go only when the server has said yes to the name, and come back if the confirm is refused.
        /// </summary>
        internal static void CreateClan(string name, string description, EmblemData emblem, bool recruiting,
            Action<NetResult> done)
        {
            ClanRequests.Send(Op.CreateClan,
                pkg =>
                {
                    pkg.Write(name ?? "");
                    pkg.Write(description ?? "");
                    (emblem ?? new EmblemData()).Write(pkg);
                    pkg.Write(recruiting);
                },
                (NetResult result) =>
                {
                    if (!result.Ok)
                    {
                        done?.Invoke(result);
                        return;
                    }

                    // The reply's extra data is read in this order: the reservation first, then
                    // the fee. A zero reservation means nothing was held, so the result is passed
                    // on without taking coins.
                    long reservation = result.Extra.ReadLong();
                    int fee = result.Extra.ReadInt();
                    if (reservation == 0)
                    {
                        done?.Invoke(result);
                        return;
                    }
                    // If the fee is zero or less, TakeCoins succeeds without touching the
                    // inventory, and the confirm still goes out.
                    if (!TakeCoins(fee))
                    {
                        // The name was reserved against the fee and the fee cannot be paid, so let it go and
                        // quote the player the price.
                        ClanRequests.Send(Op.CancelCreate,
                            pkg => pkg.Write(reservation),
                            (NetResult _) => { });
                        done?.Invoke(new NetResult(false, "$clans_err_cannot_afford", new[] { fee.ToString() }));
                        return;
                    }

                    ClanRequests.Send(Op.ConfirmCreateFee,
                        pkg => pkg.Write(reservation),
                        (NetResult confirm) =>
                        {
                            // A timeout keeps the fee, because the server may still have founded
                            // the clan; giving it back could pay the player twice.
                            if (confirm.TimedOut)
                            {
                                Jotunn.Logger.LogWarning(
                                    $"No answer to the clan founding; the {fee} coin fee was not given back.");
                            }
                            else if (!confirm.Ok)
                            {
                                // Only an explicit refusal returns the coins taken above.
                                RefundCoins(fee);
                            }
                            done?.Invoke(confirm);
                        });
                });
        }

        // -------------------------------------------------------- membership --------

        internal static void Apply(long clanId, string message, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.Apply,
                pkg =>
                {
                    pkg.Write(clanId);
                    pkg.Write(message ?? "");
                }, done);
        }

        internal static void WithdrawApplication(long clanId, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.WithdrawApplication, pkg => pkg.Write(clanId), done);
        }

        internal static void ResolveApplication(string account, bool accept, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.ResolveApplication,
                pkg =>
                {
                    pkg.Write(account ?? "");
                    pkg.Write(accept);
                }, done);
        }

        internal static void Leave(Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.Leave, null, done);
        }

        internal static void Kick(string account, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.Kick, pkg => pkg.Write(account ?? ""), done);
        }

        internal static void SetRank(string account, int rankId, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.SetRank,
                pkg =>
                {
                    pkg.Write(account ?? "");
                    pkg.Write(rankId);
                }, done);
        }

        internal static void TransferLeader(string account, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.TransferLeader, pkg => pkg.Write(account ?? ""), done);
        }

        internal static void Disband(string confirmName, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.Disband, pkg => pkg.Write(confirmName ?? ""), done);
        }

        // ----------------------------------------------------------- edits ----------

        internal static void EditInfo(string status, string description, bool recruiting, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.EditInfo,
                pkg =>
                {
                    pkg.Write(status ?? "");
                    pkg.Write(description ?? "");
                    pkg.Write(recruiting);
                }, done);
        }

        internal static void EditEmblem(EmblemData emblem, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.EditEmblem, pkg => (emblem ?? new EmblemData()).Write(pkg), done);
        }

        internal static void EditRanks(List<RankDef> ranks, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.EditRanks,
                pkg =>
                {
                    // The count goes first so the server knows how many rank records follow. A
                    // null list throws here, inside the write callback.
                    pkg.Write(ranks.Count);
                    foreach (var rank in ranks)
                    {
                        rank.Write(pkg);
                    }
                }, done);
        }

        // ------------------------------------------------------ detail & chat -------

        /// <summary>Ask for the roster, emblems and applications.</summary>
        internal static void RequestDetail(Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.RequestDetail, null, (NetResult result) => done?.Invoke(result));
        }

        // --------------------------------------------------------- treasury ---------

        /// <summary>
        /// Hand coins to the clan. Taken first and given back on refusal, as with the founding fee.
        /// </summary>
        internal static void Donate(int coins, Action<NetResult> done = null)
        {
            // A zero or negative donation is dropped silently, and done is never called.
            if (coins <= 0)
            {
                return;
            }
            // The coins leave the inventory before the request, so a donation never reaches the
            // server unpaid.
            if (!TakeCoins(coins))
            {
                done?.Invoke(new NetResult(false, "$clans_err_cannot_afford", new[] { coins.ToString() }));
                return;
            }
            ClanRequests.Send(Op.DonateTreasury,
                pkg => pkg.Write(coins),
                (NetResult result) =>
                {
                    // As with the founding fee, no answer means the coins may have arrived, so
                    // they stay taken.
                    if (result.TimedOut)
                    {
                        Jotunn.Logger.LogWarning(
                            $"No answer to a donation of {coins} coins; they were not given back.");
                    }
                    else if (!result.Ok)
                    {
                        RefundCoins(coins);
                    }
                    // Without a callback, a refusal is still shown to the player; with one, the
                    // caller decides.
                    if (done != null)
                    {
                        done(result);
                    }
                    else if (!result.Ok)
                    {
                        ClanNotices.ShowError(result.Message());
                    }
                });
        }

        internal static void WithdrawTreasury(int coins, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.WithdrawTreasury, pkg => pkg.Write(coins), done);
        }

        // --------------------------------------------------------- leveling ---------

        /// <summary>
        /// The item's prefab. Null when ObjectDB is not there yet, the name is empty or no such item exists.
        /// </summary>
        internal static ItemDrop ItemPrefab(string prefab)
        {
            var gameObject = ObjectDB.instance != null && !string.IsNullOrEmpty(prefab)
                ? ObjectDB.instance.GetItemPrefab(prefab)
                : null;
            return gameObject != null ? gameObject.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// The item's name as the player sees it — $item_stone reads as Stone in the world. Falls back to the
        /// prefab name.
        /// </summary>
        internal static string ItemName(string prefab)
        {
            ItemDrop drop = ItemPrefab(prefab);
            if (drop == null || Localization.instance == null)
            {
                return prefab;
            }
            return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
        }

        /// <summary>How many of the item the player carries right now. Zero without a player or a known item.</summary>
        internal static int Carried(string prefab)
        {
            var player = Player.m_localPlayer;
            ItemDrop drop = ItemPrefab(prefab);
            // Counted by the item's shared display name, because that is how the inventory stores
            // stacks.
            return player != null && drop != null
                ? player.GetInventory().CountItems(drop.m_itemData.m_shared.m_name)
                : 0;
        }

        /// <summary>True when the player carries every part of an upgrade, so the button can say so.</summary>
        internal static bool CarriesAll(Dictionary<string, int> items)
        {
            // An empty dictionary is carried trivially, so it yields true.
            foreach (var entry in items)
            {
                if (Carried(entry.Key) < entry.Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// All or nothing: every entry is checked before any is removed, so a missing part leaves
        /// the inventory untouched. ItemPrefab cannot be null in the loop, because CarriesAll
        /// already counted zero for unknown items.
        /// </summary>
        private static bool TakeItems(Dictionary<string, int> items)
        {
            var player = Player.m_localPlayer;
            if (player == null || !CarriesAll(items))
            {
                return false;
            }
            foreach (var entry in items)
            {
                ItemDrop drop = ItemPrefab(entry.Key);
                player.GetInventory().RemoveItem(drop.m_itemData.m_shared.m_name, entry.Value);
            }
            return true;
        }

        /// <summary>
        /// Refunds go by prefab name, the key the items were taken under.
        /// </summary>
        private static void RefundItems(Dictionary<string, int> items)
        {
            foreach (var entry in items)
            {
                RewardClient.GiveItem(entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// Hand the clan some of an upgrade's resources.
        ///
        /// Taken first and given back on refusal, as with donating coins. The clan may need fewer than were
        /// handed in, so the part it would not accept is given back.
        /// </summary>
        internal static void ContributeLevel(string item, int amount, Action<NetResult> done = null)
        {
            // Zero or less sends nothing and never calls done.
            if (amount <= 0)
            {
                return;
            }
            var batch = new Dictionary<string, int> { { item, amount } };
            if (!TakeItems(batch))
            {
                Report(done, new NetResult(false, "$clans_err_missing_items"));
                return;
            }

            ClanRequests.Send(Op.ContributeLevel,
                pkg =>
                {
                    pkg.Write(item);
                    pkg.Write(amount);
                },
                (NetResult result) =>
                {
                    if (result.TimedOut)
                    {
                        Jotunn.Logger.LogWarning(
                            $"No answer to handing in {amount} {item}; they were not given back.");
                    }
                    else if (!result.Ok)
                    {
                        RefundItems(batch);
                    }
                    else
                    {
                        // On success the server says how many it accepted. For example, 50 handed
                        // in and 30 accepted gives 20 back. If accepted is the larger, nothing is
                        // returned.
                        int accepted = result.Extra.ReadInt();
                        int refused = amount - accepted;
                        if (refused > 0)
                        {
                            // The clan took only as many as it needed; the rest goes back where it came from.
                            RewardClient.GiveItem(item, refused);
                        }
                    }
                    Report(done, result);
                });
        }

        internal static void UpgradeLevel(Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.UpgradeLevel, null, done);
        }

        /// <summary>
        /// Set out a guild feast.
        ///
        /// Clan-paid charges the clan's own store; otherwise the player's resources are taken here and go
        /// back on refusal, as with a donation.
        /// </summary>
        internal static void BuyFeast(GuildFeastDef def, bool clanPays, Action<NetResult> done = null)
        {
            // Without a feast variant for the biome or a local player, the call returns and done
            // is never called.
            var variant = def != null ? ClansPrefabs.GuildFeastOf(def.Biome) : null;
            var player = Player.m_localPlayer;
            if (variant == null || player == null)
            {
                return;
            }

            // The feast is set out only while the player stands on the ground.
            if (player.IsSwimming() || !player.IsOnGround())
            {
                Report(done, new NetResult(false, "$clans_err_feast_place"));
                return;
            }

            // When the clan pays, the cost is empty, so TakeItems succeeds and a later refund
            // gives nothing. Copying def.Cost keeps later edits to the definition from changing
            // what is refunded.
            var cost = clanPays ? new Dictionary<string, int>() : new Dictionary<string, int>(def.Cost);
            if (!TakeItems(cost))
            {
                Report(done, new NetResult(false, "$clans_err_missing_items"));
                return;
            }

            ClanRequests.Send(Op.BuyFeast,
                pkg =>
                {
                    pkg.Write(variant.Biome);
                    pkg.Write(clanPays);
                },
                (NetResult result) =>
                {
                    if (result.TimedOut)
                    {
                        // Only warns when the player actually paid something that is now kept.
                        if (cost.Count > 0)
                        {
                            Jotunn.Logger.LogWarning(
                                $"No answer to setting out the {variant.Biome} guild feast; its cost was not given back.");
                        }
                    }
                    else if (!result.Ok)
                    {
                        RefundItems(cost);
                    }
                    else
                    {
                        // The remaining value from the server is handed to the spawned feast.
                        int remaining = result.Extra.ReadInt();
                        // A failed spawn after the server accepted turns the result into a
                        // refusal. Only the player's share can be returned here; a clan payment
                        // stays spent.
                        if (!GuildFeast.Spawn(variant, remaining))
                        {
                            // Paid for but set out nowhere: put the player's share back and report the failure.
                            if (clanPays)
                            {
                                Jotunn.Logger.LogWarning(
                                    $"The {variant.Biome} guild feast the clan paid for could not be set out.");
                            }
                            RefundItems(cost);
                            result = new NetResult(false, "$clans_err_feast_place");
                        }
                    }
                    Report(done, result);
                });
        }

        /// <summary>
        /// Hands the result to the caller, or shows a refusal when no caller is waiting for it.
        /// </summary>
        private static void Report(Action<NetResult> done, NetResult result)
        {
            if (done != null)
            {
                done(result);
                return;
            }
            if (!result.Ok)
            {
                ClanNotices.ShowError(result.Message());
            }
        }

        /// <summary>Send the server the current time.</summary>
        internal static void Ping()
        {
            // A one-way report with no reply handler; the payload is UTC ticks.
            ClanRequests.Report(Op.Ping,
                pkg => pkg.Write(DateTime.UtcNow.Ticks));
        }
    }
}
