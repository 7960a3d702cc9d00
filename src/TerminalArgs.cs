using System;
using System.Collections.Generic;
using System.Linq;

namespace Clans
{
    /// <summary>
    /// Reads a command's words by position; a missing or unreadable word gives the default.
    /// </summary>
    internal static class TerminalArgs
    {
        internal static string GetString(this string[] args, int index, string def = null)
        {
            return index >= 0 && index < args.Length ? args[index] : def;
        }

        internal static int GetInt(this string[] args, int index, int def)
        {
            return int.TryParse(args.GetString(index), out int value) ? value : def;
        }

        /// <summary>
        /// The words from index on, joined by spaces, so names may contain spaces.
        /// </summary>
        internal static string GetStringFrom(this string[] args, int index)
        {
            return index < args.Length ? string.Join(" ", args.Skip(index)) : string.Empty;
        }

        internal static List<string> Names<TEnum>() where TEnum : struct, Enum
        {
            return Enum.GetNames(typeof(TEnum)).ToList();
        }
    }
}
