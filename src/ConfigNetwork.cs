using System.Collections.Generic;
using Clans.Net;

namespace Clans
{
    /// <summary>
    /// Sends the server's YAML config files to the players: every file when a player says hello,
    /// one file whenever it changes. A player applies them in memory, so the server's settings
    /// rule on every player.
    /// </summary>
    internal static class ConfigNetwork
    {
        private static readonly List<YamlConfigFile> Files = new List<YamlConfigFile>();

        internal static void Init()
        {
            ClanNet.RegisterClient(Op.ConfigSync, OnConfigSync);
        }

        internal static void RegisterFile(YamlConfigFile file)
        {
            if (file != null && !Files.Contains(file)) Files.Add(file);
        }

        // Server: one file to every connected player.
        internal static void Broadcast(YamlConfigFile file)
        {
            if (file == null || !ClanNet.IsServer) return;
            ClanNet.Broadcast(Op.ConfigSync, pkg => Write(pkg, file));
        }

        // Server: every file to a player that has just said hello. The host's own player already
        // uses them.
        internal static void SendAllTo(ClanSender to)
        {
            if (to == null || to.IsLocalHost) return;
            foreach (YamlConfigFile file in Files)
                ClanNet.Send(to, Op.ConfigSync, 0, pkg => Write(pkg, file));
        }

        private static void Write(ZPackage pkg, YamlConfigFile file)
        {
            pkg.Write(file.FileName);
            pkg.Write(file.LastAppliedText ?? file.SerializeCurrent());
        }

        private static void OnConfigSync(uint reqId, ZPackage body)
        {
            string fileName = body.ReadString();
            string yaml = body.ReadString();
            // On a listen server the files are this game's own.
            if (ClanNet.IsServer) return;
            YamlConfigFile file = Files.Find(f => f.FileName == fileName);
            if (file == null)
            {
                Logger.LogWarning($"The server sent {fileName}, which this version of Clans does not know.");
                return;
            }
            file.LoadFrom(yaml, ConfigOrigin.Server);
        }
    }
}
