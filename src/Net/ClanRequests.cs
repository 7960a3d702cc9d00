using System;
using System.Collections.Generic;
using Clans.Core;
using Clans.Net;

namespace Clans.Net
{
    // The one place that knows how a network request becomes a localized message for the player.
    //
    // Client code sends with Send() or Report() and never sees an RPC. The server answers with a token and args;
    // the Op.Response handler localizes and shows them. A request that gets no answer within the timeout is
    // failed locally, because nothing else would ever close it.
    internal static class ClanRequests
    {
        private const float TimeoutSeconds = 20f;

        private static readonly Dictionary<uint, Pending> pending = new Dictionary<uint, Pending>();
        private static uint nextId = 1;

        private sealed class Pending
        {
            internal Action<NetResult> Callback;
            internal float Deadline;
            internal Op Op;
        }

        internal static void Init()
        {
            ClanNet.RegisterClient(Op.Response, OnResponse);
        }


        internal static void Send(Op op, Action<ZPackage> writeBody, Action<NetResult> callback = null)
        {
            uint reqId = nextId++;
            // Ids wrap past uint.MaxValue and skip 0, because 0 means fire-and-forget.
            if (nextId == 0) nextId = 1;
            // The entry is added before sending, because a loopback answer could otherwise find
            // nothing waiting.
            pending[reqId] = new Pending { Callback = callback, Deadline = UnityEngine.Time.unscaledTime + TimeoutSeconds, Op = op };

            if (!ClanNet.SendToServer(op, reqId, writeBody))
            {
                pending.Remove(reqId);
                // An unsendable request fails at once through the same callback path instead of
                // waiting 20 seconds.
                Complete(callback, NetResult.Failed("$clans_err_no_server"));
            }
        }


        // Fire-and-forget: request id 0, no timeout, not tracked. Only a rejection comes back.
        internal static void Report(Op op, Action<ZPackage> writeBody)
        {
            ClanNet.SendToServer(op, 0, writeBody);
        }


        // ---- Client ------------------------------------------------------------------------

        private static void OnResponse(uint reqId, ZPackage body)
        {
            bool ok = body.ReadBool();
            string token = body.ReadString();
            int count = body.ReadInt();
            // The count comes from the server and is not capped.
            var args = new string[count];
            for (int i = 0; i < count; i++) args[i] = body.ReadString();
            // Optional payload the server can hang on an answer, inside a ZPackage wrapper. Handed to the callback unchanged.
            ZPackage extra = body.ReadPackage();

            var result = new NetResult(ok, token, args, extra);

            // An unknown id, such as a request that already timed out or was reset, ends up here
            // and is dropped unless it is a failure.
            if (reqId != 0 && pending.TryGetValue(reqId, out var request))
            {
                pending.Remove(reqId);
                Complete(request.Callback, result);
                return;
            }

            // An unsolicited Fail is a reply to a fire-and-forget report that was rejected. Show it like any other error.
            if (!ok) Client.ClanNotices.ShowError(result.Message());
        }


        // Fails every request whose answer did not come before its deadline.
        internal static void Tick()
        {
            if (pending.Count == 0) return;
            var now = UnityEngine.Time.unscaledTime;
            List<uint> expired = null;
            foreach (var kv in pending)
                if (kv.Value.Deadline <= now)
                {
                    // Expired ids are collected first, because the dictionary cannot be changed
                    // while it is being enumerated.
                    if (expired == null) expired = new List<uint>();
                    expired.Add(kv.Key);
                }
            if (expired == null) return;
            foreach (var id in expired)
            {
                var request = pending[id];
                pending.Remove(id);
                Logger.LogWarning($"No answer from the server to {request.Op}.");
                Complete(request.Callback, NetResult.Failed("$clans_err_timeout"));
            }
        }

        // A session switch should not leave a character picker or guild screen waiting on an answer that can no
        // longer address that object. Timeouts would eventually clear it, but 20 seconds of ghost UI is worse.
        internal static void Reset()
        {
            // Callbacks of cleared requests never run, and late answers to them reach OnResponse
            // as unknown ids.
            pending.Clear();
        }


        private static void Complete(Action<NetResult> callback, NetResult result)
        {
            // With no callback, failures are still shown to the player; successes stay silent.
            if (callback == null) { if (!result.Ok) Client.ClanNotices.ShowError(result.Message()); return; }
            try { callback(result); }
            catch (Exception ex) { Logger.LogError($"A Clans request callback failed: {ex}"); }
        }
    }
}

namespace Clans.Net
{
    // Where a server handler's answer should be delivered. Built once per request at the dispatch site, so a
    // handler never resolves a ZNetPeer or ZRpc itself. See ClanNet.Send(ClanSender, ...) for the routing.
    internal sealed class ClanSender
    {
        internal readonly long PeerUid;
        internal readonly string Account;
        internal readonly string CharacterName;
        internal readonly ZNetPeer Peer;   // null = the local host

        private ClanSender(long peerUid, string account, string characterName, ZNetPeer peer)
        {
            PeerUid = peerUid;
            Account = account;
            CharacterName = characterName ?? "";
            Peer = peer;
        }

        internal bool IsLocalHost => Peer == null;

        // Where the player is: the peer's reference position, or the local player's position for the host.
        internal UnityEngine.Vector3 Position => Peer != null
            ? Peer.m_refPos
            : (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : UnityEngine.Vector3.zero);

        // The connected character's player id, read from its character ZDO; 0 if there is none.
        internal long PlayerId
        {
            get
            {
                if (Peer == null)
                    return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
                // A peer with no character yet, or no ZDO manager, gives 0.
                if (Peer.m_characterID.IsNone() || ZDOMan.instance == null) return 0;
                var zdo = ZDOMan.instance.GetZDO(Peer.m_characterID);
                return zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0) : 0;
            }
        }

        internal static ClanSender FromPeer(ZNetPeer peer)
            => new ClanSender(peer.m_uid, AccountId.ForPeer(peer), peer.m_playerName, peer);

        internal static ClanSender LocalHost()
        {
            var profile = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : "";
            // The host has no peer, so its session id stands in as the peer uid.
            return new ClanSender(ZDOMan.GetSessionID(), AccountId.ForLocalUser(profile), profile, null);
        }

        public override string ToString() => $"{CharacterName} ({Account})";
    }
}
