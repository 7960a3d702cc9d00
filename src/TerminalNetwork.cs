/*
 * Moves console commands between player and server over two named ZRpc calls, registered on every
 * new connection: the server registers the request handler and a client registers the response
 * handler. A request is written as name, word count, then the words, and OnRequest reads them in
 * that order. It refuses admin-only commands to non-admins, then runs the command with output that
 * collects lines for the player. A response is a line count followed by a level byte and text per
 * line, and OnResponse reads it back in the same order.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace Clans
{
    /// <summary>
    /// Carries a player's server-authoritative command to the server and the
    /// server's lines back, over a ZRpc pair of its own registered at connect.
    /// </summary>
    internal static class TerminalNetwork
    {
        const string RequestRpc = "BralaDex.Clans.TerminalRequest";
        const string ResponseRpc = "BralaDex.Clans.TerminalResponse";

        internal static void Init(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(TerminalNetwork), nameof(OnNewConnection))));
        }

        static void OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            // A connection without an RPC object gets no handlers.
            if (peer?.m_rpc == null) return;
            if (__instance.IsServer()) peer.m_rpc.Register<ZPackage>(RequestRpc, OnRequest);
            else peer.m_rpc.Register<ZPackage>(ResponseRpc, OnResponse);
        }

        internal static void SendRequest(ZRpc server, string command, string[] args)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(command);
            pkg.Write(args.Length);
            foreach (string arg in args) pkg.Write(arg);
            server.Invoke(RequestRpc, pkg);
        }

        /// <summary>
        /// Server: runs a player's command, if the player may run it.
        /// </summary>
        static void OnRequest(ZRpc rpc, ZPackage pkg)
        {
            ZNetPeer peer = ZNet.instance == null ? null : ZNet.instance.GetPeer(rpc);
            // Requests from unknown peers or peers not yet ready are dropped with no answer.
            if (peer == null || !peer.IsReady()) return;

            string name = pkg.ReadString();
            string[] args = new string[pkg.ReadInt()];
            for (int i = 0; i < args.Length; i++) args[i] = pkg.ReadString();

            TerminalOutput output = TerminalOutput.ToPlayer(rpc);
            // Names are looked up in lower case. An unknown name leaves command null, skips the
            // admin check and is still handed to ExecuteFromNetwork.
            TerminalManager.Registry.TryGetValue(name.ToLowerInvariant(), out ModCommand command);
            // Admin rights are looked up by the peer's socket host name.
            if (command != null && command.RequiresAdmin && !ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))
            {
                Logger.LogWarning($"{peer.m_playerName} is not an admin and may not run {name}.");
                output.Error("Only server admins can run " + name + ".", false);
                // ToPlayer output only collects lines, so without this Flush the refusal would
                // never reach the player.
                output.Flush();
                return;
            }

            // The peer's reference position goes along as the command's center, marked as present.
            TerminalManager.ExecuteFromNetwork(name, args, peer.m_refPos, true, output);
        }

        internal static void SendResponse(ZRpc player, List<KeyValuePair<OutputLevel, string>> lines)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(lines.Count);
            foreach (KeyValuePair<OutputLevel, string> line in lines)
            {
                // The level is sent as one byte and cast back to OutputLevel on the player's side.
                pkg.Write((byte)line.Key);
                pkg.Write(line.Value);
            }
            player.Invoke(ResponseRpc, pkg);
        }

        /// <summary>
        /// Player: prints the server's answer.
        /// </summary>
        static void OnResponse(ZRpc rpc, ZPackage pkg)
        {
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                OutputLevel level = (OutputLevel)pkg.ReadByte();
                TerminalManager.PrintResponse(level, pkg.ReadString());
            }
        }
    }
}
