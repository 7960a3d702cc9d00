namespace Clans.Net
{
    // What a request came back with: success, a localizable token with its args, and an optional extra payload.
    internal sealed class NetResult
    {
        internal readonly bool Ok;
        internal readonly string Token;
        internal readonly string[] Args;
        internal readonly ZPackage Extra;

        internal const string TimeoutToken = "$clans_err_timeout";

        internal NetResult(bool ok, string token, string[] args = null, ZPackage extra = null)
        {
            Ok = ok;
            Token = token ?? "";
            // Never null after construction; a missing extra becomes an empty package ready to
            // read.
            Args = args ?? new string[0];
            Extra = extra ?? new ZPackage();
        }

        internal static NetResult Failed(string token) => new NetResult(false, token, null, null);

        /// <summary>
        /// A timeout is recognized only by its token, so a server Fail sending that same token also
        /// counts as timed out.
        /// </summary>
        internal bool TimedOut => !Ok && Token == TimeoutToken;

        // The token localized, with its localized args formatted in. Args that do not fit the text are appended.
        internal string Message()
        {
            if (string.IsNullOrEmpty(Token)) return "";
            string text = Localization.instance != null ? Localization.instance.Localize(Token) : Token;
            if (Args.Length == 0) return text;

            var localized = new string[Args.Length];
            for (int i = 0; i < Args.Length; i++)
                localized[i] = Localization.instance != null ? Localization.instance.Localize(Args[i]) : Args[i];
            try
            {
                object[] formatArgs = localized;
                return string.Format(text, formatArgs);
            }
            catch (System.FormatException)
            {
                // Text whose placeholders do not match the args falls back to the args in
                // brackets; for example "Hi {1}" with one arg gives "Hi {1} (x)".
                return text + " (" + string.Join(", ", localized) + ")";
            }
        }
    }
}
