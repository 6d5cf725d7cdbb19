using PleasePayMe.Application.Contracts;
using PleasePayMe.Domain;

namespace PleasePayMe.Application.Abstractions;

public interface IJobService
{
    /// <summary>
    /// Each JobDto carries its computed upcoming pays.
    /// </summary>
    Task<IReadOnlyList<JobDto>> ListAsync(long userId, CancellationToken ct);
    Task<JobDto?> GetAsync(long userId, long jobId, CancellationToken ct);

    /// <summary>Create a job with a salary, up to two paydays and (for the 1st/2nd payday pair) the first pay's share.</summary>
    Task<JobDto> CreateAsync(
        long userId, string name, decimal salaryAmount, IReadOnlyList<int> payDays,
        decimal firstPayPercent, WeekendPayPolicy weekendPolicy, bool isActive, CancellationToken ct);

    Task<JobDto> UpdateAsync(
        long userId, long jobId, string name, decimal salaryAmount, IReadOnlyList<int> payDays,
        decimal firstPayPercent, WeekendPayPolicy weekendPolicy, bool isActive, CancellationToken ct);

    Task DeleteAsync(long userId, long jobId, CancellationToken ct);
}
