/*
 * Budget change inputs: every BudgetUpdateIn field is optional, defaulting to null or false.
 */
using System.ComponentModel.DataAnnotations;

namespace PleasePayMe.Api.Contracts;

public sealed record BudgetUpdateIn(
    [Range(0.01, 10_000_000_000)] decimal? TotalAmount = null,
    DateOnly? EndDate = null,
    DateOnly? StartDate = null,
    string? Name = null,
    bool ResetExpenses = false);

public sealed record BudgetActiveIn(bool IsActive);

/// <summary>
/// Unlike BudgetUpdateIn, TotalAmount, EndDate, ResetExpenses and Name must be passed; BudgetId may
/// be null.
/// </summary>
public sealed record BudgetUpsertIn(
    [Range(0.01, 10_000_000_000)] decimal TotalAmount,
    DateOnly EndDate,
    bool ResetExpenses,
    string? Name,
    long? BudgetId = null,
    DateOnly? StartDate = null);
