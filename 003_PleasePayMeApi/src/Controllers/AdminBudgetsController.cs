/*
 * Exposes budget data for any user id under api/budgets: each action calls a static application
 * handler, maps the returned DTOs to API records through ApiMapper, and turns the domain not-found
 * exceptions into 404 responses with an error code. The class opts out of user authorization with
 * AllowAnonymous and carries RequireApiToken instead. List has no error handling of its own, and
 * Expenses normalizes its paging input before querying.
 */
using PleasePayMe.Domain.Errors;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace PleasePayMe.Api.Controllers;

using PleasePayMe.Api.Auth;
using PleasePayMe.Api.Mapping;
using PleasePayMe.Api.Contracts;
using PleasePayMe.Application.Contracts;
using PleasePayMe.Application.UseCases.GetBudgetStatus;
using PleasePayMe.Application.UseCases.GetBudgetsList;
using PleasePayMe.Application.UseCases.GetExpensesPage;

[ApiController]
[AllowAnonymous]
[RequireApiToken]
[Route("api/budgets")]
public sealed class AdminBudgetsController : ControllerBase
{
    [HttpGet]
    public async Task<ActionResult<BudgetsListOut>> List(CancellationToken ct)
    {
        var list = await GetBudgetsListHandler.Handle(ct);
        // Sized from list.Count so each DTO lands at the same index; an empty list gives an empty
        // array and a 200 with no items.
        var items = new BudgetStatusOut[list.Count];
        for (var i = 0; i < list.Count; i++)
        {
            items[i] = ApiMapper.ToOut(list[i]);
        }
        return Ok(new BudgetsListOut(items));
    }

    [HttpGet("{userId:long}")]
    public async Task<ActionResult<BudgetStatusOut>> Get(
        long userId,
        [FromQuery(Name = "budget_id")] long? budgetId,
        CancellationToken ct)
    {
        try
        {
            // A missing budget_id query parameter arrives as null and is passed to the query
            // unchanged.
            var dto = await GetBudgetStatusHandler.Handle(new GetBudgetStatusQuery(userId, budgetId), ct);
            return Ok(ApiMapper.ToOut(dto));
        }
        catch (UserNotFoundException)
        {
            return NotFound(new { error = "user_not_found" });
        }
        catch (BudgetNotFoundException)
        {
            return NotFound(new { error = "budget_not_found" });
        }
    }
    [HttpGet("{userId:long}/expenses")]
    public async Task<ActionResult<ExpensesPageOut>> Expenses(
        long userId,
        [FromQuery] int page = 0,
        [FromQuery(Name = "page_size")] int pageSize = 20,
        [FromQuery(Name = "spent_at")] DateOnly? spentAt = null,
        [FromQuery(Name = "budget_id")] long? budgetId = null,
        CancellationToken ct = default)
    {
        try
        {
            const int maxPageSize = 100;
            // A page size of zero or less falls back to 20 and anything above 100 is capped:
            // page_size=500 becomes 100 and page_size=-3 becomes 20. A negative page becomes 0.
            var actualPageSize = pageSize <= 0 ? 20 : Math.Min(pageSize, maxPageSize);
            var actualPage = page >= 0 ? page : 0;

            var dto = await GetExpensesPageHandler.Handle(new GetExpensesPageQuery(userId, actualPage, actualPageSize, spentAt, budgetId), ct);
            return Ok(ApiMapper.ToOut(dto));
        }
        catch (UserNotFoundException)
        {
            return NotFound(new { error = "user_not_found" });
        }
        catch (BudgetNotFoundException)
        {
            return NotFound(new { error = "budget_not_found" });
        }
    }
}
