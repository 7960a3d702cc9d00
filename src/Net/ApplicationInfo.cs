namespace Clans.Net
{
    // One row of a guild's application queue: who wants in and the note they left with the request.
    internal sealed class ApplicationInfo
    {
        internal string Account = "";
        internal string Name = "";
        internal string Message = "";
        /// <summary>
        /// CreatedUtc is stored as a long value.
        /// </summary>
        internal long CreatedUtc;
    }
}
