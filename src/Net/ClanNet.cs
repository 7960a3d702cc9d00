using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Clans.Server;
using Clans.Core;
using HarmonyLib;

namespace Clans.Net
{
    // The one place that knows how a Clans message gets framed and routed. Everything else names an Op and hands
    // over a handler; nobody else touches ZRpc directly.
    internal static class ClanNet
    {
        // The protocol version every frame carries. Bump on any breaking wire change.
        internal const byte Proto = 2;

        /// <summary>
        /// These RPC names must match on every peer, or the messages are never received.
        /// </summary>
        private const string C2S = "BralaDex.Clans.C2S";
        private const string S2C = "BralaDex.Clans.S2C";

        /// <summary>
        /// The cap applies to the framed message after compression, and is checked again on receipt
        /// before unframing.
        /// </summary>
        internal const int MaxMessageBytes = 250000;

        internal static void Init()
        {
            ClansRunner.Ensure();
        }

        // Registration. Handlers are per-process; a handler registered on the wrong side is simply ignored.
        internal static void RegisterServer(Op op, ServerHandler handler) { serverHandlers[op] = handler; }
        internal static void RegisterClient(Op op, ClientHandler handler) { clientHandlers[op] = handler; }

        internal static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
        internal static bool IsDedicated => ZNet.instance != null && ZNet.instance.IsDedicated();

        // A dedicated server can host these same gameplay calls, but it has no local player UI.
        internal static bool HasLocalPlayer => ZNet.instance != null && !ZNet.instance.IsDedicated();


        // Send a request. A reqId of 0 means fire-and-forget. Returns false if there is nobody to send to.
        internal static bool SendToServer(Op op, uint reqId, Action<ZPackage> writeBody)
        {
            if (ZNet.instance == null) return false;
            var framed = Frame(op, reqId, writeBody);
            if (framed == null) return false;
            // Counted once per call, before it is known whether anything actually goes out.
            Count(BytesSent, op, framed.Length);

            // The host counts as the server, so its own requests go into the loopback queue and
            // are handled next tick.
            if (ZNet.instance.IsServer())
            {
                // Host plays too, and ZRpc is not a pipe to oneself. Loop it straight back.
                loopback.Enqueue(new Looped { ToServer = true, Bytes = framed });
                return true;
            }
            var rpc = ZNet.instance.GetServerRPC();
            if (rpc == null) return false;
            rpc.Invoke(C2S, new object[] { new ZPackage(framed) });
            return true;
        }

        // The one send that resolves a live connection for us. Callers hold a ClanSender -- a peer, or "the
        // local host" -- and no longer touch ZNetPeer/ZRpc themselves. A null/dead peer is simply not sent to.
        internal static void Send(ClanSender to, Op op, uint reqId, Action<ZPackage> writeBody)
        {
            if (to == null) return;
            var framed = Frame(op, reqId, writeBody);
            if (framed == null) return;
            SendFramed(to.Peer, to.IsLocalHost, op, framed);
        }

        // Encode once, send to each. For guild-wide pushes, where the payload is the same for everyone.
        internal static void SendToEach(IEnumerable<ClanSender> recipients, Op op, Action<ZPackage> writeBody)
        {
            // Framed lazily, so an empty recipient list never runs writeBody; it is framed only
            // once however many recipients there are.
            byte[] framed = null;
            foreach (var to in recipients)
            {
                if (to == null) continue;
                if (framed == null)
                {
                    framed = Frame(op, 0, writeBody);   // server-originated: no response expected
                    // A framing failure stops the whole fan-out, since every recipient would get
                    // the same failed bytes.
                    if (framed == null) return;
                }
                SendFramed(to.Peer, to.IsLocalHost, op, framed);
            }
        }

        // Server -> every connected, ready client, plus the local host if it plays.
        internal static void Broadcast(Op op, Action<ZPackage> writeBody)
        {
            if (ZNet.instance == null) return;
            var framed = Frame(op, 0, writeBody);
            if (framed == null) return;

            // The host's own player gets the push through loopback, because it is not one of the
            // peers.
            if (HasLocalPlayer) SendFramed(null, true, op, framed);
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer != null && peer.IsReady()) SendFramed(peer, false, op, framed);
        }

        // Server firing at one player. The local host goes through the loopback queue rather than over the wire.
        private static void SendFramed(ZNetPeer peer, bool localHost, Op op, byte[] bytes)
        {
            Count(BytesSent, op, bytes.Length);

            if (localHost)
            {
                // On a dedicated server there is no local player, so the frame is dropped rather
                // than queued forever.
                if (HasLocalPlayer) loopback.Enqueue(new Looped { ToServer = false, Bytes = bytes });
                return;
            }
            if (peer == null || peer.m_rpc == null) return;
            peer.m_rpc.Invoke(S2C, new object[] { new ZPackage(bytes) });
        }

        // Frame, check and pack. Small bodies go raw; over CompressAboveBytes they are compressed.
        // writeBody may be null (op with no body).
        private static byte[] Frame(Op op, uint reqId, Action<ZPackage> writeBody)
        {
            // Body (uncompressed), so size is judged before we pay the compression cost.
            var body = new ZPackage();
            // A throwing writer must not escape into game code; it is logged and treated as
            // unsendable.
            try { if (writeBody != null) writeBody(body); }
            catch (Exception ex)
            {
                Logger.LogError($"Could not write {op}: {ex}");
                return null;
            }

            var pkg = new ZPackage();
            // Frame layout: proto byte, ushort op, uint reqId, flag byte, then the body. Unframe
            // reads in this order.
            pkg.Write(Proto);
            pkg.Write((ushort)op);
            pkg.Write(reqId);
            // Bodies of 32000 bytes or less go raw; a body of 32001 or more is compressed.
            if (body.Size() > CompressAboveBytes)
            {
                pkg.Write(FlagCompressed);
                pkg.WriteCompressed(body);
            }
            else
            {
                pkg.Write((byte)0);       // not compressed
                pkg.Write(body);
            }

            var framed = pkg.GetArray();
            // Checked after compression, so a large body that compresses well can still be sent.
            if (framed.Length > MaxMessageBytes)
            {
                Logger.LogError($"{op} is {framed.Length} bytes, over the {MaxMessageBytes} byte limit; not sent.");
                return null;
            }
            return framed;
        }

        private const int CompressAboveBytes = 32000;
        /// <summary>
        /// 8 * 1024 * 1024 = 8388608 bytes, the most Inflate will produce before it throws.
        /// </summary>
        private const int MaxInflatedBytes = 8 * 1024 * 1024;        // a peer must not be able to explode a 250 KB cap into unbounded RAM
        private const byte FlagCompressed = 0x01;

        // ---- Dispatch ------------------------------------------------------------------------

        private static void OnServerReceive(ZRpc rpc, ZPackage package)
        {
            if (ZNet.instance == null) return;
            var peer = ZNet.instance.GetPeer(rpc);
            // Only peers that are ready may reach server handlers.
            if (peer == null || !peer.IsReady()) return;   // mid-handshake traffic is not ours to answer

            var sender = ClanSender.FromPeer(peer);
            DispatchServer(sender, package.GetArray());
        }

        private static void OnClientReceive(ZRpc rpc, ZPackage package)
        {
            DispatchClient(package.GetArray());
        }

        // One reader for both directions.
        private static bool Unframe(byte[] bytes, out Op op, out uint reqId, out ZPackage body)
        {
            op = Op.None;
            reqId = 0;
            body = null;

            // Oversized input is rejected before any parsing.
            if (bytes == null || bytes.Length > MaxMessageBytes) return false;

            try
            {
                var pkg = new ZPackage(bytes);
                byte proto = pkg.ReadByte();
                // Any protocol mismatch drops the frame; versions are not negotiated.
                if (proto != Proto)
                {
                    Logger.LogWarning($"Clans message with protocol {proto}, expected {Proto}; ignored. " +
                        "Is every player on the same Clans version?");
                    return false;
                }
                op = (Op)pkg.ReadUShort();
                reqId = pkg.ReadUInt();

                byte flags = pkg.ReadByte();
                if ((flags & FlagCompressed) != 0)
                {
                    // Inflate throws past the size cap; the catch below turns that into a dropped
                    // frame.
                    body = new ZPackage(Inflate(pkg.ReadByteArray()));
                }
                else
                {
                    body = pkg.ReadPackage();
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Malformed Clans message ({bytes.Length} bytes): {e.Message}");
                return false;
            }
        }

        private static byte[] Inflate(byte[] packed)
        {
            using (var input = new MemoryStream(packed))
            using (var gz = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                var buf = new byte[16 * 1024];
                int read;
                while ((read = gz.Read(buf, 0, buf.Length)) > 0)
                {
                    // Checked before each write, so output never grows past MaxInflatedBytes.
                    if (output.Length + read > MaxInflatedBytes)
                        throw new InvalidDataException($"unpacks to more than {MaxInflatedBytes} bytes");
                    output.Write(buf, 0, read);
                }
                return output.ToArray();
            }
        }

        private static void DispatchServer(ClanSender sender, byte[] bytes)
        {
            if (!Unframe(bytes, out var op, out var reqId, out var body)) return;
            // Only frames that parse are counted as received; malformed ones are not.
            Count(BytesReceived, op, bytes.Length);

            if (!serverHandlers.TryGetValue(op, out var handler))
            {
                Logger.LogDebug($"No server handler for {op} from {sender}.");
                return;
            }

            var req = new ServerRequest(sender, op, reqId, body);
            try { handler(req); }
            catch (Exception ex)
            {
                Logger.LogError($"Handling {op} from {sender} failed: {ex}");
                // A throwing handler still answers once with an internal error. If it had already
                // answered, this Fail is ignored.
                req.Fail("$clans_err_internal");
            }
        }

        private static void DispatchClient(byte[] bytes)
        {
            if (!Unframe(bytes, out var op, out var reqId, out var body)) return;
            Count(BytesReceived, op, bytes.Length);

            if (!clientHandlers.TryGetValue(op, out var handler))
            {
                Logger.LogDebug($"No client handler for {op}.");
                return;
            }
            // The client does not send a reply, so a failing handler is only logged.
            try { handler(reqId, body); }
            catch (Exception ex)
            {
                Logger.LogError($"Handling {op} from the server failed: {ex}");
            }
        }

        // ---- Host loopback ---------------------------------------------------------------------

        // Drained from ClansRunner. Dispatch waits for the next Unity tick deliberately: same timing as a remote
        // message, and it keeps the server handlers running on the main thread.
        internal static void PumpLoopback()
        {
            // Only items queued before this pump are handled; anything a handler enqueues waits
            // for the next tick, so the loop cannot run without end.
            int guard = loopback.Count;
            for (int i = 0; i < guard && loopback.Count > 0; i++)
            {
                var item = loopback.Dequeue();
                if (item.ToServer)
                {
                    // A ToServer item is dropped if this process has stopped being the server.
                    if (IsServer) DispatchServer(ClanSender.LocalHost(), item.Bytes);
                }
                else DispatchClient(item.Bytes);
            }
        }


        private static readonly Dictionary<Op, ServerHandler> serverHandlers = new Dictionary<Op, ServerHandler>();
        private static readonly Dictionary<Op, ClientHandler> clientHandlers = new Dictionary<Op, ClientHandler>();
        private static readonly Queue<Looped> loopback = new Queue<Looped>();

        // Leaving a world must not leave queued frames behind.
        internal static void ResetSession()
        {
            loopback.Clear();
        }

        // ---- Traffic accounting ----------------------------------------------------------------

        internal static readonly Dictionary<Op, long> BytesSent = new Dictionary<Op, long>();
        internal static readonly Dictionary<Op, long> BytesReceived = new Dictionary<Op, long>();

        private static void Count(Dictionary<Op, long> table, Op op, int bytes)
        {
            // A missing op counts as 0.
            table.TryGetValue(op, out long v);
            table[op] = v + bytes;
        }

        // ---- Hook ----------------------------------------------------------------------------

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class RegisterRpcsPatch
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (peer?.m_rpc == null) return;
                // Each side registers only the direction it receives: the server gets C2S and a
                // client gets S2C.
                if (__instance.IsServer()) peer.m_rpc.Register<ZPackage>(C2S, OnServerReceive);
                else peer.m_rpc.Register<ZPackage>(S2C, OnClientReceive);
            }
        }

        private struct Looped
        {
            internal bool ToServer;
            internal byte[] Bytes;
        }
    }
}
