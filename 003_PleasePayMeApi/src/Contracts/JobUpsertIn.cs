/*
 * An immutable request record for a job's pay settings; the weekend policy arrives as text.
 */
namespace PleasePayMe.Api.Contracts;

public sealed record JobUpsertIn(
    string Name,
    decimal SalaryAmount,
    IReadOnlyList<int> PayDays,
    decimal FirstPayPercent,
    string WeekendPolicy,
    bool IsActive);
