/*
 * Serves admin reads by filtering the budget statuses that IBudgetService returns; the expense
 * page first makes the same budget pick as GetOldestActiveBudgetStatusAsync and then hands paging
 * to IBudgetService.
 */
using PleasePayMe.Application.Abstractions;
using PleasePayMe.Application.Contracts;

namespace PleasePayMe.Infrastructure.Admin;

public sealed class AdminBudgetReadService(IBudgetService budgets) : IAdminBudgetReadService
{
    /// <summary>
    /// Takes the statuses of every user and keeps only active budgets.
    /// </summary>
    public async Task<IReadOnlyList<BudgetStatusDto>> ListAllActiveBudgetsAsync(CancellationToken ct) =>
        (await budgets.ListAllStatusesAsync(ct)).Where(s => s.Budget.IsActive).ToList();

    public async Task<BudgetStatusDto?> GetOldestActiveBudgetStatusAsync(long userId, long? budgetId, CancellationToken ct)
    {
        var statuses = await budgets.ListUserStatusesAsync(userId, ct);
        // A given budgetId is looked up among this user's statuses even when inactive, so another
        // user's id gives null; without one, the active budget with the lowest Id wins, e.g.
        // active ids 7 and 3 give 3.
        return budgetId.HasValue
            ? statuses.FirstOrDefault(s => s.Budget.Id == budgetId.Value)
            : statuses.Where(s => s.Budget.IsActive).MinBy(s => s.Budget.Id);
    }

    public async Task<ExpensesPageDto> ListExpensesForOldestActiveBudgetPageAsync(
        long userId,
        int page,
        int pageSize,
        DateOnly? spentAt,
        long? budgetId,
        CancellationToken ct)
    {
        var status = await GetOldestActiveBudgetStatusAsync(userId, budgetId, ct);
        // No budget yields a page with no items and a null budget that keeps the requested
        // pageSize.
        if (status is null)
            return new ExpensesPageDto(null!, 0, 1, 0, 0m, pageSize, []);

        // spentAt narrows the page to that one day; otherwise it pages the picked budget's whole
        // period.
        return spentAt.HasValue
            ? await budgets.GetExpensesOnDatePageAsync(userId, spentAt.Value, page, pageSize, status.Budget.Id, ct)
            : await budgets.GetPeriodExpensesPageAsync(userId, page, pageSize, status.Budget.Id, ct);
    }
}
