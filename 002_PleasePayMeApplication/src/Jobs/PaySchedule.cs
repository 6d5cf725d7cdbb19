using PleasePayMe.Domain;

namespace PleasePayMe.Application.Jobs;

/// <summary>
/// Pure date math for salary payouts. Each job pays up to two times in a
/// month, on explicit days of the month (each clamped to the month end).
/// With two pay days the salary is split by <c>firstPayPercent</c>; a weekend
/// scheduled date shifts according to the job's policy. No Bot/DB/IO.
/// </summary>
public static class PaySchedule
{
    /// <summary>Max pay days per month; the first-pay percentage splits between two.</summary>
    public const int MaxPayDays = 2;

    /// <summary>
    /// Normalizes persisted pay days: dedupe + ascending. Throws on none, more
    /// than <see cref="MaxPayDays"/>, or a day outside 1..31.
    /// </summary>
    public static IReadOnlyList<int> NormalizePayDays(IEnumerable<int> days)
    {
        // Duplicates collapse before the count check, so [15, 15] counts as one pay day and
        // passes.
        var sorted = days.Distinct().OrderBy(d => d).ToArray();
        if (sorted.Length == 0 || sorted.Length > MaxPayDays)
        {
            throw new InvalidOperationException($"A job needs 1..{MaxPayDays} pay days.");
        }

        // Days run to 31 rather than 28 because NominalDate later clamps each one to the real
        // month end.
        if (sorted.Any(d => d is < 1 or > 31))
        {
            throw new InvalidOperationException("Pay days must be between 1 and 31.");
        }

        return sorted;
    }

    /// <summary>
    /// Normalizes the first-pay share. With one pay day it's ignored and reported
    /// as 100 (the whole salary on the only day); with two it must be 1..99.
    /// </summary>
    public static decimal NormalizeFirstPayPercent(int payDayCount, decimal firstPayPercent)
    {
        // Any count below two means a single pay day, so the caller's percentage is ignored.
        if (payDayCount < MaxPayDays)
        {
            return 100m;
        }

        // Both ends stay off 0 and 100 so that each of the two pay days receives a nonzero share.
        if (firstPayPercent is < 1m or > 99m)
        {
            throw new InvalidOperationException("First pay percent must be between 1 and 99.");
        }

        return firstPayPercent;
    }

    /// <summary>
    /// Day-of-month <paramref name="dayOfMonth"/> in <c>(year, month)</c>,
    /// clamped to the month end (e.g. 31 → 30 in April, 31 → 28/29 in February).
    /// </summary>
    public static DateOnly NominalDate(int year, int month, int dayOfMonth) =>
        new(year, month, Math.Min(dayOfMonth, DateTime.DaysInMonth(year, month)));

    /// <summary>
    /// Shifts a scheduled pay date if it falls on a weekend according to <paramref name="policy"/>.
    /// The nearest policy moves Saturday to Friday and Sunday to Monday.
    /// </summary>
    public static DateOnly AdjustForWeekend(DateOnly date, WeekendPayPolicy policy) => policy switch
    {
        WeekendPayPolicy.Forward => date.DayOfWeek switch
        {
            DayOfWeek.Saturday => date.AddDays(2),
            DayOfWeek.Sunday => date.AddDays(1),
            _ => date,
        },
        WeekendPayPolicy.Backward => date.DayOfWeek switch
        {
            DayOfWeek.Saturday => date.AddDays(-1),
            DayOfWeek.Sunday => date.AddDays(-2),
            _ => date,
        },
        WeekendPayPolicy.Nearest => date.DayOfWeek switch
        {
            DayOfWeek.Saturday => date.AddDays(-1),
            DayOfWeek.Sunday => date.AddDays(1),
            _ => date,
        },
        _ => date,
    };

    /// <summary>
    /// Generates up to <paramref name="count"/> upcoming pay events strictly after
    /// <paramref name="from"/>, starting at <c>(year, month)</c> and rolling forward.
    /// The first pay day gets <paramref name="firstPayPercent"/> of the salary, the second gets
    /// the remainder; with one pay day it gets 100%.
    /// </summary>
    public static IReadOnlyList<(DateOnly Date, int ScheduledDay, decimal Percent, decimal Amount)>
        NextPays(
            IReadOnlyList<int> payDays,
            decimal salaryAmount,
            decimal firstPayPercent,
            WeekendPayPolicy weekendPolicy,
            DateOnly from,
            int count = 4)
    {
        // The percents are indexed in step with payDays, so payDays must already be normalized
        // (ascending, one or two entries).
        var effectivePercents = BuildPayDayPercents(payDays, firstPayPercent);
        var results = new List<(DateOnly, int, decimal, decimal)>(count);
        // Scanning starts in the month before from, whose late pay days can shift forward past
        // from; dates on or before from are skipped, so the first months may yield nothing.
        var year = from.AddMonths(-1).Year;
        var month = from.AddMonths(-1).Month;

        // With an empty payDays the inner loop adds nothing and this loop never ends;
        // NormalizePayDays prevents that.
        while (results.Count < count)
        {
            for (var index = 0; index < payDays.Count && results.Count < count; index++)
            {
                var nominal = NominalDate(year, month, payDays[index]);
                var adjusted = AdjustForWeekend(nominal, weekendPolicy);
                // A Forward or Nearest shift can move a late-month date into the next month, and
                // Backward can move it behind from; comparing the adjusted date keeps the results
                // strictly after from.
                if (adjusted <= from)
                {
                    continue;
                }

                var percent = effectivePercents[index];
                // Amounts are not rounded: salary 1000 at 33.3% gives 333.000, and the second day
                // gets 667.000.
                results.Add((adjusted, payDays[index], percent, salaryAmount * percent / 100m));
            }

            // The month rolls by hand, with December 2024 followed by January 2025, because a
            // plain int month is used.
            month++;
            if (month > 12)
            {
                month = 1;
                year++;
            }
        }

        return results;
    }

    private static decimal[] BuildPayDayPercents(IReadOnlyList<int> payDays, decimal firstPayPercent)
    {
        if (payDays.Count == 1)
        {
            return [100m];
        }

        // The second share is the remainder, so the two always add up to 100.
        return [firstPayPercent, 100m - firstPayPercent];
    }
}
