namespace FenvaTra.Tests;

public sealed class ChatTimestampFormatterTests
{
    [Fact]
    public void FormatsTodayYesterdayAndOlderDaysIn12And24HourTime()
    {
        var now = new DateTimeOffset(2026, 3, 10, 23, 0, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 3, 10, 23, 0, 0)));
        var today = new DateTimeOffset(now.Date.AddHours(21).AddMinutes(5));
        var yesterday = new DateTimeOffset(now.Date.AddDays(-1).AddHours(21).AddMinutes(30));
        var older = new DateTimeOffset(now.Date.AddDays(-9).AddHours(8));

        Assert.Equal("9:05 PM", ChatTimestampFormatter.Format(today, now, "12-hour"));
        Assert.Equal("Yesterday at 9:30 PM", ChatTimestampFormatter.Format(yesterday, now, "12-hour"));
        Assert.Equal("01/03/2026 8:00 AM", ChatTimestampFormatter.Format(older, now, "12-hour"));

        Assert.Equal("21:05", ChatTimestampFormatter.Format(today, now, "24-hour"));
        Assert.Equal("Yesterday at 21:30", ChatTimestampFormatter.Format(yesterday, now, "24-hour"));
        Assert.Equal("01/03/2026 08:00", ChatTimestampFormatter.Format(older, now, "24-hour"));
    }
}
