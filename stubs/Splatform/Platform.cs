// Stand-in for Splatform (the game's platform layer is not on these machines): platform user ids and the local user.
using System;

namespace Splatform
{
    // A platform's name, e.g. "Steam".
    public readonly struct Platform : IEquatable<Platform>
    {
        private readonly string name;

        public Platform(string name)
        {
            this.name = name ?? "";
        }

        public bool IsValid => !string.IsNullOrEmpty(name);

        public bool Equals(Platform other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is Platform other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public override string ToString() => name ?? "";
        public static bool operator ==(Platform a, Platform b) => a.Equals(b);
        public static bool operator !=(Platform a, Platform b) => !a.Equals(b);
    }

    // A user on a platform, written "Platform_id" (e.g. "Steam_76561198000000001").
    public readonly struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public static readonly PlatformUserID None = default;

        public PlatformUserID(Platform platform, string userID)
        {
            m_platform = platform;
            m_userID = userID ?? "";
        }

        public readonly Platform m_platform;
        public readonly string m_userID;

        public bool IsValid => m_platform.IsValid && !string.IsNullOrEmpty(m_userID);

        public static bool TryParse(string platformUserIDString, out PlatformUserID platformUserID)
        {
            platformUserID = None;
            int cut = platformUserIDString?.IndexOf('_') ?? -1;
            if (cut <= 0 || cut == platformUserIDString.Length - 1)
            {
                return false;
            }
            platformUserID = new PlatformUserID(new Platform(platformUserIDString.Substring(0, cut)), platformUserIDString.Substring(cut + 1));
            return true;
        }

        public bool Equals(PlatformUserID other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public override string ToString() => IsValid ? m_platform + "_" + m_userID : "None";
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
    }

    public interface IUser
    {
        PlatformUserID PlatformUserID { get; }
    }

    public sealed class LocalUser : IUser
    {
        internal LocalUser(PlatformUserID id)
        {
            PlatformUserID = id;
        }

        public PlatformUserID PlatformUserID { get; }
    }

    public sealed class DistributionPlatform
    {
        public LocalUser LocalUser { get; internal set; } = new LocalUser(PlatformUserID.None);
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform();

        // The host's --id/--name; the id is written "Platform_id" (as PlatformUserID.TryParse reads it).
        public static void StandInSetLocalUser(string platformUserId, string displayName)
        {
            if (!PlatformUserID.TryParse(platformUserId, out PlatformUserID id))
            {
                throw new ArgumentException("A platform user id is written Platform_id, e.g. Steam_76561198000000001: " + platformUserId);
            }
            DistributionPlatform.LocalUser = new LocalUser(id);
        }
    }
}
