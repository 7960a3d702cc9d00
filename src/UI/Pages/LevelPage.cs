/*
 * Builds the clan progression tab and redraws it on every tick from the current clan snapshot and
 * the level, storage and feast settings. Refresh clamps the clan's level into the configured
 * range, then fills the level header, XP bar, next-level requirements, the per-level list and the
 * feast list, in that order. The three template lists are created in Bind and resized by Sync on
 * each redraw. Button handlers open a confirm dialog, send the request through ClientActions and
 * report success or failure through ClansWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clans.Client;
using Clans.Core;
using Clans.Gameplay;
using Clans.Net;
using Clans.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI.Pages;

/// <summary>
/// The clan's progression tab: level and perks, what the next level needs and how
/// much of that the members have already put in, and the clan's two spends -
/// levelling up and feasting.
/// </summary>
internal sealed class LevelPage : ClanPage
{
    /// <summary>Colours for met and unmet needs.</summary>
    private const string Met = "#9BE07A";
    private const string Unmet = "#FF8A6E";

    /// <summary>
    /// Assigned in Bind; until then they are null despite the non-nullable type, so Refresh depends
    /// on Bind having run first.
    /// </summary>
    private TemplateList resources = null!;
    private TemplateList levels = null!;
    private TemplateList feasts = null!;

    internal override string Id => "level";
    internal override string Prefab => "Clans_Page_Level";

    /// <summary>
    /// The tab is only offered to a player who is in a clan.
    /// </summary>
    internal override bool AvailableNow() => ClanClient.InClan;

    protected override void Bind()
    {
        // Each list takes its container by path under the page and uses the child named "Item" as
        // its row template.
        resources = new TemplateList(UiBind.Find(T, "Resources"), "Item");
        levels    = new TemplateList(UiBind.Find(T, "Levels"), "Item");
        feasts    = new TemplateList(UiBind.Find(T, "Feasts"), "Item");

        UiBind.OnClick(T, "Upgrade", Upgrade);
    }

    /// <summary>
    /// Redrawing everything on each tick picks up changes in contributions, carried items and
    /// treasury without any change events.
    /// </summary>
    internal override void Tick() => Refresh();

    internal override void Refresh()
    {
        var clan = ClanClient.MyClan;
        // With no clan the page keeps whatever it showed last.
        if (clan == null)
        {
            return;
        }

        var levelsCfg = ClansSettings.Levels;
        // Guards against out-of-range data: level 0 becomes 1, level 7 with MaxLevel 5 becomes 5,
        // and a MaxLevel below 1 still gives level 1.
        var level     = Mathf.Clamp(clan.Level, 1, Mathf.Max(1, levelsCfg.MaxLevel));
        var current   = levelsCfg.Get(level);
        // Null means the clan is at the top level, which the XP bar and FillNext both check for.
        var next      = level < levelsCfg.MaxLevel ? levelsCfg.Get(level + 1) : null;

        UiBind.SetText(T, "LevelHeader", UiBind.Loc("$clans_level_title", level));
        UiBind.SetText(T, "Summary", PerksLine(current));

        // The XP bar is between this plateau and the next one; at the top it is full
        // and simply reads "fully levelled".
        var from = current.XpRequired;
        // At the top, `to` equals `from`, so the fill below takes the full-bar branch instead of
        // dividing by zero.
        var to   = next is not null ? next.XpRequired : from;
        UiBind.SetBar(UiBind.Get<Image>(T, "XpBar/Fill"),
            next is null || to <= from ? 1 : (float)(clan.Xp - from) / (to - from));
        UiBind.SetText(T, "XpBar/Text", next is not null
            ? UiBind.Loc("$clans_level_xp", clan.Xp, to)
            : UiBind.Loc("$clans_header_max_level"));

        FillNext(clan, level, next);
        FillLevels(level);
        FillFeasts(level);
    }

    // ==========================================================================
    // Levelling up
    // ==========================================================================

    private void FillNext(ClanDetailInfo clan, int level, ClanLevelDef? next)
    {
        // At the top level the resource rows are emptied, the requirements are blanked and the
        // upgrade button is hidden.
        if (next is null)
        {
            UiBind.SetText(T, "ResourcesHeader", UiBind.Loc("$clans_level_top"));
            resources.Sync(0, null);
            UiBind.SetText(T, "Requirements", "");
            UiBind.SetActive(T, "Upgrade", false);
            UiBind.SetText(T, "UpgradeNote", UiBind.Loc("$clans_level_top_note"));
            return;
        }

        UiBind.SetText(T, "ResourcesHeader", UiBind.Loc("$clans_level_next", level + 1));

        // Copying into a list gives each row index i a fixed key and amount to read in the Sync
        // callback.
        var needs = next.Resources.ToList();
        resources.Sync(needs.Count, (item, i) =>
        {
            var prefab = needs[i].Key;
            var need   = needs[i].Value;

            // Contributions are capped at the need, so over-giving still reads as done. Example:
            // need 50, contributed 30 and carried 40 give most = min(40, 20) = 20.
            var contributed = Math.Min(need, clan.Contributed(prefab));
            var carried     = ClientActions.Carried(prefab);
            var most        = Math.Min(carried, need - contributed);

            SetIcon(item.transform, ClientActions.ItemPrefab(prefab));
            UiBind.SetText(item.transform, "Texts/Name", ClientActions.ItemName(prefab));
            UiBind.SetText(item.transform, "Texts/Count",
                contributed >= need
                    ? Colour(Met, UiBind.Loc("$clans_level_item_done", contributed, need))
                    : UiBind.Loc("$clans_level_item_count", contributed, need, carried));

            var give = UiBind.Get<Button>(item.transform, "Give");
            UiBind.SetInteractable(give, most > 0);
            // The handler captures `most` as it was at this refresh; Give clamps the typed amount
            // to it.
            UiBind.OnClick(give, () => Give(prefab, most));
        });

        // And the rest of what the next level needs.
        var xpMet       = clan.Xp >= next.XpRequired;
        // This check uses uncapped contributions, so it matches the per-row "done" state.
        var itemsMet    = next.Resources.All(r => clan.Contributed(r.Key) >= r.Value);
        var treasuryMet = clan.Treasury >= next.TreasuryCost;

        var reqs = Colour(xpMet ? Met : Unmet, UiBind.Loc("$clans_level_req_xp", clan.Xp, next.XpRequired));
        // With no treasury cost the coin line is left out entirely, and treasuryMet holds as long
        // as the treasury is not negative.
        var coin = next.TreasuryCost > 0
            ? Colour(treasuryMet ? Met : Unmet, UiBind.Loc("$clans_level_req_coins", clan.Treasury, next.TreasuryCost))
            : "";
        UiBind.SetText(T, "Requirements", coin.Length > 0 ? reqs + "\n" + coin : reqs);

        var canSpend = ClanClient.HasPermission(ClanPermission.UpgradeClan);
        var ready    = xpMet && itemsMet && treasuryMet;

        UiBind.SetActive(T, "Upgrade", true);
        UiBind.SetInteractable(UiBind.Get<Button>(T, "Upgrade"), ready && canSpend);
        // Only the first unmet condition is shown, checked in the order XP, items, coins,
        // permission. Example: Xp 80 against 100 reports 20 more needed.
        UiBind.SetText(T, "UpgradeNote", !xpMet
            ? UiBind.Loc("$clans_level_need_xp", next.XpRequired - clan.Xp)
            : !itemsMet
                ? UiBind.Loc("$clans_level_need_items")
                : !treasuryMet
                    ? UiBind.Loc("$clans_level_need_coins", next.TreasuryCost - clan.Treasury)
                    : !canSpend
                        ? UiBind.Loc("$clans_level_need_permission")
                        : UiBind.Loc("$clans_level_ready", level + 1));
    }

    private static void Give(string prefab, int most)
    {
        // A row with nothing to give never opens the dialog.
        if (most <= 0)
        {
            return;
        }

        var name = ClientActions.ItemName(prefab);
        // The amount box starts at the most that can be given.
        ConfirmDialog.Prompt(ClansWindow.Root, "$clans_level_give",
            UiBind.Loc("$clans_level_give_body", name),
            most.ToString(), 6, true,
            text =>
            {
                // The text goes through the coin parser, and input it rejects closes the dialog
                // without sending anything.
                if (!UiFormat.TryParseCoins(text, out var qty))
                {
                    return;
                }

                // Never more than could be given when the dialog was opened.
                qty = Math.Min(qty, most);

                // The server reply arrives through the callback, and the status line uses the
                // clamped quantity.
                ClientActions.ContributeLevel(prefab, qty, result =>
                {
                    if (result.Ok)
                    {
                        ClansWindow.Status(UiBind.Loc("$clans_level_given", qty, name), false);
                    }
                    else
                    {
                        ClansWindow.ReportFailure(result);
                    }
                });
            });
    }

    private static void Upgrade()
    {
        var clan = ClanClient.MyClan;
        // This checks the raw clan level rather than the clamped one, so a clan at or past
        // MaxLevel gets no dialog.
        if (clan == null || clan.Level >= ClansSettings.Levels.MaxLevel)
        {
            return;
        }

        // The target level is fixed when the dialog opens, and the success message reports that
        // level.
        var level = clan.Level + 1;
        var def   = ClansSettings.Levels.Get(level);

        ConfirmDialog.Ask(ClansWindow.Root, "$clans_level_upgrade",
            UiBind.Loc("$clans_level_upgrade_body", level, def.TreasuryCost),
            () =>
            {
                // No level is passed; the request is only to raise the clan by one level.
                ClientActions.UpgradeLevel(result =>
                {
                    if (result.Ok)
                    {
                        ClansWindow.Status(UiBind.Loc("$clans_level_upgraded", level), false);
                    }
                    else
                    {
                        ClansWindow.ReportFailure(result);
                    }
                });
            });
    }

    // ==========================================================================
    // What each level is
    // ==========================================================================

    private void FillLevels(int level)
    {
        var settings = ClansSettings.Levels;

        // One row per configured level, numbered from 1 while i is zero-based.
        levels.Sync(settings.MaxLevel, (item, i) =>
        {
            var lv    = i + 1;
            var def   = settings.Get(lv);
            // A row can carry the "current" mark, the "next" mark, or neither.
            var current = lv == level;
            var next   = lv == level + 1;

            var head = UiBind.Loc("$clans_level_title", lv);
            if (current)
            {
                head += " " + UiBind.Loc("$clans_level_current");
            }
            if (next)
            {
                head += " " + UiBind.Loc("$clans_level_next_mark");
            }

            UiBind.SetText(item.transform, "Name", head);

            var lines = new List<string> { PerksLine(def) };

            var what = Unlocks(lv);
            if (what.Length > 0)
            {
                lines.Add(UiBind.Loc("$clans_level_unlocks", what));
            }

            // Only levels still ahead show their cost, greyed out.
            if (lv > level)
            {
                lines.Add(Colour("#B4B4B4", Needs(def)));
            }

            UiBind.SetText(item.transform, "Perks", string.Join("\n", lines));
        });
    }

    /// <summary>
    /// Party size and share are read from the effective values, so a server with
    /// parties or XP sharing switched off says so rather than promising perks nobody
    /// gets.
    /// </summary>
    private static string PerksLine(ClanLevelDef def)
    {
        // Example: a share fraction of 0.25 shows as 25.
        var pct      = Mathf.RoundToInt(def.XpShareFraction * 100f);
        // The any-distance wording needs both the level definition and the server config to allow
        // it.
        var anyRange = def.XpShareAnyDistance && ClansConfig.XpShareClanmatesAnyDistance.Value;

        // With either XP sharing or parties off, only the member cap is shown, so no sharing perk
        // is advertised.
        if (!ClansConfig.XpShareEnabled.Value || !ClansConfig.EnableParties.Value)
        {
            return UiBind.Loc("$clans_level_members", def.MaxMembers);
        }

        return anyRange
            ? UiBind.Loc("$clans_level_perks_any", def.MaxMembers, pct)
            : UiBind.Loc("$clans_level_perks", def.MaxMembers, pct, Mathf.RoundToInt(def.XpShareRange));
    }

    /// <summary>Everything that becomes available at this level, in one line.</summary>
    private static string Unlocks(int level)
    {
        var parts = new List<string>();

        if (ClansConfig.EnableStorage.Value)
        {
            var storage = ClansSettings.Storage;

            for (var i = 0; i < storage.SharedTabs.Count; i++)
            {
                // Storage tabs with a minimum level below 1 count as unlocking at level 1; tabs
                // are numbered from 1.
                if (Math.Max(1, storage.SharedTabs[i].MinClanLevel) == level)
                {
                    parts.Add(UiBind.Loc("$clans_level_unlock_tab", i + 1));
                }
            }

            if (storage.PersonalTab != null && Math.Max(1, storage.PersonalTab.MinClanLevel) == level)
            {
                parts.Add(UiBind.Loc("$clans_level_unlock_personal"));
            }
        }

        // Only offered feasts are listed. Feast levels are not clamped, so a feast with minimum
        // level 0 never matches any row.
        foreach (var feast in OfferedFeasts())
        {
            if (feast.MinClanLevel == level)
            {
                // OfferedFeasts keeps only feasts whose variant exists, and the null-forgiving
                // operator depends on that.
                parts.Add(UiBind.Loc(ClansPrefabs.GuildFeastOf(feast.Biome)!.Name));
            }
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// What the level costs to reach, with its item list when there is one.
    /// </summary>
    private static string Needs(ClanLevelDef def)
    {
        // markShort is off here, so the level cost does not depend on what the player carries.
        var things = ItemList(def.Resources, markShort: false);
        return things.Length > 0
            ? UiBind.Loc("$clans_level_needs", def.XpRequired, def.TreasuryCost, things)
            : UiBind.Loc("$clans_level_needs_noitems", def.XpRequired, def.TreasuryCost);
    }

    // ==========================================================================
    // The clan's feasts
    // ==========================================================================

    /// <summary>Only the feasts that are actually on this server, in the order they unlock.</summary>
    private static IEnumerable<GuildFeastDef> OfferedFeasts()
    {
        if (!ClansConfig.EnableFeasts.Value)
        {
            return Enumerable.Empty<GuildFeastDef>();
        }

        // A feast is kept only if its biome has a variant and that variant's item prefab resolves.
        // OrderBy is stable, so feasts with the same level keep their settings order.
        return ClansSettings.Feasts.Feasts
            .Where(f => ClansPrefabs.GuildFeastOf(f.Biome) is not null
                        && ClientActions.ItemPrefab(ClansPrefabs.GuildFeastOf(f.Biome)!.Prefab) != null)
            .OrderBy(f => f.MinClanLevel);
    }

    private void FillFeasts(int level)
    {
        var settings = ClansSettings.Feasts;
        // Materialised once so the Sync indices refer to a fixed list.
        var offered  = OfferedFeasts().ToList();

        UiBind.SetText(T, "FeastNote", ClansConfig.EnableFeasts.Value
            ? UiBind.Loc("$clans_feast_note", settings.LifetimeMinutes, settings.FoodMinutes)
            : UiBind.Loc("$clans_err_feasts_off"));

        feasts.Sync(offered.Count, (item, i) =>
        {
            var def     = offered[i];
            var variant = ClansPrefabs.GuildFeastOf(def.Biome)!;
            var drop    = ClientActions.ItemPrefab(variant.Prefab)!;
            var shared  = drop.m_itemData.m_shared;

            // Locked feasts are still listed, with their unlock level shown in front of the cost.
            var unlocked = level >= def.MinClanLevel;

            SetIcon(item.transform, drop);
            UiBind.SetText(item.transform, "Texts/Name", UiBind.Loc(variant.Name));
            // Eitr is only mentioned for foods that give some.
            UiBind.SetText(item.transform, "Texts/Info", shared.m_foodEitr > 0
                ? UiBind.Loc("$clans_feast_info_eitr", Mathf.RoundToInt(shared.m_food), Mathf.RoundToInt(shared.m_foodStamina), Mathf.RoundToInt(shared.m_foodEitr))
                : UiBind.Loc("$clans_feast_info", Mathf.RoundToInt(shared.m_food), Mathf.RoundToInt(shared.m_foodStamina)));

            var cost = UiBind.Loc("$clans_feast_cost", ItemList(def.Cost, markShort: true));
            UiBind.SetText(item.transform, "Texts/Cost", unlocked
                ? cost
                : Colour(Unmet, UiBind.Loc("$clans_feast_locked", def.MinClanLevel)) + " " + cost);

            var buy = UiBind.Get<Button>(item.transform, "Buttons/Buy");
            // Buying personally needs the feast unlocked and every cost item carried.
            UiBind.SetInteractable(buy, unlocked && ClientActions.CarriesAll(def.Cost));
            UiBind.OnClick(buy, () => Buy(def, clanPays: false));

            var clanBuy = UiBind.Get<Button>(item.transform, "Buttons/ClanBuy");
            var canSpend = ClanClient.HasPermission(ClanPermission.ClanFeasts);

            // Members without the permission do not see the clan-paid button at all.
            UiBind.SetActive(item.transform, "Buttons/ClanBuy", canSpend);
            if (canSpend)
            {
                // A cost with no coin entry leaves coins at 0.
                def.Cost.TryGetValue("Coins", out var coins);
                // With storage disabled the clan can only pay costs made up entirely of coins. An
                // empty cost passes All and is payable.
                var payable = ClansConfig.EnableStorage.Value || def.Cost.Keys.All(k => k == "Coins");

                UiBind.SetInteractable(clanBuy, unlocked && payable && ClanClient.MyClan!.Treasury >= coins);
                UiBind.OnClick(clanBuy, () => Buy(def, clanPays: true));
            }
        });
    }

    private static void Buy(GuildFeastDef def, bool clanPays)
    {
        // A feast whose variant has gone missing does nothing.
        var variant = ClansPrefabs.GuildFeastOf(def.Biome);
        if (variant == null)
        {
            return;
        }

        var name = UiBind.Loc(variant.Name);
        var life = ClansSettings.Feasts.LifetimeMinutes;

        // The clan-paid prompt explains where the payment comes from, while the personal one lists
        // the items plainly.
        var body = clanPays
            ? UiBind.Loc("$clans_feast_clan_buy_body", name, ClanPayment(def.Cost), life)
            : UiBind.Loc("$clans_feast_buy_body", name, ItemList(def.Cost, markShort: false), life);

        ConfirmDialog.Ask(ClansWindow.Root, clanPays ? "$clans_feast_clan_buy" : "$clans_feast_buy", body, () =>
        {
            ClientActions.BuyFeast(def, clanPays, result =>
            {
                if (!result.Ok)
                {
                    ClansWindow.ReportFailure(result);
                    return;
                }

                // There it is on the table - close ourselves so we see it.
                ClansWindow.Close();
                if (InventoryGui.instance != null)
                {
                    InventoryGui.instance.Hide();
                }

                ClansWindow.Status(UiBind.Loc("$clans_feast_set_out", name), false);
            });
        });
    }

    /// <summary>
    /// Where a feast paid by the clan comes out of, in words: the treasury when the
    /// cost is all coins, the storage when there are no coins, and both when there
    /// is something of each.
    /// </summary>
    private static string ClanPayment(Dictionary<string, int> cost)
    {
        var coinPrefab = "Coins";

        // Splits the cost into coins and everything else, so the wording can name the treasury,
        // the storage or both.
        var items = cost.Where(c => c.Key != coinPrefab).ToDictionary(c => c.Key, c => c.Value);
        cost.TryGetValue(coinPrefab, out var coins);

        // Examples: {Coins 100, Wood 20} names both; {Wood 20} names the storage; {Coins 100}
        // names the treasury; an empty cost names the treasury with 0.
        if (items.Count > 0 && coins > 0)
        {
            return UiBind.Loc("$clans_feast_from_both", ItemList(items, markShort: false), coins);
        }

        return items.Count > 0
            ? UiBind.Loc("$clans_feast_from_storage", ItemList(items, markShort: false))
            : UiBind.Loc("$clans_feast_from_treasury", coins);
    }

    /// <summary>
    /// A price list as one line, plain or with what we are short of in red.
    /// </summary>
    private static string ItemList(Dictionary<string, int> items, bool markShort) =>
        string.Join(", ", items.Select(item =>
        {
            // Each entry reads as amount then item name, and entries are joined with commas.
            var line = $"{item.Value} {ClientActions.ItemName(item.Key)}";
            // When marking is on, an entry is red if the player carries fewer than it needs.
            return markShort && ClientActions.Carried(item.Key) < item.Value ? Colour(Unmet, line) : line;
        }));

    // ==========================================================================

    /// <summary>
    /// The item's icon, or nothing.
    /// </summary>
    private static void SetIcon(Transform item, ItemDrop? drop)
    {
        var image = UiBind.Get<Image>(item, "Icon");
        if (image == null)
        {
            return;
        }

        // With no drop or no icon the image is disabled rather than left showing a stale sprite.
        var sprite = drop != null ? drop.m_itemData.GetIcon() : null;
        image.sprite  = sprite;
        image.enabled = sprite != null;
    }

    /// <summary>
    /// Wraps text in a rich-text colour tag, which the page's text components render as colour.
    /// </summary>
    private static string Colour(string colour, string text) => $"<color={colour}>{text}</color>";
}
