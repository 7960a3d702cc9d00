using Clans.Net;
using UnityEngine;

namespace Clans.Server.Model
{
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
