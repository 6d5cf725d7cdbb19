/*
 * Exposes create, read, update and delete for the signed-in user's jobs under api/me/jobs. Every
 * action first takes the user id from the request through TryGetUserId and returns 401 when that
 * fails. It then passes the id, with the route and body values, to IJobService, so each service
 * call is scoped to that user, and maps the result through ApiMapper.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PleasePayMe.Api.Contracts;
using PleasePayMe.Api.Mapping;
using PleasePayMe.Application.Abstractions;

namespace PleasePayMe.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/me/jobs")]
public sealed partial class JobsController : ControllerBase
{
    [HttpGet]
    public async Task<ActionResult<JobsListOut>> List(CancellationToken ct)
    {
        if (!TryGetUserId(out var userId)) return Unauthorized();
        var jobs = await HttpContext.RequestServices.GetRequiredService<IJobService>()
            .ListAsync(userId, ct);
        return Ok(new JobsListOut(jobs.Select(ApiMapper.ToOut).ToArray()));
    }

    [HttpGet("{jobId:long}")]
    public async Task<ActionResult<JobOut>> Get(long jobId, CancellationToken ct)
    {
        if (!TryGetUserId(out var userId)) return Unauthorized();
        var job = await HttpContext.RequestServices.GetRequiredService<IJobService>()
            .GetAsync(userId, jobId, ct);
        // A DomainException thrown by the service passes up to DomainExceptionMiddleware, which
        // answers NotFoundException with 404 and ForbiddenException with 403.
        return Ok(ApiMapper.ToOut(job));
    }

    [HttpPost]
    public async Task<ActionResult<JobOut>> Create([FromBody] JobUpsertIn body, CancellationToken ct)
    {
        if (!TryGetUserId(out var userId)) return Unauthorized();
        // The weekend policy string from the body is parsed before the call, so the service
        // receives the parsed value; the other fields pass through as sent.
        var job = await HttpContext.RequestServices.GetRequiredService<IJobService>()
            .CreateAsync(userId, body.Name, body.SalaryAmount, body.PayDays, body.FirstPayPercent, ParseWeekendPolicy(body.WeekendPolicy), body.IsActive, ct);
        // Answers 201 with a Location header built from the Get action and the new job's id.
        return CreatedAtAction(nameof(Get), new { jobId = job.Id }, ApiMapper.ToOut(job));
    }

    [HttpPut("{jobId:long}")]
    public async Task<ActionResult<JobOut>> Update(
        long jobId,
        [FromBody] JobUpsertIn body,
        CancellationToken ct)
    {
        if (!TryGetUserId(out var userId)) return Unauthorized();
        var job = await HttpContext.RequestServices.GetRequiredService<IJobService>()
            .UpdateAsync(userId, jobId, body.Name, body.SalaryAmount, body.PayDays, body.FirstPayPercent, ParseWeekendPolicy(body.WeekendPolicy), body.IsActive, ct);
        return Ok(ApiMapper.ToOut(job));
    }

    [HttpDelete("{jobId:long}")]
    public async Task<IActionResult> Delete(long jobId, CancellationToken ct)
    {
        if (!TryGetUserId(out var userId)) return Unauthorized();
        await HttpContext.RequestServices.GetRequiredService<IJobService>()
            .DeleteAsync(userId, jobId, ct);
        // Success carries no body, only 204.
        return NoContent();
    }
}
