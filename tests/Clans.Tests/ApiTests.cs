using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using Clans.Client;
using Clans.Net;
using Clans.Server;
using Xunit;

namespace Clans.Tests
{
    public class ApiTests
    {
        // The API example on a dedicated server and two players, each loading it from its BepInEx/plugins.
        [Fact]
        public void The_example_prints_the_same_clan_on_server_and_players_and_each_server_event()
        {
            using var session = new Session();
            // The server's folder exists only once it has started: it starts again with the example in it.
            session.Server.Quit();
            GameProcess server = WithExample(session, "server", session.RestartServer);
            GameProcess alice = WithExample(session, "Alice", () => session.Player("Alice", "Steam_101", "Coins:1500"));
            GameProcess bob = WithExample(session, "Bob", () => session.Player("Bob", "Steam_102"));
            server.Expect(@"Steam_10[12]\) is online");
            server.Expect(@"Steam_10[12]\) is online");

            alice.Run("clans-create Wolves", "Founded Wolves");
            Assert.Equal("Wolves", Event(server, "clanFounded", "Steam_101").GetProperty("name").GetString());
            Event(server, "memberJoined", "Steam_101");
            // Each player acts once its example has printed what it acts on.
            bob.Expect(@"^  clan \{""id"":\d+,""name"":""Wolves""");
            bob.Run("clans-apply Wolves", "Applied to Wolves");
            alice.Expect("Bob has applied");
            // The application itself comes with the clan detail at the server's next flush (every 0.5 s).
            Thread.Sleep(1000);
            alice.Run("clans-accept Bob", "Accepted Bob");
            Assert.Equal(4, Event(server, "memberJoined", "Steam_102").GetProperty("rankIndex").GetInt32());
            alice.Expect(@"^  members .*""id"":""Steam_102""");
            alice.Run("clans-promote Bob", "Bob is now Known");
            Assert.Equal("Known", Event(server, "rankChanged", "Steam_102").GetProperty("rank").GetString());
            alice.Run("clans-donate 100", "Donated 100 coins");
            Assert.Equal(100, Event(server, "treasuryChanged", null).GetProperty("change").GetInt64());

            // The first picture with the treasury: the same clan, members and treasury everywhere.
            string picture = Picture(server);
            Assert.Contains("\"treasury\":100,", picture);
            Assert.Contains("\"rank\":\"Known\"", picture);
            Assert.Equal(picture, Picture(alice));
            Assert.Equal(picture, Picture(bob));

            alice.Run("clans-party-invite Bob", "Invitation sent");
            bob.Run("clans-party-accept", "Accepted Alice's invitation");
            long party = Event(server, "partyJoined", "Steam_101").GetProperty("party").GetInt64();
            Assert.Equal(party, Event(server, "partyJoined", "Steam_102").GetProperty("party").GetInt64());
        }

        private static GameProcess WithExample(Session session, string folder, Func<GameProcess> start)
        {
            string plugins = Path.Combine(session.Root, folder, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ClansApiExample.dll"), Path.Combine(plugins, "ClansApiExample.dll"));
            return start();
        }

        // The next event of that kind the example printed, parsed as JSON.
        private static JsonElement Event(GameProcess server, string name, string account)
        {
            string line = server.Expect($"Server event: {{\"event\":\"{name}\"" + (account == null ? "" : $".*\"account\":\"{account}\""));
            JsonElement json = JsonDocument.Parse(line.Substring(line.IndexOf('{'))).RootElement;
            Assert.Equal(name, json.GetProperty("event").GetString());
            return json;
        }

        // The clan, members and treasury lines of the example's first report with 100 coins in the treasury.
        private static string Picture(GameProcess game)
        {
            game.Expect(@"^  treasury 100$");
            string[] lines = game.Output.Split('\n');
            int treasury = Array.IndexOf(lines, "  treasury 100");
            Assert.StartsWith("  clan {", lines[treasury - 2]);
            Assert.StartsWith("  members [", lines[treasury - 1]);
            return string.Join("\n", lines, treasury - 2, 3);
        }

        [Fact]
        public void Storage_items_from_a_plugin_are_parsed_then_stored_by_the_storage_rules_on_the_server()
        {
            TestGame.Start();
            Console.instance.StandInType("clans-admin fakeclan Api_Store 1");
            TestGame.Frames(5);
            long clan = API.FindClanByName("Api Store");
            string[] bad = { "{\"Wood\": 2", "null", "{\"\": 1}", "{\"Wood\": 0}" };
            foreach (string items in bad)
            {
                Assert.False(API.TakeStorageItems(clan, items, "test", out string error), items);
                Assert.Equal("badItems", error);
                Assert.False(API.AddStorageItems(clan, items, "test", out error), items);
                Assert.Equal("badItems", error);
            }
            // A well-formed list gets past the parse to the storage itself: the game's items are stored
            // once the clan has a shared tab; one that no game defines refuses the whole list.
            Assert.False(API.TakeStorageItems(clan, "{\"Wood\": 2}", "test", out string refused));
            Assert.Equal("notEnough", refused);
            Assert.False(API.AddStorageItems(clan, "{\"Wood\": 5}", "test", out refused));
            Assert.Equal("noRoom", refused);
            ClanRules.ClanByName("Api Store").Storage.SharedTabs.Add("");
            Assert.True(API.AddStorageItems(clan, "{\"Wood\": 5}", "test", out refused), refused);
            Assert.False(API.AddStorageItems(clan, "{\"Wood\": 5, \"MadeUpThing\": 1}", "test", out refused));
            Assert.Equal("unknownItem", refused);
            Assert.True(API.TakeStorageItems(clan, "{\"Wood\": 5}", "test", out refused), refused);
            Assert.False(API.TakeStorageItems(clan, "{\"Wood\": 1}", "test", out refused));
        }

        // A clanmate who is offline is on no roster, but the player's clan detail lists them, as the server does.
        [Fact]
        public void A_players_receiver_knows_the_clan_of_an_offline_clanmate()
        {
            TestGame.Start();
            if (!ClanClient.InClan)
            {
                Console.instance.StandInType("clans-create ApiMates");
                TestGame.Frames(40);
            }
            var clan = ClanStore.State.Clans[ClanClient.Me.ClanId];
            ClanService.AddMember(clan, "fake:api:mate", "Offline Mate", ClanRules.EntryRank(clan).Id);
            Broadcaster.Flush();
            ClanNet.PumpLoopback();
            try
            {
                var player = new ClientReceiver();
                Assert.Equal(clan.Id, API.GetClanIdOf("fake:api:mate"));
                Assert.Equal(clan.Id, player.GetClanIdOf("fake:api:mate"));
                Assert.True(player.AreClanmates(API.GetLocalAccountId(), "fake:api:mate"));
                Assert.Equal(API.GetMembersJson(clan.Id), player.GetMembersJson(clan.Id));
            }
            finally
            {
                Console.instance.StandInType("clans-kick Offline Mate");
                TestGame.Frames(40);
            }
        }
    }
}
