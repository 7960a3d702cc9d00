/*
 * Keeps this mod's console commands in one registry keyed by lowercased name and routes each typed
 * command. Client-side commands run locally; server-authoritative ones run in place on the host,
 * while a client sends them to the server through TerminalNetwork and prints the answer lines as
 * they return. Init must run first: it patches Terminal.tabCycle and Terminal.updateSearch so each
 * command's own option list can take over tab completion, then registers the help, player, party
 * and admin commands. Handlers write to a TerminalOutput that is flushed after the synchronous
 * run, and again by Report callbacks when an asynchronous result arrives. The admin command edits
 * the server's ClansWorldState directly and marks changes for saving and broadcast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Clans.Client;
using Clans.Core;
using Clans.Net;
using Clans.Server;
using Clans.Server.Model;
using Clans.Settings;
using Object = System.Object;
using MemberInfo = Clans.Net.MemberInfo;
namespace Clans
{
    /// <summary>
    /// Owns the client side of the console.
    ///
    /// This manager patches Terminal directly and owns tab completion itself.
    /// </summary>
    static class TerminalManager
    {
        /// <summary>
        /// Registers the help command, which lists the others by area.
        /// </summary>
        static void RegisterHelpCommand()
        {
            // Registered in the meta area with HelpOptions as its completer, so pressing tab after
            // clans-help offers the known areas.
            new ModCommand("clans-help", "Format: [optional: area] Lists this mod's console commands, optionally just one area.",
                Help, area: "meta", options: HelpOptions);
        }

        /// <summary>
        /// Returns the distinct areas of visible commands, sorted. Input is the whole split line
        /// with the command word at index 0, so a length above two means the user has moved past
        /// the area slot and nothing is offered. Help reuses this with a two-element dummy array to
        /// get the plain area list.
        /// </summary>
        static List<string> HelpOptions(string[] input)
        {
            if (input.Length > 2) return new List<string>();
            return Registry.Values.Where(command => !command.HideFromHelp)
                .Select(command => command.Area).Distinct().OrderBy(area => area).ToList();
        }

        static void Help(ModCommandArgs args)
        {
            // A null filter is treated as no filter, and every area is listed.
            string filter = args.Args.GetString(0);
            // Areas are compared exactly, so the filter must match an area's registered case. An
            // unknown area prints the valid list and stops without listing commands.
            if (filter != null && !HelpOptions(new[] { "", "" }).Contains(filter))
            {
                args.Output.Warning("Unknown area '" + filter + "'. Areas: " +
                    string.Join(", ", HelpOptions(new[] { "", "" })), true);
                return;
            }

            args.Output.Info("Clans commands:", false);
            // Hidden commands are left out here and appear only as aliases under their canonical
            // command. Groups and the commands inside them are each sorted by name, so the output
            // order never depends on registration order.
            foreach (IGrouping<string, ModCommand> group in Registry.Values
                .Where(command => !command.HideFromHelp)
                .Where(command => filter == null || command.Area == filter)
                .GroupBy(command => command.Area)
                .OrderBy(group => group.Key))
            {
                args.Output.Info("  [" + group.Key + "]", false);
                foreach (ModCommand command in group.OrderBy(c => c.Command))
                {
                    args.Output.Detail("    " + command.Command + Tags(command) + " - " + command.Description, false);
                    string aliases = AliasesOf(command);
                    if (aliases.Length > 0) args.Output.Detail("      also accepts: " + aliases, false);
                }
            }
        }

        /// <summary>
        /// Builds the suffix printed after a command name. For example, a command that is both a
        /// cheat and admin-only gets " (cheat, admin)". A command with no flags gets an empty
        /// string, so nothing extra is printed.
        /// </summary>
        static string Tags(ModCommand command)
        {
            List<string> tags = new List<string>();
            if (command.IsCheat) tags.Add("cheat");
            if (command.RequiresAdmin) tags.Add("admin");
            if (command.ServerAuthoritative) tags.Add("server");
            return tags.Count == 0 ? string.Empty : " (" + string.Join(", ", tags) + ")";
        }

        /// <summary>
        /// Aliases are hidden registry entries whose Canonical equals this command's Command, and
        /// the match is case-sensitive. The names come back sorted and comma-joined, or as an empty
        /// string when there are none, which Help uses to skip the line.
        /// </summary>
        static string AliasesOf(ModCommand command)
        {
            return string.Join(", ", Registry.Values
                .Where(other => other.HideFromHelp && other.Canonical == command.Command)
                .Select(other => other.Command).OrderBy(name => name));
        }

        /// <summary>
        /// Every command the console knows, keyed by lowercased name. Register writes it and Lookup
        /// reads it, so help, execution and tab completion all see the same set. A later command
        /// with the same key replaces the earlier one.
        /// </summary>
        internal static readonly Dictionary<string, ModCommand> Registry =
            new Dictionary<string, ModCommand>();

        internal const string CommandPrefix = "clans";

        /// <summary>
        /// The terminal that sent the latest request to the server; PrintResponse writes the
        /// answers there. Only one is kept, so a second request from another terminal redirects the
        /// answers to a still-pending earlier request.
        /// </summary>
        static Terminal responseTerminal;
        /// <summary>
        /// Guards Init so the Terminal patches and command registration happen only once, even if
        /// Init is called again.
        /// </summary>
        static bool initialized;
        static Harmony harmony;

        internal static void Init()
        {
            if (initialized) return;
            initialized = true;

            // Every patch made during Init uses this one id, including the patches TerminalNetwork
            // makes with the instance handed to it below.
            harmony = new Harmony("BralaDex.Clans.terminal");

            PatchTabCompletion("tabCycle");
            PatchTabCompletion("updateSearch");

            TerminalNetwork.Init(harmony);

            RegisterCommands();

            // Registry.Count includes hidden alias entries, so this number can exceed the count of
            // commands that help lists.
            Logger.LogDebug($"Registered {Registry.Count} console commands.");
        }

        /// <summary>
        /// Adds ContextOptionsPrefix as a prefix on the named Terminal method. A missing method or
        /// a failed patch is only logged, so the game keeps its own completion for that path and
        /// Init carries on.
        /// </summary>
        static void PatchTabCompletion(string methodName)
        {
            // Both of these rebuild the options list and pick a word. Patching
            // only tabCycle left typing alone with completions that never
            // updated, because typing goes through updateSearch instead.
            try
            {
                MethodInfo method = AccessTools.Method(typeof(Terminal), methodName);
                if (method == null)
                {
                    Logger.LogWarning($"Terminal.{methodName} not found; per-argument tab completion is disabled.");
                    return;
                }

                harmony.Patch(method,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(TerminalManager), nameof(ContextOptionsPrefix))));
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Could not patch Terminal.{methodName} for tab completion: {ex.Message}");
            }
        }

        internal static void Register(ModCommand command)
        {
            // Stores the command under its lowercased name, overwriting any earlier command with
            // the same key.
            Registry[Key(command.Command)] = command;
        }

        static string Key(string name)
        {
            // Null becomes the empty string, and case is folded with the invariant culture, so
            // 'Clans-State' and 'clans-state' share one key.
            return (name ?? string.Empty).ToLowerInvariant();
        }

        static ModCommand Lookup(string name)
        {
            // TryGetValue leaves command null for an unknown name, so callers get null rather than
            // an exception.
            Registry.TryGetValue(Key(name), out ModCommand command);
            return command;
        }

        /// <summary>
        /// Runs one typed command.
        ///
        /// Client-side work happens at once; server work is sent to the server
        /// and answered later, in plain view.
        /// </summary>
        internal static void Execute(string name, Terminal.ConsoleEventArgs consoleArgs)
        {
            ModCommand command = Lookup(name);
            // Unknown names return silently, with no output.
            if (command == null) return;

            // args[0] is the command itself.
            string[] args = consoleArgs.Args.Skip(1).ToArray();
            // Output goes to the terminal the command was typed into. Each branch below either
            // runs the command or prints one error and returns.
            TerminalOutput output = TerminalOutput.Local(consoleArgs.Context);

            // Commands not marked server-authoritative never touch the network and do not need a
            // world.
            if (!command.ServerAuthoritative)
            {
                Invoke(command, args, output);
                return;
            }

            if (ZNet.instance == null)
            {
                output.Error("You must be in a world to use " + command.Canonical + ".", true);
                return;
            }

            // On the server itself the command runs in-process without a round trip. It returns
            // before the admin check below, which applies only to clients.
            if (ZNet.instance.IsServer())
            {
                Invoke(command, args, output);
                return;
            }

            // Uses the synced admin flag to keep a non-admin client from sending an admin request
            // at all.
            if (command.RequiresAdmin && !SynchronizationManager.Instance.PlayerIsAdmin)
            {
                output.Error("Only server admins can run " + command.Canonical + " from a client.", true);
                return;
            }

            // ZRoutedRpc.GetServerPeer needs root privileges and silently
            // returns null for anyone else, which left this throwing a
            // NullReferenceException and the command doing nothing at all.
            ZRpc server = ZNet.instance.GetServerRPC();
            if (server == null)
            {
                output.Error("No server connection, so " + command.Canonical + " cannot be sent.", true);
                return;
            }

            // Remembered before sending so PrintResponse knows where to write the server's lines.
            // The request carries the command's canonical name rather than the name that was
            // typed.
            responseTerminal = consoleArgs.Context;
            output.Info("Asked the server to run " + command.Canonical + "; its output follows.", true);
            TerminalNetwork.SendRequest(server, command.Canonical, args);
        }

        /// <summary>
        /// Runs a command the server received from a client.
        /// </summary>
        internal static void ExecuteFromNetwork(string name, string[] args, Vector3 center, bool hasCenter, TerminalOutput output)
        {
            // Looks up the same registry as local execution. Names that are unknown or not marked
            // ServerAuthoritative get an error that must be flushed here, because Invoke and its
            // finally block are never reached on this path.
            ModCommand command = Lookup(name);
            if (command == null || !command.ServerAuthoritative)
            {
                output.Error("'" + name + "' is not a server-runnable command.", true);
                output.Flush();
                return;
            }

            // Center and hasCenter are passed through as received from the request, instead of
            // being taken from Player.m_localPlayer.
            Invoke(command, args, center, hasCenter, output);
        }

        static void Invoke(ModCommand command, string[] args, TerminalOutput output)
        {
            // Local overload: the center is the local player's position. When no local player
            // exists, hasCenter is false and the center stays Vector3.zero.
            Vector3 center = Vector3.zero;
            bool hasCenter = false;
            if (Player.m_localPlayer != null)
            {
                center = Player.m_localPlayer.transform.position;
                hasCenter = true;
            }

            Invoke(command, args, center, hasCenter, output);
        }

        static void Invoke(ModCommand command, string[] args, Vector3 center, bool hasCenter, TerminalOutput output)
        {
            // Wraps the handler so an exception becomes one error line plus a logged stack trace,
            // rather than escaping into the console. The finally Flush runs on every path;
            // handlers that finish later through a Report callback flush again themselves.
            try
            {
                command.Action(new ModCommandArgs(args, center, hasCenter, output));
            }
            catch (Exception ex)
            {
                output.Error(command.Canonical + " failed: " + ex.Message, true);
                Logger.LogError($"{command.Canonical} threw: {ex}");
            }
            finally
            {
                output.Flush();
            }
        }

        /// <summary>
        /// Called when the server answers one of our requests.
        /// </summary>
        internal static void PrintResponse(OutputLevel level, string line)
        {
            // Each answer line is logged first. It is then printed to the requesting terminal, or
            // to Console.instance when no requesting terminal is remembered.
            TerminalOutput.LogLine(level, line);

            Terminal target = responseTerminal != null ? responseTerminal : null;
            if (target == null && Console.instance != null) target = Console.instance;
            TerminalOutput.PrintTo(target, level, line);
        }

        // ----- Tab completion ------------------------------------------------

        /// <summary>
        /// Prefix on Terminal.tabCycle and Terminal.updateSearch.
        ///
        /// When the text has something already typed after the command name we
        /// ask the command what to offer, instead of the game's generic lists.
        ///
        /// Declines - letting the game do its own thing - when the game is using
        /// its own prefix, when the first word is not one of our commands, or
        /// when the command has nothing of its own to offer.
        /// </summary>
        static void ContextOptionsPrefix(Terminal __instance, ref string word,
            ref List<string> options, bool usePrefix)
        {
            // usePrefix means the game is completing against its own prefix list, so that path is
            // left alone. Returning without touching the ref parameters lets the original method
            // run unchanged.
            if (usePrefix || __instance == null || __instance.m_input == null) return;

            // Splitting on single spaces keeps a trailing empty element: 'clans-apply ' gives
            // ["clans-apply", ""]. So completion starts as soon as a space follows the command
            // name, and fewer than two parts means only the command word is being typed.
            string[] args = (__instance.m_input.text ?? string.Empty).Split(' ');
            if (args.Length < 2) return;

            // When m_tabPrefix is non-zero, the first character of the first word is dropped
            // before lookup, so a leading prefix character does not stop the command from being
            // found. An empty first word stays empty.
            string typed = __instance.m_tabPrefix == 0
                ? args[0]
                : (args[0].Length == 0 ? string.Empty : args[0].Substring(1));

            ModCommand command = Lookup(typed);
            if (command == null) return;

            // The whole split line goes to the command's completer, which chooses its list by
            // position. A null or empty list declines, and the game's own completion carries on.
            List<string> offered = command.GetTabOptions(args);
            if (offered == null || offered.Count == 0) return;

            // Replacing options and word hands the original method the command's list in place of
            // its own. The word becomes the last, partly typed argument, e.g. 'Iron' in
            // 'clans-admin xp Iron'.
            options = offered;
            word = args[args.Length - 1];
        }

        // ----- Commands ------------------------------------------------------

        static void RegisterCommands()
        {
            // Help reads Registry when it runs, not when it is registered, so commands registered
            // after it still appear in its listing.
            RegisterHelpCommand();
            RegisterPlayerCommands();
            RegisterPartyCommands();
            RegisterAdminCommands();
        }

        // ----- Player commands ----------------------------------------------

        static void RegisterPlayerCommands()
        {
            // None of the commands here passes a serverAuthoritative flag. Those that change data
            // hand ClientActions a Report callback, which prints the outcome once the result comes
            // back.
            new ModCommand("clans-state", "Shows what your client knows: your clan, rank, applications and the clans on this server.",
                State, area: "clan");
            new ModCommand("clans-list", "Lists every clan on this server.",
                ListClans, area: "clan");
            new ModCommand("clans-ping", "Measures the round trip to the Clans server.",
                Ping, area: "debug");
            new ModCommand("clans-net", "Shows Clans network traffic on this machine, per message type.",
                NetStats, area: "debug");

            // Everyone may found, apply, withdraw and work on a clan of their
            // own: the server decides.
            new ModCommand("clans-create", "Format: [name] Founds a clan, paying the creation fee.",
                args =>
                {
                    // Founds the clan with an empty description, the default emblem and recruiting
                    // open. Status and recruiting can be changed afterwards with clans-status and
                    // clans-recruiting.
                    string name = args.Args.GetStringFrom(0);
                    ClientActions.CreateClan(name, string.Empty,
                        global::Clans.Settings.ClansSettings.Emblems.Default, true,
                        Report(args, "Founded " + name + "."));
                }, area: "clan");

            new ModCommand("clans-apply", "Format: [clan name] Applies to join a clan.",
                args =>
                {
                    // FindClan prints its own error and returns null for an unknown name, so a
                    // request is only sent for a clan in the client's cached list.
                    ClanSummary clan = FindClan(args, args.Args.GetStringFrom(0));
                    if (clan != null) ClientActions.Apply(clan.Id, string.Empty,
                        Report(args, "Applied to " + clan.Name + "."));
                }, area: "clan", options: ClanNameOptions);

            new ModCommand("clans-withdraw", "Format: [clan name] Withdraws an application.",
                args =>
                {
                    ClanSummary clan = FindClan(args, args.Args.GetStringFrom(0));
                    if (clan != null) ClientActions.WithdrawApplication(clan.Id,
                        Report(args, "Withdrew from " + clan.Name + "."));
                }, area: "clan", options: ClanNameOptions);

            new ModCommand("clans-accept", "Format: [player] Accepts an application to your clan.",
                args =>
                {
                    // Applications are matched by character name but resolved by account, which is
                    // the key ClientActions receives.
                    ApplicationInfo app = FindApplication(args, args.Args.GetStringFrom(0));
                    if (app != null) ClientActions.ResolveApplication(app.Account, true,
                        Report(args, "Accepted " + app.Name + "."));
                }, area: "clan", options: ApplicantOptions);

            new ModCommand("clans-decline", "Format: [player] Declines an application to your clan.",
                args =>
                {
                    ApplicationInfo app = FindApplication(args, args.Args.GetStringFrom(0));
                    if (app != null) ClientActions.ResolveApplication(app.Account, false,
                        Report(args, "Declined " + app.Name + "."));
                }, area: "clan", options: ApplicantOptions);

            new ModCommand("clans-leave", "Leaves your clan. A leader must hand over leadership first, unless they are the last member.",
                args => ClientActions.Leave(Report(args, "You left your clan.")), area: "clan");

            new ModCommand("clans-kick", "Format: [player] Removes a member below your rank.",
                args =>
                {
                    MemberInfo member = FindMember(args, args.Args.GetStringFrom(0));
                    if (member != null) ClientActions.Kick(member.Account, Report(args, "Kicked " + member.Name + "."));
                }, area: "clan", options: MemberOptions);

            // Step -1 moves toward index 0, the top of clan.Ranks; MoveRank enforces the bounds.
            new ModCommand("clans-promote", "Format: [player] Moves a member one rank up.",
                args => MoveRank(args, -1), area: "clan", options: MemberOptions);

            new ModCommand("clans-demote", "Format: [player] Moves a member one rank down.",
                args => MoveRank(args, 1), area: "clan", options: MemberOptions);

            new ModCommand("clans-transfer", "Format: [player] Makes another member the leader. You step down one rank.",
                args =>
                {
                    MemberInfo member = FindMember(args, args.Args.GetStringFrom(0));
                    if (member != null) ClientActions.TransferLeader(member.Account,
                        Report(args, member.Name + " now leads the clan."));
                }, area: "clan", options: MemberOptions);

            // The typed text goes to ClientActions.Disband as the confirmation name. Nothing is
            // compared on the client before the request is sent.
            new ModCommand("clans-disband", "Format: [clan name] Ends your clan. Type its name to confirm.",
                args => ClientActions.Disband(args.Args.GetStringFrom(0), Report(args, "Your clan was disbanded.")), area: "clan");

            new ModCommand("clans-status", "Format: [text] Sets your clan's status message.",
                args =>
                {
                    ClanDetailInfo clan = ClanClient.MyClan;
                    if (clan == null) { args.Output.Error("You are not in a clan.", true); return; }
                    // EditInfo takes status, description and recruiting together. The cached
                    // description and recruiting flag are therefore sent back unchanged alongside
                    // the new status.
                    ClientActions.EditInfo(args.Args.GetStringFrom(0), clan.Description,
                        clan.Recruiting, Report(args, "Status updated."));
                }, area: "clan");

            new ModCommand("clans-recruiting", "Format: [on/off] Opens or closes your clan to applications.",
                args =>
                {
                    ClanDetailInfo clan = ClanClient.MyClan;
                    if (clan == null) { args.Output.Error("You are not in a clan.", true); return; }
                    // Only the word off, in any case, closes recruitment. With no argument the
                    // default is on, and any other word, such as 'no', also counts as on.
                    bool recruiting = !args.Args.GetString(0, "on").Equals("off", StringComparison.OrdinalIgnoreCase);
                    ClientActions.EditInfo(clan.Status, clan.Description, recruiting,
                        Report(args, recruiting ? "Your clan is recruiting." : "Your clan is closed to applications."));
                }, area: "clan", options: input => new List<string> { "on", "off" });

            new ModCommand("clans-donate", "Format: [coins] Puts coins from your inventory into the clan treasury.",
                args =>
                {
                    int amount = args.Args.GetInt(0, 0);
                    // The success text is built now, using the typed amount, and is printed only
                    // if the server's result is Ok.
                    ClientActions.Donate(amount, Report(args, "Donated " + amount + " coins."));
                }, area: "clan");

            new ModCommand("clans-takecoins", "Format: [coins] Takes coins out of the clan treasury, if your rank may.",
                args =>
                {
                    int amount = args.Args.GetInt(0, 0);
                    ClientActions.WithdrawTreasury(amount, Report(args, amount + " coins are on their way."));
                }, area: "clan");
        }

        static System.Action<NetResult> Report(ModCommandArgs args, string success)
        {
            // Builds the completion callback for an asynchronous client action. An Ok result
            // prints the success text; any other result prints its own message. The callback
            // flushes by itself because the result arrives after Invoke's finally block has
            // already flushed the synchronous output.
            return result =>
            {
                if (result.Ok) args.Output.Info(success, true);
                else args.Output.Error(result.Message(), true);
                args.Output.Flush();
            };
        }

        static void State(ModCommandArgs args)
        {
            // Reads only the client's cached ClanClient state; nothing is requested from the
            // server.
            if (!ClanClient.Welcomed)
            {
                args.Output.Warning("Not connected to a Clans server yet.", true);
                return;
            }

            args.Output.Info("Account   : " + ClanClient.MyAccount, false);

            ClanDetailInfo clan = ClanClient.MyClan;
            if (clan == null)
            {
                args.Output.Info("Clan      : none", false);
                // Without a clan, pending applications are listed by clan name. The numeric id is
                // shown instead when that clan is not in the cache.
                foreach (long id in ClanClient.Me.Applications)
                {
                    args.Output.Detail("Applied to: " + (ClanClient.Clan(id)?.Name ?? id.ToString()), false);
                }
            }
            else
            {
                args.Output.Info($"Clan      : {clan.Name} (level {clan.Level}, {clan.Xp} xp, treasury {clan.Treasury})", false);
                args.Output.Detail("Rank      : " + Loc(clan.Rank(ClanClient.Me.RankId)?.Name), false);
                args.Output.Detail("Can       : " + string.Join(", ", ClanPermissions.Split(ClanClient.Me.Permissions)), false);
                args.Output.Detail("Status    : " + clan.Status, false);

                // Members are ordered by rank index, so the leader rank at index 0 comes first.
                foreach (MemberInfo member in clan.Members.OrderBy(m => clan.RankIndex(m.RankId)))
                {
                    args.Output.Detail($"  {Loc(clan.Rank(member.RankId)?.Name),-12} {member.Name}" +
                        (member.Online ? " (online)" : string.Empty), false);
                }

                foreach (ApplicationInfo application in clan.Applications)
                    args.Output.Detail("  applicant    " + application.Name + " " + application.Message, false);

                // Prints at most the last five log entries, oldest first. With 12 entries i runs
                // from 7 to 11; with 3 entries it runs from 0 to 2. Each entry goes through
                // NetResult, so log tokens get the same message formatting as results.
                for (int i = Math.Max(0, clan.Log.Count - 5); i < clan.Log.Count; i++)
                {
                    LogInfo entry = clan.Log[i];
                    args.Output.Detail("  log: " + new NetResult(true, entry.Token, entry.Args).Message(), false);
                }
            }

            args.Output.Detail($"Clans on server: {ClanClient.Clans.Count}, players online: {ClanClient.Roster.Count}, wars: {ClanClient.Wars.Count}", false);
            // PeriodEndUtc minus ServerNow is the number of seconds left in the week. FormatSpan
            // shows an end that has already passed as zero.
            args.Output.Detail("Week resets in " + FormatSpan(ClanClient.PeriodEndUtc - ClanClient.ServerNow), false);
        }

        static void ListClans(ModCommandArgs args)
        {
            if (ClanClient.Clans.Count == 0) { args.Output.Info("No clans yet.", false); return; }

            // Clans are listed highest level first, with ties broken by name.
            foreach (ClanSummary clan in ClanClient.Clans.Values
                .OrderByDescending(c => c.Level).ThenBy(c => c.Name))
            {
                args.Output.Info($"{clan.Name} - level {clan.Level}, {clan.MemberCount} members, led by {clan.LeaderName}" +
                    (clan.Recruiting ? ", recruiting" : string.Empty), false);
            }
        }

        static void Ping(ModCommandArgs args)
        {
            // The handler is declared before it is assigned so the lambda can unsubscribe itself.
            // It therefore fires for one pong only, and it flushes because the reply arrives after
            // Invoke has already flushed.
            Action<float> handler = null;
            handler = ms =>
            {
                ClanClient.PongReceived -= handler;

                args.Output.Info($"Clans round trip: {ms:0} ms", true);
                args.Output.Flush();
            };

            ClanClient.PongReceived += handler;
            ClientActions.Ping();
        }

        static void NetStats(ModCommandArgs args)
        {
            args.Output.Info("Sent:", false);
            // Per-Op byte counters from ClanNet, largest first in each direction. Op names are
            // padded to 22 characters and totals are right-aligned to 10, so the columns line up.
            foreach (KeyValuePair<Op, long> entry in ClanNet.BytesSent.OrderByDescending(e => e.Value))
                args.Output.Detail($"  {entry.Key,-22} {entry.Value,10} bytes", false);

            args.Output.Info("Received:", false);
            foreach (KeyValuePair<Op, long> entry in ClanNet.BytesReceived.OrderByDescending(e => e.Value))
                args.Output.Detail($"  {entry.Key,-22} {entry.Value,10} bytes", false);
        }

        static void MoveRank(ModCommandArgs args, int step)
        {
            // Moves a member by step positions in clan.Ranks, where index 0 is the leader rank and
            // higher indexes are lower ranks. Index 0 is never a valid target here, so making
            // someone leader goes through clans-transfer.
            ClanDetailInfo clan = ClanClient.MyClan;
            MemberInfo member = FindMember(args, args.Args.GetStringFrom(0));
            if (clan == null || member == null) return;

            int newIndex = clan.RankIndex(member.RankId) + step;
            // With four ranks: promoting a member at index 1 gives 0 and is refused. Demoting one
            // at index 3 gives 4, equal to Ranks.Count, and is also refused. Demoting from index 1
            // gives 2 and goes ahead.
            if (newIndex < 1 || newIndex >= clan.Ranks.Count)
            {
                args.Output.Error(step < 0
                    ? "Use clans-transfer to make someone the leader."
                    : member.Name + " is already in the lowest rank.", true);
                return;
            }

            RankDef rank = clan.Ranks[newIndex];
            ClientActions.SetRank(member.Account, rank.Id, Report(args, member.Name + " is now " + Loc(rank.Name) + "."));
        }

        /// <summary>
        /// Rank names come through localisation keys, so they are localised
        /// before they are shown.
        /// </summary>
        static string Loc(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        static string FormatSpan(long seconds)
        {
            // Example: 90061 seconds is one day, one hour and 61 seconds, shown as '1d 1h'. 3720
            // seconds is under a day, shown as '1h 2m'. A negative span is clamped and shows as
            // '0h 0m'.
            if (seconds < 0) seconds = 0;
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            return span.TotalDays >= 1
                ? $"{(int)span.TotalDays}d {span.Hours}h"
                : $"{span.Hours}h {span.Minutes}m";
        }

        static ClanSummary FindClan(ModCommandArgs args, string name)
        {
            // Each Find helper prints its own error and returns null, so callers need only a null
            // check before acting. Names are matched ignoring case.
            ClanSummary clan = ClanClient.Clans.Values.FirstOrDefault(
                c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (clan == null) args.Output.Error("No clan called '" + name + "'.", true);
            return clan;
        }

        static MemberInfo FindMember(ModCommandArgs args, string name)
        {
            // Searches only the caller's own clan, by character name.
            ClanDetailInfo clan = ClanClient.MyClan;
            if (clan == null) { args.Output.Error("You are not in a clan.", true); return null; }

            MemberInfo member = clan.Members.FirstOrDefault(
                m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (member == null) args.Output.Error("No member called '" + name + "'.", true);
            return member;
        }

        static ApplicationInfo FindApplication(ModCommandArgs args, string name)
        {
            ClanDetailInfo clan = ClanClient.MyClan;
            if (clan == null) { args.Output.Error("You are not in a clan.", true); return null; }

            ApplicationInfo app = clan.Applications.FirstOrDefault(
                a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            if (app == null) args.Output.Error("No application from '" + name + "'.", true);
            return app;
        }

        static List<string> ClanNameOptions(string[] input)
        {
            // These completers ignore their input and build a fresh list from the client cache on
            // each call. The member and applicant lists are empty outside a clan.
            return ClanClient.Clans.Values.Select(c => c.Name).ToList();
        }

        static List<string> MemberOptions(string[] input)
        {
            return ClanClient.MyClan?.Members.Select(m => m.Name).ToList() ?? new List<string>();
        }

        static List<string> ApplicantOptions(string[] input)
        {
            return ClanClient.MyClan?.Applications.Select(a => a.Name).ToList() ?? new List<string>();
        }

        // ----- Admin commands -----------------------------------------------

        static readonly string[] AdminSubcommands =
            { "save", "list", "fakeclan", "fakeapply", "xp", "gold", "level",
              "war", "week", "activity", "bounties", "disband" };
        static void RegisterAdminCommands()
        {
            // One verb with its sub-commands inside.
            new ModCommand("clans-admin", "Format: [save | list | fakeclan name members | fakeapply clan count | xp clan amount | gold clan amount | level clan [+n/-n/n] | war clanA clanB start/end | week +n/-n/reset | activity list/win id/fail id/reset clan [type] | bounties [clan] | disband clan] Server-side clan administration.",
                Admin, area: "admin", options: AdminOptions,
                requiresAdmin: true, serverAuthoritative: true);
        }

        /// <summary>
        /// Completes clans-admin by position in the split line: index 0 is the command, 1 the
        /// subcommand, and later indexes its arguments. For example, 'clans-admin war ' has three
        /// parts, so the first clan is offered; 'clans-admin war A B ' has five, so start and end
        /// are offered.
        /// </summary>
        static List<string> AdminOptions(string[] input)
        {
            // Position 1 is the sub-command.
            if (input.Length <= 2) return new List<string>(AdminSubcommands);

            string sub = input[1].ToLowerInvariant();
            // && binds tighter than ||. So this reads: a clan name in slot 2 for the listed
            // subcommands, or a second clan name in slot 3 for war.
            if (input.Length == 3 && (sub == "fakeapply" || sub == "xp" || sub == "gold"
                || sub == "level" || sub == "disband" || sub == "war" || sub == "bounties")
                || input.Length == 4 && sub == "war")
            {
                // Spaces in clan names become underscores so each name stays one space-separated
                // argument. AdminClan turns them back, so 'Iron_Wolves' finds 'Iron Wolves'.
                return ClanClient.Clans.Values.Select(c => c.Name.Replace(' ', '_')).ToList();
            }

            // Offers the relative steps first, then every absolute level from 1 to MaxLevel.
            if (sub == "level" && input.Length == 4)
                return new List<string> { "+1", "-1" }.Concat(
                    Enumerable.Range(1, ClansSettings.Levels.MaxLevel)
                        .Select(l => l.ToString())).ToList();

            if (sub == "week" && input.Length == 3)
                return new List<string> { "+1", "-1", "reset" };

            if (sub == "activity" && input.Length == 3)
                return new List<string> { "list", "win", "fail", "reset" };
            if (sub == "activity" && input.Length == 4 && input[2].ToLowerInvariant() == "reset")
                return ClanClient.Clans.Values.Select(c => c.Name.Replace(' ', '_')).ToList();
            // Activity type names are offered only after 'reset clan', matching the optional type
            // that the reset branch accepts.
            if (sub == "activity" && input.Length == 5 && input[2].ToLowerInvariant() == "reset")
                return TerminalArgs.Names<ActivityType>();

            if (sub == "war" && input.Length == 5)
                return new List<string> { "start", "end" };

            return new List<string>();
        }

        static ClanRecord AdminClan(ModCommandArgs args, int index)
        {
            // Underscores are turned back into spaces before the lookup. A missing argument is
            // looked up as the empty name, and any failed lookup prints the same not-found error.
            string name = args.Args.GetString(index, string.Empty).Replace('_', ' ');
            ClanRecord clan = ClanRules.ClanByName(name);
            if (clan == null) args.Output.Error("No clan called '" + name + "'.", true);
            return clan;
        }

        static void Admin(ModCommandArgs args)
        {
            // Nothing is read or written unless the store could be loaded.
            if (!ClanStore.EnsureLoaded())
            {
                args.Output.Error("Clans data is not loaded on this server.", true);
                return;
            }

            ClansWorldState state = ClanStore.State;
            // Argument 0 is the subcommand, matched ignoring case, and its own arguments start at
            // 1. A missing subcommand becomes the empty string and falls through to the default
            // error.
            string sub = args.Args.GetString(0, string.Empty).ToLowerInvariant();

            switch (sub)
            {
                case "save":
                    ClanStore.Save(true);
                    args.Output.Info("Clans data saved.", true);
                    break;

                case "list":
                    foreach (ClanRecord clan in state.Clans.Values)
                    {
                        args.Output.Info($"{clan.Id}: {clan.Name} - level {ClanRules.Level(clan)} ({clan.Xp} xp), {clan.Members.Count} members, treasury {clan.Treasury}, {clan.Storage.SharedTabs.Count} tabs", true);
                    }

                    // The undelivered figure is the total count of items across all mailbox
                    // entries.
                    args.Output.Detail($"{state.Accounts.Count} accounts, {Sessions.Count} online, {state.Wars.Count} wars, {state.Mailbox.Sum(m => m.Value.Count)} undelivered", true);
                    break;

                case "fakeclan":
                {
                    string name = args.Args.GetString(1, string.Empty).Replace('_', ' ');
                    // Size counts the leader, defaults to 3 and is clamped to 1..50. Size 3 gives
                    // a leader plus members 1 and 2.
                    int size = Math.Max(1, Math.Min(50, args.Args.GetInt(2, 3)));

                    // The name goes through the same check used elsewhere. Any problem token is
                    // shown with the configured minimum and maximum name lengths as its arguments.
                    string problem = ClanRules.CheckName(name, 0);
                    if (problem != null) { args.Output.Error("'" + name + "' cannot be used: " + new NetResult(false, problem, new[] { ClansConfig.NameMinLength.Value.ToString(), ClansConfig.NameMaxLength.Value.ToString() }).Message(), true); return; }

                    // Fake accounts take the form 'fake:name:index'. Index 0 is the founder, and
                    // each later index joins at the clan's entry rank.
                    ClanRecord clan = ClanService.Found("fake:" + name + ":0", name + " Leader", name,
                        "A clan made for testing.", ClansSettings.Emblems.Default.Clone(), true);
                    for (int i = 1; i < size; i++)
                        ClanService.AddMember(clan, $"fake:{name}:{i}", $"{name} Member {i}", ClanRules.EntryRank(clan).Id);

                    args.Output.Info($"Made {name} with {size} fake members.", true);
                    break;
                }

                case "fakeapply":
                {
                    ClanRecord clan = AdminClan(args, 1);
                    if (clan == null) return;
                    // Count defaults to 1 and is clamped to 1..20.
                    int count = Math.Max(1, Math.Min(20, args.Args.GetInt(2, 1)));

                    // Numbering starts at the current application count and skips any account id
                    // that already exists. With two applications and fake:applicant:<id>:2 taken,
                    // the first new account is :3. The counter then stands at 4, so the character
                    // is named 'Applicant 4', one above its account index.
                    int next = clan.Applications.Count;
                    for (int i = 0; i < count; i++)
                    {
                        // An account made by an earlier call (since accepted or declined, or still applying) is not used again.
                        string account;
                        do { account = $"fake:applicant:{clan.Id}:{next++}"; } while (ClanRules.Account(account) != null);
                        // The call with true returns the record for the new account, which is then
                        // filled in.
                        AccountRecord record = ClanRules.Account(account, true);
                        record.LastCharacterName = $"Applicant {next}";
                        // The application is recorded on both sides: in the account's pending list
                        // and in the clan's application list.
                        record.PendingApplications.Add(clan.Id);
                        clan.Applications.Add(new ApplicationRecord
                        {
                            Account = account,
                            CharacterName = record.LastCharacterName,
                            Message = "Let me in!",
                            CreatedUtc = ClanStore.Now
                        });
                    }

                    // Only this clan's detail is marked for broadcast. The store is marked dirty
                    // so the new accounts and applications are saved.
                    Broadcaster.MarkDetail(clan.Id);
                    ClanStore.MarkDirty();
                    args.Output.Info($"Added {count} fake applications to {clan.Name}.", true);
                    break;
                }

                case "xp":
                {
                    ClanRecord clan = AdminClan(args, 1);
                    if (clan == null) return;
                    int amount = args.Args.GetInt(2, 0);

                    // Only positive amounts are accepted; this branch never removes experience.
                    if (amount <= 0)
                    {
                        args.Output.Error("Give the experience to add as a whole number above 0.", true);
                        return;
                    }

                    ClanRules.AddXp(clan, amount, "$clans_reason_admin");
                    int level = ClanRules.Level(clan);
                    // Standing example: at level 2, with the next level needing 500 xp, a clan at
                    // 420 shows '80 short of level 3'. At 520 it shows it has the experience for
                    // level 3. With no next level, it is at the top.
                    ClanLevelDef next = ClanRules.NextLevel(clan);

                    // Say where the clan stands and what the next level wants.
                    string standing = next == null
                        ? "the top level"
                        : (clan.Xp >= next.XpRequired
                            ? $"has the experience for level {level + 1}"
                            : $"{next.XpRequired - clan.Xp} short of level {level + 1}");
                    args.Output.Info($"{clan.Name} now has {clan.Xp} xp (level {level}, {standing}).", true);
                    break;
                }

                case "gold":
                {
                    ClanRecord clan = AdminClan(args, 1);
                    if (clan == null) return;

                    ClanRules.AddTreasury(clan, args.Args.GetInt(2, 0));
                    args.Output.Info($"{clan.Name}'s treasury is now {clan.Treasury}.", true);
                    break;
                }

                case "level":
                {
                    ClanRecord clan = AdminClan(args, 1);
                    if (clan == null) return;

                    // The default is '+1'. int.TryParse accepts a leading sign, so '+2', '-1' and
                    // '7' all parse; whether the value is relative is decided below by the sign
                    // character alone.
                    string arg = args.Args.GetString(2, "+1");
                    if (!int.TryParse(arg, out int amount))
                    {
                        args.Output.Error("Use +n or -n to move the level, or a number to set it.", true);
                        return;
                    }

                    int before = ClanRules.Level(clan);
                    int max = ClansSettings.Levels.MaxLevel;
                    bool relative = arg.StartsWith("+") || arg.StartsWith("-");
                    // The result is clamped to 1..MaxLevel. With level 3 and MaxLevel 10: '+2'
                    // gives 5, '-5' gives 1, '7' gives 7 and '12' gives 10.
                    int level = Math.Max(1, Math.Min(max, relative ? before + amount : amount));

                    // Refuse before touching the record.
                    if (level == before)
                    {
                        args.Output.Error($"{clan.Name} is already level {before} (levels go from 1 to {max}).", true);
                        return;
                    }

                    // Setting the level clears the per-level contributions and raises xp to at
                    // least the new level's requirement. Xp is never lowered, so a clan moved down
                    // keeps its xp.
                    clan.Level = level;
                    clan.LevelContributions.Clear();
                    clan.Xp = Math.Max(clan.Xp, ClansSettings.Levels.Get(level).XpRequired);

                    ApiEvents.LevelChanged(clan, before);

                    // Both directions add a clan log entry, but only a raise notifies the clan.
                    if (level > before)
                    {
                        ClanRules.Log(clan, "$clans_log_levelup", level.ToString());
                        ClanService.NotifyClan(clan, null, "$clans_notice_levelup", level.ToString());
                    }
                    else
                    {
                        ClanRules.Log(clan, "$clans_log_level_lowered", level.ToString());
                    }

                    // Both the detail and the directory are marked, and the store is marked dirty.
                    Broadcaster.MarkDetail(clan.Id);
                    Broadcaster.MarkDirectory();
                    ClanStore.MarkDirty();
                    args.Output.Info($"{clan.Name} is now level {level}.", true);
                    break;
                }

                case "war":
                {
                    ClanRecord a = AdminClan(args, 1);
                    ClanRecord b = AdminClan(args, 2);
                    // AdminClan prints its own error for an unknown name. Naming the same clan
                    // twice returns with no message.
                    if (a == null || b == null || a.Id == b.Id) return;

                    WarRecord existing = WarService.Between(a.Id, b.Id);
                    // Only the word end, in any case, ends a war. Anything else, including a
                    // missing argument, starts one.
                    if (args.Args.GetString(3, "start").Equals("end", StringComparison.OrdinalIgnoreCase))
                    {
                        if (existing == null) { args.Output.Error("They are not at war.", true); return; }
                        WarService.End(existing, WarEndReason.Peace, 0);
                        args.Output.Info($"Ended the war between {a.Name} and {b.Name}.", true);
                        break;
                    }

                    // Starting a war first ends any war already between the two clans as
                    // Cancelled, and then adds a fresh Active one.
                    if (existing != null) WarService.End(existing, WarEndReason.Cancelled, 0);
                    long now = ClanStore.Now;
                    // The war starts at once, with no proposal step. The 3600L makes the
                    // hours-to-seconds product use long arithmetic; for example, 48 hours ends
                    // 172800 seconds after now. The kill target is the configured minimum, floored
                    // at 0.
                    state.Wars.Add(new WarRecord
                    {
                        Id = state.NextWarId++,
                        ClanA = a.Id,
                        ClanB = b.Id,
                        State = WarState.Active,
                        ProposedBy = "admin",
                        ProposedUtc = now,
                        StartedUtc = now,
                        EndsUtc = now + ClansConfig.WarDurationHours.Value * 3600L,
                        KillTarget = Math.Max(0, ClansConfig.WarKillTargetMin.Value)
                    });
                    Broadcaster.MarkDirectory();
                    ClanStore.MarkDirty();
                    args.Output.Info($"{a.Name} and {b.Name} are now at war.", true);
                    break;
                }

                case "week":
                {
                    string arg = args.Args.GetString(1, "+1");
                    // 'reset' clears the offset, and a number adds that many weeks, so '+2'
                    // followed by '-1' leaves one week. Anything else prints an error and nothing
                    // is changed.
                    if (arg == "reset")
                    {
                        state.DebugWeekOffsetSeconds = 0;
                    }
                    else if (int.TryParse(arg, out int weeks))
                    {
                        state.DebugWeekOffsetSeconds += weeks * WeeklyClock.Week;
                    }
                    else { args.Output.Error("Use +n, -n or reset.", true); return; }

                    // The persisted offset in state is copied into WeeklyClock.DebugOffsetSeconds.
                    // The store is marked dirty, and ActivityService is told that something
                    // changed.
                    WeeklyClock.DebugOffsetSeconds = state.DebugWeekOffsetSeconds;
                    ClanStore.MarkDirty();
                    ActivityService.MarkChanged();
                    args.Output.Info($"Week clock shifted by {state.DebugWeekOffsetSeconds / WeeklyClock.Week} weeks.", true);
                    break;
                }

                case "activity":
                {
                    // The verb sits at argument 1 and defaults to list, so 'clans-admin activity'
                    // on its own lists the running activities.
                    string verb = args.Args.GetString(1, "list").ToLowerInvariant();

                    if (verb == "list")
                    {
                        List<string> running = ActivityService.AdminDescribe();
                        if (running.Count == 0) args.Output.Info("No activities are running.", true);
                        foreach (string line in running) args.Output.Info(line, true);
                        break;
                    }

                    if (verb == "win" || verb == "fail")
                    {
                        // win and fail read the activity id from argument 2, and the verb chooses
                        // between completing and failing. A false result from AdminEnd prints the
                        // not-found error.
                        long id = args.Args.GetInt(2, 0);
                        if (!ActivityService.AdminEnd(id, verb == "win"))
                        {
                            args.Output.Error($"No running activity {id}. See 'activity list'.", true);
                            break;
                        }

                        args.Output.Info(verb == "win" ? $"Activity {id} completed; rewards paid." : $"Activity {id} failed.", true);
                        break;
                    }

                    if (verb == "reset")
                    {
                        ClanRecord clan = AdminClan(args, 2);
                        if (clan == null) break;

                        ActivityType? only = null;
                        string named = args.Args.GetString(3, string.Empty);
                        if (named.Length > 0)
                        {
                            // Enum.TryParse also accepts numeric strings, so IsDefined rejects
                            // numbers such as '99' that name no ActivityType. Name matching
                            // ignores case.
                            if (!Enum.TryParse(named, true, out ActivityType parsed) || !Enum.IsDefined(typeof(ActivityType), parsed))
                            {
                                args.Output.Error("No activity type '" + named + "'. Use one of: " +
                                    string.Join(", ", TerminalArgs.Names<ActivityType>()) + ".", true);
                                break;
                            }
                            only = parsed;
                        }

                        // only stays null when no type was given. The returned list names the
                        // types whose lockout was cleared; an empty list prints the
                        // nothing-was-locked message.
                        List<ActivityType> cleared = ActivityService.AdminResetLockouts(clan, only);
                        if (cleared.Count == 0)
                            args.Output.Info(clan.Name + " had not done " + (only == null ? "any activity" : only.ToString()) + " this week, so nothing was locked.", true);
                        else
                            args.Output.Info(clan.Name + " can start " + string.Join(", ", cleared) + " again this week.", true);

                        // A running activity also blocks a new start, so name it.
                        foreach (ActivityInstance busy in ActivityService.AdminRunning(clan, only))
                            args.Output.Warning($"{busy.Type} (activity {busy.Id}) is still running, so a new one cannot start until it ends ('activity fail {busy.Id}' ends it).", true);
                        break;
                    }

                    args.Output.Error("Use list, win id, fail id or reset clan [type].", true);
                    break;
                }

                case "bounties":
                {
                    // With no clan argument, clan stays null and is passed to BountyRelay.Describe
                    // as null.
                    ClanRecord clan = null;
                    if (!string.IsNullOrEmpty(args.Args.GetString(1, string.Empty)))
                    {
                        clan = AdminClan(args, 1);
                        if (clan == null) return;
                    }

                    List<string> lines = BountyRelay.Describe(clan).ToList();
                    if (lines.Count == 0) args.Output.Info("No bounties are shared.", true);
                    foreach (string line in lines) args.Output.Info(line, true);
                    break;
                }

                case "disband":
                {
                    ClanRecord clan = AdminClan(args, 1);
                    if (clan == null) return;

                    // The confirmation line reads clan.Name from the record after DisbandClan has
                    // run.
                    ClanService.DisbandClan(clan, "an admin");
                    args.Output.Info("Disbanded " + clan.Name + ".", true);
                    break;
                }

                default:
                    args.Output.Error("Unknown subcommand '" + sub + "'. Use one of: " + string.Join(", ", AdminSubcommands) + ".", true);
                    break;
            }
        }

        // ----- Party commands ------------------------------------------------

        static void RegisterPartyCommands()
        {
            // Party commands act through PartyActions and PartyClient's cached state, and report
            // their results through Report just as the clan commands do.
            new ModCommand("clans-party", "Shows your party and raid, and any invitations waiting.",
                PartyState, area: "party");

            new ModCommand("clans-party-invite", "Format: [player] Invites an online player to your party (starting one if needed).",
                args =>
                {
                    // Invitations target an online player by character name, resolved to an
                    // account through ClanClient.Roster.
                    string account = FindOnline(args, args.Args.GetStringFrom(0));
                    if (account != null) PartyActions.Invite(account, Report(args, "Invitation sent."));
                }, area: "party", options: OnlineNameOptions);

            new ModCommand("clans-party-accept", "Accepts your newest party or raid invitation.",
                args => Answer(args, true), area: "party");

            new ModCommand("clans-party-decline", "Declines your newest party or raid invitation.",
                args => Answer(args, false), area: "party");

            new ModCommand("clans-party-leave", "Leaves your party.",
                args => PartyActions.Leave(Report(args, "You left the party.")), area: "party");

            new ModCommand("clans-party-kick", "Format: [player] Removes a member from your party (leader only).",
                args =>
                {
                    PartyClient.Member member = FindPartyMember(args, args.Args.GetStringFrom(0));
                    if (member != null) PartyActions.Kick(member.Account, Report(args, "Removed " + member.Name + "."));
                }, area: "party", options: PartyNameOptions);

            new ModCommand("clans-party-lead", "Format: [player] Makes a member the party leader (leader only).",
                args =>
                {
                    PartyClient.Member member = FindPartyMember(args, args.Args.GetStringFrom(0));
                    if (member != null) PartyActions.SetLeader(member.Account, Report(args, member.Name + " now leads the party."));
                }, area: "party", options: PartyNameOptions);

            new ModCommand("clans-raid-invite", "Format: [player] Invites another party's leader to bring their party into your raid.",
                args =>
                {
                    string account = FindOnline(args, args.Args.GetStringFrom(0));
                    if (account != null) PartyActions.InviteToRaid(account, Report(args, "Raid invitation sent."));
                }, area: "party", options: OnlineNameOptions);

            new ModCommand("clans-raid-leave", "Takes your party out of its raid (party leader only).",
                args => PartyActions.LeaveRaid(Report(args, "Your party left the raid.")), area: "party");

            new ModCommand("clans-raid-move", "Format: [player] [squad number] Moves a raid member into another squad (raid leader only).",
                args =>
                {
                    // At least two arguments are needed, because the last one is the squad number
                    // and the rest form the name.
                    if (args.Length < 2) { args.Output.Error("Format: clans-raid-move [player] [squad number]", true); return; }

                    // The squad number is last; the name is everything before it.
                    string name = string.Join(" ", args.Args.Take(args.Length - 1));
                    // Example: 'clans-raid-move Red Fox 2' joins 'Red Fox' as the name and reads 2
                    // as the squad number.
                    int squad = args.Args.GetInt(args.Length - 1, 0);

                    // Raid members are searched across all squads, not only the caller's, by name
                    // ignoring case.
                    PartyClient.Member member = PartyClient.Squads
                        .SelectMany(s => s.Members)
                        .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (member == null) { args.Output.Error("No raid member called '" + name + "'.", true); return; }

                    PartyActions.MoveToSquad(member.Account, squad, Report(args, $"Moved {member.Name} to squad {squad}."));
                }, area: "party");
        }

        static void PartyState(ModCommandArgs args)
        {
            // The message is printed but the method carries on, so any squads still in the cache
            // are listed as well.
            if (!PartyClient.InParty) args.Output.Info("You are not in a party.", false);

            for (int s = 0; s < PartyClient.Squads.Count; s++)
            {
                PartyClient.Squad squad = PartyClient.Squads[s];
                // In a raid each squad is numbered from 1 in list order; outside a raid the single
                // squad is labelled Party. The caller's own squad is found by matching PartyId.
                string label = PartyClient.InRaid ? "Squad " + (s + 1) : "Party";
                if (squad.PartyId == PartyClient.PartyId) label += " (yours)";

                args.Output.Info(label + ":", false);
                foreach (PartyClient.Member member in squad.Members)
                {
                    // Tags stack. A squad leader who also leads the raid gets ' leader
                    // raid-leader'; a member who is not online gets ' offline'.
                    string tag = (member.Account == squad.Leader ? " leader" : "")
                               + (member.Account == PartyClient.RaidLeader ? " raid-leader" : "")
                               + (member.Online ? "" : " offline");
                    args.Output.Detail("  " + member.Name + tag, false);
                }
            }

            foreach (PartyClient.InviteInfo invite in PartyClient.Invites)
                args.Output.Detail("Invitation: " + (invite.Raid ? "raid" : "party") + " from " + invite.FromName, false);
        }

        static void Answer(ModCommandArgs args, bool accept)
        {
            // Only the most recently received invitation is answered, picked by ReceivedAt.
            PartyClient.InviteInfo invite = PartyClient.Invites
                .OrderByDescending(i => i.ReceivedAt).FirstOrDefault();
            if (invite == null) { args.Output.Error("No invitation is waiting.", true); return; }

            PartyActions.Respond(invite.Id, accept,
                Report(args, accept ? "Accepted " + invite.FromName + "'s invitation." : "Declined."));
        }

        static string FindOnline(ModCommandArgs args, string name)
        {
            // Returns the account of the first roster entry whose name matches ignoring case.
            // Otherwise it prints an error and returns null.
            RosterEntry entry = ClanClient.Roster.Values.FirstOrDefault(
                r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
            if (entry == null) args.Output.Error("No online player called '" + name + "'.", true);
            return entry?.Account;
        }

        static PartyClient.Member FindPartyMember(ModCommandArgs args, string name)
        {
            PartyClient.Squad squad = PartyClient.MySquad;
            // Looks only in the caller's own squad. Outside a party MySquad is null, and the same
            // not-found error is printed.
            PartyClient.Member member = squad?.Members.FirstOrDefault(
                m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (member == null) args.Output.Error("No party member called '" + name + "'.", true);
            return member;
        }

        static List<string> OnlineNameOptions(string[] input)
        {
            return ClanClient.Roster.Values.Select(r => r.Name).ToList();
        }

        static List<string> PartyNameOptions(string[] input)
        {
            // Offers the names in the caller's own squad, or an empty list outside a party.
            return PartyClient.MySquad?.Members.Select(m => m.Name).ToList() ?? new List<string>();
        }
    }
}
