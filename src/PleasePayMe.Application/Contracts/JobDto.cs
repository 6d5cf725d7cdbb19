/*
 * Job data returned to callers, with the job's pay settings and its upcoming pays, each holding a
 * date, scheduled day, percent and amount.
 */
using PleasePayMe.Domain;

namespace PleasePayMe.Application.Contracts;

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

public sealed record UpcomingPayDto(
    DateOnly Date,
    int ScheduledDay,
    decimal Percent,
    decimal Amount);
