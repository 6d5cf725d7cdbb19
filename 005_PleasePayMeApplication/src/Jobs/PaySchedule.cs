using PleasePayMe.Domain;

namespace PleasePayMe.Application.Jobs;

/// <summary>Detailed pay-schedule math. Dates and numbers only, so it's unit-testable.</summary>
public static class PaySchedule
{
    /// <summary>
    /// NormalizePayDays truncates to this many days, and the first-pay share only applies when
    /// exactly this many remain.
    /// </summary>
    public const int MaxPayDays = 2;

    /// <summary>Sanitize the user's payday numbers: distinct, 1–31, sorted, at most two.</summary>
    public static IReadOnlyList<int> NormalizePayDays(IEnumerable<int> days) =>
        (days ?? Enumerable.Empty<int>()).Where(d => d is >= 1 and <= 31).Distinct().Order().Take(MaxPayDays).ToArray();

    /// <summary>For a 1st-of-month salary two pays happen; the first gets this clamped share percentage.</summary>
    /// <remarks>50–90 is a sane range: 0 would silently make the first pay empty, ≥100 starves the second pay and budget.</remarks>
    public static decimal NormalizeFirstPayPercent(int payDayCount, decimal firstPayPercent) =>
        payDayCount == 2 ? decimal.Clamp(firstPayPercent, 50m, 90m) : 0m;

    /// <summary>Move a date from Sat/Sun onto Friday (WeekendPayPolicy.Advance) or Monday (Postpone).</summary>
    public static DateOnly AdjustForWeekend(DateOnly date, WeekendPayPolicy policy) => date.DayOfWeek switch
    {
        DayOfWeek.Saturday when policy == WeekendPayPolicy.Advance => date.AddDays(-1),
        DayOfWeek.Saturday when policy == WeekendPayPolicy.Postpone => date.AddDays(2),
        DayOfWeek.Sunday when policy == WeekendPayPolicy.Advance => date.AddDays(-2),
        DayOfWeek.Sunday when policy == WeekendPayPolicy.Postpone => date.AddDays(1),
        _ => date,
    };

    /// <summary>Calendar date for a payday number in a given month. Numbers > days in month (e.g. 31 in April) snap to the
    /// month's last day rather than spilling into the next month — that's how a payday "31" falls on the 30th.</summary>
    public static DateOnly NominalDate(int year, int month, int dayOfMonth) =>
        new(year, month, Math.Min(dayOfMonth, DateTime.DaysInMonth(year, month)));

    /// <summary>The next <paramref name="count"/> paydays on or after <paramref name="from"/>, with weekend
    /// adjustment. The nominal dates are ascending, but weekend adjustment can shift a date across a
    /// calendar boundary — e.g. a payday of 1 falling on a Saturday (Advance) steps back into the
    /// previous month — so the adjusted list is sorted by date before it's returned.</summary>
    public static IReadOnlyList<(DateOnly date, int scheduledDay, decimal percent, decimal amount)> NextPays(
        IReadOnlyList<int> payDays, decimal salaryAmount, decimal firstPayPercent, WeekendPayPolicy weekendPolicy,
        DateOnly from, int count = 4)
    {
        // Normalizing here too lets callers pass raw input; duplicates, out-of-range days and any
        // third day are dropped before the month loop.
        var days = NormalizePayDays(payDays);
        if (days.Count == 0)
            return Array.Empty<(DateOnly, int, decimal, decimal)>();

        // With a single payday the share comes back as 0 and goes unused, because that pay takes
        // 100%.
        var share = NormalizeFirstPayPercent(days.Count, firstPayPercent);
        var nominal = new List<(DateOnly date, int scheduledDay)>();
        // One spare month of nominal dates covers the pay days falling before from; the 13-month
        // cap stops the loop if count is too large to fill.
        for (var offset = 0; nominal.Count < count + days.Count && offset < 13; offset++)
        {
            // Day 15 keeps AddMonths from clamping a late start day, so only the year and month
            // carry forward.
            var (year, month, _) = new DateOnly(from.Year, from.Month, 15).AddMonths(offset); // day 15 avoids edge cases, only y/m are used
            foreach (var day in days)
                nominal.Add((NominalDate(year, month, day), day));
        }

        // Filtering happens on the nominal date, so a pay moved back before from by Advance can
        // still be returned.
        return nominal
            .Where(n => n.date >= from)
            .Take(count)
            .Select(n =>
            {
                var adjusted = AdjustForWeekend(n.date, weekendPolicy);
                // The first sorted day gets the share and the other gets the rest; with a share of
                // 70 on a salary of 1000 the pays are 700 and 300.
                var percent = days.Count == 1
                    ? 100m
                    : n.scheduledDay == days[0] ? share : 100m - share;
                // Rounding each part away from zero can make the two amounts add up to one cent
                // more than the salary.
                return (date: adjusted, scheduledDay: n.scheduledDay, percent: percent,
                    amount: decimal.Round(salaryAmount * percent / 100m, 2, MidpointRounding.AwayFromZero));
            })
            .OrderBy(n => n.date) // weekend adjustment can break ascending order (see method doc)
            .ToArray();
    }
}
