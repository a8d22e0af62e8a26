/*
 * Shows a timestamp in local time: the time only for today, "Yesterday at" for the previous day,
 * and day/month/year otherwise. A format of "12-hour" switches to an invariant h:mm tt clock.
 */
using System;
using System.Globalization;

namespace FenvaTra;

internal static class ChatTimestampFormatter
{
    public static string Format(DateTimeOffset timestamp, DateTimeOffset? now = null, string? format = null)
    {
        var local = timestamp.ToLocalTime();
        var today = (now ?? DateTimeOffset.Now).ToLocalTime().Date;
        var time = format == "12-hour" ? local.ToString("h:mm tt", CultureInfo.InvariantCulture) : local.ToString("HH:mm");
        if (local.Date == today)
            return time;
        if (local.Date == today.AddDays(-1))
            return $"Yesterday at {time}";
        return $"{local:dd/MM/yyyy} {time}";
    }
}
