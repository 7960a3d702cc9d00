using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Clans.Core;
using Clans.Server.Model;
using Xunit;

namespace Clans.Tests
{
    public class StoreTests
    {
        [Fact]
        public void The_clans_are_the_same_after_the_server_restarts()
        {
            using var session = new Session();
            GameProcess alice = session.Player("Alice", "Steam_101", "Coins:1500");
            GameProcess bob = session.Player("Bob", "Steam_102");
            alice.Run("clans-create Wolves", "Founded Wolves");
            alice.Run("clans-donate 200", "Donated 200 coins");
            Thread.Sleep(1500); // the clan directory reaches Bob within a broadcast flush
            bob.Run("clans-apply Wolves", "Applied to Wolves");
            session.Server.Run("clans-admin save", "Clans data saved");
            bob.Quit();
            alice.Quit();
            session.Server.Quit();

            GameProcess server = session.RestartServer();
            server.Expect("Loaded 1 clans of world TestWorld");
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
                Assert.Equal(text, File.ReadAllText(file));
            }
        }

        [Fact]
        public void Every_record_of_the_world_state_reads_back_as_written()
        {
            var state = new ClansWorldState
            {
                SchemaVersion = 1, WorldUid = -42, WorldName = "Midgard", NextClanId = 3, NextWarId = 4,
                NextActivityId = 5, NextDeliveryId = 6, DebugWeekOffsetSeconds = 604800,
                Accounts =
                {
                    ["Steam_1"] = new AccountRecord
                    {
                        Account = "Steam_1", LastCharacterName = "null", ClanId = 2, PendingApplications = { 7 }, LastSeenUtc = 9,
                        Bounties = { new SharedBountyRecord { Id = "b1", MonsterId = "Troll", Name = "~", Biome = "BlackForest", X = 0.1f, Y = -2.5f, Z = 1234.567f, Radius = 30, Slain = true, SharedUtc = 11, Adds = { new BountyAddRecord { MonsterId = "Greydwarf", Count = 3 } } } },
                    },
                },
                Wars =
                {
                    new WarRecord { Id = 1, ClanA = 2, ClanB = 3, State = WarState.Active, ProposedBy = "Steam_1", ProposedUtc = 1, StartedUtc = 2, EndsUtc = 3, KillTarget = 10, KillsA = 4, KillsB = 5, PeaceOfferedBy = 3 },
                },
                WarHistory = { new WarRecord { Id = 2, State = WarState.Ended, EndedUtc = 8, EndReason = WarEndReason.KillTarget, Winner = 2 } },
                Mailbox =
                {
                    ["Steam_1"] = new List<Delivery>
                    {
                        new Delivery { Id = 1, Coins = 50, Reason = "$clans_mail_reward", CreatedUtc = 12, Inventories = { "AAEC" }, Items = { new DeliveryItem { Prefab = "SwordIron", Stack = 1, Quality = 3, Magic = true, Rarity = 2 } } },
                    },
                },
            };
            state.Clans[2] = new ClanRecord
            {
                Id = 2, Name = "Wolves", Description = "Two lines:\nfirst # second", Status = " yes ", Recruiting = true,
                CreatedUtc = 13, Xp = 1500, Level = 2, Treasury = 700, NextRankId = 3, WarsWon = 1, ActivitiesCompleted = 2,
                Ranks =
                {
                    new RankDef { Id = 1, Name = "$clans_rank_leader", Permissions = ClanPermission.Kick | ClanPermission.ClanFeasts, Fixed = true },
                    new RankDef { Id = 2, Name = "Pup", Permissions = ClanPermission.None },
                },
                Members = { ["Steam_1"] = new MemberRecord { Account = "Steam_1", LastCharacterName = "Tester", RankId = 1, JoinedUtc = 14, LastSeenUtc = 15 } },
                Emblem = new EmblemData { BackId = "bg_shield", BackColor = "#4A3220", FrontId = "rune_algiz", FrontColor = "#E8C547" },
                LevelContributions = { ["Wood"] = 120 },
                Applications = { new ApplicationRecord { Account = "Steam_2", CharacterName = "Bob", Message = "null", CreatedUtc = 16 } },
                Log = { new LogEntry { Utc = 17, Token = "$clans_log_donated", Args = { "Tester", "200" } } },
                Storage = new ClanStorageRecord { SharedTabs = { "", "AAECAw==" }, PersonalTabs = { ["Steam_1"] = "BAUG" }, PersonalUnlocked = true },
                Lockouts = { ["Race"] = 18 },
                Activities =
                {
                    new ActivityInstance
                    {
                        Id = 5, Type = ActivityType.Race, Difficulty = 2, State = ActivityState.BossPhase, StartedBy = "Steam_1", StartedUtc = 19,
                        BeganUtc = 20, DeadlineUtc = 21, EndedUtc = 22, TotemUser = 23, TotemZdoId = 4000000000, TotemX = 1.5f, TotemY = 2.25f,
                        TotemZ = -3.125f, TotemPending = true, ParticipantCountAtBegin = 2, BossId = "Eikthyr", Participants = { "Steam_1" },
                        Phase = 2, ChestSerials = { 1, 2 }, Delivered = { 2 }, ChestsSpawned = true, ChestsTotal = 2, FortressHandle = "h1",
                        DestUser = 24, DestZdoId = 25, DestX = 0.3f, DestY = 0.6f, DestZ = 0.9f, DestPending = true,
                        Targets = { new HuntTarget { Prefab = "Boar", Required = 5, Count = 3, IsBoss = true } },
                    },
                },
            };

            string yaml = ModelYaml.Write(state);
            ClansWorldState read = ModelYaml.Read(yaml);

            Assert.Equal(yaml, ModelYaml.Write(read));
            Assert.Equal("null", read.Clans[2].Applications[0].Message);
            Assert.Equal(ClanPermission.Kick | ClanPermission.ClanFeasts, read.Clans[2].Ranks[0].Permissions);
            Assert.Equal(1234.567f, read.Accounts["Steam_1"].Bounties[0].Z);
        }
    }
}
