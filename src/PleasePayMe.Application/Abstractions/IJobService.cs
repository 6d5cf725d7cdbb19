/*
 * Declares per-user create, read, update, delete and list operations for jobs. Each job carries a
 * salary amount, pay days, a first-pay percent and a weekend pay policy.
 */
using PleasePayMe.Application.Contracts;
using PleasePayMe.Domain;

namespace PleasePayMe.Application.Abstractions;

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

    /// <summary>
    /// It takes the same pay settings as CreateAsync plus the jobId, so every field is supplied in
    /// full on each update.
    /// </summary>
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
