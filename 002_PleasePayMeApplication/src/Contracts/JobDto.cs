namespace PleasePayMe.Application.Contracts;

using PleasePayMe.Domain;

/// <summary>
/// One job (salary stream) of the user: monthly amount, the day(s) of the
/// month it's paid on, the pay-day weekend policy, and pre-computed next pay
/// days (with their payout percent and resulting amount) in chronological
/// order.
/// </summary>
/// <param name="FirstPayPercent">First-pay share when there are two pay days; 100 with one.</param>
public sealed record JobDto(
    long Id,
    long UserId,
    string Name,
    decimal SalaryAmount,
    string Currency,
    IReadOnlyList<int> PayDays,
    decimal FirstPayPercent,
    WeekendPayPolicy WeekendPolicy,
    bool IsActive,
    IReadOnlyList<UpcomingPayDto> NextPays);

/// <summary>The next payout of a job: the (possibly weekend-shifted) date, the
/// originally scheduled day, the share paid and the resulting amount.</summary>
public sealed record UpcomingPayDto(
    DateOnly Date,
    int ScheduledDay,
    decimal Percent,
    decimal Amount);
