/*
 * Declares the budget operations callers use: reading budget statuses, creating, changing,
 * activating, selecting, upserting and deleting budgets, recording and undoing expenses, and
 * reading expenses by page or by date range. All methods except ListAllStatusesAsync take a
 * userId, which scopes the call to one user. Most status-changing calls return a BudgetStatusDto,
 * so callers get the updated state without a separate read.
 */
using PleasePayMe.Application.Contracts;

namespace PleasePayMe.Application.Abstractions;

public interface IBudgetService
{
    Task<IReadOnlyList<BudgetStatusDto>> ListUserStatusesAsync(long userId, CancellationToken ct);

    /// <summary>
    /// Unlike ListUserStatusesAsync, this takes no userId, so it is not limited to one user's
    /// budgets.
    /// </summary>
    Task<IReadOnlyList<BudgetStatusDto>> ListAllStatusesAsync(CancellationToken ct);

    /// <summary>
    /// The budgetId is nullable, so callers may ask for a status without naming a specific budget.
    /// </summary>
    Task<BudgetStatusDto> GetStatusAsync(long userId, long? budgetId, CancellationToken ct);

    Task<BudgetStatusDto> CreateBudgetAsync(
        long userId,
        decimal totalAmount,
        DateOnly endDate,
        string name,
        bool isActive,
        bool select,
        DateOnly? startDate,
        CancellationToken ct);

    /// <summary>
    /// Name, amount and dates are nullable here, while CreateBudgetAsync requires amount, end date
    /// and name. The resetExpenses flag must always be given.
    /// </summary>
    Task<BudgetStatusDto> UpdateBudgetAsync(
        long userId,
        long budgetId,
        string? name,
        decimal? totalAmount,
        DateOnly? endDate,
        DateOnly? startDate,
        bool resetExpenses,
        CancellationToken ct);

    Task<BudgetStatusDto> SetBudgetActiveAsync(long userId, long budgetId, bool isActive, CancellationToken ct);

    Task DeleteBudgetAsync(long userId, long budgetId, CancellationToken ct);

    Task<BudgetStatusDto> SelectBudgetAsync(long userId, long budgetId, CancellationToken ct);

    /// <summary>
    /// Only userId, totalAmount, endDate and resetExpenses are required. The name, budgetId,
    /// startDate and token default to null or default, so short calls are possible.
    /// </summary>
    Task<BudgetStatusDto> UpsertBudgetAsync(
        long userId,
        decimal totalAmount,
        DateOnly endDate,
        bool resetExpenses,
        string? name = null,
        long? budgetId = null,
        DateOnly? startDate = null,
        CancellationToken ct = default);

    Task<BudgetStatusDto> AddExpenseAsync(
        long userId,
        decimal amount,
        string? note,
        DateOnly? spentAt,
        long? budgetId,
        CancellationToken ct);

    /// <summary>
    /// The result itself is nullable, so callers must handle a null outcome. When present, it pairs
    /// the new status with the amount that was removed.
    /// </summary>
    Task<(BudgetStatusDto Status, decimal RemovedAmount)?> UndoLastExpenseAsync(
        long userId,
        long? budgetId,
        CancellationToken ct);

    Task<ExpensesPageDto> GetPeriodExpensesPageAsync(
        long userId,
        int page,
        int pageSize,
        long? budgetId,
        CancellationToken ct);

    Task<ExpensesPageDto> GetExpensesOnDatePageAsync(
        long userId,
        DateOnly day,
        int page,
        int pageSize,
        long? budgetId,
        CancellationToken ct);

    /// <summary>
    /// This takes no budgetId and has an optional spentAt filter, unlike the budget-scoped paging
    /// methods above.
    /// </summary>
    Task<ExpensesPageDto> GetAllExpensesPageAsync(
        long userId,
        int page,
        int pageSize,
        DateOnly? spentAt = null,
        CancellationToken ct = default);

    Task<ExpensesRangeDto> GetExpensesInRangeAsync(
        long userId,
        DateOnly from,
        DateOnly to,
        long? budgetId,
        CancellationToken ct);
}
