/*
 * Immutable records that shape the HTTP API's JSON replies: a budget's stored fields, its status
 * with totals, daily figures and flags, paged or date-range expense lists, and a wrapper for the
 * budget list. They are kept separate from domain types.
 */
namespace PleasePayMe.Api.Contracts;

// Простые DTO для HTTP API (не смешиваем с Domain)

public sealed record BudgetOut(
    long Id,
    long UserId,
    string Name,
    decimal TotalAmount,
    DateOnly StartDate,
    DateOnly EndDate,
    string Currency,
    bool IsActive
);

/// <summary>
/// Budget nests the plain budget row, so a client gets the stored fields and the computed figures
/// in a single object.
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
    bool Selected
);

public sealed record ExpenseOut(
    long Id,
    long BudgetId,
    decimal Amount,
    string Note,
    DateOnly SpentAt
);

/// <summary>
/// BudgetId is nullable; MeController fills it with the budget_id query value it received, so it is
/// null when no filter was sent.
/// </summary>
public sealed record ExpensesPageOut(
    int Page,
    int TotalPages,
    int TotalCount,
    decimal TotalSum,
    int PageSize,
    long? BudgetId,
    IReadOnlyList<ExpenseOut> Items
);

public sealed record ExpensesRangeOut(IReadOnlyList<ExpenseOut> Items);

// List endpoints wrappers

public sealed record BudgetsListOut(IReadOnlyList<BudgetStatusOut> Items);
