/*
 * Declares list, get, create, update and delete operations over a user's jobs, each keyed by
 * userId and, for a single job, by jobId. Create and update take the same salary, pay-day,
 * first-pay-percent, weekend-policy and active inputs and return a JobDto, whose NextPays lists
 * upcoming payouts.
 */
using PleasePayMe.Application.Contracts;
using PleasePayMe.Domain;

namespace PleasePayMe.Application.Abstractions;

/// <summary>CRUD over a user's jobs (salary streams).</summary>
public interface IJobService
{
    Task<IReadOnlyList<JobDto>> ListAsync(long userId, CancellationToken ct);

    Task<JobDto> GetAsync(long userId, long jobId, CancellationToken ct);

    Task<JobDto> CreateAsync(
        long userId,
        string name,
        decimal salaryAmount,
        IReadOnlyList<int> payDays,
        decimal firstPayPercent,
        WeekendPayPolicy weekendPolicy,
        bool isActive,
        CancellationToken ct);

    Task<JobDto> UpdateAsync(
        long userId,
        long jobId,
        string name,
        decimal salaryAmount,
        IReadOnlyList<int> payDays,
        decimal firstPayPercent,
        WeekendPayPolicy weekendPolicy,
        bool isActive,
        CancellationToken ct);

    Task DeleteAsync(long userId, long jobId, CancellationToken ct);
}
