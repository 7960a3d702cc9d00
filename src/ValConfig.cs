using System;
using BepInEx.Configuration;
using Clans.Common;

namespace Clans
{
    /// <summary>
    /// The plug-in's BepInEx .cfg: the file itself, the settings of the config layer, and the
    /// binding of server settings.
    /// </summary>
    internal class ValConfig
    {
        internal static ConfigFile cfg;
        // Folder under BepInEx/config that holds the YAML files.
        internal static string cfgFolder = "Clans";

        internal static ConfigEntry<bool> EnableDebugMode;
        internal static ConfigEntry<float> ConfigApplyDelay;
        internal static ConfigEntry<float> ConfigPollIntervalSeconds;

        // Once deferred, changes are written this long after the last one.
        private const float DeferredSaveSeconds = 2f;
        private static bool deferred;
        private static bool savePending;

        public ValConfig(ConfigFile cf)
        {
            cfg = cf;
            EnableDebugMode = cfg.Bind("Debug", "Enable Debug Mode", false,
                "Writes debug lines to the log.");
            ConfigApplyDelay = cfg.Bind("Config Files", "Apply Delay Seconds", 1f,
                new ConfigDescription("Seconds to wait after a setting or a YAML file changes before applying it; a further change restarts the wait.",
                    new AcceptableValueRange<float>(0f, 30f)));
            ConfigPollIntervalSeconds = cfg.Bind("Config Files", "Poll Interval Seconds", 5f,
                new ConfigDescription("Seconds between checks of the YAML files for edits on disk.",
                    new AcceptableValueRange<float>(1f, 300f)));

            EnableDebugMode.SettingChanged += Logger.EnableDebugLogging;
            Logger.SetDebugLogging(EnableDebugMode.Value);
        }

        internal static void Save()
        {
            savePending = false;
            cfg?.Save();
        }

        // From now on a change is not written at once: changes close together are written together.
        internal static void EnableDeferredSave()
        {
            if (deferred || cfg == null) return;
            deferred = true;
            cfg.SaveOnConfigSet = false;
            cfg.SettingChanged += (_, _) =>
            {
                savePending = true;
                ConfigChangeDebouncer.Schedule(typeof(ValConfig), SavePending, DeferredSaveSeconds);
            };
        }

        internal static void SavePending()
        {
            if (savePending) Save();
        }

        // A setting the server rules. Admin-only and synced entries are marked IsAdminOnly, which
        // keeps them for admins and has the server's value sent to every player. A range is set
        // when minValue and maxValue differ.
        internal static ConfigEntry<T> BindServerConfig<T>(string category, string key, T value, string description,
            bool configIsAdmin = true, T minValue = default, T maxValue = default, bool synced = false, bool adminOnly = false)
            where T : IComparable
        {
            bool ranged = !Equals(minValue, maxValue);
            return cfg.Bind(category, key, value, new ConfigDescription(description,
                ranged ? new AcceptableValueRange<T>(minValue, maxValue) : null,
                new ConfigurationManagerAttributes { IsAdminOnly = configIsAdmin || synced || adminOnly }));
        }

        // The same, limited to a list of values.
        internal static ConfigEntry<T> BindServerConfig<T>(string category, string key, T value, string description,
            AcceptableValueList<T> acceptableValues, bool configIsAdmin = true)
            where T : IEquatable<T>
        {
            return cfg.Bind(category, key, value, new ConfigDescription(description, acceptableValues,
                new ConfigurationManagerAttributes { IsAdminOnly = configIsAdmin }));
        }
    }
}
