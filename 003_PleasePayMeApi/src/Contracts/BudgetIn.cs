namespace PleasePayMe.Api.Contracts;

/// <summary>Создание плана (только первый раз на пользователя).</summary>
public sealed record BudgetCreateIn(
    decimal TotalAmount,
    DateOnly EndDate,
    string Name,
    bool IsActive = true,
    bool Select = false);

/// <summary>Частичное обновление плана (явный вызов с телом).</summary>
public sealed record BudgetUpdateIn(
    decimal? TotalAmount,
    DateOnly? EndDate,
    string? Name,
    bool ResetExpenses = false);

/// <summary>Переключение активного плана.</summary>
public sealed record BudgetActiveIn(bool IsActive);

/// <summary>Совместимость: старый endpoint с upsert (не рекомендуется).</summary>
public sealed record BudgetUpsertIn(
    decimal TotalAmount,
    DateOnly EndDate,
    bool ResetExpenses,
    string? Name = null,
    long? BudgetId = null);
