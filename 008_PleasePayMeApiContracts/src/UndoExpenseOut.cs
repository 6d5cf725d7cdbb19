/*
 * Output record pairing a deleted amount with a budget status record.
 */
namespace PleasePayMe.Api.Contracts
{
    public sealed record UndoExpenseOut(decimal DeletedAmount, BudgetStatusOut Status);
}
