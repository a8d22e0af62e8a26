using System;

namespace FenvaTra;

internal static class ChatTimestampFormatter
{
    public static string Format(DateTimeOffset timestamp, DateTimeOffset? now = null)
    {
        var local = timestamp.ToLocalTime();
        var today = (now ?? DateTimeOffset.Now).ToLocalTime().Date;
        if (local.Date == today)
            return local.ToString("HH:mm");
        if (local.Date == today.AddDays(-1))
            return $"Yesterday at {local:HH:mm}";
        return local.ToString("dd/MM/yyyy HH:mm");
    }
}
