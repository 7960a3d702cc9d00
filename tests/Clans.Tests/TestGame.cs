using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Clans.Net;
using Jotunn.Managers;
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
            GameObject main = new GameObject("_GameMain");
            main.AddComponent<ObjectDB>();
            main.AddComponent<ZNetScene>();
            main.AddComponent<ZoneSystem>();
            PrefabManager.StandInFireVanillaPrefabsAvailable();
            ItemManager.StandInFireItemsRegistered();
            Game.StandInStart(Character);
            ZNet.StandInStartServer(0, Data, "TestWorld", false);
            Console.StandInCreateGui(true);
            Player.StandInSpawnLocal(Character, new[] { new KeyValuePair<string, int>("Coins", 5000) });
            Frames(10);
        }

        internal static void Frames(int count)
        {
            for (int i = 0; i < count; i++) StandInLoop.RunFrame(0.05f);
        }
    }
}
