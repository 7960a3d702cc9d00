using System;
using Clans.Settings;

namespace Clans.Core;

// The weekly period resets on a configurable UTC weekday at a configurable hour. Defaults: Monday 00:00 UTC.
internal static class WeeklyClock
{
    /// <summary>
    /// Seconds in seven days.
    /// </summary>
    internal const long Week = 604800L;

    // Debug time skip: added to "now" wherever the weekly period is computed, so boards can be rolled over
    // without waiting for the weekly reset. The server sends it to clients with the activity state; 0 in normal play.
    internal static long DebugOffsetSeconds;

    internal static long PeriodStart(long nowUtc)
    {
        // The offset is added for the calculation and subtracted at the end, so a skip moves the
        // boundary, not the timeline.
        nowUtc += DebugOffsetSeconds;
        var now = DateTimeOffset.FromUnixTimeSeconds(nowUtc).UtcDateTime;
        DayOfWeek resetDay = ClansConfig.WeeklyResetDay?.Value ?? DayOfWeek.Monday;
        int resetHour = ClansConfig.WeeklyResetHourUtc?.Value ?? 0;
        // Days back to the last reset weekday: from Wednesday to a Monday reset, (3 - 1 + 7) % 7 =
        // 2.
        int daysSince = ((int)now.DayOfWeek - (int)resetDay + 7) % 7;
        var candidate = now.Date.AddDays(-daysSince).AddHours(resetHour);
        // On the reset day before the reset hour the candidate lies ahead, so the previous week's
        // reset is used.
        if (candidate > now)
            candidate = candidate.AddDays(-7);
        return new DateTimeOffset(candidate, TimeSpan.Zero).ToUnixTimeSeconds() - DebugOffsetSeconds;
    }

    internal static long PeriodEnd(long nowUtc) => PeriodStart(nowUtc) + Week;
}
