using PleasePayMe.Api.Contracts;
using PleasePayMe.Application.Contracts;

namespace PleasePayMe.Api.Mapping;

public static partial class ApiMapper
{
    /// <summary>
    /// Starts from the budget mapping, then overlays the status totals and recent expenses.
    /// </summary>
    public static BudgetStatusOut ToOut(BudgetStatusDto status)
    {
        var dto = ToOut(status.Budget);
        dto.SpentToday = status.SpentToday;
        dto.SpentMonth = status.SpentMonth;
        dto.RemainingToday = status.RemainingToday;
        // Each collection is materialised with ToArray, so the output holds no lazy query over the
        // source.
        dto.RecentExpenses = status.RecentExpenses.Select(ToOut).ToArray();
        return dto;
    }

    public static ExpensesRangeOut ToOut(ExpensesRangeDto range) => new()
    {
        From = range.From,
        To = range.To,
        Total = range.Total,
        Expenses = range.Expenses.Select(ToOut).ToArray(),
    };

    public static ExpensesPageOut ToOut(ExpensesPageDto page) => new()
    {
        Mode = page.Mode,
        From = page.From,
        To = page.To,
        OnDate = page.OnDate,
        Page = page.Page,
        PageSize = page.PageSize,
        TotalCount = page.TotalCount,
        TotalPages = page.TotalPages,
        Total = page.Total,
        Expenses = page.Expenses.Select(ToOut).ToArray(),
    };
}
