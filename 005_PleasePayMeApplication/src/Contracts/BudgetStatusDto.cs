using PleasePayMe.Domain.Entities;

namespace PleasePayMe.Application.Contracts;

/// <summary>A budget plus derived stats, all computed in the user's local calendar day.</summary>
public sealed record BudgetStatusDto(
    Budget Budget,
    DateOnly Today,
    int DaysLeft,
    decimal TotalSpent,
    decimal Remaining,
    decimal DailyLimit,
    decimal SpentToday,
    decimal RemainingToday,
    bool IsOverDaily,
    bool IsOverBudget,
    bool IsExpired,
    bool Selected);
