namespace PleasePayMe.Application.Contracts;

using PleasePayMe.Domain.Entities;

/// <summary>
/// One page of expenses across all of a budget's periods, with totals for the
/// whole set. Page is 1-based.
/// </summary>
public sealed record ExpensesPageDto(
    Budget Budget,
    int Page,
    int TotalPages,
    int TotalCount,
    decimal TotalSum,
    int PageSize,
    IReadOnlyList<Expense> Items);
