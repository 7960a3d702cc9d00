/*
 * Handles clan storage on the server, where each tab is kept as a base64 string of a serialized
 * inventory. A member opens a tab through OnOpen and gets a lease, and the snapshot and close
 * messages carry that lease id back to Apply, which checks the new grid against the stored one and
 * the member's permissions before replacing it. Two dictionaries index the same leases by tab key
 * and by id, and Release keeps them in step. Server-side takes and deposits work only on shared
 * tabs nobody has open, patching stack fields in the saved bytes and rebuilding each changed tab
 * with Rewrite. Reading, buying tabs, and mailing tabs out when a member leaves or the clan
 * disbands complete the service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Clans.Core;
using Clans.Net;
using Clans.Server.Model;
using Clans.Settings;
using UnityEngine;

namespace Clans.Server;

/// <summary>
/// Clan storage. No live container is shared: the client holds a private copy of a tab
/// while its window is open and sends the whole grid back as snapshots and when it closes.
/// </summary>
internal static class StorageService
{
    /// <summary>
    /// Arrives as one raw byte, and the handlers only test for Shared, so any byte other than
    /// Shared's value takes the personal path.
    /// </summary>
    internal enum TabKind : byte
    {
        Shared,
        Personal
    }

    /// <summary>A live window on one tab. At most one person holds a shared tab at a time.</summary>
    private sealed class Lease
    {
        /// <summary>
        /// Sent to the client in the OnOpen reply; snapshots and closes must echo it so that Apply
        /// can find this lease in leasesById.
        /// </summary>
        internal long Id;
        internal long ClanId;
        internal string Key;
        internal TabKind Kind;
        internal int Index;
        internal string Account;
        internal string Name;
        internal long LastUsed;
    }

    /// <summary>
    /// leasesByKey allows one lease per tab key, which is what locks a shared tab to one holder;
    /// leasesById holds every live lease by the id clients send back.
    /// </summary>
    private static readonly Dictionary<string, Lease> leasesByKey = new();
    private static readonly Dictionary<long, Lease> leasesById = new();
    /// <summary>
    /// Starts at 1 and only grows, and Reset does not rewind it, so an id a client kept from before
    /// a Reset never matches a new lease.
    /// </summary>
    private static long nextLeaseId = 1;

    /// <summary>
    /// A tab is a 5 by 4 grid of 20 cells; TryCount refuses more than 20 records or any grid
    /// position outside it, and TabEdit.Used indexes cells as y * Width + x.
    /// </summary>
    internal const int Width = 5;
    internal const int Height = 4;

    /// <summary>Upper bound on the bytes a tab may be saved with.</summary>
    private const int MaxTabBytes = 0x10000;

    /// <summary>
    /// Binds each of the five storage ops to its handler on the server side.
    /// </summary>
    internal static void Register()
    {
        ClanNet.RegisterServer(Op.OpenStorage, OnOpen);
        ClanNet.RegisterServer(Op.StorageSnapshot, OnSnapshot);
        ClanNet.RegisterServer(Op.CloseStorage, OnClose);
        ClanNet.RegisterServer(Op.BuyStorageUpgrade, OnBuyUpgrade);
        ClanNet.RegisterServer(Op.ReadStorage, OnRead);
    }

    /// <summary>Drops every window.</summary>
    internal static void Reset()
    {
        // Clients that still hold lease ids get StorageClosed on their next snapshot, because
        // Apply no longer finds the id.
        leasesByKey.Clear();
        leasesById.Clear();
    }

    /// <summary>
    /// The shared key ignores the account and the personal key ignores the index: shared tab 2 of
    /// clan 7 is "7:s:2" for everyone, while a personal tab is "7:p:" plus the account. Callers
    /// building a shared key pass null for the account.
    /// </summary>
    private static string Key(long clanId, TabKind kind, int index, string account) =>
        kind == TabKind.Shared ? $"{clanId}:s:{index}" : $"{clanId}:p:{account}";

    /// <summary>Resolves what a member is asking for and hands them a private copy.</summary>
    private static void OnOpen(ServerRequest request)
    {
        // Both fields are read from the body before any check, in the order the client writes
        // them.
        TabKind kind = (TabKind)request.Body.ReadByte();
        int index = request.Body.ReadInt();
        if (!ClansConfig.EnableStorage.Value) { request.Fail("$clans_err_storage_off"); return; }

        ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
        if (clan == null) { request.Fail("$clans_err_not_in_clan"); return; }

        string stored;
        if (kind == TabKind.Shared)
        {
            // Only bought tabs can be opened: with 3 shared tabs, indexes 0 to 2 pass and index 3
            // fails.
            if (index < 0 || index >= clan.Storage.SharedTabs.Count) { request.Fail("$clans_err_tab_locked"); return; }
            // Either permission is enough to open the window; which direction a later change may
            // go is enforced per item in Validate.
            ClanPermission perms = ClanRules.Permissions(clan, ClanRules.Member(clan, request.Sender.Account));
            if (!ClanPermissions.Has(perms, ClanPermission.StorageDeposit) &&
                !ClanPermissions.Has(perms, ClanPermission.StorageWithdraw))
            {
                request.Fail("$clans_err_no_permission"); return;
            }
            stored = clan.Storage.SharedTabs[index] ?? "";
        }
        else
        {
            if (!clan.Storage.PersonalUnlocked) { request.Fail("$clans_err_tab_locked"); return; }
            // There is one personal tab, so whatever index came over the wire names the caller's own.
            index = 0;
            clan.Storage.PersonalTabs.TryGetValue(request.Sender.Account, out stored);
            stored ??= "";
        }

        string key = Key(clan.Id, kind, index, request.Sender.Account);
        // Another account holding the key refuses the open and names the holder; the same account
        // reopening keeps taken non-null and so reuses its existing lease and id.
        if (leasesByKey.TryGetValue(key, out Lease taken) && taken.Account != request.Sender.Account)
        {
            request.Fail("$clans_err_storage_in_use", taken.Name);
            return;
        }

        // One window at a time: opening another storage closes the last.
        foreach (Lease other in leasesById.Values.Where(l => l.Account == request.Sender.Account && l.Key != key).ToList())
            Release(other);

        if (taken == null)
        {
            var lease = new Lease { Id = nextLeaseId++, ClanId = clan.Id, Key = key, Kind = kind,
                Index = index, Account = request.Sender.Account, Name = request.Sender.CharacterName };
            leasesByKey[key] = lease;
            leasesById[lease.Id] = lease;
            taken = lease;
        }
        taken.LastUsed = ClanStore.Now;

        byte[] bytes = Decode(stored);
        Lease opened = taken;
        // The reply carries the lease id, the kind, the index (always 0 for a personal tab) and
        // the current bytes, which are empty when the stored string is blank or not valid base64.
        request.Ok(pkg => { pkg.Write(opened.Id); pkg.Write((byte)opened.Kind); pkg.Write(opened.Index); pkg.Write(bytes); });
    }

    private static void OnSnapshot(ServerRequest request)
    {
        long leaseId = request.Body.ReadLong();
        byte[] bytes = request.Body.ReadByteArray();
        // Snapshot and close share Apply and differ only in whether the lease is released
        // afterwards.
        Apply(request.Sender, leaseId, bytes, release: false);
    }

    private static void OnClose(ServerRequest request)
    {
        long leaseId = request.Body.ReadLong();
        byte[] bytes = request.Body.ReadByteArray();
        Apply(request.Sender, leaseId, bytes, release: true);
    }

    private static void Apply(ClanSender sender, long leaseId, byte[] bytes, bool release)
    {
        // An unknown id, or one held by another account, makes a snapshot answer StorageClosed so
        // the client stops editing; a close is dropped without reply.
        if (!leasesById.TryGetValue(leaseId, out Lease lease) || lease.Account != sender.Account)
        {
            if (!release) SendClosed(sender, leaseId, "$clans_storage_closed");
            return;
        }
        ClanRecord clan = ClanRules.Clan(lease.ClanId);
        // If the clan is gone or the sender is no longer a member, the lease is freed and nothing
        // is stored.
        if (clan == null || !clan.Members.ContainsKey(sender.Account))
        {
            Release(lease);
            if (!release) SendClosed(sender, leaseId, "$clans_storage_closed");
            return;
        }

        // The change is judged against what is stored right now, so each snapshot is compared with
        // the last accepted state rather than with what the window first showed.
        string stored = Stored(clan, lease);
        string refused = Validate(clan, lease, Decode(stored), bytes);
        if (refused != null)
        {
            // A refused change is not believed: the client gets the stored tab back.
            Logger.LogWarning($"Refused a clan storage change from {sender}: {refused}.");
            // The resync carries the lease id, the stored bytes and a refusal token; the lease
            // stays open on a snapshot, so the client carries on from the stored copy.
            ClanNet.Send(sender, Op.StorageResync, 0, pkg =>
            {
                pkg.Write(lease.Id);
                pkg.Write(Decode(stored));
                pkg.Write("$clans_err_storage_refused");
            });
        }
        else
        {
            // An accepted grid replaces the whole tab as a base64 string.
            Store(clan, lease, Convert.ToBase64String(bytes ?? Array.Empty<byte>()));
        }

        lease.LastUsed = ClanStore.Now;
        // Release comes after the store, so the grid sent with a close is saved before the window
        // is freed.
        if (release) Release(lease);
    }

    /// <summary>
    /// A shared index past the current tab count, or a missing or null personal entry, reads as an
    /// empty tab.
    /// </summary>
    private static string Stored(ClanRecord clan, Lease lease) => lease.Kind == TabKind.Shared
        ? (lease.Index < clan.Storage.SharedTabs.Count ? clan.Storage.SharedTabs[lease.Index] ?? "" : "")
        : (clan.Storage.PersonalTabs.TryGetValue(lease.Account, out string s) ? s ?? "" : "");

    private static void Store(ClanRecord clan, Lease lease, string value)
    {
        if (lease.Kind == TabKind.Shared)
        {
            // A shared tab is written, and StorageChanged raised, only when the index still exists
            // and the value actually differs; a personal tab is always written, creating its entry
            // if needed.
            if (lease.Index < clan.Storage.SharedTabs.Count && clan.Storage.SharedTabs[lease.Index] != value)
            {
                clan.Storage.SharedTabs[lease.Index] = value;
                ApiEvents.StorageChanged(clan, lease.Index);
            }
        }
        else
        {
            clan.Storage.PersonalTabs[lease.Account] = value;
        }
        ClanStore.MarkDirtySoon();
    }

    private static void Release(Lease lease)
    {
        leasesById.Remove(lease.Id);
        // The key entry is removed only while it still points at this lease, so releasing a stale
        // lease cannot free a tab that another lease holds.
        if (leasesByKey.TryGetValue(lease.Key, out Lease held) && held.Id == lease.Id) leasesByKey.Remove(lease.Key);
    }

    private static void SendClosed(ClanSender to, long leaseId, string reasonToken)
    {
        // A null session, as Sessions.Get may return for an offline account, means no message is
        // sent.
        if (to == null) return;
        ClanNet.Send(to, Op.StorageClosed, 0, pkg => { pkg.Write(leaseId); pkg.Write(reasonToken ?? ""); });
    }

    /// <summary>Closes whatever windows this account held.</summary>
    internal static void CloseLeasesOf(string account, string reasonToken, bool sharedOnly = false)
    {
        // sharedOnly leaves personal windows open. The list is copied first because Release edits
        // the dictionary being filtered.
        foreach (Lease lease in leasesById.Values.Where(
                     l => l.Account == account && (!sharedOnly || l.Kind == TabKind.Shared)).ToList())
        {
            Release(lease);
            SendClosed(Sessions.Get(account), lease.Id, reasonToken);
        }
    }

    internal static void OnAccountOffline(string account)
    {
        // An offline account cannot be notified, so its leases are released silently.
        foreach (Lease lease in leasesById.Values.Where(l => l.Account == account).ToList()) Release(lease);
    }

    internal static void Housekeeping(long now)
    {
        if (leasesById.Count == 0) return;
        // With storage switched off every lease is closed with a notice; otherwise only leases of
        // accounts no longer online are dropped.
        if (!ClansConfig.EnableStorage.Value)
        {
            foreach (Lease lease in leasesById.Values.ToList())
            {
                Release(lease);
                SendClosed(Sessions.Get(lease.Account), lease.Id, "$clans_err_storage_off");
            }
            return;
        }
        foreach (Lease lease in leasesById.Values.Where(l => !Sessions.IsOnline(l.Account)).ToList())
            Release(lease);
    }

    // --- validation ------------------------------------------------------------

    /// <summary>
    /// Nothing a client claims is copied in until it reads, fits, names only accepted items,
    /// and keeps to the member's deposit and withdraw permissions.
    /// </summary>
    private static string Validate(ClanRecord clan, Lease lease, byte[] before, byte[] after)
    {
        // The checks run cheapest first: null, size, then a full parse, and only then comparison
        // with the stored tab.
        if (after == null) return "no contents";
        if (after.Length > MaxTabBytes) return $"{after.Length} bytes is too large";
        if (!TryCount(after, out var counts, out var refused, out string error)) return error;

        // Items storage does not accept may stay where they were, but not grow.
        if (!TryCount(before, out var was, out _, out string old)) return "the stored tab holds " + old;
        // Example: with 3 of an unaccepted item stored, a grid holding 3 or fewer passes and one
        // holding 4 is refused.
        foreach (string item in refused)
            if (counts[item] > (was.TryGetValue(item, out int held) ? held : 0))
                return "an item clan storage does not accept";

        // A personal tab is the member's own.
        if (lease.Kind == TabKind.Personal) return null;

        // Totals are compared per ItemKey. Before {A:5}, after {A:3, B:2}: A falling needs
        // withdraw and B rising needs deposit. Moving a stack to another cell changes no total and
        // needs neither.
        ClanPermission perms = ClanRules.Permissions(clan, ClanRules.Member(clan, lease.Account));
        bool canWithdraw = ClanPermissions.Has(perms, ClanPermission.StorageWithdraw);
        bool canAdd = ClanPermissions.Has(perms, ClanPermission.StorageDeposit);
        foreach (string item in was.Keys.Union(counts.Keys))
        {
            was.TryGetValue(item, out int heldBefore);
            counts.TryGetValue(item, out int heldAfter);
            if (heldAfter < heldBefore && !canWithdraw) return "items taken without the withdraw permission";
            if (heldAfter > heldBefore && !canAdd)      return "items added without the deposit permission";
        }
        return null;
    }

    /// <summary>Counts what a tab's bytes say it holds, and names a <paramref name="counts"/> key for each.</summary>
    private static bool TryCount(byte[] bytes, out Dictionary<string, int> counts, out HashSet<string> refused, out string error)
    {
        counts = new Dictionary<string, int>();
        refused = new HashSet<string>();
        error = null;
        // No bytes counts as an empty tab, which parses successfully with nothing in it.
        if (bytes == null || bytes.Length == 0) return true;
        try
        {
            var pkg = new ZPackage(bytes);
            Version.Item version = (Version.Item)pkg.ReadInt();
            // Inventory formats numbered below 108 are refused.
            if ((int)version < 108) { error = $"an old inventory format ({(int)version})"; return false; }
            int count = pkg.ReadUShort();
            // The item count is checked against the 20 cells before any record is read.
            if (count > Width * Height) { error = $"{count} items in a tab of {Width * Height}"; return false; }
            for (int i = 0; i < count; i++)
            {
                var (prefab, item) = ItemDrop.ItemData.Load(pkg, version);
                if (item.m_gridPos.x < 0 || item.m_gridPos.x >= Width ||
                    item.m_gridPos.y < 0 || item.m_gridPos.y >= Height)
                { error = "an item outside the tab"; return false; }
                string key = ItemKey(prefab, item);
                counts.TryGetValue(key, out int had);
                // A negative stack counts as zero, so it cannot offset a real stack under the same
                // key.
                counts[key] = had + Math.Max(0, item.m_stack);
                if (!ClansSettings.Storage.Accepts(prefab)) refused.Add(key);
            }
            return true;
        }
        catch (Exception exception)
        {
            // Any read failure, such as a truncated record, becomes the refusal text instead of
            // escaping to the handler.
            error = "contents that do not read: " + exception.Message;
            return false;
        }
    }

    /// <summary>What stops a stack from being counted twice.</summary>
    private static string ItemKey(int prefab, ItemDrop.ItemData item)
    {
        // The key is prefab, quality, variant and world level joined by '|', then custom data
        // sorted by ordinal key, so the same data in any order gives the same key, for example
        // "123|2|0|1|a=x|b=y". Stack size and grid position are left out, so splitting or moving
        // stacks keeps totals equal.
        var b = new StringBuilder();
        b.Append(prefab).Append('|').Append(item.m_quality).Append('|').Append(item.m_variant).Append('|').Append(item.m_worldLevel);
        if (item.m_customData != null && item.m_customData.Count > 0)
            foreach (var kv in item.m_customData.OrderBy(e => e.Key, StringComparer.Ordinal))
                b.Append('|').Append(kv.Key).Append('=').Append(kv.Value);
        return b.ToString();
    }

    private static byte[] Decode(string base64)
    {
        if (string.IsNullOrEmpty(base64)) return Array.Empty<byte>();
        // Blank or malformed base64 both come back as an empty array rather than an exception.
        try { return Convert.FromBase64String(base64); } catch (FormatException) { return Array.Empty<byte>(); }
    }

    /// <summary>
    /// Working copy of one shared tab for a server-side edit: its bytes, parsed records, new stack
    /// sizes, appended records and which cells are taken. Save writes the tab back only when
    /// Changed is true.
    /// </summary>
    private sealed class TabEdit
    {
        internal int Index;
        internal byte[] Bytes;
        internal List<StoredItem> Items;
        /// <summary>New stack sizes for items the tab already holds.</summary>
        internal readonly Dictionary<StoredItem, int> Stacks = new();
        /// <summary>Stacks brought from elsewhere, each packed after every stored one.</summary>
        internal readonly List<byte[]> Added = new List<byte[]>();
        internal bool Appendable;
        internal readonly bool[] Used = new bool[Width * Height];

        internal int StackOf(StoredItem item) => Stacks.TryGetValue(item, out int n) ? n : item.Stack;
        internal bool Changed => Stacks.Count > 0 || Added.Count > 0;
    }

    /// <summary>
    /// Start and End bound one record in the tab bytes; StackAt is the absolute offset of its
    /// two-byte stack field, or -1 when the stack cannot be patched in place.
    /// </summary>
    private sealed class StoredItem
    {
        internal int Start, End, Prefab, Stack;
        internal int StackAt = -1;
        internal ItemDrop.ItemData Data;
    }

    internal enum TakeResult { Taken, Short, TabOpen }

    /// <summary>
    /// Tabs under a lease are skipped so an open window is never overwritten, blank tabs become an
    /// empty serialized inventory, and tabs that fail to read are left out. Index remembers the
    /// slot Save writes to.
    /// </summary>
    private static List<TabEdit> EditableTabs(ClanRecord clan, out string openBy)
    {
        openBy = null;
        var tabs = new List<TabEdit>();
        for (int i = 0; i < clan.Storage.SharedTabs.Count; i++)
        {
            // A tab open in someone's window is left alone; the first such name is reported.
            if (leasesByKey.TryGetValue(Key(clan.Id, TabKind.Shared, i, null), out Lease lease))
            { openBy ??= lease.Name; continue; }
            byte[] bytes = Decode(clan.Storage.SharedTabs[i]);
            if (bytes.Length == 0) bytes = EmptyTab();
            if (TryReadItems(bytes, out var items)) tabs.Add(new TabEdit { Index = i, Bytes = bytes, Items = items });
        }
        return tabs;
    }

    /// <summary>
    /// Unchanged tabs keep their stored string; MarkDirtySoon is called whatever changed.
    /// </summary>
    private static void Save(ClanRecord clan, List<TabEdit> tabs)
    {
        foreach (var tab in tabs)
        {
            if (!tab.Changed) continue;
            clan.Storage.SharedTabs[tab.Index] = Convert.ToBase64String(Rewrite(tab));
            ApiEvents.StorageChanged(clan, tab.Index);
        }
        ClanStore.MarkDirtySoon();
    }

    /// <summary>Takes items out of the shared tabs and saves them, if there are enough.</summary>
    internal static TakeResult TryTakeShared(ClanRecord clan, Dictionary<string, int> items, out string openBy)
    {
        openBy = null;
        var wanted = new Dictionary<int, int>();
        // Names are hashed with GetStableHashCode to match the prefab ids in saved records, and
        // amounts of zero or less are dropped, so an empty request succeeds without reading
        // storage.
        foreach (var kv in items) if (kv.Value > 0) wanted[kv.Key.GetStableHashCode()] = kv.Value;
        if (wanted.Count == 0) return TakeResult.Taken;

        List<TabEdit> tabs = EditableTabs(clan, out openBy);
        var free = new Dictionary<int, int>();
        foreach (var tab in tabs)
            foreach (var it in tab.Items)
                if (wanted.ContainsKey(it.Prefab)) { free.TryGetValue(it.Prefab, out int n); free[it.Prefab] = n + it.Stack; }
        foreach (var kv in wanted)
        {
            free.TryGetValue(kv.Key, out int have);
            // When a tab was skipped for being open, a shortfall is reported as TabOpen, since the
            // missing items may be in it. Either way nothing has been changed yet.
            if (have < kv.Value) return openBy != null ? TakeResult.TabOpen : TakeResult.Short;
        }
        // Stacks are taken in tab order and record order: needing 10 from stacks of 4 and 8 leaves
        // 0 and 2. Rewrite drops a record whose stack reaches 0.
        foreach (var tab in tabs)
            foreach (var it in tab.Items)
            {
                if (!wanted.TryGetValue(it.Prefab, out int need) || need <= 0) continue;
                int taken = Math.Min(need, it.Stack);
                wanted[it.Prefab] = need - taken;
                tab.Stacks[it] = it.Stack - taken;
            }

        Save(clan, tabs);
        return TakeResult.Taken;
    }

    /// <summary>Takes items out of the shared tabs in place. Returns an error token, or null when they were taken.</summary>
    internal static string TakeFromShared(ClanRecord clan, Dictionary<string, int> items, out string openBy)
    {
        // Taken maps to null; the other results map to error tokens.
        switch (TryTakeShared(clan, items, out openBy))
        {
            case TakeResult.Short:   return "$clans_err_feast_storage_short";
            case TakeResult.TabOpen: return "$clans_err_feast_storage_open";
            default:                 return null;
        }
    }

    /// <summary>
    /// Puts stacks back in among what a tab already holds, before packing new ones.
    /// </summary>
    internal static bool TryAddShared(ClanRecord clan, List<ItemDrop.ItemData> items, out string openBy)
    {
        // Only tabs saved in the current inventory format take new records.
        int format = new ZPackage(EmptyTab()).ReadInt();
        // The current format is the version header of a freshly built empty tab; tabs saved in
        // another format can still have existing stacks topped up but get no new records.
        List<TabEdit> tabs = EditableTabs(clan, out openBy);
        foreach (var tab in tabs)
        {
            tab.Appendable = new ZPackage(tab.Bytes).ReadInt() == format;
            foreach (var it in tab.Items)
            {
                var pos = it.Data.m_gridPos;
                // Marks the cells existing records occupy so TryFreeCell never places a new record
                // on top of one.
                if (pos.x >= 0 && pos.x < Width && pos.y >= 0 && pos.y < Height) tab.Used[pos.y * Width + pos.x] = true;
            }
        }

        foreach (var original in items)
        {
            int prefab = original.m_dropPrefab.name.GetStableHashCode();
            int maxStack = Math.Max(1, original.m_shared.m_maxStackSize);
            int left = original.m_stack;
            // Only stackable plain items top up existing records with the same prefab, a patchable
            // stack field, plain data, and equal quality and world level. Example: max stack 50,
            // an existing stack of 45 and 20 arriving leaves 15 to place.
            if (maxStack > 1 && Plain(original))
                foreach (var tab in tabs)
                    foreach (var existing in tab.Items)
                    {
                        // Break leaves only the inner loop; later tabs skip straight through
                        // because left stays at 0.
                        if (left <= 0) break;
                        if (existing.Prefab != prefab || existing.StackAt < 0 || !Plain(existing.Data) ||
                            existing.Data.m_quality != original.m_quality ||
                            existing.Data.m_worldLevel != original.m_worldLevel) continue;
                        int have = tab.StackOf(existing);
                        int fit = Math.Min(left, maxStack - have);
                        if (fit > 0) { tab.Stacks[existing] = have + fit; left -= fit; }
                    }
            // What is left goes into new records of at most maxStack each: 120 with a max of 50
            // fills three cells with 50, 50 and 20.
            while (left > 0)
            {
                // With no free cell the method returns before Save, so every top-up and new record
                // planned in this call is discarded and storage is unchanged.
                if (!TryFreeCell(tabs, out var tab, out int x, out int y)) return false;
                int take = Math.Min(left, maxStack);
                tab.Added.Add(Record(original, take, x, y));
                tab.Used[y * Width + x] = true;
                left -= take;
            }
        }

        Save(clan, tabs);
        return true;
    }

    /// <summary>
    /// Plain means no custom data, variant 0 and no crafter.
    /// </summary>
    private static bool Plain(ItemDrop.ItemData item) =>
        (item.m_customData == null || item.m_customData.Count == 0) && item.m_variant == 0 && item.m_crafterID == 0;

    /// <summary>
    /// Scans appendable tabs in order and cells row by row: cell 7 gives x 2, y 1.
    /// </summary>
    private static bool TryFreeCell(List<TabEdit> tabs, out TabEdit found, out int x, out int y)
    {
        foreach (var tab in tabs)
        {
            if (!tab.Appendable) continue;
            for (int cell = 0; cell < Width * Height; cell++)
                if (!tab.Used[cell])
                { found = tab; x = cell % Width; y = cell / Width; return true; }
        }
        found = null; x = -1; y = -1;
        return false;
    }

    /// <summary>The saved bytes of one stack of an item, placed in the given cell.</summary>
    private static byte[] Record(ItemDrop.ItemData item, int stack, int x, int y)
    {
        // Works on a clone so the caller's item keeps its stack and position; the copy is stored
        // unequipped.
        ItemDrop.ItemData copy = item.Clone();
        copy.m_stack = stack;
        copy.m_gridPos = new Vector2i(x, y);
        copy.m_equipped = false;
        var pkg = new ZPackage();
        copy.Save(pkg);
        return pkg.GetArray();
    }

    private static byte[] EmptyTab()
    {
        var pkg = new ZPackage();
        // Serializes an empty 5 by 4 inventory; its version header is what TryAddShared takes as
        // the current format.
        new Inventory("", null, Width, Height).Save(pkg);
        return pkg.GetArray();
    }

    /// <summary>Reads each item's position and bytes, so a tab can be rewritten without losing one.</summary>
    private static bool TryReadItems(byte[] bytes, out List<StoredItem> items)
    {
        items = new List<StoredItem>();
        if (bytes == null || bytes.Length == 0) return true;
        try
        {
            var pkg = new ZPackage(bytes);
            Version.Item version = (Version.Item)pkg.ReadInt();
            // Formats below 108 fail here as well, so EditableTabs and Contents leave such tabs
            // untouched.
            if ((int)version < 108) return false;
            int count = pkg.ReadUShort();
            for (int i = 0; i < count; i++)
            {
                // Reading the position before and after Load gives each record's exact byte range
                // for Rewrite to copy.
                int start = pkg.GetPos();
                var (prefab, item) = ItemDrop.ItemData.Load(pkg, version);
                int end = pkg.GetPos();
                // The item's flags byte tells whether its stack is written and where, so it can be patched in place.
                byte flags = bytes[start + 7];
                // With flags bit 8 set the stack sits at start + 8, two bytes further when bit 4
                // is also set: flags 12 puts it at start + 10. Without bit 8 StackAt is -1.
                items.Add(new StoredItem { Start = start, End = end, Prefab = prefab, Stack = Math.Max(0, item.m_stack),
                    StackAt = (flags & 8) != 0 ? start + 8 + ((flags & 4) != 0 ? 2 : 0) : -1, Data = item });
            }
            return true;
        }
        catch (Exception exception) { Logger.LogWarning("Could not read a clan storage tab: " + exception.Message); return false; }
    }

    /// <summary>
    /// Rebuilds a tab from the first four header bytes, a two-byte count filled in at the end, each
    /// kept record copied whole, and then the appended records.
    /// </summary>
    private static byte[] Rewrite(TabEdit tab)
    {
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory);
        writer.Write(tab.Bytes, 0, 4);
        writer.Write((ushort)0);
        int count = 0;
        foreach (var item in tab.Items)
        {
            int stack = tab.StackOf(item);
            if (stack <= 0) continue;
            byte[] body = new byte[item.End - item.Start];
            Array.Copy(tab.Bytes, item.Start, body, 0, body.Length);
            if (stack != item.Stack && item.StackAt >= 0)
            {
                int o = item.StackAt - item.Start;
                // The stack is written as two little-endian bytes, so 300 becomes 0x2C then 0x01.
                body[o]     = (byte)(stack & 0xFF);
                body[o + 1] = (byte)(stack >> 8);
            }
            writer.Write(body);
            count++;
        }
        foreach (byte[] added in tab.Added) { writer.Write(added); count++; }
        writer.Flush();
        byte[] bytes = memory.ToArray();
        // The count goes into bytes 4 and 5, the placeholder written after the four-byte header,
        // in the same little-endian order.
        bytes[4] = (byte)(count & 0xFF);
        bytes[5] = (byte)(count >> 8);
        return bytes;
    }

    // --- for a member browsing the storage window -----------------------------

    /// <summary>
    /// Every item in every shared tab, by name, and who has each tab open.
    /// </summary>
    internal static StorageContents Contents(ClanRecord clan)
    {
        var contents = new StorageContents { ClanId = clan.Id };
        for (int i = 0; i < clan.Storage.SharedTabs.Count; i++)
        {
            // OpenBy gets one entry per tab, empty when free, even for a tab whose contents fail
            // to read and add no items.
            contents.OpenBy.Add(leasesByKey.TryGetValue(Key(clan.Id, TabKind.Shared, i, null), out Lease l) ? l.Name ?? "" : "");
            if (!TryReadItems(Decode(clan.Storage.SharedTabs[i]), out var items)) continue;
            foreach (var item in items)
                contents.Items.Add(new StorageContents.Item
                {
                    Tab = i, Prefab = PrefabName(item.Prefab), Stack = item.Stack, Quality = item.Data.m_quality,
                    X = item.Data.m_gridPos.x, Y = item.Data.m_gridPos.y,
                    Custom = item.Data.m_customData != null && item.Data.m_customData.Count > 0
                });
        }
        return contents;
    }

    private static string PrefabName(int hash)
    {
        // Without a loaded ObjectDB, or for an unknown hash, the name is empty.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        return prefab != null ? prefab.name : "";
    }

    private static void OnRead(ServerRequest request)
    {
        if (!ClansConfig.EnableStorage.Value) { request.Fail("$clans_err_storage_off"); return; }
        ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
        if (clan == null) { request.Fail("$clans_err_not_in_clan"); return; }
        ClanPermission perms = ClanRules.Permissions(clan, ClanRules.Member(clan, request.Sender.Account));
        // Reading uses the same gate as opening a shared tab: either storage permission is enough.
        if (!ClanPermissions.Has(perms, ClanPermission.StorageDeposit) &&
            !ClanPermissions.Has(perms, ClanPermission.StorageWithdraw)) { request.Fail("$clans_err_no_permission"); return; }
        StorageContents contents = Contents(clan);
        request.Ok(contents.Write);
    }

    private static void OnBuyUpgrade(ServerRequest request)
    {
        TabKind kind = (TabKind)request.Body.ReadByte();
        if (!ClansConfig.EnableStorage.Value) { request.Fail("$clans_err_storage_off"); return; }

        ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
        if (clan == null) { request.Fail("$clans_err_not_in_clan"); return; }
        if (!ClanRules.Can(clan, request.Sender.Account, ClanPermission.UpgradeStorage))
        { request.Fail("$clans_err_no_permission"); return; }

        StorageSettings settings = ClansSettings.Storage;
        StorageTabDef def;
        if (kind == TabKind.Shared)
        {
            // Shared tabs are bought in order: with 2 owned and 3 defined in settings, definition
            // 2 is bought; with 2 defined, the request fails.
            int next = clan.Storage.SharedTabs.Count;
            if (next >= settings.SharedTabs.Count) { request.Fail("$clans_err_no_more_tabs"); return; }
            def = settings.SharedTabs[next];
        }
        else
        {
            if (clan.Storage.PersonalUnlocked) { request.Fail("$clans_err_already_bought"); return; }
            def = settings.PersonalTab;
            if (def == null) { request.Fail("$clans_err_no_more_tabs"); return; }
        }
        // Level and treasury are both checked before any change, so a refusal spends nothing.
        if (ClanRules.Level(clan) < def.MinClanLevel) { request.Fail("$clans_err_level_too_low", def.MinClanLevel.ToString()); return; }
        if (clan.Treasury < def.Cost) { request.Fail("$clans_err_treasury_low", clan.Treasury.ToString()); return; }

        ClanRules.AddTreasury(clan, -def.Cost);
        if (kind == TabKind.Shared)
        {
            // The new tab starts as an empty string, which the readers treat as an empty tab.
            clan.Storage.SharedTabs.Add("");
            ApiEvents.StorageChanged(clan, clan.Storage.SharedTabs.Count - 1);
            ClanRules.Log(clan, "$clans_log_tab_bought", request.Sender.CharacterName,
                clan.Storage.SharedTabs.Count.ToString(), def.Cost.ToString());
        }
        else
        {
            clan.Storage.PersonalUnlocked = true;
            ClanRules.Log(clan, "$clans_log_personal_bought", request.Sender.CharacterName, def.Cost.ToString());
        }
        Broadcaster.MarkDetail(clan.Id);
        ClanStore.MarkDirtySoon();
        request.Ok();
    }

    /// <summary>A personal tab belongs to one person, so it goes back to them; on leaving, by mail.</summary>
    internal static void OnMemberRemoved(ClanRecord clan, string account)
    {
        // Leases are released first, so a later snapshot or close from that window finds no lease
        // and cannot write into the tab being mailed.
        CloseLeasesOf(account, "$clans_storage_closed_left");
        if (!clan.Storage.PersonalTabs.TryGetValue(account, out string stored)) return;
        clan.Storage.PersonalTabs.Remove(account);
        // An empty personal tab is removed without sending mail.
        if (!string.IsNullOrEmpty(stored))
            MailboxService.Add(account, new Delivery { Reason = "$clans_mail_personal_tab", Inventories = { stored } });
        ClanStore.MarkDirtySoon();
    }

    /// <summary>The clan is gone: personal tabs go back to their owners and the shared tabs to its leader.</summary>
    internal static void OnClanDisbanded(ClanRecord clan, string leaderAccount)
    {
        // Every open window of the clan is closed with a notice before its tabs are mailed out and
        // cleared.
        foreach (Lease lease in leasesById.Values.Where(l => l.ClanId == clan.Id).ToList())
        {
            Release(lease);
            SendClosed(Sessions.Get(lease.Account), lease.Id, "$clans_storage_closed_left");
        }
        foreach (var kv in clan.Storage.PersonalTabs)
            if (!string.IsNullOrEmpty(kv.Value))
                MailboxService.Add(kv.Key, new Delivery { Reason = "$clans_mail_personal_tab", Inventories = { kv.Value } });
        // With no leader account the shared tabs are not mailed, but they are still cleared below.
        if (leaderAccount != null)
            foreach (string shared in clan.Storage.SharedTabs)
                if (!string.IsNullOrEmpty(shared))
                    MailboxService.Add(leaderAccount, new Delivery { Reason = "$clans_mail_shared_storage", Inventories = { shared } });
        clan.Storage.PersonalTabs.Clear();
        clan.Storage.SharedTabs.Clear();
    }
}
