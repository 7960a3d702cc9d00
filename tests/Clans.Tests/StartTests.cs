/*
 * Starts a server and two player processes in one session and checks the server log as each comes
 * online, pings, and as one leaves. The expected text is a regular expression, so the parentheses
 * around account ids are escaped.
 */
using Xunit;

namespace Clans.Tests
{
    public class StartTests
    {
        [Fact]
        public void Players_join_ping_and_leave()
        {
            using var session = new Session();
            GameProcess alice = session.Player("Alice", "Steam_101");
            session.Server.Expect(@"Alice \(Steam_101\) is online");
            GameProcess bob = session.Player("Bob", "Steam_102");
            session.Server.Expect(@"Bob \(Steam_102\) is online");

            alice.Run("clans-ping", @"Clans round trip: \d+ ms");
            alice.Run("clans-net", @"Hello");

            bob.Quit();
            session.Server.Expect(@"Bob \(Steam_102\) went offline");
        }
    }
}
