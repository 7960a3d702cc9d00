namespace Clans.Net
{
    // One audit line as the guild's activity log shows it.
    // Token and Args are the same localizable shape every other server message uses, so the client localizes.
    internal sealed class LogInfo
    {
        internal long Utc;
        internal string Token = "";
        /// <summary>
        /// Args defaults to an empty array, never null.
        /// </summary>
        internal string[] Args = new string[0];
    }
}
