using System.ComponentModel.DataAnnotations;

namespace PleasePayMe.Api.Contracts;

/// <summary>
/// Amount may be exactly zero; date and budget are optional.
/// </summary>
public sealed record ExpenseCreateIn(
    [property: Range(0, 10_000_000_000)] decimal Amount,
    string? Note,
    DateOnly? SpentAt,
    long? BudgetId);
