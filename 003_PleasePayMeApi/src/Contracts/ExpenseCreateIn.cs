namespace PleasePayMe.Api.Contracts;

/// <summary>Тело POST .../expenses.</summary>
public sealed record ExpenseCreateIn(
    decimal Amount,
    string? Note,
    DateOnly? SpentAt,
    long? BudgetId);
