using PleasePayMe.Application.Contracts;

namespace PleasePayMe.Application.Abstractions;

/// <summary>
/// Reads for the admin API across all users.
/// </summary>
public interface IAdminBudgetReadService
{
    Task<IReadOnlyList<BudgetStatusDto>> ListAllActiveBudgetsAsync(CancellationToken ct);

    /// <summary>
    /// The status of budgetId when given, else of the user's oldest active budget; null when there
    /// is none.
    /// </summary>
    Task<BudgetStatusDto?> GetOldestActiveBudgetStatusAsync(long userId, long? budgetId, CancellationToken ct);

    /// <summary>
    /// The expenses of the budget GetOldestActiveBudgetStatusAsync picks, on spentAt when given;
    /// an empty page when there is no budget.
    /// </summary>
    Task<ExpensesPageDto> ListExpensesForOldestActiveBudgetPageAsync(
        long userId,
        int page,
        int pageSize,
        DateOnly? spentAt,
        long? budgetId,
        CancellationToken ct);
}
