using PleasePayMe.Application.Contracts;
using PleasePayMe.Domain.Entities;

namespace PleasePayMe.Application.Abstractions;

public interface IBudgetService
{
    /// <summary>All budgets plus status; the active one is flagged per-user.</summary>
    Task<IReadOnlyList<BudgetStatusDto>> ListUserStatusesAsync(long userId, CancellationToken ct);

    /// <summary>Every user's budgets plus status, each flagged with that owner's active one (admin panel).</summary>
    Task<IReadOnlyList<BudgetStatusDto>> ListAllStatusesAsync(CancellationToken ct);

    /// <param name="budgetId">If null—the active budget; if null too—the latest budget.</param>
    Task<BudgetStatusDto> GetStatusAsync(long userId, long? budgetId, CancellationToken ct);

    /// <summary>Create a new budget: start defaults to today, name to "Budget #n". With <paramref name="select"/>
    /// it becomes the user's active budget. Start must not be after end.</summary>
    Task<BudgetStatusDto> CreateBudgetAsync(
        long userId, decimal totalAmount, DateOnly endDate, string? name, bool isActive, bool select, DateOnly? startDate, CancellationToken ct);

    /// <summary>Edit budget properties separately from making it active. <paramref name="resetExpenses"/> deletes the
    /// budget's expenses — a way to fix a mis-entered amount. Start must not be after end.</summary>
    Task<BudgetStatusDto> UpdateBudgetAsync(
        long userId, long budgetId, string name, decimal? totalAmount, DateOnly? endDate, DateOnly? startDate, bool resetExpenses, CancellationToken ct);

    /// <summary>Make a budget the user's active one, or clear that. Activating an
    /// expired budget is allowed — days-left clamps at 0. Other users' budgets stay active.</summary>
    Task<BudgetStatusDto> SetBudgetActiveAsync(long userId, long budgetId, bool isActive, CancellationToken ct);

    /// <summary>Delete a budget and, by cascade, its expenses.</summary>
    Task DeleteBudgetAsync(long userId, long budgetId, CancellationToken ct);

    /// <summary>
    /// Makes a budget active for the user, separately from editing its properties.
    /// </summary>
    Task<BudgetStatusDto> SelectBudgetAsync(long userId, long budgetId, CancellationToken ct);

    /// <summary>
    /// With a null budgetId there is no target budget to update, so the call takes the create path;
    /// resetExpenses deletes the expenses of the updated budget.
    /// </summary>
    Task<BudgetStatusDto> UpsertBudgetAsync(long userId, decimal totalAmount, DateOnly endDate, bool resetExpenses, string? name, long? budgetId, CancellationToken ct);
    /// <summary>
    /// When budgetId is null the expense goes to the active budget, or to the latest one if none is
    /// active; when spentAt is null it falls on the user's local today.
    /// </summary>
    Task<BudgetStatusDto> AddExpenseAsync(long userId, decimal amount, string? note, DateOnly? spentAt, long? budgetId, CancellationToken ct);
    /// <summary>
    /// Returns null when the budget has no expenses to remove; otherwise it returns the removed
    /// amount with the updated status.
    /// </summary>
    Task<(BudgetStatusDto status, decimal removed)?> UndoLastExpenseAsync(long userId, long? budgetId, CancellationToken ct);
    /// <summary>
    /// Page and pageSize come back in the DTO, so callers should read the page that was served from
    /// there rather than assume the one they requested.
    /// </summary>
    Task<ExpensesPageDto> GetPeriodExpensesPageAsync(long userId, int page, int pageSize, long? budgetId, CancellationToken ct);
    Task<ExpensesPageDto> GetExpensesOnDatePageAsync(long userId, DateOnly day, int page, int pageSize, long? budgetId, CancellationToken ct);
}
