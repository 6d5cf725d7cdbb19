/*
 * Converts application DTOs into the API response records. For budget status, the period enum is
 * rendered as a lowercase string and the period bounds as round-trip strings. For an expense page,
 * each row is flattened into an ExpenseOut.
 */
using PleasePayMe.Api.Contracts;
using PleasePayMe.Application.Contracts;
using PleasePayMe.Domain.Entities;

namespace PleasePayMe.Api.Mapping;

public static class ApiMapper
{
    public static BudgetStatusOut ToOut(BudgetStatusDto status)
    {
        return new BudgetStatusOut(
            Budget: new BudgetSummaryOut(
                Id: status.BudgetId,
                Name: status.Budget.Name,
                Amount: status.Budget.Amount,
                Currency: status.Budget.Currency,
                IsEnabled: status.Budget.IsEnabled),
            Total: status.Total,
            Remaining: status.Remaining,
            Period: status.Period switch
            {
                BudgetPeriod.Day => "day",
                BudgetPeriod.Week => "week",
                BudgetPeriod.Month => "month",
                BudgetPeriod.Custom => "custom",
                _ => "custom"
            },
            PeriodUnit: status.PeriodUnit,
            PeriodCount: status.PeriodCount,
            PeriodStart: status.PeriodStart.ToString("O"),
            PeriodEnd: status.PeriodEnd.ToString("O"));
    }

    public static ExpensesPageOut ToOut(ExpensesPageDto page)
    {
        // The expense list keeps the page's item order; BudgetName comes from the row, not from
        // the expense.
        var items = new List<ExpenseOut>();
        foreach (var row in page.Items)
        {
            items.Add(new ExpenseOut(
                Id: row.Expense.Id,
                BudgetId: row.Expense.BudgetId,
                BudgetName: row.BudgetName,
                Amount: row.Expense.Amount,
                Currency: row.Expense.Currency,
                SpentAt: row.Expense.SpentAt.ToDateTimeOffset(),
                Note: row.Expense.Note));
        }

        return new ExpensesPageOut(
            Page: page.Page,
            PageSize: page.PageSize,
            Total: page.Total,
            Items: items.ToArray());
    }
}
