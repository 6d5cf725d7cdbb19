namespace PleasePayMe.Api.Contracts;

/// <summary>Ближайшая выплата (прогноз).</summary>
public sealed record UpcomingPayOut(
    DateOnly Date,
    int ScheduledDay,
    decimal Percent,
    decimal Amount);

/// <summary>Работа с графиком выплат.</summary>
public sealed record JobOut(
    long Id,
    long UserId,
    string Name,
    decimal SalaryAmount,
    string Currency,
    IReadOnlyList<int> PayDays,
    decimal FirstPayPercent,
    string WeekendPolicy,
    bool IsActive,
    IReadOnlyList<UpcomingPayOut> NextPays);

/// <summary>Список работ пользователя.</summary>
public sealed record JobsListOut(IReadOnlyList<JobOut> Items);
