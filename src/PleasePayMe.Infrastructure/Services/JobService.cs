/*
 * Creates, reads, updates and deletes a user's jobs in the database and returns each as a DTO.
 * Every lookup matches both the job id and the owning user id, so one user's request cannot reach
 * another user's job. Create and update validate the name and salary and normalize the pay days
 * and first-pay percent before touching the database. ToDto turns each job into a DTO and adds the
 * next four pay dates, counted from today's UTC date.
 */
using Microsoft.EntityFrameworkCore;
using PleasePayMe.Application.Abstractions;
using PleasePayMe.Application.Contracts;
using PleasePayMe.Application.Jobs;
using PleasePayMe.Domain;
using PleasePayMe.Domain.Entities;
using PleasePayMe.Infrastructure.Data;

namespace PleasePayMe.Infrastructure.Services;

public sealed class JobService(AppDbContext db) : IJobService
{
    /// <summary>
    /// Sorting by IsActive descending puts active jobs first, then newest by Id within each group.
    /// No tracking is needed because the entities are only mapped to DTOs.
    /// </summary>
    public async Task<IReadOnlyList<JobDto>> ListAsync(long userId, CancellationToken ct)
    {
        var jobs = await db.Jobs
            .AsNoTracking()
            .Where(j => j.UserId == userId)
            .OrderByDescending(j => j.IsActive)
            .ThenByDescending(j => j.Id)
            .ToListAsync(ct);

        return jobs.Select(ToDto).ToList();
    }

    public async Task<JobDto> GetAsync(long userId, long jobId, CancellationToken ct)
    {
        // A job owned by another user throws the same not-found error as a missing one.
        var job = await db.Jobs.AsNoTracking()
            .FirstOrDefaultAsync(j => j.Id == jobId && j.UserId == userId, ct)
                  ?? throw new DomainException("Работа не найдена");

        return ToDto(job);
    }

    public async Task<JobDto> CreateAsync(
        long userId,
        string name,
        decimal salaryAmount,
        IReadOnlyList<int> payDays,
        decimal firstPayPercent,
        WeekendPayPolicy weekendPolicy,
        bool isActive,
        CancellationToken ct)
    {
        // Validation and normalization happen before any database call, so bad input fails without
        // any writes. The percent is normalized against the count of normalized days, not the raw
        // input.
        Validate(name, salaryAmount);
        var days = PaySchedule.NormalizePayDays(payDays);
        var percent = PaySchedule.NormalizeFirstPayPercent(days.Count, firstPayPercent);

        // This saves on its own, so if the job insert below fails, the new user row stays.
        await EnsureUserAsync(userId, ct);

        var job = new Job
        {
            UserId = userId,
            Name = name.Trim(),
            SalaryAmount = salaryAmount,
            PayDays = days.ToList(),
            FirstPayPercent = percent,
            WeekendPolicy = weekendPolicy,
            IsActive = isActive,
        };

        db.Jobs.Add(job);
        await db.SaveChangesAsync(ct);
        return ToDto(job);
    }

    public async Task<JobDto> UpdateAsync(
        long userId,
        long jobId,
        string name,
        decimal salaryAmount,
        IReadOnlyList<int> payDays,
        decimal firstPayPercent,
        WeekendPayPolicy weekendPolicy,
        bool isActive,
        CancellationToken ct)
    {
        Validate(name, salaryAmount);
        var days = PaySchedule.NormalizePayDays(payDays);
        var percent = PaySchedule.NormalizeFirstPayPercent(days.Count, firstPayPercent);

        // This query is tracked, unlike the ones in ListAsync and GetAsync, so the assignments
        // below are written by SaveChangesAsync.
        var job = await db.Jobs.FirstOrDefaultAsync(j => j.Id == jobId && j.UserId == userId, ct)
                  ?? throw new DomainException("Работа не найдена");

        job.Name = name.Trim();
        job.SalaryAmount = salaryAmount;
        job.PayDays = days.ToList();
        job.FirstPayPercent = percent;
        job.WeekendPolicy = weekendPolicy;
        job.IsActive = isActive;

        await db.SaveChangesAsync(ct);
        return ToDto(job);
    }

    public async Task DeleteAsync(long userId, long jobId, CancellationToken ct)
    {
        // The same owner-scoped lookup as GetAsync, tracked so that Remove can delete it.
        var job = await db.Jobs.FirstOrDefaultAsync(j => j.Id == jobId && j.UserId == userId, ct)
                  ?? throw new DomainException("Работа не найдена");

        db.Jobs.Remove(job);
        await db.SaveChangesAsync(ct);
    }

    private static void Validate(string name, decimal salaryAmount)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("Укажи название работы");
        // Both zero and negative salaries are rejected.
        if (salaryAmount <= 0)
            throw new DomainException("Зарплата должна быть больше нуля");
    }

    private static JobDto ToDto(Job job)
    {
        // Upcoming pays are counted from the UTC date, so near midnight they can be one day off
        // from the user's local date.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var days = job.PayDays.OrderBy(d => d).ToList();
        // Stored values go through the same normalization as on input, and sorting the days means
        // the DTO lists them in ascending order whatever order they were stored in.
        var percent = PaySchedule.NormalizeFirstPayPercent(days.Count, job.FirstPayPercent);
        var upcoming = PaySchedule.NextPays(days, job.SalaryAmount, percent, job.WeekendPolicy, today, count: 4);

        return new JobDto(
            job.Id,
            job.UserId,
            job.Name,
            job.SalaryAmount,
            job.Currency,
            days,
            percent,
            job.WeekendPolicy,
            job.IsActive,
            upcoming.Select(p => new UpcomingPayDto(p.Date, p.NominalDay, p.Percent, p.Amount)).ToList());
    }

    private async Task EnsureUserAsync(long userId, CancellationToken ct)
    {
        // Check-then-insert: a user row is added only when none has this UserId.
        var exists = await db.Users.AnyAsync(u => u.UserId == userId, ct);
        if (exists)
            return;

        db.Users.Add(new User { UserId = userId });
        await db.SaveChangesAsync(ct);
    }
}
