/*
 * Expense creation record: the amount is required, while the note, date and budget may be null.
 */
namespace PleasePayMe.Api.Contracts;

public sealed record ExpenseCreateIn(
    decimal Amount,
    string? Note,
    DateOnly? SpentAt,
    long? BudgetId);
