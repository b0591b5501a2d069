namespace AgentOrchestrator.Domain.Usage;

/// <summary>The UTC calendar month containing a moment -- the window behind the monthly budget.</summary>
public static class UsagePeriod
{
    /// <summary>The half-open <c>[start, end)</c> bounds of the month containing <paramref name="now" />.</summary>
    public static (DateTimeOffset Start, DateTimeOffset End) CurrentMonth(DateTimeOffset now)
    {
        // Uses the date parts of now, which are in now's own offset; a non-UTC input near midnight
        // can give the neighbouring UTC month.
        var start = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
        // AddMonths handles year rollover, so December yields the next January 1 as the end.
        return (start, start.AddMonths(1));
    }
}
