/*
 * Verifies that external Yandex ids are mapped into a distinct internal range that can be
 * recognised afterwards, and that invalid ids throw.
 */
namespace PleasePayMe.Domain.Tests;

public sealed class YandexIdentityTests
{
    [Fact]
    public void Namespaces_yandex_ids_below_javascript_safe_integer()
    {
        const long yandexId = 42L;

        long mapped = YandexIdentity.ToInternalUserId(yandexId);

        // 42 plus 2^50 (1,125,899,906,842,624) gives 1,125,899,906,842,666.
        Assert.Equal(1_125_899_906_842_666L, mapped);
        // 2^53 bounds the range in which JavaScript numbers hold integers exactly.
        Assert.True(mapped is < 9_007_199_254_740_992L);
        Assert.NotEqual(yandexId, mapped);
        Assert.True(YandexIdentity.IsYandexUserId(mapped));
        Assert.False(YandexIdentity.IsYandexUserId(yandexId));
        Assert.False(YandexIdentity.IsYandexUserId(0L));
    }

    /// <summary>
    /// Zero, negatives and ids of 2^50 or more are all rejected.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(-1)]
    [InlineData(1_125_899_906_842_624L)]
    [InlineData(1_125_899_906_842_625L)]
    public void Rejects_non_positive_or_overflowing_ids(long yandexId)
    {
        Assert.Throws<DomainException>(() => YandexIdentity.ToInternalUserId(yandexId));
    }
}
