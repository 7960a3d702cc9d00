using System;
using System.IO;
using BepInEx;
using Clans.Server.Model;

namespace Clans.Server
{
    /// <summary>
    /// Holds the current world's state: loaded once the server's world is there, saved to one file
    /// when marked dirty, on the game's world save, on request and on unload.
    /// </summary>
    internal static class ClanStore
    {
        /// <summary>
        /// How long MarkDirtySoon waits, so a burst of small changes is written once.
        /// </summary>
        private const float SoonSeconds = 10f;

        internal static ClansWorldState State { get; private set; }
        internal static bool Loaded => State != null;

        /// <summary>
        /// The server clock in UTC seconds, with the week offset that `clans-admin week` sets.
        /// </summary>
        internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (State?.DebugWeekOffsetSeconds ?? 0);

        private static bool dirty;
        private static float soonTimer = -1f;
        private static string path;
        // A file that could not be read is reported once and never overwritten.
        private static string failedPath;

        internal static bool EnsureLoaded()
        {
            if (State != null) return true;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.World == null) return false;

            string file = Path.Combine(Paths.ConfigPath, ValConfig.cfgFolder, "worlds",
                ZNet.World.m_name + "_" + ZNet.World.m_uid + ".yaml");
            if (file == failedPath) return false;

            ClansWorldState loaded;
            try
            {
                loaded = File.Exists(file) ? ModelYaml.Read(File.ReadAllText(file)) : NewState();
            }
            catch (Exception ex)
            {
                failedPath = file;
                Logger.LogError($"Could not read the clans of this world from {file}; nothing is loaded or saved until it is mended: {ex.Message}");
                return false;
            }
            if (loaded.SchemaVersion > ClansWorldState.CurrentSchema)
            {
                failedPath = file;
                Logger.LogError($"{file} was written by a newer Clans (schema {loaded.SchemaVersion}, this one reads {ClansWorldState.CurrentSchema}); it is left as it is.");
                return false;
            }
            loaded.SchemaVersion = ClansWorldState.CurrentSchema;

            path = file;
            State = loaded;
            dirty = false;
            soonTimer = -1f;
            Logger.LogInfo($"Loaded {State.Clans.Count} clans of world {ZNet.World.m_name}.");
            ClanServer.OnStateLoaded();
            return true;
        }

        private static ClansWorldState NewState()
        {
            // Ids start at 1: 0 means "none".
            return new ClansWorldState
            {
                SchemaVersion = ClansWorldState.CurrentSchema,
                WorldUid = ZNet.World.m_uid,
                WorldName = ZNet.World.m_name,
                NextClanId = 1,
                NextWarId = 1,
                NextActivityId = 1,
                NextDeliveryId = 1,
            };
        }

        internal static void MarkDirty()
        {
            dirty = true;
            soonTimer = 0f;
        }

        internal static void MarkDirtySoon()
        {
            dirty = true;
            if (soonTimer < 0f) soonTimer = SoonSeconds;
        }

        internal static void Tick(float dt)
        {
            if (soonTimer < 0f) return;
            soonTimer -= dt;
            if (soonTimer <= 0f) Save(false);
        }

        /// <summary>
        /// Writes the state; without force only when something changed.
        /// </summary>
        internal static void Save(bool force)
        {
            if (State == null || (!force && !dirty)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                File.WriteAllText(temp, ModelYaml.Write(State));
                File.Move(temp, path, true);
                dirty = false;
                soonTimer = -1f;
            }
            catch (Exception ex)
            {
                // Tried again a little later rather than every frame.
                soonTimer = SoonSeconds;
                Logger.LogError($"Could not save the clans to {path}: {ex.Message}");
            }
        }

        internal static void Unload()
        {
            Save(false);
            State = null;
            path = null;
            failedPath = null;
            dirty = false;
            soonTimer = -1f;
        }

        /// <summary>
        /// The game's world save also saves the clans.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.Save))]
        static class WorldSavePatch
        {
            static void Postfix()
            {
                if (ZNet.instance != null && ZNet.instance.IsServer()) Save(true);
            }
        }
    }
}
