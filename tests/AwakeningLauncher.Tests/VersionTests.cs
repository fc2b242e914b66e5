/*
 * Tests the launcher's own three-part Version type: parsing that falls back to zero per part, and
 * the ordering comparisons between versions.
 */
using Xunit;

namespace AwakeningLauncher.Tests;

public class VersionTests
{
    [Fact]
    public void Parse_ReadsZeroForOutOfRangeUnparsableAndMissingParts()
    {
        // The second part, 40000, and the non-numeric third part each read as 0, giving "1.0.0".
        Assert.Equal("1.0.0", new Version("1.40000.x").ToString());
        Assert.Equal("1.2.0", new Version("1.2").ToString());
        Assert.Equal("0.0.0", new Version("abc").ToString());
    }

    [Fact]
    public void IsNewerThan_DecidedByMajorThenMinorThenSubMinor()
    {
        Assert.True(new Version("2.0.0").IsNewerThan(new Version("1.9.9")));
        Assert.False(new Version("1.9.9").IsNewerThan(new Version("2.0.0")));
        Assert.True(new Version("1.3.0").IsNewerThan(new Version("1.2.9")));
        Assert.False(new Version("1.2.9").IsNewerThan(new Version("1.3.0")));
        Assert.True(new Version("1.2.11").IsNewerThan(new Version("1.2.10")));
        // Equal versions are not newer, so IsNewerThan is a strict comparison.
        Assert.False(new Version("1.2.11").IsNewerThan(new Version("1.2.11")));
    }

    [Fact]
    public void IsDifferentThan_TrueForLowerVersionFalseWhenEqual()
    {
        // The lower version on the left still counts as different.
        Assert.True(new Version("1.0.0").IsDifferentThan(new Version("1.0.1")));
        Assert.False(new Version("1.0.1").IsDifferentThan(new Version("1.0.1")));
    }
}
