/*
 * Converts weekend pay policy strings to WeekendPayPolicy and back, and defines the request and
 * response records for jobs.
 */
using PleasePayMe.Domain;

namespace PleasePayMe.Api.Contracts;

public static class WeekendPolicyCodec
{
    public static WeekendPayPolicy Parse(string? raw)
    {
        // Input is lowercased, split on commas, trimmed, and empty pieces dropped, so null or " ,
        // " ends up as no tokens.
        var tokens = (raw ?? string.Empty)
            .ToLowerInvariant()
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        if (tokens.Length == 0)
        {
            throw new ArgumentException("Weekend policy must not be empty.", nameof(raw));
        }

        // Any mix of next_business_day and advance_business_day keeps only the last, e.g.
        // "next_business_day, ADVANCE_BUSINESS_DAY" gives advance_business_day.
        if (tokens.All(token => token is "next_business_day" or "advance_business_day"))
        {
            return new WeekendPayPolicy(tokens.Last());
        }

        // This pair is accepted only in this order; reversed, or with extra tokens, it throws.
        if (tokens.Length == 2 && tokens[0] == "pay_day_to_preceding" && tokens[1] == "advance_business_day")
        {
            return new WeekendPayPolicy("pay_day_to_preceding,advance_business_day");
        }

        throw new ArgumentOutOfRangeException(nameof(raw), "Weekend policy is invalid.");
    }

    public static string Format(WeekendPayPolicy policy) => policy.Value;
}

public sealed record JobUpsertIn(
    string Name,
    decimal SalaryAmount,
    IReadOnlyList<int> PayDays,
    decimal FirstPayPercent,
    string WeekendPolicy,
    bool IsActive);

public sealed record JobOut(
    long Id,
    long UserId,
    string Name,
    decimal SalaryAmount,
    string Currency,
    IReadOnlyList<int> PayDays,
    decimal FirstPayPercent,
    string WeekendPolicy,
    bool IsActive,
    IReadOnlyList<UpcomingPayOut> NextPays);

public sealed record JobsListOut(IReadOnlyList<JobOut> Items);
