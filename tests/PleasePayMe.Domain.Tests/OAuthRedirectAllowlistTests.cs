/*
 * Exercises the redirect allowlist's membership check and its parser, which splits comma-separated
 * strings into entries and discards invalid ones.
 */
namespace PleasePayMe.Domain.Tests;

public sealed class OAuthRedirectAllowlistTests
{
    [Fact]
    public void Accepts_registered_login_callback()
    {
        var allowlist = new[] { "https://billing-portal.example/" };

        Assert.True(
            OAuthRedirectAllowlist.Contains(allowlist, "https://billing-portal.example/"));
        // A registered origin with a trailing slash still matches the same origin written without
        // one.
        Assert.True(
            OAuthRedirectAllowlist.Contains(allowlist, "https://billing-portal.example"));
        Assert.False(OAuthRedirectAllowlist.Contains(allowlist, "https://evil.example/"));
        // A script-scheme value must be rejected, not just unlisted hosts.
        Assert.False(OAuthRedirectAllowlist.Contains(allowlist, "javascript:alert(1)"));
    }

    [Fact]
    public void Parse_splits_and_drops_junk()
    {
        var parsed = OAuthRedirectAllowlist.Parse(new[]
        {
            "https://billing-portal.example/login, http://localhost:5173/login",
            "not-a-uri",
        });

        // The comma-joined string yields two entries and the unparsable one is dropped, leaving
        // exactly two.
        Assert.Equal(2, parsed.Count);
        Assert.Contains("https://billing-portal.example/login", parsed);
    }
}
