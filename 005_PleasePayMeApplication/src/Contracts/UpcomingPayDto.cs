/*
 * Describes a job's pay settings and its upcoming pays, each pay with a date, the payday number it
 * comes from, its percent share and amount.
 */
using PleasePayMe.Domain;
using PleasePayMe.Domain.Entities;

namespace PleasePayMe.Application.Contracts;

public sealed record UpcomingPayDto(DateOnly Date, int ScheduledDay, decimal Percent, decimal Amount);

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
