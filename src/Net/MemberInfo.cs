namespace Clans.Net
{
    // One guild member as a roster row shows them.
    internal sealed class MemberInfo
    {
        internal string Account = "";
        internal string Name = "";
        internal int RankId;
        /// <summary>
        /// JoinedUtc and LastSeenUtc are stored as long values.
        /// </summary>
        internal long JoinedUtc;
        internal long LastSeenUtc;
        internal bool Online;
    }
}
