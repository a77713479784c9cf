/*
 * Checks that Verify accepts only the PIN given to Hash, and returns false, without throwing, for
 * stored values it cannot parse.
 */
using RalreTro.Services;

namespace RalreTro.Tests;

public sealed class PinHasherTests
{
    [Fact]
    public void Verify_AcceptsOnlyTheHashedPin()
    {
        var stored = PinHasher.Hash("2580");
        Assert.True(PinHasher.Verify("2580", stored));
        Assert.False(PinHasher.Verify("2581", stored));
    }

    [Theory]
    [InlineData("abcd")]
    [InlineData("zz:00")]
    public void Verify_RefusesMalformedStoredValue(string stored)
        => Assert.False(PinHasher.Verify("2580", stored));
}
