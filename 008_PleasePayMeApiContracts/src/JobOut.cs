/*
 * Output record describing a job's salary, currency, pay days, first-pay percentage, weekend
 * policy and active flag, plus a list of its upcoming pays.
 */
using System.Collections.Generic;

namespace PleasePayMe.Api.Contracts
{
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
}
