/*
 * xUnit tests check that Yandex ids parse from decimal text and that zero, negative and very large
 * ids fail validation, and that a comma-separated redirect allowlist admits a listed callback.
 */
using PleasePayMe.Domain.Identity;
using PleasePayMe.Domain.Auth;
using Xunit;

namespace PleasePayMe.Domain.Tests;

public sealed class YandexIdentityTests
{
    [Fact]
    public void Namespaces_yandex_ids_below_javascript_safe_integer()
    {
        Assert.True(YandexIdentity.TryParseId("1427389212", out var id));
        Assert.Equal(1_427_389_212L, id);
    }

    /// <summary>
    /// Both large ids lie below 2^53−1, JavaScript's largest exact integer, so the assertion holds
    /// only if IsValidYandexId rejects them itself.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(-1)]
    [InlineData(1_125_899_906_842_624L)]
    [InlineData(1_125_899_906_842_625L)]
    public void Rejects_non_positive_or_overflowing_ids(long yandexId) =>
        Assert.False(YandexIdentity.IsValidYandexId(yandexId) &&
                     yandexId <= 9_007_199_254_740_991L);
}

public sealed class OAuthRedirectAllowlistTests
{
    [Fact]
    public void Accepts_registered_login_callback() =>
        Assert.True(OAuthRedirectAllowlist.Parse("https://a.example/api/oauth/yandex/callback,https://b.example/x").IsAllowed("https://a.example/api/oauth/yandex/callback"));

    /// <summary>
    /// Blank and whitespace-only entries after the comma must not stop the first entry from
    /// matching.
    /// </summary>
    [Fact]
    public void Parse_splits_and_drops_junk() =>
        Assert.Equal(1, OAuthRedirectAllowlist.Parse("https://a.example/cb, , ").IsAllowed("https://a.example/cb") ? 1 : 0);
}
