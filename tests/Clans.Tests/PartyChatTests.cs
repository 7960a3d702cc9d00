/*
 * Each test starts a dedicated server and several player processes, types console lines into the
 * players and checks the answer on the typer's screen and the notices on the others. The session
 * is disposed at the end of each test, which ends its processes with the players first. Join waits
 * until the server logs a player online before the next one starts. Settle pauses after steps
 * whose results other players only learn from the server's next push. Between them, the tests
 * cover party invites, kicks and leadership, raids with squads and their chat, clan and global
 * chat, and invites posted in chat.
 */
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Clans.Tests
{
    public class PartyChatTests
    {
        // The server pushes party state every 0.25 s and the roster every 0.5 s; commands that name
        // a player read them on the player's side, so they wait for the next push.
        private static void Settle() => Thread.Sleep(800);

        /// <summary>
        /// Waits for the server's online line, so the player exists there before anything names
        /// them.
        /// </summary>
        private static GameProcess Join(Session session, string name, string id)
        {
            GameProcess game = session.Player(name, id);
            session.Server.Expect(name + @" \(" + id + @"\) is online");
            return game;
        }

        [Fact]
        public void Party_invite_decline_accept_kick_lead_and_leave()
        {
            using var session = new Session();
            GameProcess alice = Join(session, "Alice", "Steam_101");
            GameProcess bob = Join(session, "Bob", "Steam_102");
            GameProcess carol = Join(session, "Carol", "Steam_103");
            Settle();

            // Before any party exists: the status shows no party, and an unknown name is refused.
            alice.Run("clans-party", "You are not in a party");
            alice.Run("clans-party-invite Nobody", "No online player called 'Nobody'");
            alice.Run("clans-party-invite Bob", "Invitation sent");
            bob.Run("clans-party", "Invitation: party from Alice");
            bob.Run("clans-party-decline", "Declined");
            // The decline reaches the inviter, and a second decline finds no invitation left.
            alice.Expect("Bob declined your invite");
            bob.Run("clans-party-decline", "No invitation is waiting");

            alice.Run("clans-party-invite Bob", "Invitation sent");
            bob.Run("clans-party-accept", "Accepted Alice's invitation");
            alice.Expect("Bob joined the party");
            alice.Run("clans-party-invite Carol", "Invitation sent");
            carol.Run("clans-party-accept", "Accepted Alice's invitation");
            bob.Expect("Carol joined the party");
            Settle();

            // Only the leader kicks or hands over the party.
            bob.Run("clans-party-kick Carol", "Only the party leader can do that");
            // A leader naming someone outside the party is refused before the real kick.
            alice.Run("clans-party-kick Zed", "No party member called 'Zed'");
            alice.Run("clans-party-kick Carol", "Removed Carol");
            carol.Expect("You were removed from the party");
            bob.Expect("Carol was removed from the party");

            // After the handover Alice no longer leads, so her second try is refused; once she
            // leaves, she has no party.
            alice.Run("clans-party-lead Bob", "Bob now leads the party");
            bob.Expect("Bob now leads the party");
            alice.Run("clans-party-lead Bob", "Only the party leader can do that");
            alice.Run("clans-party-leave", "You left the party");
            bob.Expect("Alice left the party");
            alice.Run("clans-party-leave", "You are not in a party");
            Settle();
            // The anchored pattern must match the status line that shows Bob as the leader.
            bob.Run("clans-party", @"^\[Console\]   Bob leader$");
        }

        [Fact]
        public void Raid_invite_move_and_leave_with_party_and_raid_chat()
        {
            using var session = new Session();
            GameProcess alice = Join(session, "Alice", "Steam_101");
            GameProcess bob = Join(session, "Bob", "Steam_102");
            GameProcess carol = Join(session, "Carol", "Steam_103");
            GameProcess dave = Join(session, "Dave", "Steam_104");
            Settle();
            alice.Run("clans-party-invite Bob", "Invitation sent");
            bob.Run("clans-party-accept", "Accepted");
            carol.Run("clans-party-invite Dave", "Invitation sent");
            dave.Run("clans-party-accept", "Accepted");
            Settle();

            // Raid invites go only from one party leader to another: Bob leads no party, and Dave
            // is a member of Carol's party.
            bob.Run("clans-raid-invite Carol", "Only the party leader can do that");
            alice.Run("clans-raid-invite Dave", "That player does not lead a party here");
            alice.Run("clans-raid-invite Carol", "Raid invitation sent");
            // The raid invitation is accepted with the same command as a party invitation.
            carol.Run("clans-party-accept", "Accepted Alice's invitation");
            foreach (GameProcess game in new[] { alice, bob, dave }) game.Expect("Carol's party joined the raid");
            Settle();

            // A party line reaches the own squad only; a raid line all four. A bare /r switches.
            alice.Run("/p squad one", @"\[Party\] Alice: squad one");
            bob.Expect(@"\[Party\] Alice: squad one");
            // The bare /r switches Dave's channel, so the next line starting with chat goes to the
            // raid, and its text after that word is sent.
            dave.Type("/r");
            dave.Type("chat to the raid");
            foreach (GameProcess game in new[] { alice, bob, carol, dave }) game.Expect(@"\[Raid\] Dave: to the raid");
            // Alice's party line reached neither Carol nor Dave, the other squad.
            Assert.DoesNotContain("squad one", carol.Output + dave.Output);

            Settle();
            carol.Run("clans-raid-move Bob 2", "Only the raid leader can do that");
            // Without a squad number the command answers with its usage.
            alice.Run("clans-raid-move Bob", "Format: clans-raid-move");
            alice.Run("clans-raid-move Bob 2", "Moved Bob to squad 2");
            Settle();
            // After the move Bob's party line reaches Dave in squad 2, and not Alice.
            bob.Run("/p moved", @"\[Party\] Bob: moved");
            dave.Expect(@"\[Party\] Bob: moved");
            bob.Run("/g sync", @"\[Global\] Bob: sync");
            alice.Expect(@"\[Global\] Bob: sync");
            Assert.DoesNotContain("Bob: moved", alice.Output);

            // Only a party leader takes the party out of the raid, so Dave is refused.
            dave.Run("clans-raid-leave", "Only the party leader can do that");
            alice.Run("clans-raid-leave", "Your party left the raid");
            carol.Expect("Alice's party left the raid");
            alice.Run("clans-raid-leave", "You are not in a raid");
            // Once out of the raid, both the command and a /r line are refused.
            alice.Run("/r anyone", "You are not in a raid");
        }

        [Fact]
        public void Clan_and_global_chat_and_chat_invites()
        {
            using var session = new Session();
            GameProcess alice = Join(session, "Alice", "Steam_101");
            GameProcess bob = Join(session, "Bob", "Steam_102");
            GameProcess carol = Join(session, "Carol", "Steam_103");
            Settle();
            // Each clan step waits for the next push, so the clan and the application are known to
            // the other players.
            alice.Run("clans-create Wolves", "Founded Wolves");
            Settle();
            bob.Run("clans-apply Wolves", "Applied to Wolves");
            alice.Expect("Bob has applied to join the clan");
            Settle();
            alice.Run("clans-accept Bob", "Accepted Bob");
            bob.Expect("Wolves accepted your application");
            Settle();

            // Clan lines stay in the clan; a bare /c switches there, /g reaches everyone.
            bob.Run("/c clan secret", @"\[Clan\] Bob: clan secret");
            // As with /r, a bare /c switches the channel and the next line starting with chat goes
            // to the clan.
            alice.Type("/c");
            alice.Type("chat said in clan");
            bob.Expect(@"\[Clan\] Alice: said in clan");
            bob.Run("/g hello all", @"\[Global\] Bob: hello all");
            carol.Expect(@"\[Global\] Bob: hello all");
            // Carol is in no clan and saw neither of the clan lines.
            Assert.DoesNotContain("clan secret", carol.Output);
            Assert.DoesNotContain("said in clan", carol.Output);
            carol.Run("/c psst", "You are not in a clan");

            // Invites posted in chat: the hint's number joins the clan or the party.
            alice.Type("/cinvite");
            // The number is read from the hint that Alice's /cinvite puts on Carol's screen, and
            // it is typed back to join.
            string clanId = Regex.Match(carol.Expect(@"\[Join Wolves\] \(type /joininvite \d+"), @"joininvite (\d+)").Groups[1].Value;
            carol.Run("/joininvite " + clanId, "You joined Wolves");
            alice.Expect("Carol joined the clan through an invite");
            // Carol joined at a rank that may not post invites.
            carol.Run("/cinvite", "Your rank does not allow that");

            alice.Type("/pinvite");
            string partyId = Regex.Match(bob.Expect(@"\[Join Alice's party\] \(type /joininvite \d+"), @"joininvite (\d+)").Groups[1].Value;
            bob.Run("/joininvite " + partyId, "You joined through the invite");
            alice.Expect("Bob joined the party");
            // The party invite is refused to its own poster, to someone already in a party, and
            // for a number that matches no invite.
            alice.Run("/joininvite " + partyId, "That is your own invite");
            bob.Run("/joininvite " + partyId, "You are already in a party");
            bob.Run("/joininvite 999", "That invite is no longer valid");
            bob.Run("/pinvite", "Only the party leader can do that");
        }
    }
}
