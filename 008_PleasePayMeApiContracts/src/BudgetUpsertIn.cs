/*
 * Budget input record: total and end date are required; id, name and start date are optional, and
 * the expense reset flag defaults to true.
 */
using System;

namespace PleasePayMe.Api.Contracts
{
    public sealed record BudgetUpsertIn(
        decimal TotalAmount,
        DateOnly EndDate,
        bool ResetExpenses = true,
        string? Name = null,
        long? BudgetId = null,
        DateOnly? StartDate = null);
}
