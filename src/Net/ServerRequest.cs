using System;

namespace Clans.Net
{
    // A client request as the server's handler sees it. Exactly one answer per request; a second Ok/Fail is
    // ignored rather than thrown, so a handler that falls through synchronous and async paths cannot double-send.
    internal sealed class ServerRequest
    {
        internal readonly ClanSender Sender;
        internal readonly Op Op;
        internal readonly uint ReqId;
        internal readonly ZPackage Body;
        private bool answered;

        internal ServerRequest(ClanSender sender, Op op, uint reqId, ZPackage body)
        {
            Sender = sender;
            Op = op;
            ReqId = reqId;
            Body = body;
        }

        // 'writeExtra' puts a ZPackage after the token args.
        internal void Ok(Action<ZPackage> writeExtra = null) { Answer(true, "", null, writeExtra); }
        internal void Fail(string token, params string[] args) { Answer(false, token, args, null); }

        private void Answer(bool ok, string token, string[] args, Action<ZPackage> writeExtra)
        {
            // The flag is set before sending, so even a send that fails counts as the one answer.
            if (answered) return;
            answered = true;
            // A success for request id 0 sends nothing; a failure still goes back, so the reporter
            // hears of the rejection.
            if (ReqId == 0 && ok) return;   // fire-and-forget: nobody is waiting for a success

            ClanNet.Send(Sender, Op.Response, ReqId, pkg =>
            {
                pkg.Write(ok);
                pkg.Write(token ?? "");
                int count = args == null ? 0 : args.Length;
                pkg.Write(count);
                for (int i = 0; i < count; i++) pkg.Write(args[i] ?? "");
                // Extra contents go INSIDE a ZPackage wrapper.
                var extra = new ZPackage();
                if (writeExtra != null) writeExtra(extra);
                // Always written, even when empty, because OnResponse always reads a package here.
                pkg.Write(extra);
            });
        }
    }
}
