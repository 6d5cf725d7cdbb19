/*
 * Serves create, read, update and delete for the calling user's jobs under api/me/jobs. Each
 * action reads the user id from the sub claim, falling back to NameIdentifier, and throws
 * PayMeDomainException when the id is absent or not a long. Create and Update turn the body into
 * request objects with defaults, call the matching static handler, and map the result with
 * JobOut.From. Listed domain exceptions become 400, 404 or 422 responses carrying error codes.
 */
using System.Security.Claims;
using PleasePayMe.Api.Contracts;
using PleasePayMe.Application.Contracts;
using PleasePayMe.Application.UseCases.CreateJob;
using PleasePayMe.Application.UseCases.DeleteJob;
using PleasePayMe.Application.UseCases.GetJob;
using PleasePayMe.Application.UseCases.GetJobsList;
using PleasePayMe.Application.UseCases.UpdateJob;
using PleasePayMe.Domain.Entities;
using PleasePayMe.Domain.Errors;
using PleasePayMe.Domain.Policies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace PleasePayMe.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/me/jobs")]
public sealed class JobsController : ControllerBase
{
    /// <summary>
    /// Returns every job from the handler, with no paging.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<JobsListOut>> List(CancellationToken ct)
    {
        // Поддержка обоих форматов: в Telegram-сессиях id в claim "sub",
        // в web/VK-сессиях — через ClaimTypes.NameIdentifier.
        var raw = User.FindFirstValue("sub") ?? User.FindFirstValue(ClaimTypes.NameIdentifier);
        // A missing or non-numeric id ends the request with an exception rather than a result, so
        // the response comes from DomainExceptionMiddleware as a 400, not from an Unauthorized
        // result.
        if (raw is null || !long.TryParse(raw, out var userId)) throw new Domain.Errors.PayMeDomainException("unauthorized");
        var jobs = await GetJobsListHandler.Handle(new GetJobsListQuery(userId), ct);
        // The array matches the handler's list length and order; an empty list returns an empty
        // items array.
        var items = new JobOut[jobs.Count];
        for (var i = 0; i < jobs.Count; i++)
        {
            items[i] = JobOut.From(jobs[i]);
        }
        return Ok(new JobsListOut(items));
    }

    [HttpGet("{jobId:long}")]
    public async Task<ActionResult<JobOut>> Get(long jobId, CancellationToken ct)
    {
        var raw = User.FindFirstValue("sub") ?? User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (raw is null || !long.TryParse(raw, out var userId)) throw new Domain.Errors.PayMeDomainException("unauthorized");
        try
        {
            var job = await GetJobHandler.Handle(new GetJobQuery(userId, jobId), ct);
            return Ok(JobOut.From(job));
        }
        catch (UserNotFoundException)
        {
            return NotFound(new { error = "user_not_found" });
        }
        catch (JobNotFoundException)
        {
            return NotFound(new { error = "job_not_found" });
        }
    }

    [HttpPost]
    public async Task<ActionResult<JobOut>> Create([FromBody] JobUpsertIn body, CancellationToken ct)
    {
        var raw = User.FindFirstValue("sub") ?? User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (raw is null || !long.TryParse(raw, out var userId)) throw new Domain.Errors.PayMeDomainException("unauthorized");
        // Exceptions not caught below propagate to DomainExceptionMiddleware, which answers 400
        // only for PayMeDomainException types.
        try
        {
            // Omitted fields get defaults here: currency RUB, period unit Days, period count 14,
            // enabled true. The Period string is matched exactly, so a missing, unknown or
            // differently cased value such as "Week" becomes Custom.
            var request = new CreateJobRequest
            {
                UserId = userId,
                Name = body.Name,
                Amount = body.Amount,
                Currency = body.Currency ?? "RUB",
                Period = body.Period switch
                {
                    "day" => BudgetPeriod.Day,
                    "week" => BudgetPeriod.Week,
                    "month" => BudgetPeriod.Month,
                    _ => BudgetPeriod.Custom
                },
                PeriodUnit = body.PeriodUnit ?? BudgetPeriodUnit.Days,
                PeriodCount = body.PeriodCount ?? 14,
                IsEnabled = body.IsEnabled ?? true
            };

            var dto = await CreateJobHandler.Handle(request, ct);
            // Answers 201 with a Location path built from the new id, for example /api/me/jobs/42
            // for id 42.
            return Created($"/api/me/jobs/{dto.Id}", JobOut.From(dto));
        }
        catch (NameInvalidException ex)
        {
            // Returns the limit and the actual value carried by the exception alongside the code.
            return BadRequest(new { error = "name_invalid", limit = ex.Limit, actual = ex.ActualValue });
        }
        catch (JobInvalidException)
        {
            return BadRequest(new { error = "job_invalid" });
        }
        catch (LimitReachedException ex)
        {
            // Reaching a limit answers 422 rather than 400, which keeps it apart from the
            // invalid-input cases above.
            return UnprocessableEntity(new { error = "limit_reached", limit = ex.Limit, actual = ex.ActualValue });
        }
    }

    [HttpPut("{jobId:long}")]
    public async Task<ActionResult<JobOut>> Update(long jobId, [FromBody] JobUpsertIn body, CancellationToken ct)
    {
        var raw = User.FindFirstValue("sub") ?? User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (raw is null || !long.TryParse(raw, out var userId)) throw new Domain.Errors.PayMeDomainException("unauthorized");
        try
        {
            // Uses the same defaults and Period mapping as Create, so an omitted optional field
            // reaches the handler as its default value, not as null.
            var request = new UpdateJobRequest
            {
                UserId = userId,
                JobId = jobId,
                Name = body.Name,
                Amount = body.Amount,
                Currency = body.Currency ?? "RUB",
                Period = body.Period switch
                {
                    "day" => BudgetPeriod.Day,
                    "week" => BudgetPeriod.Week,
                    "month" => BudgetPeriod.Month,
                    _ => BudgetPeriod.Custom
                },
                PeriodUnit = body.PeriodUnit ?? BudgetPeriodUnit.Days,
                PeriodCount = body.PeriodCount ?? 14,
                IsEnabled = body.IsEnabled ?? true
            };

            var dto = await UpdateJobHandler.Handle(request, ct);
            return Ok(JobOut.From(dto));
        }
        catch (NameInvalidException ex)
        {
            return BadRequest(new { error = "name_invalid", limit = ex.Limit, actual = ex.ActualValue });
        }
        catch (JobInvalidException)
        {
            return BadRequest(new { error = "job_invalid" });
        }
        catch (JobNotFoundException)
        {
            return NotFound(new { error = "job_not_found" });
        }
    }

    [HttpDelete("{jobId:long}")]
    public async Task<IActionResult> Delete(long jobId, CancellationToken ct)
    {
        var raw = User.FindFirstValue("sub") ?? User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (raw is null || !long.TryParse(raw, out var userId)) throw new Domain.Errors.PayMeDomainException("unauthorized");
        try
        {
            await DeleteJobHandler.Handle(new DeleteJobCommand(userId, jobId), ct);
            // Success returns 204 with no body.
            return NoContent();
        }
        catch (UserNotFoundException)
        {
            return NotFound(new { error = "user_not_found" });
        }
        catch (JobNotFoundException)
        {
            return NotFound(new { error = "job_not_found" });
        }
    }

}
