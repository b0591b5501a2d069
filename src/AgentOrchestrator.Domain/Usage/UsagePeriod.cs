namespace AgentOrchestrator.Domain.Usage;

/// <summary>The UTC calendar month containing a moment -- the window behind the monthly budget.</summary>
public static class UsagePeriod
{
    /// <summary>The half-open <c>[start, end)</c> bounds of the month containing <paramref name="now" />.</summary>
    public static (DateTimeOffset Start, DateTimeOffset End) CurrentMonth(DateTimeOffset now)
    {
        // The date parts are taken in UTC, so a non-UTC input near midnight stays in its UTC month.
        var utc = now.UtcDateTime;
        var start = new DateTimeOffset(utc.Year, utc.Month, 1, 0, 0, 0, TimeSpan.Zero);
        // AddMonths handles year rollover, so December yields the next January 1 as the end.
        return (start, start.AddMonths(1));
    }
}
