/*
 * One upcoming payment: its date, scheduled day, percent and amount.
 */
namespace PleasePayMe.Api.Contracts;

public sealed record UpcomingPayOut(DateOnly Date, int ScheduledDay, decimal Percent, decimal Amount);
