/*
 * Routes chat between Valheim's chat and the Clans channels. Current holds the channel that plain
 * typed lines go to. The InputText patch sends lines to that channel when it is a Clans channel,
 * the console commands switch channel or send directly, and Tick falls back to Say when the
 * channel stops being available. Outgoing text goes to the server with its item links split off,
 * and incoming messages and attachments are handed to ChatLog. Game chat lines with pending item
 * links are held by the SendText patch until the server answers, then replayed through SendHeld.
 */
using System;
using Clans.Compat;
using Clans.Net;
using Clans.Settings;
using Clans.UI;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace Clans.Client;

/// <summary>
/// Client side of the Clans chat channels: keeps track of which channel new text goes to,
/// sends it to the server, renders what arrives and registers the chat commands.
/// </summary>
internal static class ChatClient
{
    /// <summary>
    /// True only while SendHeld is inside Chat.SendText, which lets SendTextPatch pass that
    /// replayed line instead of catching it again.
    /// </summary>
    private static bool sendingHeld;

    internal static ChatChannel Current { get; private set; } = ChatChannel.Say;

    internal static event Action? ChannelChanged;

    internal static void Init()
    {
        ClanNet.RegisterClient(Op.ChatMessage, (reqId, body) => ChatLog.AddClans(ChatMessageInfo.Read(body)));
        ClanNet.RegisterClient(Op.ChatAttachments, (reqId, body) =>
        {
            var links = ChatAttachmentsDto.Read(body, out string senderPlatform);
            ChatLog.AddAttachments(senderPlatform, links);
        });
        RegisterCommands();
    }

    internal static void Reset()
    {
        // Sets the channel directly, so ChannelChanged is not raised on reset.
        Current = ChatChannel.Say;
        sendingHeld = false;
        ChatLog.Clear();
        ChatItems.Reset();
    }

    private static string LocalPlatformId()
    {
        try
        {
            // Any failure reading the platform id gives an empty string. That string is then
            // written into invites and attachments as it is.
            return PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString();
        }
        catch (Exception)
        {
            return "";
        }
    }

    internal static void Tick()
    {
        ChatItems.Tick();
        // When the current Clans channel is no longer available, fall back to Say,
        // or the next thing you type would fail.
        if (IsClansChannel(Current) && !Available(Current))
        {
            SetChannel(ChatChannel.Say, quiet: true);
        }
    }

    internal static bool IsClansChannel(ChatChannel channel)
    {
        // Depends on the four Clans channels lying consecutively from Global to Raid in
        // ChatChannel; reordering that enum changes which channels count.
        return channel >= ChatChannel.Global && channel <= ChatChannel.Raid;
    }

    internal static bool Available(ChatChannel channel)
    {
        switch (channel)
        {
            case ChatChannel.Global:
                return ClansConfig.GlobalChat.Value && ClanClient.Welcomed;
            case ChatChannel.Clan:
                return ClanClient.InClan;
            case ChatChannel.Party:
                return PartyClient.InParty;
            case ChatChannel.Raid:
                return PartyClient.InRaid;
            default:
                // Say, Shout and any other game channel are always available.
                return true;
        }
    }

    internal static bool SetChannel(ChatChannel channel, bool quiet = false)
    {
        if (!Available(channel))
        {
            if (!quiet)
            {
                // quiet suppresses only the error message. Tick uses it so that the fall back to
                // Say happens silently.
                Error(UiBind.Loc(Unavailable(channel)));
            }
            return false;
        }
        if (Current == channel)
        {
            // Reselecting the current channel succeeds without raising ChannelChanged.
            return true;
        }
        Current = channel;
        ChannelChanged?.Invoke();
        return true;
    }

    private static string Unavailable(ChatChannel channel)
    {
        switch (channel)
        {
            case ChatChannel.Global:
                return "$clans_err_global_chat_off";
            case ChatChannel.Clan:
                return "$clans_err_not_in_clan";
            case ChatChannel.Party:
                return "$clans_err_not_in_party";
            default:
                // Raid lands here. Other channels never reach this branch, because Available
                // returns true for them.
                return "$clans_err_not_in_raid";
        }
    }

    internal static void Send(ChatChannel channel, string text)
    {
        // Blank or whitespace-only text is dropped without any message.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        if (!Available(channel))
        {
            Error(UiBind.Loc(Unavailable(channel)));
            return;
        }

        // Item links are taken out of the text and sent alongside it.
        var links = ChatItems.TakeLinks(ref text);
        // The layout is the channel as one byte, the text with its links removed, the link count
        // and then each link. Only failures are shown, through Report.
        ClanRequests.Send(Op.ChatSend, pkg =>
        {
            pkg.Write((byte)channel);
            pkg.Write(text);
            pkg.Write(links.Count);
            foreach (var link in links)
            {
                link.Write(pkg);
            }
        }, Report);
    }

    // --- Invites ---------------------------------------------------------------------------

    internal static void PostInvite(ChatLinkKind kind, ChatChannel channel, Action<NetResult>? done = null)
    {
        ClanRequests.Send(Op.ChatPostInvite, pkg =>
        {
            pkg.Write((byte)kind);
            pkg.Write((byte)channel);
            pkg.Write(LocalPlatformId());
        }, result =>
        {
            // An invite posted to Say or Shout is also spoken by the local player through the game's own chat.
            if (result.Ok && (channel == ChatChannel.Say || channel == ChatChannel.Shout))
            {
                // The spoken line is the localized invite label in square brackets: a shout for
                // Shout and normal speech otherwise. It goes through SendHeld, so SendTextPatch
                // lets it pass.
                SendHeld(channel == ChatChannel.Shout ? Talker.Type.Shout : Talker.Type.Normal, "[" + InviteLabel(kind) + "]");
            }
            if (done != null)
            {
                // A caller's callback receives both success and failure. Without one, only a
                // failure is printed in chat.
                done(result);
            }
            else
            {
                Report(result);
            }
        });
    }

    private static string InviteLabel(ChatLinkKind kind)
    {
        // A party invite names the local player and a clan invite names your clan; either falls
        // back to an empty name.
        return kind == ChatLinkKind.PartyInvite
            ? UiBind.Loc("$clans_chat_join_party", Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "")
            : UiBind.Loc("$clans_chat_join_clan", ClanClient.MyClan?.Name ?? "");
    }

    /// <summary>Hands a message to the game itself, bubble and all, without coming through us.</summary>
    private static void SendHeld(Talker.Type type, string text)
    {
        if (Chat.instance == null)
        {
            return;
        }
        // The finally block clears the flag even if SendText throws; otherwise every later line
        // would bypass the link handling.
        sendingHeld = true;
        try
        {
            Chat.instance.SendText(type, text);
        }
        finally
        {
            sendingHeld = false;
        }
    }

    internal static void JoinInvite(long id)
    {
        ClanRequests.Send(Op.ChatJoinInvite, pkg => pkg.Write(id), result =>
        {
            if (result.Ok)
            {
                // Success shows a notice, and failure is printed in chat.
                ClanNotices.ShowInfo(UiBind.Loc("$clans_chat_joined"));
            }
            else
            {
                Report(result);
            }
        });
    }

    private static void Report(NetResult result)
    {
        if (!result.Ok)
        {
            Error(result.Message());
        }
    }

    internal static void Error(string text)
    {
        ChatLog.AddSystem("<color=#FF7070>" + text + "</color>");
    }

    // --- Commands --------------------------------------------------------------------------

    private static bool commandsRegistered;

    /// <summary>
    /// Registers `/g`, `/c`, `/p` and `/r` for the Clans channels, and the invite commands.
    /// </summary>
    private static void RegisterCommands()
    {
        // Repeated Init calls create the console commands only once.
        if (commandsRegistered)
        {
            return;
        }
        commandsRegistered = true;

        Channel("g", ChatChannel.Global, "Global chat: /g message, or /g to keep talking there.");
        Channel("c", ChatChannel.Clan, "Clan chat: /c message, or /c to keep talking there.");
        Channel("p", ChatChannel.Party, "Party chat: /p message, or /p to keep talking there.");
        Channel("r", ChatChannel.Raid, "Raid chat: /r message, or /r to keep talking there.");

        new Terminal.ConsoleCommand("pinvite", "Posts an invite to your party: /pinvite [global|clan|say|shout]. Without one, Global chat (Clan chat while you talk there).",
            args =>
            {
                // Without an argument, a party invite goes to Clan chat while Clan is the current
                // channel, and to Global otherwise.
                var fallback = Current == ChatChannel.Clan ? ChatChannel.Clan : ChatChannel.Global;
                if (InviteChannel(args.ArgsAll, fallback, out var channel))
                {
                    PostInvite(ChatLinkKind.PartyInvite, channel, null);
                }
            });

        new Terminal.ConsoleCommand("cinvite", "Posts an invite to your clan: /cinvite [global|say|shout]. Without one, Global chat.",
            args =>
            {
                if (InviteChannel(args.ArgsAll, ChatChannel.Global, out var channel))
                {
                    PostInvite(ChatLinkKind.ClanInvite, channel, null);
                }
            });

        new Terminal.ConsoleCommand("joininvite", "Accepts a party or clan invite posted in chat: /joininvite number.",
            args =>
            {
                // An argument that is not a number is ignored without a message.
                if (long.TryParse((args.ArgsAll ?? "").Trim(), out long id))
                {
                    JoinInvite(id);
                }
            });
    }

    private static bool InviteChannel(string arg, ChatChannel fallback, out ChatChannel channel)
    {
        // Matching trims the argument and ignores case, so " Shout " selects Shout. Only Global,
        // Clan, Say and Shout can be chosen here.
        switch ((arg ?? "").Trim().ToLowerInvariant())
        {
            case "":
                channel = fallback;
                return true;
            case "global":
            case "g":
                channel = ChatChannel.Global;
                return true;
            case "clan":
            case "c":
                channel = ChatChannel.Clan;
                return true;
            case "say":
                channel = ChatChannel.Say;
                return true;
            case "shout":
            case "s":
                channel = ChatChannel.Shout;
                return true;
            default:
                // An unknown word prints an error and returns false, so the caller posts no
                // invite.
                channel = fallback;
                Error(UiBind.Loc("$clans_chat_invite_where"));
                return false;
        }
    }

    private static void Channel(string command, ChatChannel channel, string help)
    {
        new Terminal.ConsoleCommand(command, help, args =>
        {
            // "/c" alone switches to Clan chat, while "/c hello" sends one line there without
            // switching.
            string text = (args.ArgsAll ?? "").Trim();
            if (text.Length == 0)
            {
                SetChannel(channel);
                return;
            }
            Send(channel, text);
        });
    }

    // --- Sending -----------------------------------------------------------------------------

    /// <summary>
    /// Lines sent to Valheim's own chat that carry item links: the links go to the server first,
    /// then the line is spoken as typed.
    /// </summary>
    [HarmonyPatch(typeof(Chat), nameof(Chat.SendText))]
    private static class SendTextPatch
    {
        /// <summary>
        /// Returning false skips the game's own SendText; returning true lets it run as usual.
        /// </summary>
        private static bool Prefix(Talker.Type type, string text)
        {
            // Our own held lines, pings and lines without links go through untouched.
            if (sendingHeld || type == Talker.Type.Ping || string.IsNullOrEmpty(text))
            {
                return true;
            }

            // HasPending is checked first, so CollectLinks runs only on lines that may hold links.
            if (!ChatItems.HasPending(text))
            {
                return true;
            }
            var links = ChatItems.CollectLinks(text);
            if (links.Count == 0)
            {
                return true;
            }

            ClanRequests.Send(Op.ChatAttach, pkg =>
            {
                pkg.Write((byte)type);
                pkg.Write(LocalPlatformId());
                pkg.Write(links.Count);
                foreach (var link in links)
                {
                    link.Write(pkg);
                }
            }, result =>
            {
                // Whatever became of it, the game still says what was typed: it is not stuck holding the line.
                SendHeld(type, text);
                Report(result);
            });
            // The line is held back now and is spoken later by SendHeld in the callback, whatever
            // the server answered.
            return false;
        }
    }

    /// <summary>
    /// Lines typed while a Clans channel is selected go to that channel; commands go through
    /// to the game.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "InputText")]
    private static class InputTextPatch
    {
        private static bool Prefix(Chat __instance)
        {
            // m_input may be null, in which case the game's handler runs unchanged.
            string? text = __instance.m_input != null ? __instance.m_input.text : null;
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }

            // /say is the way back out of a Clans channel to where everyone can hear you.
            if (text!.Trim() == "/say")
            {
                SetChannel(ChatChannel.Say);
                // The switch to Say happens in either case. The game's own InputText runs only
                // when the Chatter capability is present; otherwise the "/say" line is consumed
                // here.
                return ModPresence.Is(ModPresence.Capability.Chatter);
            }

            // Valheim's own commands and everyone else's belong to wherever they were typed.
            if (text[0] == '/')
            {
                return true;
            }
            if (!IsClansChannel(Current))
            {
                return true;
            }

            // Returning false keeps the game from also handling the line.
            Send(Current, text);
            return false;
        }
    }
}
