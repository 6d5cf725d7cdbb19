/*
 * Unit tests of the static PaySchedule rules, called directly without the API. They cover
 * normalising pay days and the first-pay share, clamping a pay day to the month's length, moving
 * weekend pays by policy, and listing the next pays. All dates are fixed calendar days, so the
 * weekday each test relies on is the same on every run.
 */
using PleasePayMe.Application.Jobs;
using PleasePayMe.Domain;

namespace PleasePayMe.Api.Tests;

/// <summary>The rules of PaySchedule that the jobs' next pays rest on.</summary>
public sealed class PayScheduleTests
{
    /// <summary>
    /// A policy built from its string name, used alongside the static Before policy.
    /// </summary>
    private static readonly WeekendPayPolicy Next = new("next_business_day");

    [Fact]
    public void Pay_days_are_normalised_and_limited_to_two()
    {
        // The out-of-range days 0 and 40 are dropped, the duplicate 5 collapses, and the rest are
        // sorted.
        Assert.Equal([5, 20], PaySchedule.NormalizePayDays([20, 0, 5, 40, 5]));
        // The call throws when filtering leaves no day, when none was given, or when more than two
        // remain.
        Assert.Throws<DomainException>(() => PaySchedule.NormalizePayDays([0, 40]));
        Assert.Throws<DomainException>(() => PaySchedule.NormalizePayDays([]));
        Assert.Throws<DomainException>(() => PaySchedule.NormalizePayDays([1, 2, 3]));
    }

    [Fact]
    public void First_pay_share_is_ignored_for_one_day_and_bounded_for_two()
    {
        // A single pay day always takes the whole salary, whatever share was asked.
        Assert.Equal(100m, PaySchedule.NormalizeFirstPayPercent(1, 250m));
        // For two pay days, the share is cut to two decimals and must lie between 0 and 100.
        Assert.Equal(33.33m, PaySchedule.NormalizeFirstPayPercent(2, 33.333m));
        Assert.Equal(0m, PaySchedule.NormalizeFirstPayPercent(2, 0m));
        Assert.Throws<DomainException>(() => PaySchedule.NormalizeFirstPayPercent(2, -1m));
        Assert.Throws<DomainException>(() => PaySchedule.NormalizeFirstPayPercent(2, 100.01m));
    }

    [Fact]
    public void Pay_day_past_the_months_end_is_clamped()
    {
        // A day past the month's end falls on its last day: the 28th in 2025 and the 29th in the
        // leap year 2024.
        Assert.Equal(new DateOnly(2025, 2, 28), PaySchedule.NominalDate(2025, 2, 31));
        Assert.Equal(new DateOnly(2024, 2, 29), PaySchedule.NominalDate(2024, 2, 30));
    }

    [Fact]
    public void Weekend_pay_moves_earlier_or_later_by_policy()
    {
        // The 19th and 20th of December 2026 are a Saturday and a Sunday.
        var saturday = new DateOnly(2026, 12, 19);
        var sunday = new DateOnly(2026, 12, 20);
        var friday = new DateOnly(2026, 12, 18);
        var monday = new DateOnly(2026, 12, 21);

        // Before pulls both weekend days back to Friday, while next_business_day pushes them to
        // Monday.
        Assert.Equal([friday, friday], new[] { saturday, sunday }.Select(d => PaySchedule.AdjustForWeekend(d, WeekendPayPolicy.Before)));
        Assert.Equal([monday, monday], new[] { saturday, sunday }.Select(d => PaySchedule.AdjustForWeekend(d, Next)));
        var preceding = new WeekendPayPolicy("pay_day_to_preceding,advance_business_day");
        // The combined policy also moves weekend pays back to Friday.
        Assert.Equal([friday, friday], new[] { saturday, sunday }.Select(d => PaySchedule.AdjustForWeekend(d, preceding)));
        // A weekday is left unchanged.
        Assert.Equal(friday, PaySchedule.AdjustForWeekend(friday, Next));
    }

    [Fact]
    public void Next_pays_are_in_date_order_and_exactly_the_count()
    {
        // From Sunday 2027-01-10: the 10th moves to Monday the 11th; the 25th of January is a Monday.
        var pays = PaySchedule.NextPays([25, 10], 1000m, 40m, Next, new DateOnly(2027, 1, 10), count: 3);

        // Tuples are (date paid, scheduled day, percent, amount). The 25th takes the remaining 60
        // percent, and exactly three pays are returned even though more follow.
        Assert.Equal(
            [
                (new DateOnly(2027, 1, 11), 10, 40m, 400m),
                (new DateOnly(2027, 1, 25), 25, 60m, 600m),
                (new DateOnly(2027, 2, 10), 10, 40m, 400m),
            ],
            pays);
        // Moved back before the start, the 10th of January is dropped.
        Assert.Equal(new DateOnly(2027, 1, 25), PaySchedule.NextPays([10, 25], 1000m, 40m, WeekendPayPolicy.Before, new DateOnly(2027, 1, 10), 1)[0].Date);
        // The 31st of January, a Sunday, is paid on Monday the 1st of February.
        Assert.Equal(new DateOnly(2027, 2, 1), PaySchedule.NextPays([31], 1000m, 100m, Next, new DateOnly(2027, 2, 1), 1)[0].Date);
    }
}
