/*
 * Computes upcoming salary pay dates and amounts. Pay days are validated and capped at two. Each
 * day is clamped to the month's length and moved off a weekend by a policy. The first day takes
 * the first-pay percent of the salary and the second takes the rest.
 */
namespace PleasePayMe.Application.Jobs;

using PleasePayMe.Domain;

/// <summary>Даты аванса / получки: номинал + перенос с выходных.</summary>
public static class PaySchedule
{
    public const int MaxPayDays = 2;

    /// <summary>
    /// Drops days outside 1–31 and duplicates, then sorts, so {15, 0, 5, 15} gives [5, 15]; an
    /// empty result or more than two days throws DomainException.
    /// </summary>
    public static IReadOnlyList<int> NormalizePayDays(IEnumerable<int> days)
    {
        var list = days.Where(d => d >= 1 && d <= 31).Distinct().OrderBy(d => d).ToList();
        if (list.Count == 0)
            throw new DomainException("Укажи хотя бы один день выплаты (1–31), максимум два");
        if (list.Count > MaxPayDays)
            throw new DomainException($"Можно выбрать максимум {MaxPayDays} дня выплаты");
        return list;
    }

    /// <summary>
    /// A single pay day always gets 100% whatever is passed; with two, the percent must lie in
    /// 0–100 and is rounded to two decimals.
    /// </summary>
    public static decimal NormalizeFirstPayPercent(int payDayCount, decimal firstPayPercent)
    {
        if (payDayCount <= 1)
            return 100m;

        if (firstPayPercent is < 0 or > 100)
            throw new DomainException("Процент первой выплаты должен быть от 0 до 100");

        return Math.Round(firstPayPercent, 2);
    }

    /// <summary>
    /// Saturday moves to Friday (-1) or Monday (+2), and Sunday to Friday (-2) or Monday (+1). The
    /// earlier direction applies when the policy value ends with the Before value, so the date can
    /// cross into a neighbouring month.
    /// </summary>
    public static DateOnly AdjustForWeekend(DateOnly date, WeekendPayPolicy policy) =>
        date.DayOfWeek switch
        {
            DayOfWeek.Saturday => policy.Value.EndsWith(WeekendPayPolicy.Before.Value, StringComparison.Ordinal) ? date.AddDays(-1) : date.AddDays(2),
            DayOfWeek.Sunday => policy.Value.EndsWith(WeekendPayPolicy.Before.Value, StringComparison.Ordinal) ? date.AddDays(-2) : date.AddDays(1),
            _ => date,
        };

    /// <summary>
    /// Day 31 in February 2023 gives 28 February.
    /// </summary>
    public static DateOnly NominalDate(int year, int month, int dayOfMonth)
    {
        var lastDay = DateTime.DaysInMonth(year, month);
        var day = Math.Min(dayOfMonth, lastDay);
        return new DateOnly(year, month, day);
    }

    public static IReadOnlyList<(DateOnly Date, int NominalDay, decimal Percent, decimal Amount)> NextPays(
        IReadOnlyList<int> payDays,
        decimal salaryAmount,
        decimal firstPayPercent,
        WeekendPayPolicy weekendPolicy,
        DateOnly from,
        int count = 4)
    {
        if (payDays.Count == 0 || count <= 0)
            return Array.Empty<(DateOnly, int, decimal, decimal)>();

        var days = payDays.OrderBy(d => d).ToArray();
        var firstPercent = NormalizeFirstPayPercent(days.Length, firstPayPercent);
        // A 40% first pay leaves 60% for the second, so a salary of 50000 splits into 20000 and
        // 30000.
        var secondPercent = days.Length == 1 ? 0m : 100m - firstPercent;

        var list = new List<(DateOnly Date, int NominalDay, decimal Percent, decimal Amount)>(count);
        // The month before from is scanned too, since its late pay days can shift forward past from.
        var monthCursor = new DateOnly(from.Year, from.Month, 1).AddMonths(-1);

        // The 48-month cap bounds the loop.
        for (var guard = 0; list.Count < count && guard < 48; guard++)
        {
            var y = monthCursor.Year;
            var m = monthCursor.Month;

            for (var i = 0; i < days.Length; i++)
            {
                var nominalDay = days[i];
                var nominal = NominalDate(y, m, nominalDay);
                var adjusted = AdjustForWeekend(nominal, weekendPolicy);
                var percent = i == 0 ? firstPercent : secondPercent;
                var amount = Math.Round(salaryAmount * percent / 100m, 2);

                // The check runs after the weekend shift, so an earlier nominal date that moves
                // onto or past from still counts.
                if (adjusted < from) continue;

                list.Add((adjusted, nominalDay, percent, amount));
                if (list.Count >= count)
                    break;
            }

            monthCursor = monthCursor.AddMonths(1);
        }

        // Pays that shifts put on the same date are ordered by nominal day.
        return list.OrderBy(x => x.Date).ThenBy(x => x.NominalDay).Take(count).ToList();
    }
}
