/*
 * Serves the signed-in caller's own data under api/me: their identity, budgets, the selected
 * budget, and expenses. Each action takes the numeric user id from the token's user_id claim. It
 * then resolves IBudgetService from the request's services and hands it the id with the route,
 * query or body values. The service's result is mapped into the Contracts records. The owner id
 * always comes from the token and never from request input. The class is partial, so it may have
 * members in other files.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PleasePayMe.Api.Contracts;
using PleasePayMe.Api.Mapping;
using PleasePayMe.Application.Abstractions;

namespace PleasePayMe.Api.Controllers;

[ApiController]
[Route("api/me")]
[Authorize]
public sealed partial class MeController : ControllerBase
{
    /// <summary>
    /// Returns the caller as the token describes it: the user_id claim and the name claims
    /// JwtTokenService writes.
    /// </summary>
    [HttpGet]
    public ActionResult<AuthUserOut> Me()
    {
        // The value must parse as a long; a non-numeric claim makes long.Parse throw a
        // FormatException instead of returning 401.
        var sub = User.FindFirstValue("user_id");

        // An authenticated principal without the claim is answered with 401 rather than an empty
        // identifier.
        if (string.IsNullOrWhiteSpace(sub))
            return Unauthorized();

        // The last constructor argument is always null here, because the token does not supply
        // that field.
        return Ok(new AuthUserOut(
            long.Parse(sub),
            User.FindFirstValue(ClaimTypes.Name),
            User.FindFirstValue("last_name"),
            User.FindFirstValue("username"),
            null));
    }

    // --- helpers ---

    private long RequireUserId()
    {
        // Unlike Me, a missing claim throws an InvalidOperationException rather than returning a
        // result, so no action that calls this ever reaches the service without a user id.
        var sub = User.FindFirstValue("user_id");

        if (string.IsNullOrWhiteSpace(sub))
            throw new InvalidOperationException("Unauthorized");

        return long.Parse(sub);
    }

    // --- budgets ---

    [HttpGet("budgets")]
    public async Task<ActionResult<BudgetsListOut>> ListBudgets(CancellationToken ct)
    {
        var userId = RequireUserId();
        // The service is resolved per request from RequestServices instead of being injected
        // through the constructor; GetRequiredService throws if IBudgetService is not registered.
        var app = HttpContext.RequestServices.GetRequiredService<IBudgetService>();
        var res = await app.ListUserStatusesAsync(userId, ct);

        // Each status is mapped one by one, and the items keep the order the service returned them
        // in.
        return Ok(new BudgetsListOut(res.Select(ApiMapper.ToOut).ToList()));
    }

    [HttpPost("budgets")]
    public async Task<ActionResult<BudgetStatusOut>> CreateBudget([FromBody] BudgetCreateIn body, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<IBudgetService>();

        // A missing name is turned into an empty string before the call, while UpdateBudget and
        // UpsertBudget pass a null name straight through.
        var res = await app.CreateBudgetAsync(
            userId,
            totalAmount: body.TotalAmount,
            endDate: body.EndDate,
            name: body.Name ?? "",
            isActive: body.IsActive,
            select: body.Select,
            startDate: body.StartDate,
            ct: ct);

        return Ok(ApiMapper.ToOut(res));
    }

    /// <summary>
    /// The route id and the token's user id are used, never the body's, so the body cannot retarget
    /// another budget or owner.
    /// </summary>
    [HttpPut("budgets/{budgetId:long}")]
    public async Task<ActionResult<BudgetStatusOut>> UpdateBudget(long budgetId, [FromBody] BudgetUpdateIn body, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<IBudgetService>();

        // The service looks the budget up by id and owner, so another user's id is not found.
        var res = await app.UpdateBudgetAsync(
            userId,
            budgetId,
            name: body.Name,
            totalAmount: body.TotalAmount,
            endDate: body.EndDate,
            startDate: body.StartDate,
            resetExpenses: body.ResetExpenses,
            ct: ct);
        return Ok(ApiMapper.ToOut(res));
    }

    [HttpPatch("budgets/{budgetId:long}/active")]
    public async Task<ActionResult<BudgetStatusOut>> SetActive(long budgetId, [FromBody] BudgetActiveIn body, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<IBudgetService>();
        // Only IsActive is read from the body; the budget is identified by the route and the
        // token.
        var res = await app.SetBudgetActiveAsync(userId, budgetId, body.IsActive, ct);
        return Ok(ApiMapper.ToOut(res));
    }

    /// <summary>
    /// Deletes the budget with its expenses and answers 204.
    /// </summary>
    [HttpDelete("budgets/{budgetId:long}")]
    public async Task<IActionResult> DeleteBudget(long budgetId, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<IBudgetService>();
        await app.DeleteBudgetAsync(userId, budgetId, ct);
        return NoContent();
    }

    // --- selected/current budget ---

    [HttpPost("budgets/{budgetId:long}/select")]
    public async Task<ActionResult<BudgetStatusOut>> Select(long budgetId, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<IBudgetService>();
        // The reply is the status of the budget that was just selected, as the service returns it.
        var res = await app.SelectBudgetAsync(userId, budgetId, ct);
        return Ok(ApiMapper.ToOut(res));
    }

    [HttpGet("budget")]
    public async Task<ActionResult<BudgetStatusOut>> GetBudget([FromQuery(Name="budget_id")] long? budgetId, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<IBudgetService>();
        // A null budget_id is passed on as null, which leaves the choice of budget to the service;
        // a null result becomes 404.
        var res = await app.GetStatusAsync(userId, budgetId, ct);

        if (res is null)
            return NotFound();

        return Ok(ApiMapper.ToOut(res));
    }

    [HttpPut("budget")]
    public async Task<ActionResult<BudgetStatusOut>> UpsertBudget([FromBody] BudgetUpsertIn body, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<IBudgetService>();

        // Unlike UpdateBudget, the target budget id comes from the body and may be null. The user
        // id still comes from the token.
        var res = await app.UpsertBudgetAsync(
            userId,
            body.TotalAmount,
            body.EndDate,
            body.ResetExpenses,
            name: body.Name,
            budgetId: body.BudgetId,
            startDate: body.StartDate,
            ct: ct);
        return Ok(ApiMapper.ToOut(res));
    }

    // --- expenses ---

    [HttpGet("expenses")]
    public async Task<ActionResult<ExpensesPageOut>> Expenses(
        [FromQuery] int page = 0,
        [FromQuery(Name = "page_size")] int pageSize = 20,
        [FromQuery(Name = "spent_at")] DateOnly? spentAt = null,
        [FromQuery(Name = "budget_id")] long? budgetId = null,
        [FromQuery] bool all = false,
        CancellationToken ct = default)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<IBudgetService>();
        // The query flags are checked in a fixed order: all wins over spent_at, and spent_at wins
        // over the period listing. In the all branch, budget_id is not passed to the service. For
        // example, all=true&budget_id=5 lists every budget's expenses, yet the reply's BudgetId is
        // still 5.
        var res = all
            ? await app.GetAllExpensesPageAsync(userId, page, pageSize, spentAt, ct)
            : spentAt.HasValue
                ? await app.GetExpensesOnDatePageAsync(userId, spentAt.Value, page, pageSize, budgetId, ct)
                : await app.GetPeriodExpensesPageAsync(userId, page, pageSize, budgetId, ct);

        // Page and PageSize come from the service's result, not from the query, so they show
        // whatever values the service actually used.
        return Ok(new ExpensesPageOut(
            Page: res.Page,
            TotalPages: res.TotalPages,
            TotalCount: res.TotalCount,
            TotalSum: res.TotalSum,
            PageSize: res.PageSize,
            BudgetId: budgetId,
            Items: res.Items.Select(x => new ExpenseOut(x.Id, x.BudgetId, x.Amount, x.Note, x.SpentAt)).ToList()
        ));
    }

    [HttpGet("expenses/range")]
    public async Task<ActionResult<ExpensesRangeOut>> ExpensesRange(
        [FromQuery(Name = "from")] DateOnly from,
        [FromQuery(Name = "to")] DateOnly to,
        [FromQuery(Name = "budget_id")] long? budgetId = null,
        CancellationToken ct = default)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<IBudgetService>();
        var res = await app.GetExpensesInRangeAsync(userId, from, to, budgetId, ct);

        // Unlike Expenses, this reply has no paging or totals; it holds only the expenses the
        // service returned for from..to.
        return Ok(new ExpensesRangeOut(res.Items.Select(x => new ExpenseOut(x.Id, x.BudgetId, x.Amount, x.Note, x.SpentAt)).ToList()));
    }

    /// <summary>
    /// Without a budget id the application layer picks the target budget; the reply is that
    /// budget's updated status, not the new expense.
    /// </summary>
    [HttpPost("expenses")]
    public async Task<ActionResult<BudgetStatusOut>> CreateExpense([FromBody] ExpenseCreateIn body, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<IBudgetService>();

        // Only the values from the body are passed on; which budget receives the expense when
        // BudgetId is null is decided in the application layer.
        var res = await app.AddExpenseAsync(
            userId,
            amount: body.Amount,
            note: body.Note,
            spentAt: body.SpentAt,
            budgetId: body.BudgetId,
            ct: ct);

        return Ok(ApiMapper.ToOut(res));
    }

    /// <summary>
    /// The removed amount and the status come straight from the application call; 404 when there
    /// is nothing to undo.
    /// </summary>
    [HttpDelete("expenses/last")]
    public async Task<ActionResult<UndoExpenseOut>> UndoLast([FromQuery(Name = "budget_id")] long? budgetId, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<IBudgetService>();
        var deleted = await app.UndoLastExpenseAsync(userId, budgetId, ct);
        if (deleted is null)
            return NotFound();

        // The result is a nullable value, so .Value is read only after the null check; it carries
        // the removed amount and the budget's status after the removal.
        return Ok(new UndoExpenseOut(deleted.Value.RemovedAmount, ApiMapper.ToOut(deleted.Value.Status)));
    }
}
