using UnityEngine;

namespace Clans.Net
{
    // The body of a bounty chat link. It holds where the waypoint would go and which biome it is in.
    // Stateless: this type only packs and unpacks the payload.
    internal static class BountyLink
    {
        /// <summary>
        /// Returns the packed bytes on their own, so a ChatLink can carry them as an opaque
        /// payload.
        /// </summary>
        internal static byte[] Write(Vector3 position, string biome)
        {
            var pkg = new ZPackage();
            pkg.Write(position);
            pkg.Write(biome ?? "");
            return pkg.GetArray();
        }

        /// <summary>
        /// Never throws: an empty, null or truncated payload gives false with position zero and an
        /// empty biome.
        /// </summary>
        internal static bool TryRead(byte[] payload, out Vector3 position, out string biome)
        {
            position = Vector3.zero;
            biome = "";
            if (payload == null || payload.Length == 0) return false;
            try
            {
                var pkg = new ZPackage(payload);
                position = pkg.ReadVector3();
                biome = pkg.ReadString();
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
