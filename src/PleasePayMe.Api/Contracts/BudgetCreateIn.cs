/*
 * Budget creation input: amount from 0.01 to ten billion, and a required end date.
 */
using System.ComponentModel.DataAnnotations;

namespace PleasePayMe.Api.Contracts;

public sealed record BudgetCreateIn(
    [Range(0.01, 10_000_000_000)] decimal TotalAmount,
    DateOnly EndDate,
    string? Name = null,
    DateOnly? StartDate = null,
    bool IsActive = true,
    bool Select = false);
