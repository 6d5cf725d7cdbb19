using PleasePayMe.Domain.Entities;

namespace PleasePayMe.Application.Contracts;

/// <summary>
/// Every expense in an inclusive date range.
/// </summary>
public sealed record ExpensesRangeDto(IReadOnlyList<Expense> Items);
