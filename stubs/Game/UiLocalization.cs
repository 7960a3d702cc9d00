// Stand-in for the game's Localization (the game is not on these machines): only what Clans calls.
// Holds the tokens mods add (through Jotunn's CustomLocalization) and replaces "$token" with its text.
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    // token without the leading '$'.
    public void StandInAdd(string token, string text)
    {
        lock (m_words)
        {
            m_words[token.TrimStart('$')] = text ?? "";
        }
    }

    // Each "$word" (letters, digits, '_') that was added is replaced by its text; unknown ones stay.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }
        StringBuilder result = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            int end = i + 1;
            if (text[i] == '$')
            {
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
                {
                    end++;
                }
            }
            string word = end - i > 1 ? text.Substring(i + 1, end - i - 1) : null;
            string found = null;
            if (word != null)
            {
                lock (m_words)
                {
                    m_words.TryGetValue(word, out found);
                }
            }
            result.Append(found ?? text.Substring(i, end - i));
            i = end;
        }
        return result.ToString();
    }
}
