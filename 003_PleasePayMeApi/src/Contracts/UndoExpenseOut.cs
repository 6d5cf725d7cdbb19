namespace PleasePayMe.Api.Contracts;

/// <summary>Ответ на удаление траты: сумма возврата и срез после отмены.</summary>
public sealed record UndoExpenseOut(decimal DeletedAmount, BudgetStatusOut Status);
