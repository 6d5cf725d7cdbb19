/*
 * Result of undoing an expense: the deleted amount plus a budget status.
 */
namespace PleasePayMe.Api.Contracts;

public sealed record UndoExpenseOut(decimal DeletedAmount, BudgetStatusOut Status);
