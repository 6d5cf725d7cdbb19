/*
 * Manages a user's jobs: listing, reading, creating, updating and deleting Job rows, each matched
 * to the caller's userId so that another user's job reads as null or not found. Reads project
 * straight into JobDto inside the query. Writes build or load a Job, set its fields, apply pay
 * days through ReplacePayDays and map the saved entity to JobDto. Deleting a job also removes the
 * budgets tied to it by JobId, along with their expenses, in one SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using PleasePayMe.Application.Abstractions;
using PleasePayMe.Application.Contracts;
using PleasePayMe.Domain.Entities;
using PleasePayMe.Infrastructure.Persistence;

namespace PleasePayMe.Infrastructure.Services;

public sealed class JobService(ApplicationDbContext db) : IJobService
{
    /// <summary>
    /// Sorted by name; pay days come back as the stored PayDaysCsv text, not as a list.
    /// </summary>
    public async Task<IReadOnlyList<JobDto>> ListAsync(long userId, CancellationToken ct)
    {
        return await db.Jobs
            .Where(j => j.UserId == userId)
            .OrderBy(j => j.Name)
            .Select(static j => new JobDto(
                j.Id,
                j.Name,
                j.SalaryAmount,
                j.PayDaysCsv,
                j.FirstPayPercent,
                j.WeekendPolicy,
                j.IsActive))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Returns null when the job does not exist or belongs to another user.
    /// </summary>
    public async Task<JobDto?> GetAsync(long userId, long jobId, CancellationToken ct)
    {
        return await db.Jobs
            .Where(j => j.Id == jobId && j.UserId == userId)
            .Select(static j => new JobDto(
                j.Id,
                j.Name,
                j.SalaryAmount,
                j.PayDaysCsv,
                j.FirstPayPercent,
                j.WeekendPolicy,
                j.IsActive))
            .FirstOrDefaultAsync(ct);
    }

    public async Task<JobDto> CreateAsync(
        long userId,
        string name,
        decimal salaryAmount,
        IReadOnlyList<int> payDays,
        decimal firstPayPercent,
        Domain.WeekendPayPolicy weekendPolicy,
        bool isActive,
        CancellationToken ct)
    {
        // Pay days are set through ReplacePayDays rather than the initializer, and the DTO reads
        // them back from PayDaysCsv. The DTO's Id is the one set by the save.
        var job = new Job
        {
            UserId = userId,
            Name = name,
            SalaryAmount = salaryAmount,
            FirstPayPercent = firstPayPercent,
            WeekendPolicy = weekendPolicy,
            IsActive = isActive
        };
        job.ReplacePayDays(payDays);
        db.Jobs.Add(job);
        await db.SaveChangesAsync(ct);
        return new JobDto(job.Id, job.Name, job.SalaryAmount, job.PayDaysCsv, job.FirstPayPercent,
            job.WeekendPolicy, job.IsActive);
    }

    public async Task<JobDto> UpdateAsync(
        long userId,
        long jobId,
        string name,
        decimal salaryAmount,
        IReadOnlyList<int> payDays,
        decimal firstPayPercent,
        Domain.WeekendPayPolicy weekendPolicy,
        bool isActive,
        CancellationToken ct)
    {
        // Every field is overwritten, including the pay-day list, so callers must send the whole
        // job and not just the changed fields.
        var job = await db.Jobs.FirstOrDefaultAsync(j => j.Id == jobId && j.UserId == userId, ct)
                  ?? throw new KeyNotFoundException("Работа не найдена.");
        job.Name = name;
        job.SalaryAmount = salaryAmount;
        job.FirstPayPercent = firstPayPercent;
        job.WeekendPolicy = weekendPolicy;
        job.IsActive = isActive;
        job.ReplacePayDays(payDays);
        await db.SaveChangesAsync(ct);
        return new JobDto(job.Id, job.Name, job.SalaryAmount, job.PayDaysCsv, job.FirstPayPercent,
            job.WeekendPolicy, job.IsActive);
    }

    public async Task DeleteAsync(long userId, long jobId, CancellationToken ct)
    {
        var job = await db.Jobs.FirstOrDefaultAsync(j => j.Id == jobId && j.UserId == userId, ct)
                  ?? throw new KeyNotFoundException("Работа не найдена.");
        // Ids of budgets linked to the job are loaded first so their expenses can be removed; when
        // there are none, that removal is skipped.
        var budgetIds = await db.Budgets
            .Where(b => b.JobId == jobId)
            .Select(static b => b.Id)
            .ToListAsync(ct);
        if (budgetIds.Count > 0)
            db.Expenses.RemoveRange(db.Expenses.Where(e => budgetIds.Contains(e.BudgetId)));
        // Budgets are matched by JobId alone, after the job itself was checked against the user.
        db.Budgets.RemoveRange(db.Budgets.Where(b => b.JobId == jobId));
        db.Jobs.Remove(job);
        await db.SaveChangesAsync(ct);
    }
}
