using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Clans.Client;
using Clans.Common;
using Clans.Compat;
using Clans.Gameplay;
using Clans.Net;
using Clans.Server;
using Clans.Settings;
using Clans.UI;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Clans
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    // Each of these is optional. Missing, each feature stays quiet.
    [BepInDependency("BralaDex.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("BralaDex.ValheimFortress", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("BralaDex.ItemFavoriteFramework", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("org.bepinex.plugins.groups")]
    [BepInIncompatibility("org.bepinex.plugins.guilds")]
    // Both sides of a session run the plugin, and they must agree on the version.
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class Clans : BaseUnityPlugin
    {
        public const string PluginGUID = "BralaDex.Clans";
        public const string PluginName = "Clans";
        public const string PluginVersion = "1.0.1";

        internal static ManualLogSource Log;
        internal ValConfig cfg;
        public static CustomLocalization Localization;
        public static AssetBundle EmbeddedResourceBundle;
        internal static Harmony HarmonyInstance;

        public void Awake()
        {
            // The localization must begin before anything reads its tokens.
            Localization = LocalizationManager.Instance.GetLocalization();
            Log = Logger;
            cfg = new ValConfig(Config);
            // ClansConfig binds after ValConfig, since the config file must exist first.
            ClansConfig.Bind();
            ClansAssets.Init();
            LocalizationLoader.AddLocalizations();

            TerminalManager.Init();
            YamlConfigManager.Init();
            ModPresence.Init();     // after the config is bound

            ClanNet.Init();
            // The network layer starts before the server and client, which register against it.
            ClanServer.Init();
            ClanClient.Init();
            ApiEvents.Init();
            Prefabs.Init();

            HarmonyInstance = new Harmony(PluginGUID);
            // Patching comes after all systems are set up, so patched game code finds them ready.
            PatchAll();

            ValConfig.Save();
            // The first save is written straight away; later changes are batched by deferred
            // saving.
            ValConfig.EnableDeferredSave();
        }

        private static void PatchAll()
        {
            foreach (System.Type type in AccessTools.GetTypesFromAssembly(typeof(Clans).Assembly))
            {
                // Only patch classes: Harmony runs a class's static Prepare method as a patch hook,
                // and other classes (YamlConfigManager, BannerArt) have a Prepare of their own.
                if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
                try
                {
                    // Each type patches on its own, so one failing patch disables only its
                    // feature, not the whole plugin.
                    HarmonyInstance.CreateClassProcessor(type).Patch();
                }
                catch (System.Exception exception)
                {
                    Log.LogError($"Could not apply the patch {type.FullName}; the part of Clans it " +
                                 $"serves will not work: {exception.Message}");
                }
            }
        }

        public void OnDestroy()
        {
            // Writes any settings still waiting in the deferred save before the game closes.
            ValConfig.SavePending();
        }
    }
}
