/*
 * Tests the player-facing clans- commands by typing them into separate player processes connected
 * to one dedicated server. Each Run waits for a reply that matches a pattern, and Expect waits for
 * a later notice, such as the one another player gets when they are accepted or kicked. Commands
 * that name a clan, member or applicant look the name up in the player's own copy of the lists.
 * That copy is refreshed only by the server's periodic push, so Settle is called before such a
 * command whenever the lists have just changed. The tests cover help, the membership lifecycle,
 * coins in and out of the treasury, and the rules for founding a clan.
 */
using System.Threading;
using Xunit;

namespace Clans.Tests
{
    /// <summary>
    /// The clan console commands, typed into players of a dedicated server.
    /// </summary>
    public class ClanCommandTests
    {
        // The server pushes clan lists and rosters every half second; commands that name a clan,
        // member or applicant read the player's copy.
        private static void Settle() => Thread.Sleep(1200);

        [Fact]
        public void Help_lists_the_areas_and_their_commands()
        {
            using var session = new Session();
            GameProcess alice = session.Player("Alice", "Steam_101");

            // The leading [Console] anchor matches only the direct reply line, not notices that
            // mention the same words.
            alice.Run("clans-help", @"^\[Console\] Clans commands:");
            alice.Expect(@"^\[Console\]   \[admin\]");
            alice.Expect(@"^\[Console\]   \[clan\]");
            alice.Expect(@"clans-create - Format: \[name\] Founds a clan");
            // An unknown area is refused, and the reply lists all five areas in alphabetical
            // order.
            alice.Run("clans-help nosuch", @"^\[Console\] Unknown area 'nosuch'\. Areas: admin, clan, debug, meta, party$");
        }

        [Fact]
        public void Members_apply_join_move_rank_and_the_clan_is_disbanded()
        {
            using var session = new Session();
            // The Coins item gives Alice enough to pay the 1000-coin founding fee with some left
            // over.
            GameProcess alice = session.Player("Alice", "Steam_101", "Coins:1500");
            GameProcess bob = session.Player("Bob", "Steam_102");
            GameProcess carol = session.Player("Carol", "Steam_103");

            alice.Run("clans-create Wolves", @"^\[Console\] Founded Wolves\.");
            // Bob's list reads his copy, so the push that carries the new clan must arrive first.
            Settle();
            bob.Run("clans-list", @"^\[Console\] Wolves - level 1, 1 members, led by Alice, recruiting");
            bob.Run("clans-apply Nosuch", @"^\[Console\] No clan called 'Nosuch'\.");
            bob.Run("clans-apply Wolves", @"^\[Console\] Applied to Wolves\.");
            alice.Expect(@"Bob has applied to join the clan\.");
            bob.Run("clans-withdraw Wolves", @"^\[Console\] Withdrew from Wolves\.");
            Settle();
            // After the withdrawal has settled, Alice's copy no longer holds Bob's application, so
            // the decline finds nothing.
            alice.Run("clans-decline Bob", @"^\[Console\] No application from 'Bob'\.");

            carol.Run("clans-apply Wolves", @"^\[Console\] Applied to Wolves\.");
            bob.Run("clans-apply Wolves", @"^\[Console\] Applied to Wolves\.");
            Settle();
            alice.Run("clans-decline Carol", @"^\[Console\] Declined Carol\.");
            carol.Expect(@"Wolves declined your application\.");
            alice.Run("clans-accept Bob", @"^\[Console\] Accepted Bob\.");
            bob.Expect(@"Welcome! Wolves accepted your application\.");
            // A declined applicant may apply again.
            carol.Run("clans-apply Wolves", @"^\[Console\] Applied to Wolves\.");
            Settle();
            alice.Run("clans-accept Carol", @"^\[Console\] Accepted Carol\.");
            Settle();
            bob.Run("clans-state", @"^\[Console\] Clan      : Wolves \(level 1");
            // New members enter at the Whelp rank.
            bob.Expect(@"^\[Console\]   Whelp +Bob");

            alice.Run("clans-promote Bob", @"^\[Console\] Bob is now Known\.");
            bob.Expect(@"You were promoted to Known\.");
            Settle();
            alice.Run("clans-demote Bob", @"^\[Console\] Bob is now Whelp\.");
            bob.Expect(@"You were demoted to Whelp\.");
            alice.Run("clans-promote Nobody", @"^\[Console\] No member called 'Nobody'\.");
            // After the transfer Bob leads, so Bob cannot leave at 565 while Alice can leave at
            // 568.
            alice.Run("clans-transfer Bob", @"^\[Console\] Bob now leads the clan\.");
            carol.Expect(@"Bob now leads the clan\.");
            Settle();
            bob.Run("clans-leave", @"^\[Console\] Hand the leadership to another member before you leave\.");
            bob.Run("clans-kick Carol", @"^\[Console\] Kicked Carol\.");
            carol.Expect(@"You were kicked from Wolves\.");
            alice.Run("clans-leave", @"^\[Console\] You left your clan\.");
            // Disbanding needs the clan's name as confirmation. The misspelling is refused, while
            // the lowercase name at 570 is accepted, so the comparison ignores case.
            bob.Run("clans-disband Wolfs", @"^\[Console\] That is not the clan's name, so the clan was not disbanded\.");
            bob.Run("clans-disband wolves", @"^\[Console\] Your clan was disbanded\.");
            Settle();
            carol.Run("clans-list", @"^\[Console\] No clans yet\.");
        }

        [Fact]
        public void The_fee_and_donations_leave_the_inventory_and_takings_come_back()
        {
            using var session = new Session();
            GameProcess alice = session.Player("Alice", "Steam_101", "Coins:2000");
            GameProcess bob = session.Player("Bob", "Steam_102", "Coins:800");

            alice.Run("clans-create Wolves", @"^\[Console\] Founded Wolves\.");
            // 1000 of 2000 went on the fee.
            alice.Run("clans-donate 1001", @"^\[Console\] You need 1001 coins for that\.");
            // Treasury arithmetic: Alice has 1000 coins after the fee. Donating 600 leaves her 400
            // and the treasury 600. Withdrawing 100 brings the treasury to 500 and Alice to 500.
            // Donating 500 empties Alice and fills the treasury to 1000, which is why 590 is
            // refused and 595 reports 1000.
            alice.Run("clans-donate 600", @"^\[Console\] Donated 600 coins\.");
            alice.Run("clans-takecoins 5000", @"^\[Console\] The treasury holds only 600 coins\.");
            alice.Run("clans-takecoins 100", @"^\[Console\] 100 coins are on their way\.");
            // The withdrawn coins arrive as a separate notice, after the reply that they are on
            // the way.
            alice.Expect(@"The coins you withdrew from the clan treasury have arrived\.");
            alice.Run("clans-donate 500", @"^\[Console\] Donated 500 coins\.");
            alice.Run("clans-donate 1", @"^\[Console\] You need 1 coins for that\.");
            alice.Run("clans-status We hunt at dawn", @"^\[Console\] Status updated\.");
            Settle();
            alice.Run("clans-recruiting off", @"^\[Console\] Your clan is closed to applications\.");
            Settle();
            alice.Run("clans-state", @"^\[Console\] Clan      : Wolves \(level 1, 0 xp, treasury 1000\)");
            alice.Expect(@"^\[Console\] Status    : We hunt at dawn");
            // While recruiting is off, applications are refused.
            bob.Run("clans-apply Wolves", @"^\[Console\] Wolves is not taking new members\.");

            alice.Run("clans-recruiting on", @"^\[Console\] Your clan is recruiting\.");
            bob.Run("clans-apply Wolves", @"^\[Console\] Applied to Wolves\.");
            Settle();
            alice.Run("clans-accept Bob", @"^\[Console\] Accepted Bob\.");
            bob.Expect(@"Welcome! Wolves accepted your application\.");
            Settle();
            bob.Run("clans-donate 800", @"^\[Console\] Donated 800 coins\.");
            // As a Whelp, Bob may donate but may not take coins or set the status.
            bob.Run("clans-takecoins 100", @"^\[Console\] Your rank does not allow that\.");
            bob.Run("clans-status mine", @"^\[Console\] Your rank does not allow that\.");
            alice.Run("clans-disband Wolves", @"^\[Console\] Your clan was disbanded\.");
            bob.Expect(@"The clan Wolves has been disbanded\.");
        }

        [Fact]
        public void Founding_refuses_bad_or_taken_names_and_unpaid_fees_and_refunds_refusals()
        {
            using var session = new Session();
            GameProcess alice = session.Player("Alice", "Steam_101", "Coins:1000");
            GameProcess carol = session.Player("Carol", "Steam_103", "Coins:50");

            // The name held for Carol's unpaid fee is let go at once.
            carol.Run("clans-create Wolves", @"^\[Console\] You need 1000 coins for that\.");
            alice.Run("clans-create Wolves", @"^\[Console\] Founded Wolves\.");
            alice.Run("clans-create Bears", @"^\[Console\] You are already in a clan\.");
            // The check for a taken name ignores case, so wolves clashes with Wolves.
            carol.Run("clans-create wolves", @"^\[Console\] That clan name is already taken\.");
            carol.Run("clans-create Wo", @"^\[Console\] A clan name must be 3 to 24 characters long\.");
            carol.Run("clans-create Wol@ves", @"^\[Console\] A clan name may only use letters, digits, spaces, hyphens, underscores and apostrophes\.");

            // A refused donation gives the coins back, so they can be offered again.
            carol.Run("clans-donate 50", @"^\[Console\] You are not in a clan\.");
            carol.Run("clans-donate 50", @"^\[Console\] You are not in a clan\.");
            // Neither player's output may contain an untranslated $clans_ token or an unfilled {n}
            // placeholder.
            Assert.DoesNotMatch(@"\$clans_|\{\d\}", alice.Output + carol.Output);
        }
    }
}
