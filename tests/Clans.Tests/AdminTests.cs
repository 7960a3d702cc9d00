/*
 * Tests the clans-admin console command in two ways. The first test uses separate server and
 * player processes: each Run types a line and waits for output that matches a pattern, so the
 * subcommands and their refusal messages are checked in order against live clan state. The second
 * test runs the game inside the test process. It builds clan state directly in ClanStore, drives
 * the admin commands through Typed, and then asserts on the records themselves.
 */
using System;
using System.IO;
using System.Linq;
using Clans.Core;
using Clans.Server;
using Clans.Server.Model;
using Xunit;

namespace Clans.Tests
{
    public class AdminTests
    {
        [Fact]
        public void Admin_subcommands_run_from_the_server_console_and_an_admin_player()
        {
            // Bob's admin commands below succeed and Alice's is refused, so the account given to
            // Session is the one the server accepts as admin.
            using var session = new Session("Steam_102");
            GameProcess server = session.Server;
            GameProcess alice = session.Player("Alice", "Steam_101");
            // Waiting for each online line keeps the commands from running before the server has
            // registered the player.
            server.Expect(@"Alice \(Steam_101\) is online");
            GameProcess bob = session.Player("Bob", "Steam_102");
            server.Expect(@"Bob \(Steam_102\) is online");
            alice.Run("clans-create Wolves", "Founded Wolves");

            alice.Run("clans-admin list", "Only server admins can run clans-admin from a client");
            // An empty subcommand is echoed as '' ahead of the list of valid ones.
            server.Run("clans-admin", "Unknown subcommand ''. Use one of: save, list, fakeclan");
            server.Run("clans-admin fakeclan Bears 4", "Made Bears with 4 fake members");
            bob.Run("clans-admin fakeclan Bears", "'Bears' cannot be used: That clan name is already taken");
            server.Run("clans-admin fakeapply Bears 2", "Added 2 fake applications to Bears");
            bob.Run("clans-admin fakeapply Bears 2", "Added 2 fake applications to Bears");
            // A clan at level 1 with 500 xp is 500 short of level 2, so level 2 starts at 1000 xp.
            // The list at 282 shows those 1000 xp after the +1 level change at 276.
            server.Run("clans-admin xp Wolves 500", @"Wolves now has 500 xp \(level 1, 500 short of level 2\)");
            bob.Run("clans-admin xp Wolves", "Give the experience to add as a whole number above 0");
            bob.Run("clans-admin gold Wolves 300", "Wolves's treasury is now 300");
            server.Run("clans-admin level Wolves +1", "Wolves is now level 2");
            alice.Expect("Your clan reached level 2!");
            // Setting the level a clan already has is refused, and the message states the 1 to 10
            // range.
            bob.Run("clans-admin level Wolves 2", @"Wolves is already level 2 \(levels go from 1 to 10\)");
            server.Run("clans-admin level Wolves x", "Use [+]n or -n to move the level, or a number to set it");
            bob.Run("clans-admin war Wolves Bears start", "Wolves and Bears are now at war");
            // Alice, Bob, the 4 Bears and 4 applicants.
            bob.Run("clans-admin list", @"1: Wolves - level 2 \(1000 xp\), 1 members, treasury 300, 0 tabs");
            bob.Expect(@"2: Bears - level 1 \(0 xp\), 4 members, treasury 0, 0 tabs");
            // Only the two real players count as online, and the single war is the one started at
            // 280.
            bob.Expect("10 accounts, 2 online, 1 wars, 0 undelivered");
            server.Run("clans-admin war Wolves Bears end", "Ended the war between Wolves and Bears");
            bob.Run("clans-admin war Wolves Bears end", "They are not at war");
            server.Run("clans-admin war Wolves Nobody", "No clan called 'Nobody'");
            bob.Run("clans-admin week +1", "Week clock shifted by 1 weeks");
            server.Run("clans-admin week soon", "Use [+]n, -n or reset");
            // Reset puts the shift back to 0, so the clock is left as it was found.
            server.Run("clans-admin week reset", "Week clock shifted by 0 weeks");
            bob.Run("clans-admin activity list", "No activities are running");
            server.Run("clans-admin activity win 99", "No running activity 99. See 'activity list'");
            // With only a clan named, reset reports that nothing was locked because Wolves ran no
            // activity.
            bob.Run("clans-admin activity reset Wolves", "Wolves had not done any activity this week, so nothing was locked");
            server.Run("clans-admin activity reset Wolves Foo", "No activity type 'Foo'. Use one of: TrophyHunt, Race, WorldBoss");
            bob.Run("clans-admin activity again", "Use list, win id, fail id or reset clan");
            server.Run("clans-admin bounties", "No bounties are shared");
            bob.Run("clans-admin disband Bears", "Disbanded Bears");
            bob.Run("clans-admin save", "Clans data saved");
            server.Run("clans-admin sleep", "Unknown subcommand 'sleep'");
        }

        [Fact]
        public void Admin_ends_activities_and_the_week_skip_rolls_the_lockouts_over()
        {
            // The game runs in this process, so ClanStore and ClanRules can be read and changed
            // directly.
            TestGame.Start();
            Typed("clans-admin fakeclan Owls 2");
            ClanRecord clan = ClanRules.ClanByName("Owls");
            long start = WeeklyClock.PeriodStart(ClanStore.Now);
            // Stamping the Race lockout with this period's start makes Owls look as if it had
            // raced this week.
            clan.Lockouts["Race"] = start;
            // The post-increment takes the next id. The extra increment at 313 reserves id + 1 for
            // the second activity, so no later activity gets the same id.
            long id = ClanStore.State.NextActivityId++;
            clan.Activities.Add(new ActivityInstance { Id = id, Type = ActivityType.Race, State = ActivityState.Running, DeadlineUtc = ClanStore.Now + 3600 });
            clan.Activities.Add(new ActivityInstance { Id = id + 1, Type = ActivityType.TrophyHunt, State = ActivityState.Placed });
            ClanStore.State.NextActivityId++;

            Assert.Contains($"{id}: Owls - Race Running", Typed("clans-admin activity list"));
            Assert.Contains($"Activity {id} completed; rewards paid.", Typed($"clans-admin activity win {id}"));
            Assert.Contains($"Activity {id + 1} failed.", Typed($"clans-admin activity fail {id + 1}"));
            Assert.Equal(new[] { ActivityState.Completed, ActivityState.Failed }, clan.Activities.Select(a => a.State));
            // Only the won activity counts as completed. The failed one does not.
            Assert.Equal(1, clan.ActivitiesCompleted);

            // A week later the lockout is from last week.
            Typed("clans-admin week +1");
            // After a week shift the period starts exactly one Week later, so the lockout stamp
            // from 309 belongs to the previous period and reset finds nothing this week.
            Assert.Equal(start + WeeklyClock.Week, WeeklyClock.PeriodStart(ClanStore.Now));
            Assert.Contains("Owls had not done any activity this week", Typed("clans-admin activity reset Owls"));
            // Undoing the shift and the clan leaves the in-process game with its usual clock and
            // clan list for later tests.
            Typed("clans-admin week reset");
            Typed("clans-admin disband Owls");
        }

        internal static string Typed(string line) => Typed(() => Console.instance.StandInType(line));

        /// <summary>
        /// Runs the action (in this process's game) and a few frames, and returns what the game printed meanwhile.
        /// </summary>
        internal static string Typed(Action action)
        {
            // The fully qualified System.Console is needed because Console alone refers to the
            // game's console here.
            TextWriter stdout = System.Console.Out;
            var printed = new StringWriter();
            System.Console.SetOut(printed);
            try
            {
                action();
                // Commands are handled over the following frames, so output appears only after a
                // few frames have run.
                TestGame.Frames(5);
            }
            finally
            {
                // Restoring in finally puts standard output back even when the action or the
                // frames throw.
                System.Console.SetOut(stdout);
            }
            return printed.ToString();
        }
    }
}
