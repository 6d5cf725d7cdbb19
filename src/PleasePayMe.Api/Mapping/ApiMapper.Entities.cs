/*
 * Maps domain entities and service results to the API's output records; each ToOut is a
 * field-by-field copy, with two conversions in the job mapping.
 */
using PleasePayMe.Api.Contracts;
using PleasePayMe.Application.Contracts;
using PleasePayMe.Domain.Entities;

namespace PleasePayMe.Api.Mapping;

public static partial class ApiMapper
{
    /// <summary>
    /// Copies every Budget property in declaration order into BudgetOut, including IsActive.
    /// </summary>
    public static BudgetOut ToOut(Budget budget) => new(
        budget.Id,
        budget.UserId,
        budget.Name,
        budget.TotalAmount,
        budget.StartDate,
        budget.EndDate,
        budget.Currency,
        budget.IsActive);

    /// <summary>
    /// The null-forgiving operator changes nothing at run time, so a null Note reaches ExpenseOut
    /// as null.
    /// </summary>
    public static ExpenseOut ToOut(Expense expense) =>
        new(expense.Id, expense.BudgetId, expense.Amount, expense.Note!, expense.SpentAt);

    /// <summary>
    /// The policy goes out as its codec text, and NextPays is copied in its order into an array of
    /// UpcomingPayOut.
    /// </summary>
    public static JobOut ToOut(JobDto job) => new(
        job.Id,
        job.UserId,
        job.Name,
        job.SalaryAmount,
        job.Currency,
        job.PayDays,
        job.FirstPayPercent,
        WeekendPolicyCodec.Format(job.WeekendPolicy),
        job.IsActive,
        job.NextPays.Select(p => new UpcomingPayOut(p.Date, p.ScheduledDay, p.Percent, p.Amount)).ToArray());
}
