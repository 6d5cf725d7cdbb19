namespace PleasePayMe.Domain;

/// <summary>
/// The http(s) addresses an OAuth redirect may go to; a trailing slash does not matter.
/// </summary>
public static class OAuthRedirectAllowlist
{
    public static IReadOnlyList<string> Parse(IEnumerable<string> raw) =>
        raw.SelectMany(r => r.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            .Where(IsHttpUri)
            .ToList();

    public static bool Contains(IEnumerable<string> allowlist, string redirectUri) =>
        IsHttpUri(redirectUri)
        && allowlist.Any(a => string.Equals(a.TrimEnd('/'), redirectUri.TrimEnd('/'), StringComparison.Ordinal));

    private static bool IsHttpUri(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
