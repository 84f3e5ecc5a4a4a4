/*
 * Pins down version handling: parts compare as numbers, each version parses into four ints with
 * missing or non-numeric parts as 0, and null parses as all zeros.
 */
namespace PopoChat.Tests;

public class VersionTests
{
    [Fact]
    public void VersionsCompareByNumberAndMissingPartsCountAsZero()
    {
        Assert.True(Program.CompareVersion("1.10", "1.9") > 0);
        Assert.Equal(new[] { 1, 0, 3, 0 }, Program.ParseVersion("1.x.3"));
        Assert.Equal(0, Program.CompareVersion("2", "2.0.0.0"));
        Assert.Equal(new int[4], Program.ParseVersion(null!));
        Assert.True(Program.CompareVersion(null!, "0.0.0.1") < 0);
    }
}
