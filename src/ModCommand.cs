using System;
using System.Collections.Generic;

namespace Clans
{
    /// <summary>
    /// One of this mod's console commands. Constructing it registers it with
    /// TerminalManager and with the game's console.
    /// </summary>
    internal sealed class ModCommand
    {
        internal readonly string Command;
        internal readonly string Description;
        internal readonly string Area;
        internal readonly bool RequiresAdmin;
        internal readonly bool ServerAuthoritative;
        internal readonly Action<ModCommandArgs> Action;
        private readonly OptionProvider options;

        // No command here is an alias or a cheat.
        internal string Canonical => Command;
        internal bool HideFromHelp => false;
        internal bool IsCheat => false;

        internal ModCommand(string command, string description, Action<ModCommandArgs> action,
            string area, OptionProvider options = null, bool requiresAdmin = false, bool serverAuthoritative = false)
        {
            Command = command;
            Description = description;
            Action = action;
            Area = area;
            this.options = options;
            RequiresAdmin = requiresAdmin;
            ServerAuthoritative = serverAuthoritative;

            TerminalManager.Register(this);
            new Terminal.ConsoleCommand(command, description, args => TerminalManager.Execute(command, args));
        }

        internal List<string> GetTabOptions(string[] args)
        {
            return options?.Invoke(args);
        }
    }
}
