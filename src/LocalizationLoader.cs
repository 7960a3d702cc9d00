using System.IO;

namespace Clans
{
    /// <summary>
    /// Adds the English text of every $clans_ token. The text ships inside the plug-in as an
    /// embedded JSON object of token -> text (src/Translations/English.json).
    /// </summary>
    internal static class LocalizationLoader
    {
        private const string EnglishResource = "Clans.Translations.English.json";

        internal static void AddLocalizations()
        {
            using (Stream stream = typeof(Clans).Assembly.GetManifestResourceStream(EnglishResource))
            {
                // Without the file players read raw tokens, but everything else still works.
                if (stream == null)
                {
                    Logger.LogWarning("This Clans build has no " + EnglishResource + "; texts will show as tokens.");
                    return;
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    Clans.Localization.AddJsonFile("English", reader.ReadToEnd());
                }
            }
        }
    }
}
