using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PleasePayMe.Api.Contracts;

namespace PleasePayMe.Api.Controllers;

[ApiController]
[Route("api/me")]
[Authorize]
public sealed partial class MeController : ControllerBase
{
    /// <summary>
    /// Returns the caller's identifier as a string without parsing it, so a non-numeric identifier
    /// still succeeds here while every other action would fail in RequireUserId.
    /// </summary>
    [HttpGet]
    public ActionResult<AuthUserOut> Me()
    {
        // The mapped NameIdentifier claim is tried first and the raw "sub" claim is the fallback,
        // so either token handler mapping yields the same identifier.
        var sub = User.FindFirstValue(ClaimTypes.NameIdentifier)
                  ?? User.FindFirstValue("sub");

        // An authenticated principal without either claim is answered with 401 rather than an
        // empty identifier.
        if (string.IsNullOrWhiteSpace(sub))
            return Unauthorized();

        return Ok(new AuthUserOut(sub));
    }

    // --- helpers ---

    private long RequireUserId()
    {
        // Same claim lookup as Me, kept in step so the identifier shown to the client matches the
        // one used for data access.
        var sub = User.FindFirstValue(ClaimTypes.NameIdentifier)
                  ?? User.FindFirstValue("sub");

        // This throws instead of returning 401, so a missing claim surfaces through the exception
        // pipeline rather than as an action result.
        if (string.IsNullOrWhiteSpace(sub))
            throw new InvalidOperationException("Unauthorized");

        // long.Parse throws FormatException on a non-numeric value and OverflowException past
        // long.MaxValue; nothing here turns either into a 4xx.
        return long.Parse(sub);
    }

    // --- budgets ---

    [HttpGet("budgets")]
    public async Task<ActionResult<BudgetsListOut>> ListBudgets(CancellationToken ct)
    {
        var userId = RequireUserId();
        // The service is resolved per action from the request scope instead of through constructor
        // injection, so each call gets the scoped instance for this request.
        var app = HttpContext.RequestServices.GetRequiredService<PleasePayMe.Application.Abstractions.IPleasePayMeApp>();
        var res = await app.ListBudgetsAsync(ActorUserId: userId, ct: ct);

        return Ok(new BudgetsListOut(res.Items.Select(MapBudgetStatus).ToList()));
    }

    /// <summary>
    /// Only the body fields go to the application layer, and the owner always comes from the token,
    /// never from the body.
    /// </summary>
    [HttpPost("budgets")]
    public async Task<ActionResult<BudgetStatusOut>> CreateBudget([FromBody] BudgetCreateIn body, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<PleasePayMe.Application.Abstractions.IPleasePayMeApp>();

        var res = await app.CreateBudgetAsync(
            ActorUserId: userId,
            Name: body.Name,
            TotalAmount: body.TotalAmount,
            StartDate: body.StartDate,
            EndDate: body.EndDate,
            Currency: body.Currency,
            ct: ct);

        return Ok(MapBudgetStatus(res));
    }

    /// <summary>
    /// The route id and the token's user id overwrite whatever the client could claim, so the body
    /// cannot retarget another budget or owner.
    /// </summary>
    [HttpPut("budgets/{budgetId:long}")]
    public async Task<ActionResult<BudgetStatusOut>> UpdateBudget(long budgetId, [FromBody] BudgetUpdateIn body, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<PleasePayMe.Application.Abstractions.IPleasePayMeApp>();

        var b = new PleasePayMe.Domain.Budget(
            Id: budgetId,
            UserId: userId,
            Name: body.Name,
            TotalAmount: body.TotalAmount,
            StartDate: body.StartDate,
            EndDate: body.EndDate,
            Currency: body.Currency,
            IsActive: body.IsActive
        );

        // The caller id is passed beside the budget as well, so the command can check ownership on
        // its own.
        var res = await app.ApplyAsync(new PleasePayMe.Application.Commands.UpdateBudgetCommand(b, userId), ct);
        return Ok(MapBudgetStatus(res));
    }

    [HttpPatch("budgets/{budgetId:long}/active")]
    public async Task<ActionResult<BudgetStatusOut>> SetActive(long budgetId, [FromBody] BudgetActiveIn body, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<PleasePayMe.Application.Abstractions.IPleasePayMeApp>();
        var res = await app.SetBudgetActiveAsync(ActorUserId: userId, BudgetId: budgetId, IsActive: body.IsActive, ct: ct);
        return Ok(MapBudgetStatus(res));
    }

    /// <summary>
    /// Always answers 501 and never touches storage, whatever the id.
    /// </summary>
    [HttpDelete("budgets/{budgetId:long}")]
    public Task<IActionResult> DeleteBudget(long budgetId, CancellationToken ct)
    {
        return Task.FromResult<IActionResult>(StatusCode(501, new { message = "Not implemented" }));
    }

    // --- selected/current budget (MVP) ---

    [HttpPost("budgets/{budgetId:long}/select")]
    public async Task<ActionResult<BudgetStatusOut>> Select(long budgetId, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<PleasePayMe.Application.Abstractions.IPleasePayMeApp>();
        var res = await app.SetSelectedBudgetAsync(ActorUserId: userId, BudgetId: budgetId, ct: ct);
        return Ok(MapBudgetStatus(res));
    }

    /// <summary>
    /// A missing budget_id is passed through as null; a null result becomes 404.
    /// </summary>
    [HttpGet("budget")]
    public async Task<ActionResult<BudgetStatusOut>> GetBudget([FromQuery(Name="budget_id")] long? budgetId, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<PleasePayMe.Application.Abstractions.IPleasePayMeApp>();
        var res = await app.GetBudgetAsync(ActorUserId: userId, BudgetId: budgetId, ct: ct);

        if (res is null)
            return NotFound();

        return Ok(MapBudgetStatus(res));
    }

    /// <summary>
    /// Unlike UpdateBudget, the id comes from the body, so which budget is written depends on the
    /// client's value.
    /// </summary>
    [HttpPut("budget")]
    public async Task<ActionResult<BudgetStatusOut>> UpsertBudget([FromBody] BudgetUpsertIn body, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<PleasePayMe.Application.Abstractions.IPleasePayMeApp>();

        var b = new PleasePayMe.Domain.Budget(
            Id: body.Id,
            UserId: userId,
            Name: body.Name,
            TotalAmount: body.TotalAmount,
            StartDate: body.StartDate,
            EndDate: body.EndDate,
            Currency: body.Currency,
            IsActive: body.IsActive
        );

        var res = await app.ApplyAsync(new PleasePayMe.Application.Commands.UpsertBudgetCommand(b, userId), ct);
        return Ok(MapBudgetStatus(res));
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
        var app = HttpContext.RequestServices.GetRequiredService<PleasePayMe.Application.Abstractions.IPleasePayMeApp>();
        // Page, size, day filter and the all flag go through unvalidated; ranges are left to the
        // application layer.
        var res = await app.ListExpensesAsync(ActorUserId: userId, page: page, pageSize: pageSize, spentAt: spentAt, budgetId: budgetId, all: all, ct: ct);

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

    /// <summary>
    /// Both dates are required query values without defaults, so a request without them fails model
    /// binding before this body runs.
    /// </summary>
    [HttpGet("expenses/range")]
    public async Task<ActionResult<ExpensesRangeOut>> ExpensesRange(
        [FromQuery(Name = "from")] DateOnly from,
        [FromQuery(Name = "to")] DateOnly to,
        [FromQuery(Name = "budget_id")] long? budgetId = null,
        CancellationToken ct = default)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<PleasePayMe.Application.Abstractions.IPleasePayMeApp>();
        var res = await app.ListExpensesRangeAsync(ActorUserId: userId, from: from, to: to, budgetId: budgetId, ct: ct);

        return Ok(new ExpensesRangeOut(res.Items.Select(x => new ExpenseOut(x.Id, x.BudgetId, x.Amount, x.Note, x.SpentAt)).ToList()));
    }

    /// <summary>
    /// No budget id is sent, so the application layer picks the target budget; the reply is that
    /// budget's updated status, not the new expense.
    /// </summary>
    [HttpPost("expenses")]
    public async Task<ActionResult<BudgetStatusOut>> CreateExpense([FromBody] ExpenseCreateIn body, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<PleasePayMe.Application.Abstractions.IPleasePayMeApp>();

        var res = await app.AddExpenseAsync(
            ActorUserId: userId,
            Amount: body.Amount,
            Note: body.Note,
            SpentAt: body.SpentAt,
            ct: ct);

        return Ok(MapBudgetStatus(res));
    }

    /// <summary>
    /// The flag in the reply comes straight from the application call.
    /// </summary>
    [HttpDelete("expenses/last")]
    public async Task<ActionResult<UndoExpenseOut>> UndoLast([FromQuery(Name = "budget_id")] long? budgetId, CancellationToken ct)
    {
        var userId = RequireUserId();
        var app = HttpContext.RequestServices.GetRequiredService<PleasePayMe.Application.Abstractions.IPleasePayMeApp>();
        var deleted = await app.UndoDeleteLastExpenseAsync(ActorUserId: userId, budgetId: budgetId, ct: ct);
        return Ok(new UndoExpenseOut(deleted));
    }
}
