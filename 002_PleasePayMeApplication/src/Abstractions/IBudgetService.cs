/*
 * Declares the budget operations offered to callers: listing and reading budget statuses,
 * creating, updating, activating, selecting and deleting budgets, recording and undoing expenses,
 * and paging or ranging over them. Every call except ListAllStatusesAsync takes a userId. Most
 * return a BudgetStatusDto, which bundles the budget with derived figures such as days left,
 * remaining amount, daily limit and today's spending. Expense queries return ExpensesPageDto,
 * which has 1-based pages and totals for the whole set, or ExpensesRangeDto.
 */
using PleasePayMe.Application.Contracts;

namespace PleasePayMe.Application.Abstractions;

public interface IBudgetService
{
    Task<IReadOnlyList<BudgetStatusDto>> ListUserStatusesAsync(long userId, CancellationToken ct);

    /// <summary>
    /// Unlike ListUserStatusesAsync, this takes no userId, so no argument narrows the result to one
    /// user.
    /// </summary>
    Task<IReadOnlyList<BudgetStatusDto>> ListAllStatusesAsync(CancellationToken ct);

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

    Task<BudgetStatusDto> UpdateBudgetAsync(
        long userId,
        long budgetId,
        string name,
        decimal? totalAmount,
        DateOnly? endDate,
        DateOnly? startDate,
        bool resetExpenses,
        CancellationToken ct);

    Task<BudgetStatusDto> SetBudgetActiveAsync(
        long userId,
        long budgetId,
        bool isActive,
        CancellationToken ct);

    Task DeleteBudgetAsync(long userId, long budgetId, CancellationToken ct);

    Task<BudgetStatusDto> SelectBudgetAsync(long userId, long budgetId, CancellationToken ct);

    Task<BudgetStatusDto> UpsertBudgetAsync(
        long userId,
        decimal totalAmount,
        DateOnly endDate,
        bool resetExpenses,
        string name,
        long? budgetId,
        DateOnly? startDate,
        CancellationToken ct);

    Task<BudgetStatusDto> AddExpenseAsync(
        long userId,
        decimal amount,
        string? note,
        DateOnly? spentAt,
        long? budgetId,
        CancellationToken ct);

    /// <summary>
    /// The result is nullable, so null is an outcome distinct from a status; a non-null result also
    /// carries the removed amount.
    /// </summary>
    Task<(BudgetStatusDto Status, decimal Removed)?> UndoLastExpenseAsync(
        long userId,
        long? budgetId,
        CancellationToken ct);

    Task<ExpensesPageDto> GetPeriodExpensesPageAsync(
        long userId, int page, int pageSize, long? budgetId, CancellationToken ct);

    Task<ExpensesPageDto> GetExpensesOnDatePageAsync(
        long userId, DateOnly day, int page, int pageSize, long? budgetId, CancellationToken ct);

    /// <summary>
    /// Takes an optional spentAt day instead of a budgetId, so it filters by day rather than by
    /// budget.
    /// </summary>
    Task<ExpensesPageDto> GetAllExpensesPageAsync(
        long userId, int page, int pageSize, DateOnly? spentAt, CancellationToken ct);

    Task<ExpensesRangeDto> GetExpensesInRangeAsync(
        long userId, DateOnly from, DateOnly to, long? budgetId, CancellationToken ct);
}
