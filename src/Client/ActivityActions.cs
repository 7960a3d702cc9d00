/*
 * Wraps the clan activity requests: each method writes its arguments into the request package
 * through ClanRequests.Send and passes the completion callback along.
 */
using System;
using Clans.Net;
using Clans.Server.Model;

namespace Clans.Client;

internal static class ActivityActions
{
    internal static void Start(ActivityType type, int difficulty, string bossId, Action<NetResult>? done = null)
    {
        // A null bossId is written as an empty string, so the package keeps the same layout.
        ClanRequests.Send(Op.StartActivity, pkg => { pkg.Write((byte)type); pkg.Write(difficulty); pkg.Write(bossId ?? ""); }, done);
    }

    internal static void Cancel(long id, Action<NetResult>? done = null)
    {
        ClanRequests.Send(Op.CancelActivity, pkg => pkg.Write(id), done);
    }

    internal static void Begin(long id, Action<NetResult>? done = null)
    {
        ClanRequests.Send(Op.BeginActivity, pkg => pkg.Write(id), done);
    }

    internal static void TakeRaceChest(long id, Action<NetResult> done)
    {
        ClanRequests.Send(Op.TakeRaceChest, pkg => pkg.Write(id), done);
    }
}
