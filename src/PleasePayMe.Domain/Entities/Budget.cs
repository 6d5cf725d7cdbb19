/*
 * A user's budget over a date span, with the currency defaulting to RUB.
 */
namespace PleasePayMe.Domain.Entities;

public sealed class Budget
{
    public long Id { get; set; }
    /// <summary>
    /// Rewritten in bulk when a Telegram user links Yandex.
    /// </summary>
    public long UserId { get; set; }
    public string Name { get; set; } = "";
    public decimal TotalAmount { get; set; }
    public DateOnly StartDate { get; set; }
    public DateOnly EndDate { get; set; }
    public string Currency { get; set; } = "RUB";
    public bool IsActive { get; set; }
}
