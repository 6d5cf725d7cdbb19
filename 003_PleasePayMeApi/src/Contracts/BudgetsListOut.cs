using PleasePayMe.Api.Contracts;

namespace PleasePayMe.Api.Contracts;

/// <summary>Ответ GET /api/budgets (все планы пользователя).</summary>
public sealed record BudgetsListOut(IReadOnlyList<BudgetStatusOut> Items);
