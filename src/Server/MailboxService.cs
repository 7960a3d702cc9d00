/*
 * Turns magic reward items from clan activities into group loot rolls run through
 * ItemFavoriteFrameworkAPI, and falls back to per-account mailbox deliveries when a roll cannot
 * open. LootRolls.Start groups the activity's online participants by party or raid, makes one Epic
 * Loot magic item per member per reward slot and opens a roll for each, spreading the drops around
 * the given point. Roll results return through a listener that Init registers; the clan id is
 * parsed back out of the group id to write clan log entries. MailboxService keeps deliveries per
 * account in ClanStore.State until the client acknowledges their id, and DeliveryCodec writes and
 * reads one delivery in a fixed field order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clans.Net;
using Clans.Server.Model;
using Clans.Settings;
using ItemFavoriteFrameworkAPI;
using UnityEngine;

namespace Clans.Server;

  /// <summary>Magic reward items become group loot rolls for party members who earned them together.</summary>
  internal static class LootRolls
{
  private const string Source = "clans";
  private const string GroupPrefix = "clans-";
  private const float DropRadius = 1.2f;
  // Larger raid groups roll per party instead.
  private const int RollMemberCap = 10;

  /// <summary>
  /// Set by Init so that repeated Init calls register the roll listener only once.
  /// </summary>
  private static bool listening;

  /// <summary>
  /// All three must hold: the config switch is on, the framework exposes StartRollForItem, and Epic
  /// Loot is present.
  /// </summary>
  internal static bool Available => ClansConfig.LootRolls.Value && ItemFavoriteFrameworkAPI.ItemFavorites.HasEndpoint("StartRollForItem") && global::Clans.Compat.EpicLootApi.Available;

  internal static void Init()
  {
    if (listening) return;
    listening = true;
    ItemFavoriteFrameworkAPI.ItemFavorites.AddRollListener(OnRollEvent);
  }

  /// <summary>
  /// Returns the accounts of every member placed in a group of two or more, whose magic items were
  /// all handled here, by a roll or by the mailbox fallback. It is empty when there are no magic
  /// items, the pool is empty or rolls are unavailable.
  /// </summary>
  internal static HashSet<string> Start(ClanRecord clan, ActivityInstance activity, ActivityReward reward, List<string> pool, Vector3 point)
  {
    var rolled = new HashSet<string>();
    if (reward.MagicItems <= 0 || pool.Count == 0 || !Available) return rolled;
    var groupNumber = 0;
    foreach (var group in Groups(activity))
    {
      if (group.Count < 2) continue; // solo: they keep the usual mailbox delivery
      var ids = ItemFavoriteFrameworkAPI.ItemFavorites.PlayerIdsToJson(group.Select(m => m.PlayerId));
      // OnRollEvent reads the clan id back from the first dash-separated piece after the prefix;
      // for example clan 7, activity 42, second group gives "clans-7-42-1".
      var groupId = GroupPrefix + clan.Id + "-" + activity.Id + "-" + groupNumber++;
      var options = Options(Localization.instance != null ? Localization.instance.Localize(ActivityService.Name(activity.Type)) : activity.Type.ToString(), groupId);
      // Drop points are spaced per item, not per member: 3 members with 2 items each give 6 points
      // around the circle.
      var total = group.Count * reward.MagicItems;
      var index = 0;
      foreach (var member in group)
      {
        rolled.Add(member.Account);
        for (var n = 0; n < reward.MagicItems; n++)
        {
          var prefab = pool[UnityEngine.Random.Range(0, pool.Count)];
          var rarity = RewardService.PickRarity(reward.MagicRarityWeights);
          var magic = MakeMagic(prefab, rarity);
          // Preset so the warning still has a reason when MakeMagic returns null and
          // StartRollForItem is never called.
          var reason = "invalidItem";
          if (magic == null || !ItemFavoriteFrameworkAPI.ItemFavorites.StartRollForItem(magic, DropPoint(point, index, total), ids, options, out _, out reason))
          {
            // The roll never opened, so the item follows the usual path.
            Logger.LogWarning("Clans could not start a loot roll for " + prefab + " (" + reason + "); it goes to " + member.Account + " by mailbox.");
            Mail(member.Account, prefab, rarity);
          }
          // Advances even when the item was mailed, so the remaining rolls keep their own slots on
          // the circle.
          index++;
        }
      }
    }
    return rolled;
  }

  /// <summary>Online members of a raid party roll together while the raid is live; anyone else alone.</summary>
  private static IEnumerable<List<(string Account, long PlayerId)>> Groups(ActivityInstance activity)
  {
    // Keyed by party id, or by the negated raid id when the party is in a raid, so all parties of
    // one raid share a list.
    var groups = new Dictionary<long, List<(string Account, long PlayerId, long PartyId)>>();
    foreach (var account in activity.Participants)
    {
      var party = PartyService.PartyOf(account);
      var sender = Sessions.Get(account);
      var playerId = sender != null ? sender.PlayerId : 0;
      // Participants with no party or no live session are skipped, so they never enter a group and
      // are not in Start's returned set.
      if (party == null || playerId == 0) continue;
      var key = party.RaidId != 0 ? -party.RaidId : party.Id; // negative keys cannot collide with party ids
      if (!groups.TryGetValue(key, out var group)) groups[key] = group = new List<(string, long, long)>();
      group.Add((account, playerId, party.Id));
    }
    foreach (var group in groups.Values)
    {
      // Up to RollMemberCap members roll together; a raid group of 14 made of parties of 5, 5 and
      // 4 is split into three rolls by party id.
      if (group.Count <= RollMemberCap)
      {
        yield return group.Select(m => (m.Account, m.PlayerId)).ToList();
        continue;
      }
      foreach (var part in group.GroupBy(m => m.PartyId)) yield return part.Select(m => (m.Account, m.PlayerId)).ToList();
    }
  }

  /// <summary>
  /// Returns null when ObjectDB is missing, the prefab has no ItemDrop, Epic Loot refuses the item,
  /// or it throws.
  /// </summary>
  private static ItemDrop.ItemData MakeMagic(string prefabName, int rarity)
  {
    var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
    if (drop == null) return null;
    var item = drop.m_itemData.Clone();
    item.m_dropPrefab = prefab;
    item.m_stack = 1;
    item.m_quality = 1;
    // Set after quality is forced to 1 so the item starts at full durability.
    item.m_durability = item.GetMaxDurability();
    try
    {
      if (!global::Clans.Compat.EpicLootApi.CanBeMagicItem(item) || !global::Clans.Compat.EpicLootApi.TryMakeMagicItem(item, rarity)) return null;
    }
    catch (Exception e)
    {
      Logger.LogWarning("Epic Loot could not make a magic " + prefabName + " on the server: " + e.Message);
      return null;
    }
    return item;
  }

  private static void Mail(string account, string prefab, int rarity)
  {
    var delivery = new Delivery { Reason = "$clans_mail_activity_reward" };
    delivery.Items.Add(new DeliveryItem { Prefab = prefab, Stack = 1, Quality = 1, Magic = true, Rarity = rarity });
    MailboxService.Add(account, delivery);
  }

  private static Vector3 DropPoint(Vector3 point, int index, int total)
  {
    // Evenly spaced angles: with total 4, index 1 gives an angle of pi/2, so the drop lands at
    // point plus (0, 1, 1.2). Max guards against a zero divisor.
    var angle = index * Mathf.PI * 2f / Mathf.Max(1, total);
    return point + new Vector3(Mathf.Cos(angle) * DropRadius, 1f, Mathf.Sin(angle) * DropRadius);
  }

  /// <summary>
  /// The options JSON is built by hand, so both values go through Escape.
  /// </summary>
  private static string Options(string label, string groupId) =>
      "{\"label\":\"" + Escape(label) + "\",\"source\":\"" + Source + "\",\"groupId\":\"" + Escape(groupId) + "\"}";

  /// <summary>
  /// Backslash-escapes quotes and backslashes and drops characters below space; null becomes an
  /// empty string.
  /// </summary>
  private static string Escape(string text)
  {
    var sb = new System.Text.StringBuilder();
    foreach (var c in text ?? "")
      if (c == '"' || c == '\\') sb.Append('\\').Append(c);
      else if (c >= ' ') sb.Append(c);
    return sb.ToString();
  }

  // ---- results ------------------------------------------------------------------------------

  private static void OnRollEvent(string json)
  {
    try
    {
      // Runs only on the server and only once the clan state has loaded.
      if (!ClanNet.IsServer || ClanStore.State == null) return;
      // Only final results reported from the server side are logged; other events are ignored.
      if (Field(json, "event") != "result" || Field(json, "side") != "server") return;
      var groupId = Field(json, "groupId");
      if (groupId == null || !groupId.StartsWith(GroupPrefix, StringComparison.Ordinal)) return;
      // Only the first piece is used as the clan id; the activity id and group number are ignored
      // here.
      var parts = groupId.Substring(GroupPrefix.Length).Split('-');
      if (parts.Length < 1 || !long.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var clanId)) return;
      var record = ClanRules.Clan(clanId);
      if (record == null) return;
      var name = ItemToken(Field(json, "prefab"));
      // Any other outcome writes no log entry.
      switch (Field(json, "outcome"))
      {
        case "won":
          ClanRules.Log(record, "$clans_log_loot_won", Field(json, "winnerName") ?? "", name);
          break;
        case "allPassed":
          ClanRules.Log(record, "$clans_log_loot_unclaimed", name);
          break;
        case "cancelled":
          ClanRules.Log(record, "$clans_log_loot_cancelled", name);
          break;
      }
    }
    catch (Exception e)
    {
      // Every failure is swallowed and logged at debug level so that a bad event does not escape
      // the listener.
      Logger.LogDebug("Clans could not read a loot roll event: " + e.Message);
    }
  }

  /// <summary>The item's name token for clan log entries, or the prefab name when the item is unknown.</summary>
  private static string ItemToken(string prefab)
  {
    var prefabObj = prefab != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
    var drop = prefabObj != null ? prefabObj.GetComponent<ItemDrop>() : null;
    return drop != null ? drop.m_itemData.m_shared.m_name : prefab ?? "";
  }

  private static string Field(string json, string key)
  {
    // Matches the first occurrence of the key with a string value, allowing escaped characters; a
    // non-string value such as a number returns null.
    var m = System.Text.RegularExpressions.Regex.Match(json ?? "", "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
    return m.Success ? System.Text.RegularExpressions.Regex.Unescape(m.Groups[1].Value) : null;
  }
}

/// <summary>Deliveries wait here per account until the client acknowledges them.</summary>
internal static class MailboxService
{
  internal static void Register()
  {
    ClanNet.RegisterServer(Op.AckDelivery, OnAck);
  }

  private static long NewId(ClansWorldState state)
  {
    long id;
    // Takes 64 random bits from a new Guid and clears the sign bit, retrying on 0 or on an id
    // already used in any mailbox; the check scans every stored delivery.
    do { id = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue; }
    while (id == 0 || state.Mailbox.Values.Any(box => box.Any(d => d.Id == id)));
    return id;
  }

  internal static void Add(string account, Delivery delivery)
  {
    var state = ClanStore.State;
    // Invalid input or an unloaded state drops the delivery silently.
    if (state == null || string.IsNullOrEmpty(account) || delivery == null) return;
    delivery.Id = NewId(state);
    delivery.CreatedUtc = ClanStore.Now;
    // Stored and marked dirty before sending, so an offline account receives it later through
    // SendPending.
    if (!state.Mailbox.TryGetValue(account, out var box)) state.Mailbox[account] = box = new List<Delivery>();
    box.Add(delivery);
    ClanStore.MarkDirtySoon();
    var sender = Sessions.Get(account);
    if (sender != null) Send(sender, delivery);
  }

  internal static void SendPending(ClanSender sender)
  {
    var state = ClanStore.State;
    if (state == null || !state.Mailbox.TryGetValue(sender.Account, out var box)) return;
    // Every unacknowledged delivery is sent again, so a client can receive the same id more than
    // once.
    foreach (var delivery in box) Send(sender, delivery);
  }

  internal static int CountFor(string account)
  {
    var state = ClanStore.State;
    return state != null && state.Mailbox.TryGetValue(account, out var box) ? box.Count : 0;
  }

  private static void Send(ClanSender sender, Delivery delivery)
  {
    ClanNet.Send(sender, Op.RewardGrant, 0, pkg => DeliveryCodec.Write(pkg, delivery));
  }

  private static void OnAck(ServerRequest request)
  {
    var id = request.Body.ReadLong();
    var state = ClanStore.State;
    // Removes only from the acknowledging account's own box; an unknown id changes nothing and
    // does not mark the state dirty.
    if (state != null && state.Mailbox.TryGetValue(request.Sender.Account, out var box) && box.RemoveAll(d => d.Id == id) > 0)
    {
      // Empty boxes are removed so CountFor and SendPending find nothing for the account.
      if (box.Count == 0) state.Mailbox.Remove(request.Sender.Account);
      ClanStore.MarkDirtySoon();
    }
  }
}

/// <summary>One delivery on the wire: the reward grant message and the mailbox round-trip use it.</summary>
internal static class DeliveryCodec
{
  /// <summary>
  /// The field order here must match Read exactly; reordering either side corrupts every later
  /// field.
  /// </summary>
  internal static void Write(ZPackage pkg, Delivery delivery)
  {
    pkg.Write(delivery.Id);
    pkg.Write(delivery.Reason ?? "");
    pkg.Write(delivery.Coins);
    pkg.Write(delivery.Items.Count);
    foreach (var item in delivery.Items)
    {
      pkg.Write(item.Prefab ?? "");
      pkg.Write(item.Stack);
      pkg.Write(item.Quality);
      pkg.Write(item.Magic);
      pkg.Write(item.Rarity);
    }
    pkg.Write(delivery.Inventories.Count);
    foreach (var inventory in delivery.Inventories) pkg.Write(inventory ?? "");
  }

  internal static Delivery Read(ZPackage pkg)
  {
    // Object initializers assign left to right, so these reads follow the written order of id,
    // reason and coins.
    var delivery = new Delivery { Id = pkg.ReadLong(), Reason = pkg.ReadString(), Coins = pkg.ReadInt() };
    var count = pkg.ReadInt();
    for (var i = 0; i < count; i++)
      delivery.Items.Add(new DeliveryItem { Prefab = pkg.ReadString(), Stack = pkg.ReadInt(), Quality = pkg.ReadInt(), Magic = pkg.ReadBool(), Rarity = pkg.ReadInt() });
    var invCount = pkg.ReadInt();
    for (var i = 0; i < invCount; i++) delivery.Inventories.Add(pkg.ReadString());
    return delivery;
  }
}
