/*
 * Carries one page of a budget's expenses together with paging figures and a total sum.
 */
using PleasePayMe.Domain.Entities;

namespace PleasePayMe.Application.Contracts;

public sealed record ExpensesPageDto(
    Budget Budget,
    int Page,
    int TotalPages,
    int TotalCount,
    decimal TotalSum,
    int PageSize,
    IReadOnlyList<Expense> Items);
