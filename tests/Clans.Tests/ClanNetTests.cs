/*
 * Tests the mod's message layer inside the test game. A server handler is registered for a spare
 * op, and two bodies are sent through it. The frames reach the handler once the loopback is
 * pumped, and the byte counter and the size cap are then checked.
 */
using System.Collections.Generic;
using Clans.Net;
using Xunit;

namespace Clans.Tests
{
    public class ClanNetTests
    {
        // An op no handler of the mod uses.
        private const Op TestOp = (Op)65001;

        [Fact]
        public void Bodies_reach_the_server_handler_raw_and_compressed()
        {
            TestGame.Start();
            var received = new List<(uint, string)>();
            ClanNet.RegisterServer(TestOp, request => received.Add((request.ReqId, request.Body.ReadString())));
            string small = "hello", large = new string('x', 40000);

            Assert.True(ClanNet.SendToServer(TestOp, 7, pkg => pkg.Write(small)));
            Assert.True(ClanNet.SendToServer(TestOp, 8, pkg => pkg.Write(large)));
            // Sends only hand frames over, and nothing reaches the handler until the loopback is
            // pumped, so the assertions must come after this call.
            ClanNet.PumpLoopback();

            Assert.Equal(new[] { (7u, small), (8u, large) }, received);
            // The large body went compressed: both frames together are far smaller than it.
            Assert.True(ClanNet.BytesSent[TestOp] < 5000);
        }

        [Fact]
        public void A_frame_over_the_cap_after_compression_is_not_sent()
        {
            TestGame.Start();
            // The random bytes barely compress, so the frame stays over MaxMessageBytes even after
            // compression; seed 1 makes the run repeatable.
            var noise = new byte[ClanNet.MaxMessageBytes + 1000];
            new System.Random(1).NextBytes(noise);

            Assert.False(ClanNet.SendToServer(TestOp, 9, pkg => pkg.Write(noise)));
        }
    }
}
