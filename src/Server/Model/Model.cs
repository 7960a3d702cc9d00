using Clans.Net;
using UnityEngine;
using YamlDotNet.Serialization;

namespace Clans.Server.Model
{
    /// <summary>
    /// The world state's file form: plain YAML of every record, read back as written.
    /// </summary>
    internal static class ModelYaml
    {
        private static readonly ISerializer Serializer = new SerializerBuilder().WithQuotingNecessaryStrings().Build();
        // A newer schema's fields are passed over, so ClanStore's schema check can name such a file.
        private static readonly IDeserializer Deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();

        internal static string Write(ClansWorldState state) => Serializer.Serialize(state);

        internal static ClansWorldState Read(string yaml) =>
            Deserializer.Deserialize<ClansWorldState>(yaml) ?? throw new System.IO.InvalidDataException("The file is empty.");
    }

    /// <summary>
    /// Placed is the zero value, so a default-initialized state reads as Placed.
    /// </summary>
    public enum ActivityState
    {
        Placed,
        Running,
        BossPhase,
        Completed,
        Failed,
        Cancelled,
    }

    public enum ActivityType
    {
        TrophyHunt,
        Race,
        WorldBoss,
    }

    public enum WarEndReason
    {
        /// <summary>
        /// None is the zero value, so an unset reason reads as None.
        /// </summary>
        None,
        Peace,
        Expired,
        KillTarget,
        Disbanded,
        Declined,
        Cancelled,
    }

    public enum WarState
    {
        Proposed,
        Active,
        Ended,
    }
}
