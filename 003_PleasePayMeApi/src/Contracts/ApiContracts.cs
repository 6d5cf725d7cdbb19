/*
 * Immutable response records that the API returns to clients. BudgetStatusOut wraps a BudgetOut
 * together with per-day and whole-period figures, and ExpensesPageOut carries one page of
 * ExpenseOut rows plus the paging counts and the sum that describe the full result set.
 */
using System;
using System.Collections.Generic;

namespace PleasePayMe.Api.Contracts;

public sealed record BudgetOut(
    long Id,
    long UserId,
    string Name,
    decimal TotalAmount,
    DateOnly StartDate,
    DateOnly EndDate,
    string Currency,
    bool IsActive);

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

public sealed record ExpenseOut(
    long Id,
    long BudgetId,
    decimal Amount,
    string Note,
    DateOnly SpentAt);

/// <summary>
/// Page, PageSize and TotalPages describe the slice shown in Items, while TotalCount and TotalSum
/// refer to the whole filtered set.
/// </summary>
public sealed record ExpensesPageOut(
    int Page,
    int TotalPages,
    int TotalCount,
    decimal TotalSum,
    int PageSize,
    long BudgetId,
    IReadOnlyList<ExpenseOut> Items);
