/*
 * Budget request records: creation needs only a total and end date and defaults the rest, while
 * update makes each field optional.
 */
namespace PleasePayMe.Api.Contracts;

public sealed record BudgetCreateIn(
    decimal TotalAmount,
    DateOnly EndDate,
    string? Name = "Бюджет",
    DateOnly? StartDate = null,
    bool IsActive = true,
    bool Select = true);

public sealed record BudgetUpdateIn(
    decimal? TotalAmount,
    DateOnly? EndDate,
    DateOnly? StartDate = null,
    string? Name = null,
    bool ResetExpenses = false);

public sealed record BudgetActiveIn(bool IsActive);
