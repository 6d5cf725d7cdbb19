using PleasePayMe.Api.Contracts;
using PleasePayMe.Application.Contracts;

namespace PleasePayMe.Api.Mapping;

public static partial class ApiMapper
{
    /// <summary>
    /// Starts from the budget mapping, then carries the status figures over field for field.
    /// </summary>
    public static BudgetStatusOut ToOut(BudgetStatusDto status) => new(
        ToOut(status.Budget),
        status.Today,
        status.DaysLeft,
        status.TotalSpent,
        status.Remaining,
        status.DailyLimit,
        status.SpentToday,
        status.RemainingToday,
        status.IsOverDaily,
        status.IsOverBudget,
        status.IsExpired,
        status.Selected);

    // Each collection is materialised with ToArray, so the output holds no lazy query over the
    // source.
    public static ExpensesRangeOut ToOut(ExpensesRangeDto range) => new(range.Items.Select(ToOut).ToArray());

    /// <summary>
    /// BudgetId is the budget the page was drawn from; null when it spans every budget or none.
    /// </summary>
    public static ExpensesPageOut ToOut(ExpensesPageDto page) => new(
        page.Page,
        page.TotalPages,
        page.TotalCount,
        page.TotalSum,
        page.PageSize,
        page.Budget?.Id,
        page.Items.Select(ToOut).ToArray());
}
