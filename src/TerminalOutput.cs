using System.Collections.Generic;

namespace Clans
{
    /// <summary>
    /// Where a command's lines go: straight to a console here, or, on the server for a
    /// player's request, collected and sent back to that player on Flush.
    /// </summary>
    internal sealed class TerminalOutput
    {
        readonly Terminal terminal;
        readonly ZRpc player;
        readonly List<KeyValuePair<OutputLevel, string>> pending = new List<KeyValuePair<OutputLevel, string>>();

        TerminalOutput(Terminal terminal, ZRpc player)
        {
            this.terminal = terminal;
            this.player = player;
        }

        internal static TerminalOutput Local(Terminal terminal)
        {
            return new TerminalOutput(terminal, null);
        }

        internal static TerminalOutput ToPlayer(ZRpc player)
        {
            return new TerminalOutput(null, player);
        }

        // log: the line also goes to the log file.
        internal void Info(string line, bool log) { Write(OutputLevel.Info, line, log); }
        internal void Detail(string line, bool log) { Write(OutputLevel.Detail, line, log); }
        internal void Warning(string line, bool log) { Write(OutputLevel.Warning, line, log); }
        internal void Error(string line, bool log) { Write(OutputLevel.Error, line, log); }

        void Write(OutputLevel level, string line, bool log)
        {
            if (log) LogLine(level, line);
            if (player == null) PrintTo(terminal, level, line);
            else pending.Add(new KeyValuePair<OutputLevel, string>(level, line));
        }

        /// <summary>
        /// Sends the collected lines to the player; a local console has printed them already.
        /// </summary>
        internal void Flush()
        {
            if (player == null || pending.Count == 0) return;
            TerminalNetwork.SendResponse(player, pending);
            pending.Clear();
        }

        internal static void LogLine(OutputLevel level, string line)
        {
            switch (level)
            {
                case OutputLevel.Warning: Logger.LogWarning(line); break;
                case OutputLevel.Error: Logger.LogError(line); break;
                default: Logger.LogInfo(line); break;
            }
        }

        internal static void PrintTo(Terminal terminal, OutputLevel level, string line)
        {
            if (terminal != null) terminal.AddString(line);
        }
    }
}
