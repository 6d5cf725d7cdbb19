/*
 * Immutable output records for the API: a budget's status pairs the budget with spending figures
 * and flags, while the expense and budget list records wrap their items.
 */
using System;
using System.Collections.Generic;
using PleasePayMe.Api;

namespace PleasePayMe.Api.Contracts;

/// <summary>
/// Derived spending totals and over-limit flags travel beside the budget record.
/// </summary>
public sealed record BudgetStatusOut(
    BudgetOut Budget,
    DateOnly Today,
    int DaysLeft,
    decimal TotalSpent,
    decimal Remaining,
    decimal DailyLimit,
    decimal SpentToday,
    decimal RemainingToday,
    bool IsOverDaily,
    bool IsOverBudget,
    bool IsExpired,
    bool Selected);

public sealed record ExpenseOut(long Id, long BudgetId, decimal Amount, string Note, DateOnly SpentAt);
/// <summary>
/// Paging figures sit beside the items.
/// </summary>
public sealed record ExpensesPageOut(int Page, int TotalPages, int TotalCount, decimal TotalSum, int PageSize, long? BudgetId, IReadOnlyList<ExpenseOut> Items);
public sealed record ExpensesRangeOut(IReadOnlyList<ExpenseOut> Items);
public sealed record BudgetsListOut(IReadOnlyList<BudgetStatusOut> Items);
