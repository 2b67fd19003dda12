namespace TalnoVio.Desktop;

/// <summary>The US stock market's regular session (9:30-16:00 New York time, Monday to Friday).</summary>
public static class MarketClock
{
    static readonly TimeZoneInfo NewYork = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
    static readonly TimeSpan Open = new(9, 30, 0), Close = new(16, 0, 0);

    /// <summary>A label for the clock, whether the session is open, and whether it opens within the hour.</summary>
    public static (string Label, bool Open, bool Soon) Status(DateTime utc)
    {
        var ny = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), NewYork);
        bool weekday = ny.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);
        if (weekday && ny.TimeOfDay >= Open && ny.TimeOfDay < Close)
            return ($"Market open · closes in {Span(Close - ny.TimeOfDay)}", true, false);
        var next = ny.Date + Open;
        if (!weekday || ny.TimeOfDay >= Close) next = next.AddDays(1);
        while (next.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) next = next.AddDays(1);
        var wait = next - ny;
        return (wait < TimeSpan.FromDays(1) ? $"Market closed · opens in {Span(wait)}" : $"Market closed · opens {next:ddd} 9:30 ET",
            false, wait <= TimeSpan.FromHours(1));
    }

    static string Span(TimeSpan t) => t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes:00}m" : $"{Math.Max(1, (int)Math.Ceiling(t.TotalMinutes))}m";
}
