using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Clans.Client;
using Clans.Net;
using Clans.Server;
using Clans.Server.Model;
using Splatform;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Clans.Tests
{
    /// <summary>
    /// Starts the plug-in once per test run the way the host starts a listen server: the server
    /// and the local player are this process.
    /// </summary>
    internal static class TestGame
    {
        internal const string Character = "Tester";
        internal static string Data { get; private set; }

        internal static void Start()
        {
            if (Data != null) return;
            Data = Path.Combine(Path.GetTempPath(), "clans-tests-" + Guid.NewGuid().ToString("N"));
            PlatformManager.StandInSetLocalUser("Steam_1", Character);
            Paths.StandInSetRoot(Data);
            Chainloader.StandInLoad(typeof(ClanNet).Assembly);
            Game.StandInStart(Character);
            ZNet.StandInStartServer(0, Data, "TestWorld", false);
            Console.StandInCreateGui(true);
            Player.StandInSpawnLocal(Character, new[] { new KeyValuePair<string, int>("Coins", 5000) });
            Frames(10);
        }

        // Disbands the clan another test may have left the player in, once the player's game knows it.
        internal static void LeaveClan()
        {
            ClanRecord previous = ClanRules.ClanOf(ClanClient.MyAccount);
            if (previous != null) AdminTests.Typed("clans-admin disband " + previous.Name.Replace(' ', '_'));
            RunUntil(() => !ClanClient.InClan);
        }

        // Founds a clan for the player unless another test has left the player in one.
        internal static void JoinClan()
        {
            if (ClanClient.InClan) return;
            Console.instance.StandInType("clans-create Bosshunters");
            RunUntil(() => ClanClient.InClan);
        }

        internal static void Frames(int count)
        {
            for (int i = 0; i < count; i++) StandInLoop.RunFrame(0.05f);
        }

        // Runs frames (timers run on game time, answers from other threads and processes take real time) until done,
        // which is asked once a frame (it may type a command).
        internal static void RunUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            bool met = done();
            while (!met && clock.Elapsed.TotalSeconds < 20)
            {
                Frames(1);
                Thread.Sleep(5);
                met = done();
            }
            Assert.True(met);
        }
    }
}
