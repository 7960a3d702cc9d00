/*
 * Keeps the server's two-way map between account names and live connections. byAccount maps an
 * account to its current sender, and accountByPeer maps a peer uid back to an account. Touch adds
 * or replaces an account's sender and, when the uid changes, drops the old peer's reverse entry so
 * a reconnect leaves no stale mapping. RemovePeer takes an account offline only when the departing
 * peer is still its current sender, so a late disconnect of a replaced connection cannot end a
 * newer session.
 */
using System.Collections.Generic;
using Clans.Net;

namespace Clans.Server
{
    /// <summary>
    ///     Account -> live peer, and peer uid -> account.
    /// </summary>
    internal static class Sessions
    {
        private static readonly Dictionary<string, ClanSender> byAccount = new();
        private static readonly Dictionary<long, string> accountByPeer = new();

        internal static IEnumerable<ClanSender> All => byAccount.Values;
        internal static int Count => byAccount.Count;

        /// <summary>Registers or refreshes a session. Returns true when the account just came online.</summary>
        internal static bool Touch(ClanSender sender)
        {
            // A sender without an account is ignored and never counts as coming online.
            if (sender == null || string.IsNullOrEmpty(sender.Account))
            {
                return false;
            }
            // This is checked before the overwrite, so it is true only for an account with no
            // session yet, not for an account that switches to a new peer.
            bool created = !byAccount.ContainsKey(sender.Account);
            if (byAccount.TryGetValue(sender.Account, out ClanSender old) && old.PeerUid != sender.PeerUid)
            {
                accountByPeer.Remove(old.PeerUid);
            }
            byAccount[sender.Account] = sender;
            accountByPeer[sender.PeerUid] = sender.Account;
            return created;
        }

        /// <summary>Drops a peer's session. Returns the account when that session was still ours.</summary>
        internal static string RemovePeer(long peerUid)
        {
            if (!accountByPeer.TryGetValue(peerUid, out string account))
            {
                return null;
            }
            accountByPeer.Remove(peerUid);
            // The reverse entry is always dropped, but the account stays online if a newer peer
            // has already replaced this one.
            if (byAccount.TryGetValue(account, out ClanSender sender) && sender.PeerUid == peerUid)
            {
                byAccount.Remove(account);
                return account;
            }
            return null;
        }

        /// <summary>
        /// A null account counts as offline instead of throwing.
        /// </summary>
        internal static bool IsOnline(string account) => account != null && byAccount.ContainsKey(account);

        internal static ClanSender Get(string account)
        {
            return account != null && byAccount.TryGetValue(account, out ClanSender s) ? s : null;
        }

        internal static string AccountOfPeer(long peerUid)
        {
            return accountByPeer.TryGetValue(peerUid, out string account) ? account : null;
        }

        /// <summary>
        /// Empties both maps together so they stay consistent.
        /// </summary>
        internal static void Clear()
        {
            byAccount.Clear();
            accountByPeer.Clear();
        }
    }
}
