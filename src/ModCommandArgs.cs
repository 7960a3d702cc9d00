using UnityEngine;

namespace Clans
{
    /// <summary>
    /// What a command's action gets: its words (without the command) and where its output goes.
    /// </summary>
    internal sealed class ModCommandArgs
    {
        internal readonly string[] Args;
        internal readonly TerminalOutput Output;

        internal int Length => Args.Length;

        // No command reads the caller's position, so center is not kept.
        internal ModCommandArgs(string[] args, Vector3 center, bool hasCenter, TerminalOutput output)
        {
            Args = args;
            Output = output;
        }
    }
}
