using System;
using System.Collections.Generic;
using System.Linq;
using Clans.Core;
using Clans.Net;
using Clans.Server.Model;
using Clans.Settings;
using Splatform;
using UnityEngine;

namespace Clans.Server
{
    /// <summary>
    /// Server gate for chat. Channel membership is resolved from the claimed sender's account — never from
    /// the client's words — so a player can only reach party, clan, raid and proximity groups they are
    /// actually in. Say and whisper reach a radius around the speaker; shouts reach everyone online.
    /// </summary>
    internal static class ChatService
    {
        /// <summary>
        /// Sliding window for the chat throttle: with a limit of 5, the sixth post within any 10
        /// seconds is refused.
        /// </summary>
        const int RateWindowSeconds = 10;
        /// <summary>
        /// Invite lifetime in the same units as ClanStore.Now; a posted invite expires at Now +
        /// 900.
        /// </summary>
        const long InviteSeconds = 900; // 15 minutes
        /// <summary>
        /// Say and whisper radii, measured on the ground plane by Hearers, so height differences do
        /// not count.
        /// </summary>
        const float SayRange = 40f;
        const float WhisperRange = 15f;

        // Posted invites, keyed by id. Ephemeral: a restart takes them, and a spent id simply does nothing.
        static readonly Dictionary<long, ChatInvite> invites = new Dictionary<long, ChatInvite>();
        /// <summary>
        /// Ids start at 1 and only grow while the process runs, so a removed invite's id is never
        /// handed out again before a reset.
        /// </summary>
        static long nextInviteId = 1;

        sealed class ChatInvite
        {
            public long Id;
            public ChatLinkKind Kind;
            public long TargetId;   // clan id, or party id
            public string Poster;   // the account that posted it
            public long ExpiresUtc;
        }

        /// <summary>
        /// Per-account timestamps of recent accepted posts, oldest first. Every throttled route
        /// (send, attach, invite) shares one queue per account.
        /// </summary>
        static readonly Dictionary<string, Queue<float>> recent = new Dictionary<string, Queue<float>>();

        internal static void Register()
        {
            ClanNet.RegisterServer(Op.ChatSend, OnSend);
            ClanNet.RegisterServer(Op.ChatPostInvite, OnPostInvite);
            ClanNet.RegisterServer(Op.ChatJoinInvite, OnJoinInvite);
            ClanNet.RegisterServer(Op.ChatAttach, OnAttach);
        }

        /// <summary>
        /// Drops every pending invite and throttle history; called on world unload. nextInviteId is
        /// not rewound here.
        /// </summary>
        internal static void Reset()
        {
            invites.Clear();
            recent.Clear();
        }

        /// <summary>Whether a channel is one of the clans mod's own group channels.</summary>
        internal static bool IsClansChannel(ChatChannel channel)
        {
            // Relies on the enum order: every value from Clan through Raid counts as a clans
            // channel, so a new value placed in that span joins it.
            return channel >= ChatChannel.Clan && channel <= ChatChannel.Raid;
        }

        // ---- send / fan-out ------------------------------------------------------------------------

        static void OnSend(ServerRequest request)
        {
            var channel = (ChatChannel)request.Body.ReadByte();
            string text = request.Body.ReadString();
            // The link count is read before any text check so the links can be read and validated
            // in order from the body.
            int linkCount = request.Body.ReadInt();

            // Links ride along as typed values, cleaned here like the text.
            if (linkCount < 0 || linkCount > ChatLimits.MaxLinks) { request.Fail("$clans_err_bad_request"); return; }
            // A null result means ReadItemLinks has already failed the request, so the handler
            // only returns.
            var links = ReadItemLinks(request, linkCount);
            if (links == null) return;

            // Cleaning runs before the empty check, so a message of only brackets or line breaks
            // is refused as empty.
            text = Clean(text);
            if (text.Length == 0) { request.Fail("$clans_err_chat_empty"); return; }
            // The throttle runs only after validation, so malformed or empty requests do not use
            // up the sender's quota.
            if (Throttled(request.Sender.Account)) { request.Fail("$clans_err_chat_too_fast"); return; }

            // Resolve recipients from the account. The client is not trusted about who is in its own party.
            string error;
            // Recipients sets error whenever it returns null, so the error check alone covers the
            // null list.
            var recipients = Recipients(request.Sender.Account, channel, out error);
            if (error != null) { request.Fail(error); return; }

            var message = Message(request.Sender, channel, text);
            message.Links.AddRange(links);
            Deliver(recipients, message);

            request.Ok(null);
        }

        static List<ChatLink> ReadItemLinks(ServerRequest request, int count)
        {
            var found = new List<ChatLink>();
            for (int i = 0; i < count; i++)
            {
                ChatLink link = ChatLink.Read(request.Body);
                // Only item links are accepted from players; the payload must hold between 1 and
                // 6000 bytes. One bad link fails the whole request.
                if (link.Kind != ChatLinkKind.Item || link.Payload == null || link.Payload.Length == 0 || link.Payload.Length > ChatLimits.MaxItemPayload)
                { request.Fail("$clans_err_bad_request"); return null; }
                // Id belongs to invite links, never to a chat item — strip whatever a client sent.
                link.Id = 0;
                // The label is stripped of angle brackets and capped at 80 characters, the same
                // treatment server-made links get.
                link.Label = Clip(NoMarkup(link.Label), 80);
                found.Add(link);
            }
            return found;
        }

        /// <summary>
        /// Relays item links attached to a spoken line to the clients who hear the speaker. The body carries
        /// the talk type, the speaker's platform id and the links.
        /// </summary>
        static void OnAttach(ServerRequest request)
        {
            var type = (Talker.Type)request.Body.ReadByte();
            string platform = request.Body.ReadString();
            int linkCount = request.Body.ReadInt();

            // At least one link is required here, unlike OnSend, because attaching nothing would
            // carry no content.
            if (linkCount <= 0 || linkCount > ChatLimits.MaxLinks) { request.Fail("$clans_err_bad_request"); return; }
            if (string.IsNullOrEmpty(platform) || platform.Length > 96) { request.Fail("$clans_err_bad_request"); return; }
            var items = ReadItemLinks(request, linkCount);
            if (items == null) return;

            // Checked after the links are read and validated, so a malformed attach costs no
            // quota.
            if (Throttled(request.Sender.Account)) { request.Fail("$clans_err_chat_too_fast"); return; }

            string speakerPlatform = SpeakerPlatform(request.Sender, platform);
            Attach(Hearers(request.Sender, type), speakerPlatform, items);
            request.Ok(null);
        }

        /// <summary>
        /// The speaker's platform id, read from the peer's session. The claimed id is used only when the
        /// session does not yield a valid one.
        /// </summary>
        static string SpeakerPlatform(ClanSender sender, string claimed)
        {
            PlatformUserID fromPeer = PlatformUserID.None;
            // With no peer, the sender is taken to be the local host and its own platform user
            // stands in. Any exception leaves None, which falls back to the claimed id.
            try { fromPeer = sender.Peer != null ? global::Clans.Core.AccountId.PlatformIdOf(sender.Peer) : ((IUser)PlatformManager.DistributionPlatform.LocalUser).PlatformUserID; }
            catch (Exception) { }
            return fromPeer.IsValid ? fromPeer.ToString() : claimed;
        }

        static void Attach(List<ClanSender> to, string platform, List<ChatLink> links)
        {
            foreach (var recipient in to)
                ClanNet.Send(recipient, Op.ChatAttachments, 0, pkg => global::Clans.Net.ChatAttachmentsDto.Write(pkg, platform, links));
        }

        /// <summary>
        /// Who a spoken message reaches, from the sender's position rather than from the client.
        /// Shouts reach everyone online; whispers reach fifteen metres and say forty, measured flat.
        /// The speaker always hears themselves.
        /// </summary>
        static List<ClanSender> Hearers(ClanSender sender, Talker.Type type)
        {
            // Shouts skip the distance filter entirely and include the speaker.
            if (type == Talker.Type.Shout) return Sessions.All.ToList();

            float range = type == Talker.Type.Whisper ? WhisperRange : SayRange;
            Vector3 origin = sender.Position;
            // The speaker is matched by account, so they are included even if their recorded
            // position is stale or far off.
            return Sessions.All.Where(s => s.Account == sender.Account || Utils.DistanceXZ(s.Position, origin) <= range).ToList();
        }

        static ChatMessageInfo Message(ClanSender sender, ChatChannel channel, string text)
        {
            return new ChatMessageInfo
            {
                Channel = channel,
                SenderAccount = sender.Account,
                SenderName = sender.CharacterName,
                SenderClanId = ClanRules.ClanOf(sender.Account)?.Id ?? 0,
                Text = text
            };
        }

        /// <summary>
        /// Every recipient is sent the same message object, each with request id 0.
        /// </summary>
        static void Deliver(List<ClanSender> to, ChatMessageInfo message)
        {
            foreach (var recipient in to)
                ClanNet.Send(recipient, Op.ChatMessage, 0, message.Write);
        }

        static List<ClanSender> Recipients(string account, ChatChannel channel, out string error)
        {
            error = null;
            switch (channel)
            {
                case ChatChannel.Global:
                    if (!ClansConfig.GlobalChat.Value) { error = "$clans_err_global_chat_off"; return null; }
                    // A snapshot list, so later session changes do not alter the recipients of
                    // this message.
                    return Sessions.All.ToList();

                case ChatChannel.Clan:
                    var clan = ClanRules.ClanOf(account);
                    if (clan == null) { error = "$clans_err_not_in_clan"; return null; }
                    // Clan members are keyed by account; any who are offline drop out in Online.
                    return Online(clan.Members.Keys);

                case ChatChannel.Party:
                    var party = PartyService.PartyOf(account);
                    if (party == null) { error = "$clans_err_not_in_party"; return null; }
                    return Online(party.Members);

                case ChatChannel.Raid:
                    // The whole raid at once, not just this party.
                    var own = PartyService.PartyOf(account);
                    // Without a party there can be no raid, so a player in no party gets the
                    // not-in-raid error.
                    var raid = own != null ? PartyService.RaidOf(own) : null;
                    if (raid == null) { error = "$clans_err_not_in_raid"; return null; }
                    return Online(PartyService.RaidMembers(raid));

                // Say, Shout, Bounty and any unknown value are refused here; spoken chat goes
                // through the attach path instead.
                default:
                    error = "$clans_err_bad_request";
                    return null;
            }
        }

        /// <summary>
        /// Sessions.Get is expected to return null for an account with no live session.
        /// </summary>
        static List<ClanSender> Online(IEnumerable<string> accounts)
        {
            // Offline members are skipped.
            return accounts.Select(Sessions.Get).Where(s => s != null).ToList();
        }

        static string Clean(string text)
        {
            // Markup and line breaks become spaces: one message is one line.
            text = (text ?? "").Replace('<', ' ').Replace('>', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();
            // Trimming happens before the cap, so the cap counts only visible content. A cap of 0
            // or less empties every message, which is then refused as empty.
            return Clip(text, ClansConfig.ChatMaxLength.Value);
        }

        /// <summary>Caps a text to a maximum length; null becomes empty.</summary>
        internal static string Clip(string text, int max)
        {
            text = text ?? "";
            // Cuts by UTF-16 code units, so a surrogate pair can be split at the boundary.
            return text.Length <= max ? text : text.Substring(0, Math.Max(0, max));
        }

        /// <summary>Replaces the angle brackets Valheim reads as rich-text markup with spaces.</summary>
        internal static string NoMarkup(string text)
        {
            return (text ?? "").Replace('<', ' ').Replace('>', ' ');
        }

        static bool Throttled(string account)
        {
            int limit = ClansConfig.ChatRateLimit.Value;
            // A limit of zero or less turns throttling off and records no timestamps.
            if (limit <= 0) return false;

            // One queue per account, created on first use and kept until Reset.
            if (!recent.TryGetValue(account, out var stamps)) recent[account] = stamps = new Queue<float>();

            float now = UnityEngine.Time.unscaledTime;
            while (stamps.Count > 0 && now - stamps.Peek() > RateWindowSeconds) stamps.Dequeue();
            // A refused post is not queued, so being throttled does not extend the wait.
            if (stamps.Count >= limit) return true;

            stamps.Enqueue(now);
            return false;
        }

        /// <summary>
        /// Posts a shared bounty as an ordinary clan-chat line, with the bounty riding as a typed link.
        /// No rate limit: this is not a player typing.
        /// </summary>
        internal static void PostBounty(ClanSender owner, SharedBountyRecord bounty)
        {
            var recipients = Recipients(owner.Account, ChatChannel.Clan, out var error);
            // Quietly does nothing when the owner has no clan or no clan member is online; no
            // error goes back to anyone.
            if (error != null || recipients == null || recipients.Count == 0) return;

            var link = new global::Clans.Net.ChatLink
            {
                Kind = ChatLinkKind.Bounty,
                Label = Clip(NoMarkup(bounty.Name), 80),
                Payload = global::Clans.Net.BountyLink.Write(new Vector3(bounty.X, bounty.Y, bounty.Z), bounty.Biome)
            };
            // The text is the placeholder for link index 0, so the body is the link alone.
            var message = Message(owner, ChatChannel.Clan, "[[0]]");   // its only content is the link
            message.Links.Add(link);
            Deliver(recipients, message);
        }

        // ---- invites: a link in chat that carries its own channel -----------------------------------

        static void OnPostInvite(ServerRequest request)
        {
            var kind = (ChatLinkKind)request.Body.ReadByte();
            var channel = (ChatChannel)request.Body.ReadByte();
            string spoken = request.Body.ReadString();

            string poster = request.Sender.Account;
            // A spoken invite is one said or shouted aloud; the rest ride a group channel like any other message.
            bool spoke = channel == ChatChannel.Say || channel == ChatChannel.Shout;

            if (spoke)
            {
                // For spoken invites the text field holds the speaker's claimed platform id,
                // capped at 96 characters as in OnAttach.
                if (string.IsNullOrEmpty(spoken) || spoken.Length > 96) { request.Fail("$clans_err_bad_request"); return; }
            }

            // Expired invites are pruned on each post, so the table only keeps live ones between
            // posts.
            Prune();
            if (Throttled(poster)) { request.Fail("$clans_err_chat_too_fast"); return; }

            // The id is used even if a later check fails, so ids can have gaps.
            var invite = new ChatInvite { Id = nextInviteId++, Kind = kind, Poster = poster, ExpiresUtc = ClanStore.Now + InviteSeconds };

            string label;
            switch (kind)
            {
                case ChatLinkKind.PartyInvite:
                {
                    // A party invite may go to global, clan, say or shout; party and raid channels
                    // are refused.
                    if (channel != ChatChannel.Global && channel != ChatChannel.Clan && !spoke)
                    { request.Fail("$clans_err_bad_request"); return; }
                    if (!PartyService.Enabled) { request.Fail("$clans_err_parties_off"); return; }

                    // Posting an invite creates a party for a player who has none, before the
                    // leader and size checks run.
                    var party = PartyService.EnsureParty(poster);
                    if (party.Leader != poster) { request.Fail("$clans_err_party_leader_only"); return; }
                    // Full means the member count has reached the configured size, so a party of
                    // exactly the maximum cannot invite.
                    if (party.Members.Count >= ClansConfig.MaxPartySize.Value)
                    { request.Fail("$clans_err_party_full", ClansConfig.MaxPartySize.Value.ToString()); return; }

                    invite.TargetId = party.Id;
                    label = request.Sender.CharacterName;   // a party has no name of its own
                    break;
                }

                case ChatLinkKind.ClanInvite:
                {
                    // A clan invite may go only to global, say or shout.
                    if (channel != ChatChannel.Global && !spoke)
                    { request.Fail("$clans_err_bad_request"); return; }

                    var clan = ClanRules.ClanOf(poster);
                    if (clan == null) { request.Fail("$clans_err_not_in_clan"); return; }
                    if (!ClanRules.Can(clan, poster, ClanPermission.Invite)) { request.Fail("$clans_err_no_permission"); return; }
                    if (clan.Members.Count >= ClanRules.MaxMembers(clan))
                    { request.Fail("$clans_err_clan_full", ClanRules.MaxMembers(clan).ToString()); return; }

                    invite.TargetId = clan.Id;
                    label = clan.Name;
                    break;
                }

                default:
                    request.Fail("$clans_err_bad_request"); return;
            }

            var link = new global::Clans.Net.ChatLink { Kind = kind, Label = Clip(NoMarkup(label), 80), Id = invite.Id };

            // A spoken invite reaches no further than the voice does.
            if (spoke)
            {
                // A spoken invite is stored before delivery, since Hearers cannot fail.
                invites[invite.Id] = invite;
                var heard = Hearers(request.Sender, channel == ChatChannel.Shout ? Talker.Type.Shout : Talker.Type.Normal);
                Attach(heard, SpeakerPlatform(request.Sender, spoken), new List<ChatLink> { link });
                request.Ok(null);
                return;
            }

            // Otherwise recipients are resolved the way any chat message of that channel is.
            var recipients = Recipients(poster, channel, out var error);
            if (error != null) { request.Fail(error); return; }

            // Stored only after recipients resolve, so a refused channel leaves no usable invite
            // behind.
            invites[invite.Id] = invite;
            var message = Message(request.Sender, channel, "[[0]]");   // its only content is the link
            message.Links.Add(link);
            Deliver(recipients, message);
            request.Ok(null);
        }

        static void OnJoinInvite(ServerRequest request)
        {
            long id = request.Body.ReadLong();
            Prune();

            // Unknown, expired and used-up ids all give the same invite-gone error.
            if (!invites.TryGetValue(id, out var invite))
            { request.Fail("$clans_err_invite_gone"); return; }

            // Checked from the server's record of who posted, never from anything the claimant sent.
            if (invite.Poster == request.Sender.Account)
            { request.Fail("$clans_err_own_invite"); return; }

            // Any kind other than a party invite goes to the clan path; only those two kinds are
            // ever stored.
            if (invite.Kind == ChatLinkKind.PartyInvite)
                PartyService.JoinFromChat(request, invite.TargetId, invite.Poster);
            else
                ClanService.JoinFromChat(request, invite.TargetId, invite.Poster);
        }

        static void Prune()
        {
            long now = ClanStore.Now;
            // The expired keys are copied into a list first, because removing from a Dictionary
            // while enumerating it throws.
            foreach (long dead in invites.Where(e => e.Value.ExpiresUtc <= now).Select(e => e.Key).ToList())
                invites.Remove(dead);
        }
    }
}
