namespace PleasePayMe.Domain;

/// <summary>
/// How a pay day that falls on a weekend is moved; Value is the text WeekendPolicyCodec reads and
/// writes.
/// </summary>
public sealed record WeekendPayPolicy(string Value)
{
    /// <summary>Pay on the preceding business day.</summary>
    public static readonly WeekendPayPolicy Before = new("advance_business_day");
}
