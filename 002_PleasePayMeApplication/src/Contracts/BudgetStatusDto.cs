namespace PleasePayMe.Application.Contracts;

using PleasePayMe.Domain.Entities;

/// <param name="Selected">True when this is the user's currently-active budget.</param>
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
    bool Selected = false);
