/*
 * A single spending in a budget; AppDbContext deletes expenses along with their budget.
 */
namespace PleasePayMe.Domain.Entities;

public sealed class Expense
{
    public long Id { get; set; }
    public long UserId { get; set; }
    public long BudgetId { get; set; }
    public decimal Amount { get; set; }
    public string? Note { get; set; }
    public DateOnly SpentAt { get; set; }
}
