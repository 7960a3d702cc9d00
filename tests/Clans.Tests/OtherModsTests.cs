using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Clans.Client;
using Clans.Compat;
using Clans.Server;
using Clans.Server.Model;
using Clans.Settings;
using UnityEngine;
using Xunit;

namespace Clans.Tests
{
    public class OtherModsTests
    {
        [Fact]
        public void A_members_bounty_reaches_the_clanmates_game_and_the_list_and_its_targets_death_credits_it()
        {
            using var mate = new Clanmate("");
            // Tester shares and announces bounties (the large map's switch, the .cfg).
            ClansConfig.ShareBounties.Value = ClansConfig.AnnounceBounties.Value = true;
            try
            {
                string id = EpicLoot.API.TakeBounty("Troll");
                Mods.Pumped(() => mate.Bob.Expect(@"Shared a bounty: \["));
                Assert.Matches(@"\] Tester: .* \(\w+\) at .*, target alive, 0 adds left - " + id, AdminTests.Typed("clans-admin bounties"));

                Character target = Character.GetAllCharacters().Single(c => Utils.GetPrefabName(c.gameObject) == "Troll" && !c.IsDead());
                target.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1e9f } });
                TestGame.Frames(1);
                Assert.Matches(@"\] Tester: .*, complete - " + id, AdminTests.Typed("clans-admin bounties"));
                LogEntry done = ClanStore.State.Clans[ClanClient.Me.ClanId].Log.Last();
                Assert.Equal(("$clans_log_bounty_done", TestGame.Character), (done.Token, done.Args[0]));
            }
            finally
            {
                ClansConfig.ShareBounties.Value = ClansConfig.AnnounceBounties.Value = false;
            }
        }

        [Fact]
        public void A_partys_magic_reward_item_goes_through_a_loot_roll_and_the_clan_log_names_its_winner()
        {
            using var mate = new Clanmate("ItemFavoriteFramework");
            TestGame.RunUntil(() => AdminTests.Typed("clans-party-invite Bob").Contains("Invitation sent"));
            mate.Settled("clans-party-accept", "Accepted Tester's invitation");

            // A World Boss fight of the two is won: each has a magic item to roll for.
            ClanRecord clan = ClanStore.State.Clans[ClanClient.Me.ClanId];
            long id = ClanStore.State.NextActivityId++;
            clan.Activities.Add(new ActivityInstance
            {
                Id = id, Type = ActivityType.WorldBoss, BossId = "eikthyr", State = ActivityState.Running,
                Participants = clan.Members.Keys.ToList(),
            });
            AdminTests.Typed($"clans-admin activity win {id}");
            Mods.Pumped(() => mate.Bob.Expect(@"Bob rolls \d+ for \$item_"));
            TestGame.RunUntil(() => clan.Log.Count(e => e.Token == "$clans_log_loot_won") == 2);
            foreach (LogEntry won in clan.Log.Where(e => e.Token == "$clans_log_loot_won"))
            {
                Assert.Contains(won.Args[0], new[] { TestGame.Character, "Bob" });
                Assert.StartsWith("$item_", won.Args[1]);
            }
        }
    }

    /// <summary>
    /// Installs the other plug-ins in this process's game the way the host does: Epic Loot's file into the game's
    /// BepInEx/plugins, the stand-ins named as with the host's --mods. Uninstall takes them out again, since this game
    /// cannot restart without them.
    /// </summary>
    internal static class Mods
    {
        private static readonly string[] Guids =
            { ModPresence.StarLevelSystemGuid, ModPresence.EpicLootGuid, ModPresence.ValheimFortressGuid, "BralaDex.ItemFavoriteFramework" };

        private static string EpicLootFile => Path.Combine(TestGame.Data, "BepInEx", "plugins", "EpicLoot.dll");

        internal static void Install(string mods)
        {
            TestGame.Start();
            Directory.CreateDirectory(Path.GetDirectoryName(EpicLootFile));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "EpicLoot.dll"), EpicLootFile, true);
            Chainloader.StandInLoad(mods);
            ModPresence.Init();
        }

        internal static void Uninstall()
        {
            File.Delete(EpicLootFile);
            foreach (string guid in Guids)
            {
                if (Chainloader.PluginInfos.Remove(guid, out PluginInfo info)) UnityEngine.Object.Destroy(info.Instance.gameObject);
            }
            ModPresence.Init();
        }

        // Runs this game's frames on another thread while this one waits on a player's process.
        internal static T Pumped<T>(Func<T> wait)
        {
            bool done = false;
            var frames = new Thread(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    TestGame.Frames(1);
                    Thread.Sleep(20);
                }
            });
            frames.Start();
            try
            {
                return wait();
            }
            finally
            {
                Volatile.Write(ref done, true);
                frames.Join();
            }
        }
    }

    /// <summary>
    /// Bob, a player in his own process, joins this process's game (a listen server) and Tester's clan. The plug-ins
    /// named are installed in both games, and Epic Loot in this one.
    /// </summary>
    internal sealed class Clanmate : IDisposable
    {
        internal GameProcess Bob { get; }

        internal Clanmate(string mods)
        {
            Mods.Install(mods);
            TestGame.JoinClan();
            var listener = (TcpListener)typeof(ZNet).GetField("m_listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ZNet.instance);
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string data = Path.Combine(Path.GetTempPath(), "clans-bob-" + Guid.NewGuid().ToString("N"));
            Bob = Mods.Pumped(() => new GameProcess("client", port, data, "--name", "Bob", "--id", "Steam_2", "--mods", mods));
            string clan = ClanStore.State.Clans[ClanClient.Me.ClanId].Name;
            Settled("clans-apply " + clan, "Applied to " + clan);
            TestGame.RunUntil(() => AdminTests.Typed("clans-accept Bob").Contains("Accepted Bob"));
            Mods.Pumped(() => Bob.Expect("You joined|Welcome"));
        }

        // Bob types the line once what he acts on has reached him with the server's next push (every 0.5 s).
        internal void Settled(string line, string answer) => Mods.Pumped(() =>
        {
            Thread.Sleep(1000);
            return Bob.Run(line, answer);
        });

        public void Dispose()
        {
            AdminTests.Typed("clans-kick Bob");
            Bob.Dispose();
            Mods.Uninstall();
        }
    }
}
