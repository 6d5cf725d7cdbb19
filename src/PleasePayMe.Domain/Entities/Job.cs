/*
 * A user's salary job; AppDbContext stores WeekendPolicy as its Value text.
 */
namespace PleasePayMe.Domain.Entities;

public sealed class Job
{
    public long Id { get; set; }
    public long UserId { get; set; }
    public string Name { get; set; } = "";
    public decimal SalaryAmount { get; set; }
    public string Currency { get; set; } = "RUB";
    /// <summary>
    /// Starts empty rather than null, so a new Job has no pay days.
    /// </summary>
    public List<int> PayDays { get; set; } = [];
    public decimal FirstPayPercent { get; set; }
    /// <summary>
    /// A new Job defaults to paying before the weekend.
    /// </summary>
    public WeekendPayPolicy WeekendPolicy { get; set; } = WeekendPayPolicy.Before;
    public bool IsActive { get; set; }
}
