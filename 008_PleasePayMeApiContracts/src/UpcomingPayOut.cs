/*
 * Output record for one upcoming pay: date, scheduled day, percent and amount.
 */
using System;

namespace PleasePayMe.Api.Contracts
{
    public sealed record UpcomingPayOut(DateOnly Date, int ScheduledDay, decimal Percent, decimal Amount);
}
