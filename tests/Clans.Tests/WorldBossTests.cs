using System;
using System.Linq;
using Clans.Client;
using Clans.Net;
using Clans.Server;
using Clans.Server.Model;
using Clans.Settings;
using UnityEngine;
using Xunit;

namespace Clans.Tests
{
    public class WorldBossTests
    {
        [Fact]
        public void A_world_boss_fight_runs_in_the_challenge_until_its_boss_is_dead_and_is_won_with_magic_rewards()
        {
            using var fight = new Fight();
            ActivityInstance activity = fight.Begin();

            // The challenge's waves pass one a second; after the last the server has the boss phase.
            fight.Until(() => activity.State == ActivityState.BossPhase ? activity : null, 400);
            Assert.Equal(ActivityState.BossPhase, activity.State);
            Character boss = Assert.Single(Bosses());
            Assert.True(boss.GetMaxHealth() >= 100f * ClansSettings.Activities.WorldBoss.BossHealthMultiplier);
            // The boss came with modifiers picked from Star Level System's boss modifiers.
            Assert.NotEmpty(StarLevelSystem.API.StandInModifiers(boss));
            Assert.All(StarLevelSystem.API.StandInModifiers(boss), m => Assert.Contains(m, StarLevelSystem.API.GetPossibleModifiers(2)));

            activity.BeganUtc -= 600; // the fight has gone on for ten minutes
            boss.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1e9f } });
            fight.Until(() => activity.State == ActivityState.Completed ? activity : null, 200);
            Assert.Equal(ActivityState.Completed, activity.State);
            // The reward's magic item reaches the player's inventory rolled by Epic Loot.
            Assert.NotNull(fight.Until(() => Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(EpicLoot.API.IsMagicItem), 100));
        }

        [Fact]
        public void An_early_win_is_refused_and_a_fight_whose_challenge_is_stopped_is_lost()
        {
            using var fight = new Fight();
            ActivityInstance activity = fight.Begin();
            string handle = fight.Until(() => activity.FortressHandle != "" ? activity.FortressHandle : null, 100);
            // A state report, as the player's game sends it: the phase and the outcome (1 won, 2 lost).
            void Report(int phase, byte outcome) => ClanRequests.Report(Op.ReportWorldBossState, pkg =>
            {
                pkg.Write(activity.Id);
                pkg.Write(phase);
                pkg.Write(outcome);
                pkg.Write(handle);
            });

            // A win seconds after the fight began is not believed; the boss phase it names is.
            Report(ClansSettings.Activities.WorldBoss.Waves, 1);
            TestGame.Frames(5);
            Assert.Equal(ActivityState.BossPhase, activity.State);

            // A player outside the clan, though at the shrine, cannot end its fight.
            AccountRecord account = ClanRules.Account(ClanClient.MyAccount);
            long clanId = account.ClanId;
            account.ClanId = 0;
            Report(activity.Phase, 2);
            ClanNet.PumpLoopback();
            account.ClanId = clanId;
            Assert.Equal(ActivityState.BossPhase, activity.State);

            // The challenge is stopped elsewhere: the player's game reports the fight lost.
            ValheimFortress.API.StopChallenge(handle);
            fight.Until(() => activity.State == ActivityState.Failed ? activity : null, 100);
            Assert.Equal(ActivityState.Failed, activity.State);
        }

        private static System.Collections.Generic.IEnumerable<Character> Bosses() =>
            Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "Eikthyr");

        // The soft dependencies installed, the local player in a clan; undone after.
        private sealed class Fight : IDisposable
        {
            private readonly WorldBossDef def;
            private readonly string key;

            internal Fight()
            {
                Mods.Install("StarLevelSystem,ValheimFortress");
                // The world has no global keys here; the boss asks for none.
                def = ClansSettings.Activities.WorldBoss.Find("eikthyr");
                key = def.RequiredKey;
                def.RequiredKey = "";
                TestGame.JoinClan();
                global::Console.instance.StandInType("clans-admin activity reset " + ClanStore.State.Clans[ClanClient.Me.ClanId].Name + " WorldBoss");
                TestGame.Frames(2);
            }

            // Starts the fight, waits for its totem, stands there and begins it.
            internal ActivityInstance Begin()
            {
                NetResult started = null;
                ActivityActions.Start(ActivityType.WorldBoss, 0, "eikthyr", r => started = r);
                // The stand-in scene wakes the totem's marker at once, wherever it is (the game only once a
                // player is near): the player learns of the activity first, or the marker takes it for over.
                ClanNet.PumpLoopback();
                Broadcaster.Flush();
                ClanNet.PumpLoopback();
                Assert.True(started.Ok, started.Message());
                ActivityInstance activity = ClanStore.State.Clans[ClanClient.Me.ClanId].Activities
                    .Last(a => a.Type == ActivityType.WorldBoss);
                Player.m_localPlayer.transform.position = new Vector3(activity.TotemX, activity.TotemY, activity.TotemZ);
                Until(() => activity.TotemPending ? null : activity, 400);
                Assert.False(activity.TotemPending);
                // The totem stands on open ground near its marker: the player goes to it.
                Player.m_localPlayer.transform.position = new Vector3(activity.TotemX, activity.TotemY, activity.TotemZ);
                NetResult begun = null;
                ActivityActions.Begin(activity.Id, r => begun = r);
                Until(() => begun, 20);
                Assert.True(begun.Ok, begun.Message());
                return activity;
            }

            internal T Until<T>(Func<T> done, int frames) where T : class
            {
                for (int i = 0; i < frames; i++)
                {
                    T result = done();
                    if (result != null) return result;
                    TestGame.Frames(1);
                }
                return done();
            }

            public void Dispose()
            {
                foreach (ActivityInstance left in ClanStore.State.Clans[ClanClient.Me.ClanId].Activities.ToList())
                    ActivityService.AdminEnd(left.Id, false);
                def.RequiredKey = key;
                Mods.Uninstall();
            }
        }
    }
}
