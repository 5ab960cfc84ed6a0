/*
 * Table-driven checks of Protocol's path and version rules and of UpdateProgress arithmetic.
 */
namespace Obdatra.Launcher.Engine.Tests;

public class RuleTests
{
    /// <summary>
    /// Device names are refused exactly or with an extension, yet COM10 passes. Backslashes, a
    /// .obdatra prefix, a trailing dot and a decomposed accent are refused.
    /// </summary>
    [Theory]
    [InlineData("data/a.bin", true)]
    [InlineData("COM10", true)]
    [InlineData("../x", false)]
    [InlineData("/x", false)]
    [InlineData("a\\b", false)]
    [InlineData("con.txt", false)]
    [InlineData("COM1", false)]
    [InlineData(".obdatra/x", false)]
    [InlineData("data./x", false)]
    [InlineData("cafe\u0301.txt", false)]
    public void PathRules(string path, bool safe)
    {
        Assert.Equal(safe, Protocol.IsSafeRelativePath(path));
    }

    [Theory]
    [InlineData("1.10.0", "1.9.5", 1)]
    [InlineData("1.2.3-beta", "1.2.3", 0)]
    public void VersionOrder(string a, string b, int expected)
    {
        Assert.Equal(expected, Protocol.CompareVersion(a, b));
    }

    [Theory]
    [InlineData(50, 100, 50)]
    [InlineData(5, 0, 0)]
    [InlineData(150, 100, 100)]
    public void ProgressPercent(long done, long total, double percent)
    {
        Assert.Equal(percent, new UpdateProgress("download", done, total, 0, "a.bin").Percent);
    }

    [Fact]
    public void ProgressRemaining()
    {
        // The fourth argument acts as bytes per second, so 10,000,000 at 2,000,000 gives 5
        // seconds, and a zero rate gives null.
        Assert.Equal(TimeSpan.FromSeconds(5), new UpdateProgress("download", 0, 10_000_000, 2_000_000, "a.bin").Remaining);
        Assert.Null(new UpdateProgress("download", 0, 10_000_000, 0, "a.bin").Remaining);
    }
}
