/*
 * Serves the signed-in user's profile, budgets and expenses over HTTP under api/me, and every
 * action requires an authenticated caller. Each action except Me reads the user id from the claims
 * principal and hands it to the injected budget service, along with route, query or body values.
 * The service's DTO is mapped to an API record through ToOut, and the action returns 200 OK,
 * except delete, which returns 204. The controller keeps no state of its own, so budget rules,
 * ownership checks and persistence all sit behind IBudgetService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PleasePayMe.Api.Contracts;
using PleasePayMe.Api.Extensions;
using PleasePayMe.Application.Contracts;
using PleasePayMe.Application.Services;
using BudgetUpdateIn = PleasePayMe.Api.Contracts.BudgetUpdateIn;

namespace PleasePayMe.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/me")]
public sealed class MeController(IBudgetService budgetService) : ControllerBase
{
    [HttpGet]
    public ActionResult<AuthUserOut> Me()
    {
        // Missing claims fall back to an empty string, so the response never holds null. For the
        // name, the Name claim is tried first, then Identity.Name, then the empty string.
        var email = User.FindFirstValue(ClaimTypes.Email) ?? string.Empty;
        var name = User.FindFirstValue(ClaimTypes.Name) ?? User.Identity?.Name ?? string.Empty;

        return Ok(new AuthUserOut { Email = email, Name = name });
    }

    [HttpGet("budgets")]
    public async Task<ActionResult<BudgetsListOut>> ListBudgets(CancellationToken ct)
    {
        var userId = User.GetUserId();
        IReadOnlyList<BudgetStatusDto> list = await budgetService.GetBudgetsAsync(userId, ct);
        var budgets = list.Select(s => s.ToOut()).ToList();
        return Ok(new BudgetsListOut { Budgets = budgets });
    }

    [HttpPost("budgets")]
    public async Task<ActionResult<BudgetStatusOut>> CreateBudget([FromBody] BudgetCreateIn body, CancellationToken ct)
    {
        var userId = User.GetUserId();
        BudgetStatusDto result = await budgetService.CreateBudgetByNameAsync(userId, body.Name, body.TotalAmount, body.StartDate, body.EndDate, ct);
        return Ok(result.ToOut());
    }

    [HttpPut("budgets/{budgetId:long}")]
    public async Task<ActionResult<BudgetStatusOut>> UpdateBudget(long budgetId, [FromBody] BudgetUpdateIn body, CancellationToken ct)
    {
        var userId = User.GetUserId();
        BudgetStatusDto result = await budgetService.UpdateBudgetByIdAsync(userId, budgetId, body.Name, body.TotalAmount, body.StartDate, body.EndDate, ct);
        return Ok(result.ToOut());
    }

    [HttpPatch("budgets/{budgetId:long}/active")]
    public async Task<ActionResult<BudgetStatusOut>> SetActive(long budgetId, [FromBody] BudgetActiveIn body, CancellationToken ct)
    {
        var userId = User.GetUserId();
        BudgetStatusDto result = await budgetService.SetBudgetActiveAsync(userId, budgetId, body.IsActive, ct);
        return Ok(result.ToOut());
    }

    /// <summary>
    /// The budget id comes from the route and is tied to the caller only by the user id passed
    /// alongside it.
    /// </summary>
    [HttpDelete("budgets/{budgetId:long}")]
    public async Task<IActionResult> DeleteBudget(long budgetId, CancellationToken ct)
    {
        var userId = User.GetUserId();
        await budgetService.DeleteBudgetByIdAsync(userId, budgetId, ct);
        // Success returns 204 with no body, unlike the other mutating actions, which return the
        // updated status.
        return NoContent();
    }

    [HttpPost("budgets/{budgetId:long}/select")]
    public async Task<ActionResult<BudgetStatusOut>> Select(long budgetId, CancellationToken ct)
    {
        var userId = User.GetUserId();
        BudgetStatusDto result = await budgetService.SelectBudgetAsync(userId, budgetId, ct);
        return Ok(result.ToOut());
    }

    /// <summary>
    /// The budget_id query value is optional, and null is forwarded to the service unchanged,
    /// leaving it to decide which budget to report on.
    /// </summary>
    [HttpGet("budget")]
    public async Task<ActionResult<BudgetStatusOut>> GetBudget([FromQuery(Name = "budget_id")] long? budgetId, CancellationToken ct)
    {
        var userId = User.GetUserId();
        BudgetStatusDto result = await budgetService.GetBudgetStatusAsync(userId, budgetId, ct);
        return Ok(result.ToOut());
    }

    /// <summary>
    /// No id is given here, so the service matches or creates the budget from the user id and body
    /// fields alone.
    /// </summary>
    [HttpPut("budget")]
    public async Task<ActionResult<BudgetStatusOut>> UpsertBudget([FromBody] BudgetUpsertIn body, CancellationToken ct)
    {
        var userId = User.GetUserId();

        BudgetStatusDto result = await budgetService.UpsertBudgetAsync(
            userId, body.Name, body.TotalAmount, body.StartDate, body.EndDate, ct);

        return Ok(result.ToOut());
    }

    /// <summary>
    /// When absent, page defaults to 0 and page_size to 20. Both are forwarded without any range
    /// check here, for example page=2&amp;page_size=50 reaches the service as (2, 50).
    /// </summary>
    [HttpGet("expenses")]
    public async Task<ActionResult<ExpensesPageOut>> Expenses([FromQuery] int page = 0, [FromQuery(Name = "page_size")] int pageSize = 20, [FromQuery(Name = "spent_at")] DateOnly? spentAt = null, [FromQuery(Name = "budget_id")] long? budgetId = null, CancellationToken ct = default)
    {
        var userId = User.GetUserId();
        ExpensesPageDto result = await budgetService.GetExpensesAsync(userId, page, pageSize, spentAt, budgetId, ct);
        return Ok(result.ToOut());
    }

    [HttpPost("expenses")]
    public async Task<ActionResult<BudgetStatusOut>> CreateExpense([FromBody] ExpenseCreateIn body, CancellationToken ct)
    {
        var userId = User.GetUserId();
        // The request names no budget, so the service picks the budget that receives the expense.
        BudgetStatusDto result = await budgetService.AddExpenseAsync(userId, body.Amount, body.Note, body.SpentAt, ct);
        return Ok(result.ToOut());
    }

    [HttpDelete("expenses/last")]
    public async Task<ActionResult<UndoExpenseOut>> UndoLast([FromQuery(Name = "budget_id")] long? budgetId, CancellationToken ct)
    {
        var userId = User.GetUserId();
        (BudgetStatusDto, decimal)? result = await budgetService.UndoLastExpenseAsync(userId, budgetId, ct);

        // A null result means nothing was undone, and it still answers 200 with both fields null
        // rather than 404.
        if (result is null)
            return Ok(new UndoExpenseOut { Status = null, Removed = null });

        var (status, removed) = result.Value;

        return Ok(new UndoExpenseOut { Status = status.ToOut(), Removed = removed });
    }
}
