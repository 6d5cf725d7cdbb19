using PleasePayMe.Domain;

namespace PleasePayMe.Api.Contracts;

public static class WeekendPolicyCodec
{
    /// <summary>
    /// Trims and ignores case, so " nextbusinessday " style input matches; unknown names, and
    /// numbers that name no member, throw ArgumentException naming the raw value.
    /// </summary>
    public static WeekendPayPolicy Parse(string raw) =>
        Enum.TryParse<WeekendPayPolicy>(raw.Trim(), ignoreCase: true, out var p) && Enum.IsDefined(p)
            ? p
            : throw new ArgumentException($"Unknown weekendPolicy: {raw}", nameof(raw));

    /// <summary>
    /// Emits the enum member name, which Parse accepts back unchanged.
    /// </summary>
    public static string Format(WeekendPayPolicy policy) => policy.ToString();
}
