/*
 * Expense input; Amount may be zero, while budget amounts start at 0.01.
 */
using System.ComponentModel.DataAnnotations;

namespace PleasePayMe.Api.Contracts;

public sealed record ExpenseCreateIn(
    [Range(0, 10_000_000_000)] decimal Amount,
    string? Note,
    DateOnly? SpentAt,
    long? BudgetId);
