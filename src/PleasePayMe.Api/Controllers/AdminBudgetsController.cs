/*
 * Serves read-only budget views for any user id, gated by the API token rather than a signed-in
 * user. Each action resolves IAdminBudgetReadService from the request's services, awaits one query
 * and maps the result to an API contract through ApiMapper.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PleasePayMe.Api.Auth;
using PleasePayMe.Api.Contracts;
using PleasePayMe.Api.Mapping;
using PleasePayMe.Application.Abstractions;

namespace PleasePayMe.Api.Controllers;

/// <summary>
/// AllowAnonymous lifts the authorization requirement, so callers without a JWT reach these
/// actions; access rests on RequireApiToken instead.
/// </summary>
[ApiController]
[Route("api/budgets")]
[AllowAnonymous]
[RequireApiToken]
public sealed class AdminBudgetsController : ControllerBase
{
    [HttpGet]
    public async Task<ActionResult<BudgetsListOut>> List(CancellationToken ct)
    {
        var items = await HttpContext.RequestServices
            .GetRequiredService<IAdminBudgetReadService>()
            .ListAllActiveBudgetsAsync(ct);
        return Ok(new BudgetsListOut(items.Select(ApiMapper.ToOut).ToArray()));
    }

    [HttpGet("{userId:long}")]
    public async Task<ActionResult<BudgetStatusOut>> Get(long userId, [FromQuery(Name = "budget_id")] long? budgetId, CancellationToken ct)
    {
        var s = await HttpContext.RequestServices
            .GetRequiredService<IAdminBudgetReadService>()
            .GetOldestActiveBudgetStatusAsync(userId, budgetId, ct);
        // A null status from the service becomes 404; any other result is mapped to
        // BudgetStatusOut.
        return s is null ? NotFound() : Ok(ApiMapper.ToOut(s));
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
        // Page, page size, date and budget id go to the service unchecked; page defaults to 0 and
        // page_size to 20.
        var r = await HttpContext.RequestServices
            .GetRequiredService<IAdminBudgetReadService>()
            .ListExpensesForOldestActiveBudgetPageAsync(userId, page, pageSize, spentAt, budgetId, ct);
        return Ok(ApiMapper.ToOut(r));
    }
}
