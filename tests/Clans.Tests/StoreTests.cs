/*
 * Checks that a world's clans outlast a server restart. A clan with an applicant and a donation is
 * built, the server quits first, and a restarted server and returning leader see the same level,
 * treasury, rank, applicant and listing. The world's clans file is then overwritten with
 * newer-schema and unreadable text. Each is reported, a save is refused, and the file stays as
 * written.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Clans.Tests
{
    public class StoreTests
    {
        [Fact]
        public void The_clans_are_the_same_after_the_server_restarts()
        {
            using var session = new Session();
            // Alice starts with 1500 coins, and the 200 donated below come from them.
            GameProcess alice = session.Player("Alice", "Steam_101", "Coins:1500");
            GameProcess bob = session.Player("Bob", "Steam_102");
            alice.Run("clans-create Wolves", "Founded Wolves");
            Thread.Sleep(1500); // the clan directory reaches Bob within a broadcast flush
            bob.Run("clans-apply Wolves", "Applied to Wolves");
            // A donation is saved some seconds later, or when the server quits first, as here.
            alice.Run("clans-donate 200", "Donated 200 coins");
            // The server quits before the players, so the donation is written as it quits.
            session.Server.Quit();
            bob.Quit();
            alice.Quit();

            GameProcess server = session.RestartServer();
            server.Expect("Loaded 1 clans of world TestWorld");
            // Bob only applied, so the clan still has one member, and he is listed below as an
            // applicant.
            server.Run("clans-admin list", @"1: Wolves - level 1 \(0 xp\), 1 members, treasury 200");
            alice = session.Player("Alice", "Steam_101");
            server.Expect(@"Alice \(Steam_101\) is online");
            alice.Run("clans-state", @"Clan +: Wolves \(level 1, 0 xp, treasury 200\)");
            alice.Expect(@"Rank +: Leader");
            alice.Expect(@"applicant +Bob");
            alice.Run("clans-list", @"Wolves - level 1, 1 members, led by Alice");
            alice.Quit();
            server.Quit();

            // A file from a newer Clans, and one that does not read, are reported and left as they are.
            string file = Directory.GetFiles(Path.Combine(server.Data, "BepInEx", "config", "Clans", "worlds")).Single();
            foreach ((string text, string report) in new[]
            {
                ("SchemaVersion: 99\nAlliances: [ 1 ]\n", "was written by a newer Clans"),
                ("Clans: [ not a clan", "Could not read the clans of this world"),
            })
            {
                File.WriteAllText(file, text);
                server = session.RestartServer();
                server.Expect(report);
                server.Run("clans-admin save", "Clans data is not loaded on this server");
                server.Quit();
                // The refused save leaves the file's text exactly as written.
                Assert.Equal(text, File.ReadAllText(file));
            }
        }
    }
}
