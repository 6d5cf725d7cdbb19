/*
 * Immutable result records from the application layer: a budget's spending status for a given day,
 * one page of its expenses with totals, and a plain list of expenses.
 */
using PleasePayMe.Domain.Entities;

namespace PleasePayMe.Application.Contracts;

public sealed record BudgetStatusDto(
    Budget Budget,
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

public sealed record ExpensesPageDto(
    Budget Budget,
    int Page,
    int TotalPages,
    int TotalCount,
    decimal TotalSum,
    int PageSize,
    IReadOnlyList<Expense> Items);

public sealed record ExpensesRangeDto(IReadOnlyList<Expense> Items);
